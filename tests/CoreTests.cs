/*
 * Tests Core against the real current-user registry and throwaway temp folders, plus the embedded
 * payload and uninstaller. The helpers record every key and folder they create in keys and dirs,
 * so Dispose removes them after each test; the constructor runs the same cleanup first, so a test
 * never sees state left by an earlier one. Some tests start real processes, under mono or through
 * Core.Launch, and poll until their asynchronous work shows up.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace Lanberex.Tests
{
    // Mono keeps the registry in ~/.mono/registry; every test here shares it, so they run one at
    // a time in one collection.
    [Collection("registry")]
    public class CoreTests : IDisposable
    {
        const string UninstRoot = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
        /// <summary>
        /// Info.RegKey is listed from the start, so our own registration is removed both before and
        /// after every test, even one that never registers it.
        /// </summary>
        readonly List<string> keys = new List<string> { Info.RegKey };
        readonly List<string> dirs = new List<string>();

        /// <summary>
        /// Clears whatever an earlier, aborted run left behind.
        /// </summary>
        public CoreTests() { Dispose(); }

        public void Dispose()
        {
            // Passing false to DeleteSubKeyTree makes an absent key no error, so keys that Core
            // already deleted, or that were listed twice, are fine.
            using (var root = Hkcu())
                foreach (var k in keys) root.DeleteSubKeyTree(k, false);
            // Only folders that still exist are deleted, and recursively, since some tests expect
            // Core to have removed them already.
            foreach (var d in dirs.Where(Directory.Exists)) Directory.Delete(d, true);
        }

        static RegistryKey Hkcu() { return RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64); }

        string NewDir(string name, bool withExe)
        {
            // Each call gets its own unique parent, so names like "Dalnefen RP" can be reused
            // within one test; the parent is recorded, so cleanup takes the child with it.
            var top = Path.Combine(Path.GetTempPath(), "lanberex-test-" + Guid.NewGuid().ToString("N"));
            dirs.Add(top);
            var d = Path.Combine(top, name);
            Directory.CreateDirectory(d);
            // An empty file named Info.Exe is all these tests need to mark a folder as holding the
            // launcher.
            if (withExe) File.WriteAllText(Path.Combine(d, Info.Exe), "");
            return d;
        }

        /// <summary>
        /// Arguments are name/value pairs, e.g. ("InstallLocation", dir, "DisplayVersion", "0.8.2")
        /// sets two values; the key is recorded before creation so cleanup still finds it if a
        /// write throws.
        /// </summary>
        void Register(string key, params object[] nameValues)
        {
            keys.Add(key);
            using (var root = Hkcu())
            using (var k = root.CreateSubKey(key))
                for (int i = 0; i < nameValues.Length; i += 2) k.SetValue((string)nameValues[i], nameValues[i + 1]);
        }

        static bool KeyExists(string key)
        {
            using (var root = Hkcu())
            using (var k = root.OpenSubKey(key))
                return k != null;
        }

        /// <summary>
        /// Progress callback for Uninstall that ignores every report.
        /// </summary>
        static void NoProgress(string line, double fraction, string hint) { }

        [Fact]
        public void Install_SetupCarriesLauncherUninstallerAndIcon()
        {
            var asm = typeof(Core).Assembly;
            using (var zip = new ZipArchive(asm.GetManifestResourceStream("payload.zip"), ZipArchiveMode.Read))
                Assert.Contains(zip.Entries, e => e.FullName == Info.Exe);
            using (var u = asm.GetManifestResourceStream("uninst.exe"))
                Assert.True(u.Length > 0);
            Assert.NotNull(asm.GetManifestResourceStream("icon.png"));
        }

        [Fact]
        public void Update_ReadsRegistration_EmptyLocationIsNotInstalled()
        {
            // The constructor's cleanup guarantees nothing is registered here.
            Assert.Null(Core.InstalledDir());
            Assert.Null(Core.InstalledVersion());
            var dir = NewDir("Dalnefen RP", true);
            Register(Info.RegKey, "InstallLocation", dir, "DisplayVersion", "0.8.2");
            Assert.Equal(dir, Core.InstalledDir());
            Assert.Equal("0.8.2", Core.InstalledVersion());
            // Overwriting InstallLocation with an empty string must read as not installed, not as
            // an empty path.
            Register(Info.RegKey, "InstallLocation", "");
            Assert.Null(Core.InstalledDir());
        }

        [Fact]
        public void Normalize_AppendsOurFolderOnlyToAParent()
        {
            // NewDir made top/Games; taking its parent gives the unique top folder.
            var parent = Path.GetDirectoryName(NewDir("Games", false));
            var games = Path.Combine(parent, "Games");
            // Surrounding spaces, quotes and the trailing slash are stripped, then "Dalnefen RP"
            // is appended because Games is only a parent.
            Assert.Equal(Path.Combine(games, "Dalnefen RP"), Core.Normalize("  \"" + games + "/\" "));
            Assert.Equal(Path.Combine(games, "Dalnefen RP"), Core.Normalize(Path.Combine(games, "Dalnefen RP")));
            // A folder already named dalnefen-launcher is kept as given.
            Assert.Equal(Path.Combine(games, "dalnefen-launcher"), Core.Normalize(Path.Combine(games, "dalnefen-launcher")));
            var withExe = NewDir("Anything", true);
            // Any folder that already contains Info.Exe is kept as given.
            Assert.Equal(withExe, Core.Normalize(withExe));
            // The root of a drive keeps its separator, so our folder goes right under it.
            var root = Path.GetPathRoot(games);
            Assert.Equal(Path.Combine(root, "Dalnefen RP"), Core.Normalize(root));
        }

        [Fact]
        public void Legacy_FoundThroughUninstallString_RemovedButNeverTheTarget()
        {
            var guid = Guid.NewGuid().ToString();
            var old = NewDir("dalnefen-launcher", true);
            // The legacy install is only discoverable through the quoted uninstaller path in
            // UninstallString; it also owns a Software\<guid> key.
            Register(UninstRoot + "\\" + guid, "DisplayName", "dalnefen-launcher 1.2.0",
                "UninstallString", "\"" + Path.Combine(old, "Uninstall dalnefen-launcher.exe") + "\" /currentuser");
            Register(@"Software\" + guid, "x", "1");
            var beta = NewDir("beta", true);
            // A "Beta" display name must not count as a legacy install.
            Register(UninstRoot + "\\BetaKey", "DisplayName", "dalnefen-launcher Beta", "InstallLocation", beta);
            var own = NewDir("Dalnefen RP", true);
            Register(Info.RegKey, "DisplayName", "Dalnefen RP", "InstallLocation", own);

            // LegacyDir must resolve the folder from UninstallString and skip both the beta entry
            // and our own registration.
            Assert.Equal(old, Core.LegacyDir());

            var target = NewDir("Dalnefen RP", true);
            Register(UninstRoot + "\\OldTarget", "DisplayName", "Dalnefen RP 0.7.0", "InstallLocation", target);
            // The older "Dalnefen RP 0.7.0" entry points at the target; its key must go, but the
            // folder being installed into must survive.
            Core.RemoveLegacy(target);

            Assert.False(Directory.Exists(old));
            Assert.False(KeyExists(UninstRoot + "\\" + guid));
            Assert.False(KeyExists(@"Software\" + guid));
            Assert.True(Directory.Exists(target));
            Assert.False(KeyExists(UninstRoot + "\\OldTarget"));
            Assert.True(Directory.Exists(beta) && KeyExists(UninstRoot + "\\BetaKey"));
            Assert.True(Directory.Exists(own) && KeyExists(Info.RegKey));
        }

        /// <summary>
        /// Raw libc calls on file descriptors let the test redirect the process's real standard
        /// output, which child processes inherit.
        /// </summary>
        [DllImport("libc")] static extern int dup(int fd);
        [DllImport("libc")] static extern int dup2(int fd, int fd2);
        [DllImport("libc")] static extern int close(int fd);

        [Fact]
        public void Launch_StartsTheInstalledLauncher()
        {
            var dir = NewDir("Dalnefen RP", false);
            using (var zip = new ZipArchive(typeof(Core).Assembly.GetManifestResourceStream("payload.zip"), ZipArchiveMode.Read))
                zip.GetEntry(Info.Exe).ExtractToFile(Path.Combine(dir, Info.Exe));
            // The launcher inherits this process's standard output: point it at a file meanwhile.
            var log = Path.Combine(Path.GetDirectoryName(dir), "out.txt");
            // Keeps a duplicate of descriptor 1 so standard output can be restored afterwards.
            int saved = dup(1);
            using (var f = File.Create(log))
            {
                // Descriptor 1 now writes to the log while Launch starts the child; the finally
                // restores it even if Launch throws.
                dup2((int)f.SafeFileHandle.DangerousGetHandle(), 1);
                try { Core.Launch(Path.GetDirectoryName(dir)); }
                finally { dup2(saved, 1); close(saved); }
            }
            var text = "";
            // Polls every 100 ms, up to 300 times (about 30 seconds), until the launcher reports
            // it started.
            for (int i = 0; i < 300 && !text.Contains("started"); i++)
            {
                Thread.Sleep(100);
                // FileShare.ReadWrite allows reading while the launcher may still hold the file
                // open for writing.
                using (var r = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))) text = r.ReadToEnd();
            }
            // Launch was given the parent folder, yet the launcher must report running in the
            // Dalnefen RP subfolder inside it.
            Assert.Contains("started in " + dir, text);
        }

        [Fact]
        public void Uninstall_RemovesOurFolderAndData_LeavesAForeignFolder()
        {
            var dir = NewDir("Launcher", true);
            // This is the real per-user application data folder; it is not tracked in dirs, so the
            // test relies on Uninstall removing it.
            var data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Dalnefen RP");
            Directory.CreateDirectory(data);
            Register(Info.RegKey, "InstallLocation", dir);
            Core.Uninstall(dir, true, NoProgress);
            Assert.False(Directory.Exists(dir));
            Assert.False(Directory.Exists(data));
            Assert.False(KeyExists(Info.RegKey));

            var foreign = NewDir("Documents", false);
            Register(Info.RegKey, "InstallLocation", foreign);
            // With false, a folder that is not ours stays, but the registration is still dropped.
            Core.Uninstall(foreign, false, NoProgress);
            Assert.True(Directory.Exists(foreign));
            Assert.False(KeyExists(Info.RegKey));
        }

        static int Mono(string exe, string args)
        {
            // Runs the assembly under mono with the given arguments and fails the test if it has
            // not exited within 60 seconds.
            using (var p = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false }))
            {
                Assert.True(p.WaitForExit(60000));
                return p.ExitCode;
            }
        }

        // Writes the uninstaller as Core.Install does.
        static string WriteUninstaller(string dir)
        {
            var path = Path.Combine(dir, Info.Uninst);
            using (var src = typeof(Core).Assembly.GetManifestResourceStream("uninst.exe"))
            using (var dst = File.Create(path))
                src.CopyTo(dst);
            return path;
        }

        [Fact]
        public void QuietUninstall_FromItsFolder_RemovesFolderAndRegistration()
        {
            var dir = NewDir("Dalnefen RP", true);
            var uninst = WriteUninstaller(dir);
            Register(Info.RegKey, "InstallLocation", dir);

            // Exit code 0 comes back right away, before the removal is done.
            Assert.Equal(0, Mono(uninst, "/S"));
            // The run hands the work to its copy in a temp folder and exits at once.
            for (int i = 0; i < 600 && (Directory.Exists(dir) || KeyExists(Info.RegKey)); i++) Thread.Sleep(100);
            Assert.False(Directory.Exists(dir));
            Assert.False(KeyExists(Info.RegKey));

            var other = NewDir("tool", false);
            Register(Info.RegKey, "InstallLocation", Path.Combine(other, "missing"));
            // An uninstaller run from another folder and given a path that does not exist must
            // still exit with 0 and drop the registration.
            Assert.Equal(0, Mono(WriteUninstaller(other), "\"" + Path.Combine(other, "missing") + "\" /S"));
            Assert.False(KeyExists(Info.RegKey));
        }
    }
}
