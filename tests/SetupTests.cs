/*
 * Tests of the setup's jobs: the silent install and uninstall run as the built exe, the way users
 * run them; the registration rule of Installer.Uninstall; --render; and the uninstall window.
 * They share the registry and the environment, so they run one at a time.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ManydocksSetup;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ManydocksSetup.Tests {
    /// <summary>
    /// Tests that drive the built exe through Run, the registration rule through
    /// Installer.Uninstall and the window through SetupForm; each test makes its own folders with
    /// TempDir and removes what it made in a finally block.
    /// </summary>
    public class SetupTests {
        /// <summary>
        /// Starts exe, or the setup assembly when exe is null, with args; reads all of standard
        /// output before waiting, then asserts the exit code and returns the trimmed output.
        /// </summary>
        private static string Run(string args, int exitCode, string exe = null) {
            var psi = new ProcessStartInfo(exe ?? typeof(Program).Assembly.Location, args) { UseShellExecute = false, RedirectStandardOutput = true };
            using (var p = Process.Start(psi)) {
                string output = p.StandardOutput.ReadToEnd().Trim();
                p.WaitForExit();
                Assert.Equal(exitCode, p.ExitCode);
                return output;
            }
        }

        /// <summary>
        /// Only builds a unique path and creates nothing, so each test creates the folder itself or
        /// lets the install do it.
        /// </summary>
        private static string TempDir() {
            return Path.Combine(Path.GetTempPath(), "ManydocksTest-" + Guid.NewGuid().ToString("N"));
        }

        [Fact]
        public void SilentInstallCopiesThePayloadAndTheUninstaller() {
            string dir = TempDir();
            try {
                // --no-register keeps this run out of the registry; the expected output names the
                // version and the folder.
                Assert.Equal("installed " + Program.Version + " to " + dir, Run("--silent --no-register --dir " + dir, 0));
                Assert.True(File.Exists(Path.Combine(dir, "Manydocks.exe")));
                Assert.True(File.Exists(Path.Combine(dir, "docs", "readme.txt")));
                Assert.True(File.Exists(Path.Combine(dir, "Uninstall.exe")));
            } finally { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
        }

        [Fact]
        public void SilentUninstallRemovesTheFolder() {
            string dir = TempDir();
            Run("--silent --no-register --dir " + dir, 0);
            Assert.Equal("uninstalled " + dir, Run("--silent-uninstall --dir " + dir, 0));
            Assert.False(Directory.Exists(dir));
            // The registered quiet command runs the installed Uninstall.exe, which hands the work to
            // a copy in Temp so that its own file does not keep the folder.
            string tmp = TempDir(), old = Environment.GetEnvironmentVariable("TMPDIR");
            // Second round: reinstall into the same folder, then run the installed Uninstall.exe
            // instead of the setup assembly.
            Run("--silent --no-register --dir " + dir, 0);
            Directory.CreateDirectory(tmp);
            // Path.GetTempPath reads TMPDIR on Unix-like systems, so the copy lands in tmp, where
            // the test can count it.
            Environment.SetEnvironmentVariable("TMPDIR", tmp);
            try {
                Assert.Equal("uninstalled " + dir, Run("--silent-uninstall --dir " + dir, 0, Path.Combine(dir, "Uninstall.exe")));
                Assert.False(Directory.Exists(dir));
                // After the folder is gone, exactly one ManydocksUninstall-*.exe copy must remain
                // in tmp.
                Assert.Single(Directory.GetFiles(tmp, "ManydocksUninstall-*.exe"));
            } finally {
                // Setting old back, even when it is null, leaves the environment as it was before
                // the test.
                Environment.SetEnvironmentVariable("TMPDIR", old);
                Directory.Delete(tmp, true);
            }
        }

        [Fact]
        public void InstallIntoAFileFailsWithAMessage() {
            // GetTempFileName creates an empty file, so --dir names a file where a folder is
            // expected, and the install must exit 1.
            string file = Path.GetTempFileName();
            try {
                Assert.StartsWith("Couldn't install", Run("--silent --no-register --dir " + file, 1));
            } finally { File.Delete(file); }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void UninstallRemovesTheRunValueOnlyWhenItNamesTheFolder(bool ours) {
            string dir = TempDir();
            Directory.CreateDirectory(dir);
            // When ours is false, the Run value points into another, never-created folder, so
            // Uninstall must leave the value alone.
            string run = "\"" + Path.Combine(ours ? dir : TempDir(), "Manydocks.exe") + "\"";
            try {
                using (var k = Registry.CurrentUser.CreateSubKey(Program.RunKey)) k.SetValue(Program.Name, run);
                using (var k = Registry.CurrentUser.CreateSubKey(Program.UninstallKey)) k.SetValue("InstallLocation", dir);
                Assert.Null(Installer.Uninstall(dir, false, true));
                // GetValue gives null once the value is deleted; the uninstall key and the folder
                // go in both cases.
                using (var k = Registry.CurrentUser.OpenSubKey(Program.RunKey)) Assert.Equal(ours ? null : run, k.GetValue(Program.Name));
                Assert.Null(Registry.CurrentUser.OpenSubKey(Program.UninstallKey));
                Assert.False(Directory.Exists(dir));
            } finally {
                // Passing false means no exception if Uninstall already deleted the value.
                using (var k = Registry.CurrentUser.CreateSubKey(Program.RunKey)) k.DeleteValue(Program.Name, false);
            }
        }

        [Theory]
        [InlineData("0")]
        [InlineData("2 uninstall")]
        public void RenderWritesAPicture(string page) {
            string png = Path.GetTempFileName();
            try {
                // The page argument is handed over as it stands, for example "0" or "2 uninstall".
                Run("--render " + png + " " + page, 0);
                using (var bmp = new Bitmap(png)) {
                    Color first = bmp.GetPixel(0, 0);
                    // A picture of one flat colour would show nothing painted, so the test needs
                    // at least one pixel that differs from the top-left one.
                    Assert.Contains(Enumerable.Range(0, bmp.Width * bmp.Height), i => bmp.GetPixel(i % bmp.Width, i / bmp.Width) != first);
                }
            } finally { File.Delete(png); }
        }

        [Fact]
        public void UninstallWindowRemovesTheFolderAndTheSettings() {
            // xdg becomes XDG_DATA_HOME, so the settings folder the uninstall deletes lies under a
            // folder the test owns.
            string dir = TempDir(), xdg = TempDir();
            string old = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", xdg);
            try {
                Directory.CreateDirectory(Path.Combine(xdg, Program.Name));
                // By the form's argument order, autostart and shortcut are off here, and no
                // progress callback is given.
                Assert.Null(Installer.Install(dir, false, false, false, false, null));
                using (var form = new SetupForm(dir, true)) {
                    form.Show();
                    // The form's direct children are the three page panels, so one level of
                    // SelectMany reaches every control by its text.
                    var all = form.Controls.Cast<Control>().SelectMany(p => p.Controls.Cast<Control>()).ToList();
                    ((CheckBox)all.Single(c => c.Text == "Also remove my settings")).Checked = true;
                    ((Button)all.Single(c => c.Text == "Uninstall")).PerformClick();
                    var close = all.Single(c => c.Text == "Close");
                    // Run is async void, so PerformClick returns before the work ends; this loop
                    // pumps messages until Close's page shows, giving up after 30 seconds.
                    for (var t = Stopwatch.StartNew(); !close.Parent.Visible && t.Elapsed.TotalSeconds < 30; ) Application.DoEvents();
                    Assert.True(close.Parent.Visible);
                }
                Assert.False(Directory.Exists(dir));
                Assert.False(Directory.Exists(Path.Combine(xdg, Program.Name)));
            } finally {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", old);
                if (Directory.Exists(xdg)) Directory.Delete(xdg, true);
            }
        }
    }
}
