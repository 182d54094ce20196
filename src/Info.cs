using System;
using System.IO;

namespace Lanberex
{
    /// <summary>
    /// Fixed file names and the per-user uninstall key, shared by install and uninstall.
    /// </summary>
    static class Info
    {
        public static string Exe { get { return "Dalnefen RP.exe"; } }
        public static string Uninst { get { return "Uninstall Dalnefen RP.exe"; } }
        public static string RegKey { get { return @"Software\Microsoft\Windows\CurrentVersion\Uninstall\DalnefenLauncher"; } }

        /// <summary>
        /// The default folder sits under LocalApplicationData, which is writable without admin
        /// rights.
        /// </summary>
        public static string DefaultDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Dalnefen RP"); }
        }
    }

    /// <summary>
    /// Display names under which setups registered the launcher: the current one and the old
    /// package name.
    /// </summary>
    static class Product
    {
        public static readonly string[] LegacyDisplayNames = { "Dalnefen RP", "dalnefen-launcher" };
    }
}
