/*
 * Installs, finds, launches and removes a per-user Windows application, keeping its uninstall
 * record under HKEY_CURRENT_USER. Install normalises the target folder and removes older
 * registrations found by display name. It then stops processes running from the previous and new
 * folders and extracts an embedded zip, reporting progress through the Progress callback. After
 * that it deletes leftover files that are not in the archive and writes the uninstaller, shortcuts
 * and registry values. Uninstall stops processes, deletes the folder only when it looks like the
 * application's own, and removes shortcuts, optional user data and the registry key.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;

namespace Lanberex
{
    static class Core
    {
        /// <summary>
        /// Uninstall root under HKCU. Legacy entries are searched among its subkeys, while the
        /// current entry lives at Info.RegKey beneath it.
        /// </summary>
        const string UninstRoot = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>
        /// Opens the 64-bit registry view of HKEY_CURRENT_USER. Every caller wraps it in using, so
        /// each method opens and releases its own handle.
        /// </summary>
        static RegistryKey Root()
        {
            return RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
        }

        /// <summary>Куда стоит новая версия через нас (если ставили нашей же установкой).</summary>
        public static string InstalledDir()
        {
            // Gives null when the key is absent and also when InstallLocation is missing, not a
            // string or empty, so callers need only a null check.
            using (var root = Root())
            using (var key = root.OpenSubKey(Info.RegKey))
            {
                var dir = key == null ? null : key.GetValue("InstallLocation") as string;
                return string.IsNullOrEmpty(dir) ? null : dir;
            }
        }

        /// <summary>
        /// Gives null when the key or a string DisplayVersion is missing. Unlike InstalledDir, an
        /// empty string is passed through as is.
        /// </summary>
        public static string InstalledVersion()
        {
            using (var root = Root())
            using (var key = root.OpenSubKey(Info.RegKey))
                return key == null ? null : key.GetValue("DisplayVersion") as string;
        }

        /// <summary>Родитель выбрали в обозревателе → допишется наша папка.</summary>
        public static string Normalize(string dir)
        {
            // Pasted paths come with spaces and quotes. Trailing slashes are trimmed so
            // GetFileName returns the last folder name rather than an empty string; a drive's
            // root keeps its own, since a bare "D:" means that drive's current folder. Example:
            // "\"D:\\Games\\\"" becomes D:\Games, and since it lacks the exe and isn't a launcher
            // folder name, the result is D:\Games\Dalnefen RP.
            var p = dir.Trim().Trim('"');
            // GetFullPath resolves relative input against the current directory and throws on an
            // invalid path; Normalize does not catch this.
            dir = Path.GetFullPath(p);
            if (dir != Path.GetPathRoot(dir)) dir = dir.TrimEnd('\\', '/');
            var name = Path.GetFileName(dir);
            // The exe test comes before the name test, so a folder that already holds the launcher
            // is returned unchanged whatever it is called.
            if (File.Exists(Path.Combine(dir, Info.Exe)))
                return dir; // уже наша папка
            // A folder already named as a launcher folder is used as is, so normalising twice
            // never nests "Dalnefen RP" twice.
            if (!string.Equals(name, "Dalnefen RP", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(name, "dalnefen-launcher", StringComparison.OrdinalIgnoreCase))
                dir = Path.Combine(dir, "Dalnefen RP");
            return dir;
        }

        /// <summary>
        /// Case-insensitive prefix test on full paths. A null or empty argument gives false, so
        /// StopRunning skips such processes.
        /// </summary>
        static bool Under(string file, string dir)
        {
            if (string.IsNullOrEmpty(file) || string.IsNullOrEmpty(dir)) return false;
            // The trailing backslash stops a sibling with the same prefix from matching:
            // C:\Games\Dalnefen RP2\x.exe is not under C:\Games\Dalnefen RP.
            return file.StartsWith(dir.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Закрывает ВСЕ запущенные копии из этой папки — целиком, вместе с дочерними.</summary>
        public static void StopRunning(string dir)
        {
            if (string.IsNullOrEmpty(dir)) return;
            // The current process is skipped, so the installer does not kill itself when it runs
            // from inside the folder being cleared.
            int self = Process.GetCurrentProcess().Id;
            // Up to four sweeps with a 500 ms pause between them, to catch processes started while
            // the previous sweep ran. The loop ends early after a sweep that matches nothing.
            for (int pass = 0; pass < 4; pass++)
            {
                bool any = false;
                foreach (var p in Process.GetProcesses())
                    using (p)
                    {
                        try
                        {
                            if (p.Id == self) continue;
                            // MainModule throws for processes that cannot be inspected; the catch
                            // below treats them as not belonging to the folder.
                            if (!Under(p.MainModule.FileName, dir)) continue;
                            any = true;
                            p.Kill();
                            p.WaitForExit(5000);
                        }
                        catch { /* системный процесс без прав — не наш */ }
                    }
                // any is set before Kill, so a sweep whose kill failed still leads to another
                // pass, up to the limit of four.
                if (!any) return;
                Thread.Sleep(500);
            }
        }

        /// <summary>Путь и аргументы из строки установленного обновлялкой.</summary>
        static void SplitCmd(string q, out string exe, out string args)
        {
            if (q.StartsWith("\""))
            {
                int e = q.IndexOf('"', 1);
                exe = q.Substring(1, e - 1);
                args = q.Substring(e + 1).Trim();
            }
            else
            {
                int e = q.IndexOf(".exe", StringComparison.OrdinalIgnoreCase) + 4;
                exe = q.Substring(0, e);
                args = q.Substring(e).Trim();
            }
        }

        /// <summary>
        /// Matches a listed name exactly, or the name followed by a space and a digit: for listed
        /// name N, "N 2.1" matches but "N Beta" does not. The length test guarantees that
        /// dn[n.Length + 1] exists.
        /// </summary>
        static bool IsLegacyName(string dn)
        {
            if (string.IsNullOrEmpty(dn)) return false;
            foreach (var n in Product.LegacyDisplayNames)
                if (dn == n || (dn.Length > n.Length + 1 && dn.StartsWith(n + " ") && char.IsDigit(dn[n.Length + 1])))
                    return true;
            return false;
        }

        /// <summary>Папка установленной старой версии (той, что ставили обновлялкой).</summary>
        public static string LegacyDir()
        {
            using (var root = Root())
            using (var key = root.OpenSubKey(UninstRoot))
            {
                if (key == null) return null;
                foreach (var sub in key.GetSubKeyNames())
                {
                    // The current entry carries a display name from the legacy list, which Install
                    // writes itself. It is skipped by subkey name so it is never taken for an old
                    // install.
                    if (string.Equals(sub, "DalnefenLauncher", StringComparison.OrdinalIgnoreCase)) continue;
                    using (var k = key.OpenSubKey(sub))
                    {
                        var dn = k == null ? null : k.GetValue("DisplayName") as string;
                        if (!IsLegacyName(dn)) continue;
                        // k is non-null here because IsLegacyName rejects the null that a missing
                        // subkey produces.
                        var dir = k.GetValue("InstallLocation") as string;
                        if (string.IsNullOrEmpty(dir))
                        {
                            // Without InstallLocation, the folder is taken from the uninstaller's
                            // path, parsed by SplitCmd.
                            var us = (k.GetValue("UninstallString") ?? k.GetValue("QuietUninstallString")) as string;
                            if (string.IsNullOrEmpty(us)) continue;
                            string e, a;
                            SplitCmd(us, out e, out a);
                            dir = Path.GetDirectoryName(e);
                        }
                        // A folder counts only if the launcher exe exists in it. The first
                        // qualifying subkey in enumeration order wins.
                        if (!string.IsNullOrEmpty(dir) && File.Exists(Path.Combine(dir, Info.Exe)))
                            return dir;
                    }
                }
            }
            return null;
        }

        /// <summary>Удаляет старую версию, если стоит: останавливает, сносит папку, вычищает учёт.</summary>
        public static void RemoveLegacy(string target)
        {
            // Matching subkey names are gathered while the parent key is open. Each one is then
            // reopened separately, so deletions happen after that enumeration has been closed.
            var legacy = new List<string>();
            using (var root = Root())
            using (var key = root.OpenSubKey(UninstRoot))
            {
                if (key == null) return;
                foreach (var sub in key.GetSubKeyNames())
                {
                    if (string.Equals(sub, "DalnefenLauncher", StringComparison.OrdinalIgnoreCase)) continue;
                    using (var k = key.OpenSubKey(sub))
                    {
                        var dn = k == null ? null : k.GetValue("DisplayName") as string;
                        if (IsLegacyName(dn)) legacy.Add(sub);
                    }
                }
            }
            foreach (var key in legacy)
            {
                string us, dir;
                using (var root = Root())
                using (var k = root.OpenSubKey(UninstRoot + "\\" + key))
                {
                    // An entry that has vanished since the first pass is skipped.
                    if (k == null) continue;
                    us = (k.GetValue("UninstallString") ?? k.GetValue("QuietUninstallString")) as string;
                    dir = k.GetValue("InstallLocation") as string;
                }
                if (string.IsNullOrEmpty(dir) && !string.IsNullOrEmpty(us))
                {
                    string e, a;
                    SplitCmd(us, out e, out a);
                    dir = Path.GetDirectoryName(e);
                }
                // StopRunning returns at once when dir is null or empty, so unlocated entries cost
                // nothing here.
                StopRunning(dir);
                // The install target is never deleted here, even if a legacy entry points at it.
                // Comparing normalised forms makes D:\Games and D:\Games\Dalnefen RP match. A null
                // target means none is protected.
                if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir) &&
                    (target == null || !string.Equals(Normalize(dir), Normalize(target), StringComparison.OrdinalIgnoreCase)))
                {
                    // Только если это правда наша папка, а не случайный InstallLocation
                    if (File.Exists(Path.Combine(dir, Info.Exe)) || File.Exists(Path.Combine(dir, Info.Uninst)))
                        try { DeleteDir(dir); } catch { }
                }
                // Снимаем учёт прежних версий
                try
                {
                    // Passing false to DeleteSubKeyTree means a key that is already missing raises
                    // no error; other errors are swallowed.
                    using (var root = Root()) root.DeleteSubKeyTree(UninstRoot + "\\" + key, false);
                }
                catch { }
                // A 36-character name with four hyphens has the 8-4-4-4-12 GUID layout without
                // braces. For such names, a key with the same name directly under HKCU\Software is
                // removed too.
                if (key.Length == 36 && key.Count(c => c == '-') == 4)
                    try { using (var root = Root()) root.DeleteSubKeyTree(@"Software\" + key, false); } catch { }
                // Shortcuts named after the old package are deleted from the all-users and
                // per-user Start menu and desktop, once per legacy entry. Failures, such as
                // missing rights on the common folders, are ignored.
                foreach (var l in LinkPaths("dalnefen-launcher"))
                    try { if (File.Exists(l)) File.Delete(l); } catch { }
            }
        }

        /// <summary>
        /// Ten attempts 500 ms apart, for files that are still locked right after processes are
        /// killed. The last attempt sits outside the loop so its exception reaches the caller, and
        /// it is skipped when the folder is already gone.
        /// </summary>
        static void DeleteDir(string dir)
        {
            for (int i = 0; i < 10; i++)
            {
                try { if (Directory.Exists(dir)) Directory.Delete(dir, true); break; }
                catch { Thread.Sleep(500); }
            }
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        /// <summary>
        /// Creates the .lnk through the WScript.Shell COM object by late binding, after first
        /// creating the parent folder. The working directory is the target's folder and the icon is
        /// index 0 of the target.
        /// </summary>
        static void Shortcut(string lnk, string target)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(lnk));
            var t = Type.GetTypeFromProgID("WScript.Shell");
            var sh = Activator.CreateInstance(t);
            var sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, sh, new object[] { lnk });
            var st = sc.GetType();
            st.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { target });
            st.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { Path.GetDirectoryName(target) });
            st.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[] { target + ",0" });
            st.InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[] { "Dalnefen RP — лаунчер игры" });
            st.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
        }

        /// <summary>
        /// Per-user Start menu programs folder and desktop. Install creates shortcuts only in
        /// these, while the removal paths also cover the all-users folders.
        /// </summary>
        static string Programs { get { return Environment.GetFolderPath(Environment.SpecialFolder.Programs); } }
        static string Desktop { get { return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory); } }
        static string StartLnk { get { return Path.Combine(Programs, "Dalnefen RP.lnk"); } }
        static string DeskLnk { get { return Path.Combine(Desktop, "Dalnefen RP.lnk"); } }

        /// <summary>
        /// Waits at most waitMs and leaves the process running after a timeout. Start failures are
        /// swallowed.
        /// </summary>
        static void Run(string exe, string args, int waitMs)
        {
            try
            {
                var p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden });
                p.WaitForExit(waitMs);
            }
            catch { }
        }

        /// <param name="dir">Целевая папка. Родительская тоже годится — допишем «Dalnefen RP».</param>
        public static void Install(string dir, bool desktop, Progress cb)
        {
            // Normalize may append the application folder name, turning a chosen parent such as
            // D:\Games into a subfolder of it.
            dir = Normalize(dir);
            var asm = Assembly.GetExecutingAssembly();

            cb("Подготовка…", 0, "");
            // Legacy removal gets the normalised target, so it will not delete the folder about to
            // be installed into.
            RemoveLegacy(dir);
            // Прошлая версия могла стоять в другой папке (по умолчанию) — закрываем и её
            var prev = InstalledDir();
            // Both the recorded previous folder and the new target are cleared of running copies
            // before any files are overwritten.
            if (prev != null) StopRunning(prev);
            StopRunning(dir);

            // Не затираем чужую папку: только если пусто или наша
            if (Directory.Exists(dir))
            {
                // The folder counts as ours if it has the exe, is empty, or is named "Dalnefen RP".
                bool ours = File.Exists(Path.Combine(dir, Info.Exe))
                    || !Directory.EnumerateFileSystemEntries(dir).Any()
                    || string.Equals(Path.GetFileName(dir), "Dalnefen RP", StringComparison.OrdinalIgnoreCase);
                // Together with the cleanup step below, a non-empty folder that passes only by its
                // name has every file not in the payload deleted.
                if (!ours)
                    throw new Exception("В папке «" + dir + "» лежат чужие файлы. Выберите другую папку.");
            }
            Directory.CreateDirectory(dir);

            // 1) payload
            var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var payload = asm.GetManifestResourceStream("payload.zip"))
            using (var zip = new ZipArchive(payload, ZipArchiveMode.Read))
            {
                // total is the sum of uncompressed sizes, so progress counts bytes written. For
                // example, with 200 MB total and 100 MB written, the fraction is 0.94 × 0.5 =
                // 0.47.
                long total = zip.Entries.Sum(e => e.Length), done = 0;
                var buf = new byte[1 << 20];
                // The trailing backslash makes the containment test reject siblings that share the
                // prefix.
                string root = dir.TrimEnd('\\') + "\\";
                foreach (var ent in zip.Entries)
                {
                    // Entries whose names resolve outside dir, through ".." or a rooted path,
                    // abort the whole install.
                    string dest = Path.GetFullPath(Path.Combine(dir, ent.FullName));
                    if (!dest.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        throw new Exception("Повреждён установщик (путь " + ent.FullName + ")");
                    // Names ending in "/" are directory entries. They are not added to files, so
                    // the cleanup later removes them if they stay empty.
                    if (ent.FullName.EndsWith("/"))
                    {
                        Directory.CreateDirectory(dest);
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    // Each extracted path is stored in full-path form so the cleanup can compare
                    // it case-insensitively with what is on disk.
                    files.Add(dest);
                    // Up to 21 tries, 500 ms apart, on IOException. FileMode.Create truncates the
                    // file and the entry is reopened, so each try rewrites the file from its
                    // start.
                    for (int attempt = 0; ; attempt++)
                    {
                        try
                        {
                            using (var src = ent.Open())
                            using (var dst = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16))
                            {
                                int r;
                                while ((r = src.Read(buf, 0, buf.Length)) > 0)
                                {
                                    dst.Write(buf, 0, r);
                                    done += r;
                                    // The factor 0.94 leaves the rest of the bar for the later
                                    // steps, and Math.Max prevents division by zero when every
                                    // entry is empty.
                                    cb("Распаковка файлов…", 0.94 * done / Math.Max(1, total), Mb(done) + " из " + Mb(total));
                                }
                            }
                            break;
                        }
                        catch (IOException)
                        {
                            // Антивирус держит файл: ждём и пробуем снова
                            if (attempt >= 20) throw;
                            Thread.Sleep(500);
                        }
                    }
                }
            }

            // 2) деинсталлятор
            var us = Path.Combine(dir, Info.Uninst);
            // The uninstaller is added to the keep set before the cleanup runs, because it is
            // written only afterwards.
            files.Add(Path.GetFullPath(us));

            // Подчищаем то, что осталось от старых версий — имена из прежних сборок
            try
            {
                // Deletes every file under dir that the payload did not produce, including files
                // placed there by users.
                foreach (var f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                    if (!files.Contains(Path.GetFullPath(f)))
                        try { File.Delete(f); } catch { }
                // Longest paths first, so children are emptied before their parents are tested.
                // Only folders that are empty by then are removed.
                foreach (var d in Directory.GetDirectories(dir, "*", SearchOption.AllDirectories).OrderByDescending(x => x.Length))
                    try { if (!Directory.EnumerateFileSystemEntries(d).Any()) Directory.Delete(d); } catch { }
            }
            catch { }
            // Any failure during the cleanup is ignored, and installation continues.
            cb("Ярлыки и регистрация…", 0.96, "");

            var exe = Path.Combine(dir, Info.Exe);
            // File.Create truncates any existing uninstaller before the embedded copy is written.
            using (var src = asm.GetManifestResourceStream("uninst.exe"))
            using (var dst = File.Create(us))
                src.CopyTo(dst);

            // 3) ярлыки
            Shortcut(StartLnk, exe);
            // When the desktop option is off, an earlier desktop shortcut is removed so that
            // rerunning with the option cleared takes effect.
            if (desktop) Shortcut(DeskLnk, exe);
            else if (File.Exists(DeskLnk)) File.Delete(DeskLnk);

            // 4) регистрация: текущий пользователь, без прав администратора
            long sizeKb = new DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length) / 1024;
            // EstimatedSize is measured after all files are written, in KiB, and clamped to int
            // range because it is stored as a DWORD.
            using (var root = Root())
            using (var key = root.CreateSubKey(Info.RegKey))
            {
                key.SetValue("DisplayName", "Dalnefen RP");
                key.SetValue("DisplayVersion", "0.8.3");
                key.SetValue("Publisher", "Dalnefen RP");
                key.SetValue("DisplayIcon", exe + ",0");
                key.SetValue("InstallLocation", dir);
                // The path is quoted so SplitCmd's quoted branch can parse it even when the path
                // contains spaces.
                key.SetValue("UninstallString", "\"" + us + "\"");
                key.SetValue("QuietUninstallString", "\"" + us + "\" /S");
                key.SetValue("URLInfoAbout", "https://dalnefenrp.com");
                // These flags hide the modify and repair options, leaving only uninstall.
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                key.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, sizeKb), RegistryValueKind.DWord);
                key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
            }
            // Runs a system tool from the Windows system directory with -show, waiting up to 5 s.
            // Run ignores any failure.
            Run(Path.Combine(Environment.SystemDirectory, "ie4uinit.exe"), "-show", 5000);
            cb("Готово", 1, "");
        }

        /// <summary>
        /// Receives a status line, a completion fraction from 0 to 1, and a hint such as "120 МБ из
        /// 300 МБ".
        /// </summary>
        public delegate void Progress(string line, double fraction, string hint);

        /// <summary>
        /// Lazily yields the all-users and per-user Start menu and desktop paths for a shortcut
        /// name.
        /// </summary>
        static IEnumerable<string> LinkPaths(string name)
        {
            yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), name + ".lnk");
            yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), name + ".lnk");
            yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), name + ".lnk");
            yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), name + ".lnk");
        }

        /// <summary>
        /// dir may be null: StopRunning and the existence test both allow it, and the registry key
        /// is still removed at the end.
        /// </summary>
        public static void Uninstall(string dir, bool removeData, Progress cb)
        {
            cb("Закрываю Dalnefen RP…", 0.1, "");
            StopRunning(dir);

            cb("Удаляю файлы…", 0.4, "");
            // A folder is deleted only if it has the exe or is named "Dalnefen RP", so a wrong
            // InstallLocation can't remove an unrelated folder.
            if (dir != null && Directory.Exists(dir))
            {
                // Только наша папка, не что-то чужое
                if (File.Exists(Path.Combine(dir, Info.Exe)) ||
                    string.Equals(Path.GetFileName(dir.TrimEnd('\\')), "Dalnefen RP", StringComparison.OrdinalIgnoreCase))
                    DeleteDir(dir);
            }
            // Shortcuts under the current name are removed from all four locations, with each
            // failure ignored.
            foreach (var p in LinkPaths("Dalnefen RP"))
                try { if (File.Exists(p)) File.Delete(p); } catch { }
            if (removeData)
            {
                cb("Удаляю данные…", 0.8, "");
                // The roaming application data folder is deleted only on request; the final throw
                // from DeleteDir is caught here.
                try { DeleteDir(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Dalnefen RP")); }
                catch { }
            }
            // Passing false means a missing key is not an error, so uninstalling twice does not
            // throw at this step.
            using (var root = Root()) root.DeleteSubKeyTree(Info.RegKey, false);
            cb("Готово", 1, "");
        }

        /// <summary>
        /// The "0" format rounds to whole megabytes; for example, 1,572,864 bytes is 1.5 and shows
        /// as "2 МБ".
        /// </summary>
        public static string Mb(long b) { return (b / 1048576.0).ToString("0") + " МБ"; }

        /// <summary>
        /// Normalizes first, so a parent folder resolves to the same place Install used. The shell
        /// starts the exe with its own folder as working directory.
        /// </summary>
        public static void Launch(string dir)
        {
            dir = Normalize(dir);
            var exe = Path.Combine(dir, Info.Exe);
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exe) });
        }
    }
}
