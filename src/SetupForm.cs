/*
 * The setup window, its controls built in code. Page 0 asks for the install folder and options, or
 * in uninstall mode whether to remove the user's settings too; page 1 shows progress while
 * Installer works off the UI thread; page 2 shows the result. Render saves one page as a PNG.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ManydocksSetup {
    internal class SetupForm : Form {
        private readonly string dir;
        private readonly bool uninstall;
        private readonly Panel[] pages = { new Panel(), new Panel(), new Panel() };
        private readonly TextBox folder = new TextBox();
        private readonly CheckBox autostart = new CheckBox { Text = "Start " + Program.Name + " when I sign in", Checked = true };
        private readonly CheckBox desktop = new CheckBox { Text = "Create a desktop shortcut", Checked = true };
        private readonly CheckBox removeData = new CheckBox { Text = "Also remove my settings" };
        private readonly Label status = new Label();
        private readonly ProgressBar bar = new ProgressBar();
        private readonly Label result = new Label();

        internal SetupForm(string dir, bool uninstall) {
            this.dir = dir;
            this.uninstall = uninstall;
            string nameVersion = Program.Name + " " + Program.Version;
            Text = nameVersion + (uninstall ? " Uninstall" : " Setup");
            ClientSize = new Size(460, 200);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;

            var go = new Button { Text = uninstall ? "Uninstall" : "Install" };
            go.Click += (s, e) => Run();
            var cancel = new Button { Text = "Cancel" };
            cancel.Click += (s, e) => Close();
            var close = new Button { Text = "Close" };
            close.Click += (s, e) => Close();
            if (uninstall) {
                Add(0, new Label { Text = "This removes " + nameVersion + " from:" }, 20, 20);
                Add(0, new Label { Text = dir }, 20, 50);
                Add(0, removeData, 20, 85);
                status.Text = "Removing " + Program.Name + "…";
                result.Text = Program.Name + " was removed.";
            } else {
                Add(0, new Label { Text = nameVersion + " will be installed in:" }, 20, 20);
                folder.Text = dir;
                // Install is enabled only while the folder is not blank.
                folder.TextChanged += (s, e) => go.Enabled = folder.Text.Trim().Length > 0;
                Add(0, folder, 20, 45);
                Add(0, autostart, 20, 80);
                Add(0, desktop, 20, 105);
                status.Text = "Installing " + Program.Name + "…";
                result.Text = nameVersion + " is installed.";
            }
            Add(0, go, 270, 155);
            Add(0, cancel, 360, 155);
            Add(1, status, 20, 40);
            Add(1, bar, 20, 75);
            Add(2, result, 20, 40);
            Add(2, close, 360, 155);
            foreach (var p in pages) { p.Dock = DockStyle.Fill; Controls.Add(p); }
            ShowPage(0);
        }

        private void Add(int page, Control c, int x, int y) {
            c.Location = new Point(x, y);
            // Buttons keep their size; every other control spans the page.
            if (!(c is Button)) c.Width = 420;
            pages[page].Controls.Add(c);
        }

        private void ShowPage(int page) {
            for (int i = 0; i < pages.Length; i++) pages[i].Visible = i == page;
        }

        private async void Run() {
            ShowPage(1);
            // Controls are read here, on the UI thread; progress comes back to it through BeginInvoke.
            string path = folder.Text;
            bool start = autostart.Checked, link = desktop.Checked, data = removeData.Checked;
            Action<int, string> progress = (percent, text) => BeginInvoke((Action)(() => { bar.Value = percent; status.Text = text; }));
            string err = await Task.Run(() => uninstall ? Installer.Uninstall(dir, data, true)
                : Installer.Install(path, start, link, true, true, progress));
            if (err != null) result.Text = err;
            ShowPage(2);
        }

        internal static void Render(string path, int page, bool uninstall) {
            using (var f = new SetupForm(Program.DefaultDir, uninstall)) {
                f.ShowPage(page);
                f.Show();
                // Control.DrawToBitmap leaves out child controls under Mono, so the painted window
                // is copied from the screen.
                for (int i = 0; i < 20; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(25); }
                using (var bmp = new Bitmap(f.Width, f.Height)) {
                    using (var g = Graphics.FromImage(bmp)) g.CopyFromScreen(f.Location, Point.Empty, f.Size);
                    bmp.Save(path, ImageFormat.Png);
                }
            }
        }
    }
}
