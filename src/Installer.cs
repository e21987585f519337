/*
 * Performs the file and registry work for setup and removal. Install copies the payload resources
 * into the target folder, copies the running executable there as Uninstall.exe and, when register
 * is set, writes shortcuts, the Run value and the uninstall entry under HKEY_CURRENT_USER;
 * Uninstall reverses these steps. Both return null on success or a readable message for the
 * expected failures. CloseRunning stops the app's processes first so their files can be replaced
 * or deleted.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace ManydocksSetup {
    internal static class Installer {
        /// <summary>
        /// A null onlyIn closes every process with either name; otherwise only those whose
        /// executable lies inside that folder.
        /// </summary>
        internal static void CloseRunning(string onlyIn) {
            foreach (var p in Process.GetProcessesByName(Program.Name).Concat(
                     Process.GetProcessesByName("JunoVoice"))) {
                // Reading MainModule can throw for processes this user cannot inspect, and the
                // empty catch simply skips those processes.
                try {
                    if (onlyIn != null) {
                        string path = p.MainModule.FileName;
                        // The trailing backslash keeps C:\App from matching a process in C:\App2.
                        if (!path.StartsWith(Path.GetFullPath(onlyIn).TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)) continue;
                    }
                    if (p.MainWindowHandle != IntPtr.Zero) p.CloseMainWindow();
                    // A polite close request gets 6 seconds before Kill, and the second wait gives
                    // a killed process time to finish exiting.
                    if (!p.WaitForExit(6000)) p.Kill();
                    p.WaitForExit(3000);
                } catch { }
            }
            System.Threading.Thread.Sleep(500);
        }

        internal static string Install(string dir, bool autostart, bool desktop, bool closeRunning, bool register, Action<int, string> progress) {
            try {
                if (closeRunning) { progress?.Invoke(5, "Closing " + Program.Name + "…"); CloseRunning(null); }
                Directory.CreateDirectory(dir);
                // Materialized so the file count is known for the progress percentage.
                var names = Program.PayloadFiles().ToList();
                long total = 0; int i = 0;
                foreach (string res in names) {
                    // For example the resource "payload/sub/a.dll" becomes the relative path
                    // sub\a.dll under dir.
                    string rel = res.Substring("payload/".Length).Replace('/', Path.DirectorySeparatorChar);
                    string dest = Path.Combine(dir, rel);
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    // Copying spans 10 to 85 percent: with 4 files the steps report 10, 28, 47 and
                    // 66. Math.Max prevents division by zero when there is no payload.
                    progress?.Invoke(10 + 75 * i / Math.Max(1, names.Count), "Copying " + rel);
                    // An IOException on attempts 0 to 9 waits 500 ms and retries, so a locked file
                    // gets 11 tries; the last failure reaches the IOException handler below.
                    for (int attempt = 0; ; attempt++) {
                        try {
                            // Bytes written are summed here for EstimatedSize.
                            using (var src = Program.Payload(res)) using (var dst = File.Create(dest)) { src.CopyTo(dst); total += dst.Length; }
                            break;
                        } catch (IOException) when (attempt < 10) {
                            System.Threading.Thread.Sleep(500);
                        }
                    }
                    i++;
                }
                string exe = Path.Combine(dir, Program.Name + ".exe");
                string uninstall = Path.Combine(dir, "Uninstall.exe");
                // The setup executable itself becomes the uninstaller, so the --uninstall command
                // recorded below reruns this program.
                File.Copy(System.Reflection.Assembly.GetExecutingAssembly().Location, uninstall, true);

                progress?.Invoke(88, "Creating shortcuts…");
                // Without register, files are still copied but no shortcuts or registry values are
                // touched.
                if (register) {
                    Shortcut(Program.StartMenuLink, exe, dir);
                    // Turning the desktop option off removes a shortcut left by an earlier
                    // install.
                    if (desktop) Shortcut(Program.DesktopLink, exe, dir); else TryDelete(Program.DesktopLink);
                    // The path is quoted so folders with spaces start correctly; DeleteValue with
                    // false does not throw when no value exists.
                    using (var run = Registry.CurrentUser.CreateSubKey(Program.RunKey))
                        if (autostart) run.SetValue(Program.Name, "\"" + exe + "\"");
                        else run.DeleteValue(Program.Name, false);
                    using (var k = Registry.CurrentUser.CreateSubKey(Program.UninstallKey)) {
                        k.SetValue("DisplayName", Program.Name);
                        k.SetValue("DisplayVersion", Program.Version);
                        k.SetValue("Publisher", Program.Publisher);
                        k.SetValue("InstallLocation", dir);
                        k.SetValue("DisplayIcon", exe + ",0");
                        k.SetValue("UninstallString", "\"" + uninstall + "\" --uninstall");
                        k.SetValue("QuietUninstallString", "\"" + uninstall + "\" --silent-uninstall --dir \"" + dir + "\"");
                        // Stored in kilobytes: 5,242,880 bytes gives 5120.
                        k.SetValue("EstimatedSize", (int)(total / 1024), RegistryValueKind.DWord);
                        k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                        k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                        k.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
                        k.SetValue("URLInfoAbout", "https://manydocks.example/");
                        k.SetValue("HelpLink", "https://manydocks.example/");
                    }
                }
                progress?.Invoke(100, "Done");
                return null;
            } catch (UnauthorizedAccessException e) {
                return "Couldn't write the program files: " + e.Message;
            } catch (IOException e) {
                return "Couldn't install (is " + Program.Name + " still running?): " + e.Message;
            }
        }

        internal static string Uninstall(string dir, bool removeData, bool register) {
            try {
                // Only processes running from this folder are closed.
                CloseRunning(dir);
                if (register) {
                    using (var run = Registry.CurrentUser.OpenSubKey(Program.RunKey, true)) {
                        string s = run == null ? null : run.GetValue(Program.Name) as string;
                        // The Run value is removed only if it mentions this folder, so autostart
                        // for another install location stays.
                        if (s != null && s.IndexOf(dir, StringComparison.OrdinalIgnoreCase) >= 0) run.DeleteValue(Program.Name, false);
                    }
                    TryDelete(Program.StartMenuLink);
                    TryDelete(Program.DesktopLink);
                    Registry.CurrentUser.DeleteSubKeyTree(Program.UninstallKey, false);
                }
                // Up to 10 delete attempts with a 500 ms pause after each failure, stopping as
                // soon as the folder is gone.
                for (int attempt = 0; attempt < 10 && Directory.Exists(dir); attempt++) {
                    try { Directory.Delete(dir, true); }
                    catch (IOException) { System.Threading.Thread.Sleep(500); }
                    catch (UnauthorizedAccessException) { System.Threading.Thread.Sleep(500); }
                }
                // Data is removed only on request; the silent uninstall always passes false.
                if (removeData && Directory.Exists(Program.DataDir)) Directory.Delete(Program.DataDir, true);
                // Leftover files give a message rather than an exception, which the silent path
                // reports with exit code 1.
                return Directory.Exists(dir) ? ("Some files are still in use and stay in " + dir + " until you delete them.") : null;
            } catch (Exception e) {
                return "Couldn't remove everything: " + e.Message;
            }
        }

        private static void Shortcut(string link, string target, string workDir) {
            // The shortcut's folder is created first so Save has a place to write.
            Directory.CreateDirectory(Path.GetDirectoryName(link));
            // late-bound WScript.Shell so no COM reference/interop needed
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            object shell = Activator.CreateInstance(t);
            try {
                dynamic sc = ((dynamic)shell).CreateShortcut(link);
                sc.TargetPath = target;
                sc.WorkingDirectory = workDir;
                sc.IconLocation = target + ",0";
                sc.Description = "Floating dock for Windows";
                sc.Save();
                // Both COM objects are released explicitly, and the shell is released in finally
                // even when the shortcut fails.
                System.Runtime.InteropServices.Marshal.ReleaseComObject(sc);
            } finally { System.Runtime.InteropServices.Marshal.ReleaseComObject(shell); }
        }

        private static void TryDelete(string path) {
            // Missing files are skipped and deletion errors are ignored.
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }
    }
}
