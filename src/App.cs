using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;

namespace Lanberex
{
    /// <summary>
    /// The start: the setup, or, under the name Info.Uninst, the uninstaller.
    /// </summary>
    static class App
    {
        [STAThread]
        static void Main(string[] args)
        {
            var exe = Assembly.GetExecutingAssembly().Location;
            bool shot = args.Length >= 3 && args[0] == "/shot";
            if (!string.Equals(Path.GetFileName(exe), Info.Uninst, StringComparison.OrdinalIgnoreCase))
            {
                Show(true, null, shot ? args : null);
                return;
            }
            Func<string, bool> isQuiet = a => string.Equals(a, "/S", StringComparison.OrdinalIgnoreCase);
            bool quiet = args.Any(isQuiet);
            var here = Path.GetDirectoryName(exe);
            // The folder is the first argument other than /S (past the /shot ones), since a Mono
            // path starts with "/" as well.
            var dir = args.Skip(shot ? 3 : 0).FirstOrDefault(a => !isQuiet(a)) ?? here;
            // Windows keeps a running exe locked, so the folder it runs from can't be removed:
            // a copy in a new temp folder does the removal instead.
            if (!shot && string.Equals(Path.GetFullPath(dir).TrimEnd('\\', '/'), here, StringComparison.OrdinalIgnoreCase))
            {
                var tmp = Path.Combine(Path.GetTempPath(), "lanberex-uninst-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(tmp);
                var copy = Path.Combine(tmp, Info.Uninst);
                File.Copy(exe, copy);
                Process.Start(new ProcessStartInfo(copy, "\"" + dir + "\"" + (quiet ? " /S" : "")) { UseShellExecute = false });
                return;
            }
            if (quiet) Core.Uninstall(dir, false, (line, fraction, hint) => { });
            else Show(false, dir, shot ? args : null);
        }

        // Mono has no WPF and fails a whole method that names a WPF type, so the window is made
        // only here, away from the quiet uninstall.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Show(bool installer, string dir, string[] shot)
        {
            var app = new Application();
            var w = new Win(installer, dir);
            if (shot != null) w.Shot(shot[1], shot[2]);
            app.Run(w);
        }
    }
}
