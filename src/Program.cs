/*
 * Drives a per-user setup from the running executable and its embedded resources. Main reads the
 * command-line flags and either runs Installer.Install or Installer.Uninstall without a window,
 * reporting through the console and exit code, or shows SetupForm. The path properties build the
 * install, data and shortcut locations from the current user's special folders. Files to install
 * are the manifest resources whose names start with "payload/", read through Payload and Text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace ManydocksSetup {
    internal static class Program {
        internal const string Name = "Manydocks";
        internal const string Publisher = "ZenlaNex";
        internal const string UninstallKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Manydocks";
        internal const string RunKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";

        /// <summary>
        /// Read again from the embedded version.txt resource on every access, with surrounding
        /// whitespace and newlines trimmed.
        /// </summary>
        internal static string Version { get { return Text("version.txt").Trim(); } }
        internal static string DefaultDir {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", Name); }
        }
        internal static string DataDir {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Name); }
        }
        internal static string StartMenuLink {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Manydocks.lnk"); }
        }
        internal static string DesktopLink {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Manydocks.lnk"); }
        }

        [STAThread]
        private static int Main(string[] args) {
            var argList = new List<string>(args);
            Func<string, bool> has = f => argList.Contains(f);
            // The argument after --dir is used only if one follows it, so a trailing --dir falls
            // back to DefaultDir; for example "--silent --dir D:\x" installs to D:\x.
            string dir = argList.IndexOf("--dir") >= 0 && argList.IndexOf("--dir") + 1 < argList.Count
                ? argList[argList.IndexOf("--dir") + 1] : DefaultDir;

            if (has("--silent")) {
                // Autostart, desktop shortcut and registration default to on, and each --no-* flag
                // turns one off; running copies are not closed and no progress callback is given.
                string err = Installer.Install(dir, !has("--no-autostart"), !has("--no-shortcut"), false, !has("--no-register"), null);
                Console.WriteLine(err ?? ("installed " + Version + " to " + dir));
                // Exit code 0 means Installer returned null, and 1 means it returned a message,
                // which was printed instead of the success line.
                return err == null ? 0 : 1;
            }
            if (has("--silent-uninstall")) {
                string me = Assembly.GetExecutingAssembly().Location;
                // Run from inside dir (the registered quiet command), this file would stay locked and
                // the folder could not be removed, so a copy in Temp does the work and prints the result.
                if (!has("--from-temp") && me.StartsWith(Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) {
                    string tmp = Path.Combine(Path.GetTempPath(), "ManydocksUninstall-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".exe");
                    File.Copy(me, tmp, true);
                    Process.Start(new ProcessStartInfo(tmp, "--silent-uninstall --from-temp --dir \"" + dir + "\"" + (has("--no-register") ? " --no-register" : "")) { UseShellExecute = false });
                    return 0;
                }
                string err = Installer.Uninstall(dir, false, !has("--no-register"));
                Console.WriteLine(err ?? ("uninstalled " + dir));
                return err == null ? 0 : 1;
            }

            // Set only after the console branches and before any form is created, because both
            // calls must precede the first window.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            if (has("--render")) {
                int k = argList.IndexOf("--render");
                SetupForm.Render(argList[k + 1], int.Parse(argList[k + 2]), has("uninstall"));
                return 0;
            }
            if (has("--uninstall")) {
                string me = Assembly.GetExecutingAssembly().Location;
                if (!has("--from-temp")) {    // re-exec from Temp so the folder can be removed
                    string tmp = Path.Combine(Path.GetTempPath(), "ManydocksUninstall-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".exe");
                    File.Copy(me, tmp, true);
                    // The relaunch passes the folder of the current executable as --dir, not the
                    // parsed dir, and this process returns at once so it exits and releases its
                    // own file.
                    Process.Start(new ProcessStartInfo(tmp, "--uninstall --from-temp --dir \"" + Path.GetDirectoryName(me) + "\"") { UseShellExecute = false });
                    return 0;
                }
                Application.Run(new SetupForm(dir, true));
                return 0;
            }
            Application.Run(new SetupForm(dir, false));
            return 0;
        }

        internal static Stream Payload(string name) {
            return Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
        }
        internal static string Text(string name) {
            using (var s = Payload(name)) using (var r = new StreamReader(s)) return r.ReadToEnd();
        }
        internal static IEnumerable<string> PayloadFiles() {
            // Ordinal, case-sensitive prefix match, so only resource names beginning exactly with
            // "payload/" are installed.
            return Assembly.GetExecutingAssembly().GetManifestResourceNames().Where(n => n.StartsWith("payload/", StringComparison.Ordinal));
        }
    }
}
