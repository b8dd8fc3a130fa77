/*
 * The kiosk exam window that Program runs once the check screen allows it: borderless and topmost
 * over the primary screen, a slim top bar with the school name and an exit button, and the rest a
 * WebView2 control on the school's TargetUrl. Every other screen gets a SecondaryMonitorBlockerForm
 * while the exam is open. Strict mode keeps navigation on the school's host, and only the proctor
 * password closes the window, clearing the login session when ClearSessionOnExit asks for it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace RenneTro.Exambro
{
    public class ExamBrowserForm : Form
    {
        private ExamConfig config;
        private WebView2 webView;
        private List<SecondaryMonitorBlockerForm> blockers = new List<SecondaryMonitorBlockerForm>();
        /// <summary>
        /// Set only by the exit button after the right password; until then every close is refused.
        /// </summary>
        private bool exitAllowed = false;

        public ExamBrowserForm(ExamConfig config)
        {
            this.config = config;
            InitializeUI();
        }

        private void InitializeUI()
        {
            this.Text = "RenneTro ExamBrowser v2.0 — " + config.SchoolName;
            this.FormBorderStyle = FormBorderStyle.None;
            this.StartPosition = FormStartPosition.Manual;
            this.Bounds = Screen.PrimaryScreen.Bounds;
            this.TopMost = true;
            this.BackColor = Color.FromArgb(15, 23, 42);
            this.ForeColor = Color.White;

            // Added before the top bar, so the bar docks first and the page fills the rest.
            webView = new WebView2();
            webView.Dock = DockStyle.Fill;
            this.Controls.Add(webView);

            Panel pnlTop = new Panel();
            pnlTop.Dock = DockStyle.Top;
            pnlTop.Height = 40;
            pnlTop.BackColor = Color.FromArgb(16, 35, 68);
            this.Controls.Add(pnlTop);

            Label lblSchool = new Label();
            lblSchool.Text = config.SchoolName;
            lblSchool.Font = new Font("Segoe UI", 11f, FontStyle.Bold);
            lblSchool.ForeColor = Color.White;
            lblSchool.AutoSize = true;
            lblSchool.Location = new Point(14, 9);
            pnlTop.Controls.Add(lblSchool);

            Button btnExit = new Button();
            btnExit.Text = "Keluar";
            btnExit.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            btnExit.BackColor = Color.FromArgb(220, 38, 38);
            btnExit.ForeColor = Color.White;
            btnExit.FlatStyle = FlatStyle.Flat;
            btnExit.FlatAppearance.BorderSize = 0;
            btnExit.Dock = DockStyle.Right;
            btnExit.Width = 105;
            btnExit.Cursor = Cursors.Hand;
            btnExit.Click += BtnExit_Click;
            pnlTop.Controls.Add(btnExit);
        }

        protected override async void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            foreach (Screen screen in Screen.AllScreens)
            {
                if (screen.Primary) continue;
                var blocker = new SecondaryMonitorBlockerForm(screen);
                blockers.Add(blocker);
                blocker.Show();
            }

            await webView.EnsureCoreWebView2Async(null);
            webView.CoreWebView2.NavigationStarting += CoreWebView2_NavigationStarting;
            webView.CoreWebView2.Navigate(config.TargetUrl);
        }

        /// <summary>
        /// In strict mode a navigation, redirects included, may only reach the TargetUrl's host or
        /// a host that ConfigManager accepts as a school server.
        /// </summary>
        private void CoreWebView2_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            if (!config.StrictTkaMode || ConfigManager.IsSafeSchoolHost(e.Uri)) return;
            Uri target, next;
            bool sameHost = Uri.TryCreate(config.TargetUrl, UriKind.Absolute, out target) &&
                            Uri.TryCreate(e.Uri, UriKind.Absolute, out next) &&
                            string.Equals(target.Host, next.Host, StringComparison.OrdinalIgnoreCase);
            e.Cancel = !sameHost;
        }

        private void BtnExit_Click(object sender, EventArgs e)
        {
            using (Form authForm = new Form())
            {
                authForm.Width = 400; authForm.Height = 195; authForm.FormBorderStyle = FormBorderStyle.FixedDialog;
                authForm.Text = "Otentikasi Pengawas / Keluar Ujian";
                authForm.StartPosition = FormStartPosition.CenterScreen; authForm.TopMost = true;
                authForm.BackColor = Color.FromArgb(15, 23, 42); authForm.ForeColor = Color.White;

                Label lbl = new Label() { Left = 20, Top = 18, Text = "Masukkan Password Pengawas untuk Keluar dari Ujian:", Width = 350, ForeColor = Color.White };
                TextBox tb = new TextBox() { Left = 20, Top = 48, Width = 345, PasswordChar = '*', Font = new Font("Segoe UI", 11f) };
                Button btnOk = new Button() { Text = "Keluar", Left = 245, Width = 120, Top = 98, Height = 36, BackColor = Color.FromArgb(220, 38, 38), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, DialogResult = DialogResult.OK };
                Button btnCancel = new Button() { Text = "Batal", Left = 20, Width = 100, Top = 98, Height = 36, BackColor = Color.FromArgb(71, 85, 105), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, DialogResult = DialogResult.Cancel };

                authForm.Controls.AddRange(new Control[] { lbl, tb, btnOk, btnCancel });
                authForm.AcceptButton = btnOk; authForm.CancelButton = btnCancel;
                authForm.Shown += (s, ev) => tb.Focus();

                if (authForm.ShowDialog(this) != DialogResult.OK) return;
                if (tb.Text.Trim() != config.ExitPassword)
                {
                    MessageBox.Show(this, "Password pengawas salah!", "Akses Ditolak", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }

            if (config.ClearSessionOnExit && webView.CoreWebView2 != null)
            {
                webView.CoreWebView2.CookieManager.DeleteAllCookies();
            }
            exitAllowed = true;
            this.Close();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Alt+F4, the window manager or any other close waits for the proctor password.
            if (!exitAllowed) e.Cancel = true;
            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            foreach (var blocker in blockers) blocker.Close();
            base.OnFormClosed(e);
        }
    }
}
