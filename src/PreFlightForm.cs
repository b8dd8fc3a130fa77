/*
 * Shows a pre-exam readiness screen that runs five environment checks on a background worker and
 * paints each result into a fixed row of status labels. Only after that does it enable the start
 * button or start an auto-launch countdown. The form never launches anything itself: it sets
 * ShouldLaunchExam and closes, and the caller reads that flag and ResultingConfig afterwards.
 * Scans, the kill action and the settings dialog all lead back into RunDiagnosticsAsync, which
 * isScanning guards, and every action that could launch or change settings first stops the
 * auto-launch timer. The static settings dialog can check the proctor password, then edits the
 * ExamConfig in place and saves it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.IO;

namespace RenneTro.Exambro
{
    /// <summary>
    /// PreFlightForm v2.0 (Smart School Presets & TKA Fortress Guard):
    /// - Integrated Multi-School Preset Selector / URL & IP Parser.
    /// - System readiness dashboard for multi-school deployment.
    /// </summary>
    public class PreFlightForm : Form
    {
        /// <summary>
        /// The header labels show this config, the server check reads it, and the settings dialog
        /// writes into it through applyToCfg.
        /// </summary>
        private ExamConfig config;
        /// <summary>
        /// Only the start button or the auto-launch timer sets this, just before closing. Closing
        /// any other way, such as the exit button or the window close box, leaves it false, so the
        /// caller can tell a launch from an exit.
        /// </summary>
        public bool ShouldLaunchExam { get; private set; }
        /// <summary>
        /// Returns the config this form holds: the one passed to the constructor, plus any changes
        /// made through the settings dialog.
        /// </summary>
        public ExamConfig ResultingConfig { get { return config; } }

        // UI Elements
        private Label lblSchoolName;
        private Label lblSchoolUrl;
        private Label lblSecurityBadge;
        /// <summary>
        /// Indexed 0 to 4 in the same order as checkNames and the SetCheckRow calls in the
        /// completion handler. The size 5 must match both of those.
        /// </summary>
        private Label[] lblStatusIcons = new Label[5];
        private Label[] lblStatusTexts = new Label[5];
        private TextBox txtForbiddenDetails;
        private Button btnKillForbidden;
        private Button btnRefresh;
        private Button btnSwitchSchool;
        private Button btnStartExam;
        private Button btnClose;

        /// <summary>
        /// Non-null only while a countdown is running; StopAutoTimer disposes it and sets it back
        /// to null.
        /// </summary>
        private Timer autoLaunchTimer;
        /// <summary>
        /// The completion handler overwrites this with 1 right before each countdown starts, so
        /// this initial value is never used for a countdown.
        /// </summary>
        private int autoCountdown = 2;
        private bool allChecksPassed = false;
        /// <summary>
        /// Set when a scan starts and cleared in the completion handler. While a worker is running,
        /// a second scan request is ignored instead of starting a parallel scan.
        /// </summary>
        private bool isScanning = false;
        /// <summary>
        /// Set when settings change while a scan runs: that scan probed the old settings, so its
        /// completion shows nothing and starts a new scan instead.
        /// </summary>
        private bool rescanPending = false;
        /// <summary>
        /// True while the settings dialog is open, so a scan that completes under it starts no
        /// countdown.
        /// </summary>
        private bool settingsOpen = false;

        public PreFlightForm(ExamConfig initialConfig)
        {
            this.config = initialConfig;
            ShouldLaunchExam = false;
            InitializeUI();
            // InitializeUI has to run first because RunDiagnosticsAsync writes into the labels and
            // buttons it creates. The scan starts straight from the constructor.
            RunDiagnosticsAsync();
        }

        private void InitializeUI()
        {
            this.Text = "RenneTro ExamBrowser v2.0 — Pemeriksaan Sistem TKA";
            this.Size = new Size(760, 620);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.BackColor = Color.FromArgb(15, 23, 42);
            this.ForeColor = Color.White;

            // Any failure while loading the icon is swallowed, so a missing or unreadable file
            // only leaves the default window icon.
            try
            {
                // Load icon from file beside the executable
                string icoPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app.ico");
                if (File.Exists(icoPath)) this.Icon = new Icon(icoPath);
            }
            catch { }

            // 1. Header Panel
            Panel pnlHeader = new Panel();
            pnlHeader.Dock = DockStyle.Top;
            pnlHeader.Height = 76;
            pnlHeader.BackColor = Color.FromArgb(16, 35, 68);
            this.Controls.Add(pnlHeader);

            // Add logo image inside header panel
            try
            {
                string logoPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app_icon.png");
                // The logo is optional. Without the file, the title stays at x 78 and the 46-pixel
                // space at x 20 is left empty.
                if (File.Exists(logoPath))
                {
                    PictureBox picLogo = new PictureBox();
                    picLogo.Image = Image.FromFile(logoPath);
                    picLogo.SizeMode = PictureBoxSizeMode.Zoom;
                    picLogo.Size = new Size(46, 46);
                    picLogo.Location = new Point(20, 15);
                    pnlHeader.Controls.Add(picLogo);
                }
            }
            catch { }

            Label lblTitle = new Label();
            lblTitle.Text = "RENNETRO EXAMBROWSER v2.0";
            lblTitle.Font = new Font("Segoe UI", 14f, FontStyle.Bold);
            lblTitle.ForeColor = Color.White;
            lblTitle.AutoSize = true;
            lblTitle.Location = new Point(78, 14);
            pnlHeader.Controls.Add(lblTitle);

            Label lblSub = new Label();
            lblSub.Text = "Keamanan Kiosk Setara TKA • Mudah Dikonfigurasi di Banyak Sekolah";
            lblSub.Font = new Font("Segoe UI", 9.5f, FontStyle.Regular);
            lblSub.ForeColor = Color.FromArgb(147, 197, 253);
            lblSub.AutoSize = true;
            lblSub.Location = new Point(79, 42);
            pnlHeader.Controls.Add(lblSub);

            lblSecurityBadge = new Label();
            // RunDiagnosticsAsync recomputes the badge text too, because the settings dialog can
            // switch strict mode.
            lblSecurityBadge.Text = config.StrictTkaMode ? "MODE: TKA KETAT" : "MODE: STANDAR";
            lblSecurityBadge.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            lblSecurityBadge.BackColor = Color.FromArgb(21, 89, 214);
            lblSecurityBadge.ForeColor = Color.White;
            lblSecurityBadge.TextAlign = ContentAlignment.MiddleCenter;
            lblSecurityBadge.Size = new Size(130, 26);
            lblSecurityBadge.Location = new Point(600, 25);
            pnlHeader.Controls.Add(lblSecurityBadge);

            // 2. Core Identity & Multi-School Panel
            Panel pnlIdentity = new Panel();
            pnlIdentity.BackColor = Color.FromArgb(30, 41, 59);
            pnlIdentity.Location = new Point(22, 92);
            pnlIdentity.Size = new Size(700, 78);
            this.Controls.Add(pnlIdentity);

            Label lblIdentityTitle = new Label();
            lblIdentityTitle.Text = "SEKOLAH / SERVER TUJUAN AKTIF:";
            lblIdentityTitle.Font = new Font("Segoe UI", 8f, FontStyle.Bold);
            lblIdentityTitle.ForeColor = Color.FromArgb(148, 163, 184);
            lblIdentityTitle.AutoSize = true;
            lblIdentityTitle.Location = new Point(14, 10);
            pnlIdentity.Controls.Add(lblIdentityTitle);

            lblSchoolName = new Label();
            lblSchoolName.Text = config.SchoolName;
            lblSchoolName.Font = new Font("Segoe UI", 12f, FontStyle.Bold);
            lblSchoolName.ForeColor = Color.White;
            lblSchoolName.AutoSize = true;
            lblSchoolName.Location = new Point(14, 28);
            pnlIdentity.Controls.Add(lblSchoolName);

            lblSchoolUrl = new Label();
            lblSchoolUrl.Text = config.TargetUrl;
            lblSchoolUrl.Font = new Font("Consolas", 9.5f, FontStyle.Regular);
            lblSchoolUrl.ForeColor = Color.FromArgb(56, 189, 248);
            lblSchoolUrl.AutoSize = true;
            lblSchoolUrl.Location = new Point(14, 52);
            pnlIdentity.Controls.Add(lblSchoolUrl);

            // Button to switch school with presets
            btnSwitchSchool = new Button();
            btnSwitchSchool.Text = "Ganti Sekolah / Setting";
            btnSwitchSchool.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            btnSwitchSchool.BackColor = Color.FromArgb(21, 89, 214);
            btnSwitchSchool.ForeColor = Color.White;
            btnSwitchSchool.FlatStyle = FlatStyle.Flat;
            btnSwitchSchool.FlatAppearance.BorderSize = 0;
            btnSwitchSchool.Size = new Size(185, 42);
            btnSwitchSchool.Location = new Point(500, 18);
            btnSwitchSchool.Cursor = Cursors.Hand;
            btnSwitchSchool.Click += BtnSwitchSchool_Click;
            pnlIdentity.Controls.Add(btnSwitchSchool);

            // 3. System Integrity Checks Panel
            Panel pnlChecks = new Panel();
            pnlChecks.BackColor = Color.FromArgb(30, 41, 59);
            pnlChecks.Location = new Point(22, 184);
            pnlChecks.Size = new Size(700, 232);
            this.Controls.Add(pnlChecks);

            Label lblChecksTitle = new Label();
            lblChecksTitle.Text = "PEMERIKSAAN KEAMANAN & KESIAPAN PERANGKAT (STANDAR TKA)";
            lblChecksTitle.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            lblChecksTitle.ForeColor = Color.FromArgb(148, 163, 184);
            lblChecksTitle.AutoSize = true;
            lblChecksTitle.Location = new Point(14, 10);
            pnlChecks.Controls.Add(lblChecksTitle);

            string[] checkNames = new string[]
            {
                "1. Sistem Operasi & WebView2 Runtime",
                "2. Anti-Virtual Machine (WMI Hardware Guard)",
                "3. Pemeriksaan Layar Tunggal (Anti Multi-Monitor)",
                "4. Pemindaian Proses Aplikasi Curang / Remote",
                "5. Koneksi & Latensi Server Ujian Sekolah"
            };

            // Each row sits 38 pixels below the one before it, so y runs 36, 74, 112, 150 and 188.
            // The last row ends at 214, inside the 232-pixel panel. In each row the name is at x
            // 14, the badge at x 340 and the detail at x 422.
            for (int i = 0; i < lblStatusIcons.Length; i++)
            {
                int y = 36 + (i * 38);
                Label lblName = new Label();
                lblName.Text = checkNames[i];
                lblName.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
                lblName.ForeColor = Color.FromArgb(226, 232, 240);
                lblName.Size = new Size(320, 26);
                lblName.Location = new Point(14, y);
                pnlChecks.Controls.Add(lblName);

                // Rows start in the yellow pending state, which RunDiagnosticsAsync restores
                // before every scan.
                lblStatusIcons[i] = new Label();
                lblStatusIcons[i].Text = "[ ... ]";
                lblStatusIcons[i].Font = new Font("Consolas", 9f, FontStyle.Bold);
                lblStatusIcons[i].ForeColor = Color.FromArgb(250, 204, 21);
                lblStatusIcons[i].Size = new Size(80, 26);
                lblStatusIcons[i].Location = new Point(340, y);
                pnlChecks.Controls.Add(lblStatusIcons[i]);

                lblStatusTexts[i] = new Label();
                lblStatusTexts[i].Text = "Memeriksa...";
                lblStatusTexts[i].Font = new Font("Segoe UI", 9f, FontStyle.Regular);
                lblStatusTexts[i].ForeColor = Color.FromArgb(148, 163, 184);
                lblStatusTexts[i].Size = new Size(275, 26);
                lblStatusTexts[i].Location = new Point(422, y);
                pnlChecks.Controls.Add(lblStatusTexts[i]);
            }

            // 4. Forbidden Processes Details
            txtForbiddenDetails = new TextBox();
            txtForbiddenDetails.Multiline = true;
            txtForbiddenDetails.ReadOnly = true;
            txtForbiddenDetails.ScrollBars = ScrollBars.Vertical;
            txtForbiddenDetails.BackColor = Color.FromArgb(15, 23, 42);
            txtForbiddenDetails.ForeColor = Color.FromArgb(248, 113, 113);
            txtForbiddenDetails.Font = new Font("Consolas", 8.5f);
            txtForbiddenDetails.BorderStyle = BorderStyle.FixedSingle;
            txtForbiddenDetails.Location = new Point(22, 426);
            txtForbiddenDetails.Size = new Size(490, 74);
            txtForbiddenDetails.Text = "Menunggu hasil pemindaian sistem...";
            this.Controls.Add(txtForbiddenDetails);

            btnKillForbidden = new Button();
            btnKillForbidden.Text = "Tutup Paksa\nAplikasi Terlarang";
            btnKillForbidden.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            btnKillForbidden.BackColor = Color.FromArgb(220, 38, 38);
            btnKillForbidden.ForeColor = Color.White;
            btnKillForbidden.FlatStyle = FlatStyle.Flat;
            btnKillForbidden.FlatAppearance.BorderSize = 0;
            btnKillForbidden.Location = new Point(522, 426);
            btnKillForbidden.Size = new Size(200, 74);
            // Only the completion handler enables this, and only when the scan finds at least one
            // forbidden process. Every new scan disables it again.
            btnKillForbidden.Enabled = false;
            btnKillForbidden.Cursor = Cursors.Hand;
            btnKillForbidden.Click += BtnKillForbidden_Click;
            this.Controls.Add(btnKillForbidden);

            // 5. Footer Action Buttons
            btnClose = new Button();
            btnClose.Text = "Keluar";
            btnClose.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            btnClose.BackColor = Color.FromArgb(71, 85, 105);
            btnClose.ForeColor = Color.White;
            btnClose.FlatStyle = FlatStyle.Flat;
            btnClose.FlatAppearance.BorderSize = 0;
            btnClose.Size = new Size(105, 44);
            btnClose.Location = new Point(22, 518);
            btnClose.Cursor = Cursors.Hand;
            // Closes without setting ShouldLaunchExam, so the caller treats this as an exit.
            btnClose.Click += (s, e) => this.Close();
            this.Controls.Add(btnClose);

            btnRefresh = new Button();
            btnRefresh.Text = "Cek Ulang Sistem";
            btnRefresh.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            btnRefresh.BackColor = Color.FromArgb(51, 65, 85);
            btnRefresh.ForeColor = Color.White;
            btnRefresh.FlatStyle = FlatStyle.Flat;
            btnRefresh.FlatAppearance.BorderSize = 0;
            btnRefresh.Size = new Size(165, 44);
            btnRefresh.Location = new Point(138, 518);
            btnRefresh.Cursor = Cursors.Hand;
            // The timer is stopped first so that a countdown from the previous scan cannot launch
            // while a new scan runs. The scan request itself is ignored if one is already running.
            btnRefresh.Click += (s, e) => {
                StopAutoTimer();
                RunDiagnosticsAsync();
            };
            this.Controls.Add(btnRefresh);

            btnStartExam = new Button();
            btnStartExam.Text = "MASUK UJIAN SEKARANG (MODE KIOSK TKA)";
            btnStartExam.Font = new Font("Segoe UI", 10.5f, FontStyle.Bold);
            btnStartExam.BackColor = Color.FromArgb(16, 185, 129);
            btnStartExam.ForeColor = Color.White;
            btnStartExam.FlatStyle = FlatStyle.Flat;
            btnStartExam.FlatAppearance.BorderSize = 0;
            btnStartExam.Size = new Size(406, 44);
            btnStartExam.Location = new Point(316, 518);
            // Stays disabled until a scan reports that every check passed.
            btnStartExam.Enabled = false;
            btnStartExam.Cursor = Cursors.Hand;
            // Same launch sequence as the auto-launch tick: stop the countdown, clear the
            // clipboard through SecurityEngine, set the flag, then close so the caller sees
            // ShouldLaunchExam.
            btnStartExam.Click += (s, e) => {
                StopAutoTimer();
                SecurityEngine.ClearClipboardSafely();
                ShouldLaunchExam = true;
                this.Close();
            };
            this.Controls.Add(btnStartExam);
        }

        /// <summary>
        /// Can be called any number of times, because after the first call the field is null and
        /// later calls do nothing. Every action that launches, rescans, kills processes or opens
        /// the settings dialog calls it first.
        /// </summary>
        private void StopAutoTimer()
        {
            if (autoLaunchTimer != null)
            {
                autoLaunchTimer.Stop();
                autoLaunchTimer.Dispose();
                autoLaunchTimer = null;
            }
        }

        /// <summary>
        /// Colours the badge and detail of one row: green when ok, yellow when not ok but
        /// warningOnly, red otherwise. Every call in this form passes warningOnly as false, so
        /// yellow appears only as the pending state set before a scan.
        /// </summary>
        private void SetCheckRow(int idx, bool ok, string badge, string detail, bool warningOnly)
        {
            lblStatusIcons[idx].Text = badge;
            lblStatusIcons[idx].ForeColor = ok ? Color.FromArgb(52, 211, 153) : (warningOnly ? Color.FromArgb(250, 204, 21) : Color.FromArgb(248, 113, 113));
            lblStatusTexts[idx].Text = detail;
            lblStatusTexts[idx].ForeColor = ok ? Color.FromArgb(209, 250, 229) : (warningOnly ? Color.FromArgb(254, 240, 138) : Color.FromArgb(254, 202, 202));
        }

        // Runs system diagnostics on a BackgroundWorker thread
        private void RunDiagnosticsAsync()
        {
            if (isScanning) return;
            isScanning = true;
            // Clearing allChecksPassed and disabling both action buttons means nothing can launch
            // or kill processes based on stale results while the worker runs.
            allChecksPassed = false;

            btnStartExam.Enabled = false;
            btnStartExam.BackColor = Color.FromArgb(71, 85, 105);
            btnStartExam.Text = "MEMERIKSA KEAMANAN SISTEM...";
            btnKillForbidden.Enabled = false;
            txtForbiddenDetails.ForeColor = Color.FromArgb(148, 163, 184);
            txtForbiddenDetails.Text = "Memindai OS, Hardware WMI, Monitor, Proses Aktif, dan Koneksi Server...";

            // Update School Preset Display
            lblSchoolName.Text = config.SchoolName;
            // The identity labels are refreshed from config on every scan, which is how changes
            // saved in the settings dialog reach the screen.
            lblSchoolUrl.Text = config.TargetUrl;
            lblSecurityBadge.Text = config.StrictTkaMode ? "MODE: TKA KETAT" : "MODE: STANDAR";

            for (int i = 0; i < lblStatusIcons.Length; i++)
            {
                lblStatusIcons[i].Text = "[ ... ]";
                lblStatusIcons[i].ForeColor = Color.FromArgb(250, 204, 21);
                lblStatusTexts[i].Text = "Memeriksa...";
            }

            // BackgroundWorker raises RunWorkerCompleted through the synchronization context that
            // is current when RunWorkerAsync is called, here the form's UI thread. So the
            // completion handler can update controls directly, while DoWork must not touch them.
            System.ComponentModel.BackgroundWorker bw = new System.ComponentModel.BackgroundWorker();
            bw.DoWork += (s, e) =>
            {
                // Results cross threads in one dictionary of boxed values. Each key written here
                // must match a key and a cast in the completion handler, or the cast there throws.
                var results = new Dictionary<string, object>();

                string wvVer;
                bool wvOk = SecurityEngine.CheckWebView2Available(out wvVer);
                results["wvOk"] = wvOk;
                results["wvVer"] = wvVer;

                string vmDetails;
                bool isVm = SecurityEngine.IsVirtualMachine(out vmDetails);
                results["isVm"] = isVm;
                results["vmDetails"] = vmDetails;

                // Counts the displays attached at scan time; a monitor plugged in later is not
                // seen until the next scan.
                int monitorCount = Screen.AllScreens.Length;
                results["screenCount"] = monitorCount;

                var forbidden = SecurityEngine.ScanForbiddenProcesses();
                results["forbidden"] = forbidden;

                int latency; string srvErr;
                // Reads config.TargetUrl on the worker thread, so the server probed is whatever
                // config held when this scan ran.
                bool srvOk = SecurityEngine.CheckServerReachable(config.TargetUrl, out latency, out srvErr);
                results["srvOk"] = srvOk;
                results["latency"] = latency;
                results["srvErr"] = srvErr;

                // The checks run one after another in this order. A slow step, such as the server
                // probe, delays every row, because nothing is shown until the whole dictionary
                // comes back.
                e.Result = results;
            };

            bw.RunWorkerCompleted += (s, e) =>
            {
                // Cleared before the early return so that an error or a closed form does not block
                // later scans. If the worker threw, nothing below runs: the rows keep their
                // pending text and the start button stays disabled until another scan.
                isScanning = false;
                if (rescanPending && !this.IsDisposed) { rescanPending = false; RunDiagnosticsAsync(); return; }
                if (this.IsDisposed || e.Error != null) return;

                var dict = (Dictionary<string, object>)e.Result;
                bool wvOk = (bool)dict["wvOk"];
                string wvVer = (string)dict["wvVer"];
                bool isVm = (bool)dict["isVm"];
                string vmDetails = (string)dict["vmDetails"];
                int monitorCount = (int)dict["screenCount"];
                List<ForbiddenProcessInfo> forbidden = (List<ForbiddenProcessInfo>)dict["forbidden"];
                bool srvOk = (bool)dict["srvOk"];
                int latency = (int)dict["latency"];
                string srvErr = (string)dict["srvErr"];

                // Only the bitness is reported here; row 0 passes or fails on WebView2 alone.
                string osName = Environment.Is64BitOperatingSystem ? "Win 64-bit" : "Win 32-bit";
                SetCheckRow(0, wvOk, wvOk ? "[ LOLOS ]" : "[ GAGAL ]", wvOk ? osName + " / WebView2 v" + wvVer : "WebView2 Runtime belum terpasang!", false);

                // A virtual machine blocks only when three things hold: one is detected, it is not
                // allowed, and strict mode is on. Example: isVm true, AllowVm false and
                // StrictTkaMode false give !(true && true && false) = true, so the row passes. Its
                // detail still shows vmDetails, because that text depends only on isVm and
                // AllowVm.
                bool vmPassed = !(isVm && !config.AllowVm && config.StrictTkaMode);
                SetCheckRow(1, vmPassed, vmPassed ? "[ LOLOS ]" : "[ BLOKIR ]", isVm ? (config.AllowVm ? "VM Diizinkan Proktor" : vmDetails) : "Perangkat Fisik Asli (Verified)", false);

                // Several monitors block only in strict mode. With two screens and strict mode
                // off, the row passes but still shows the detected-screens warning text. A count
                // of 0 also passes.
                bool monPassed = (monitorCount <= 1) || !config.StrictTkaMode;
                SetCheckRow(2, monPassed, monPassed ? "[ LOLOS ]" : "[ BLOKIR ]", monitorCount <= 1 ? "Layar Tunggal (" + monitorCount + " Monitor)" : "Terdeteksi " + monitorCount + " Layar! (Cabut HDMI/VGA)", false);

                // Forbidden processes block only in strict mode, but the list and the kill button
                // below appear whenever any are found.
                bool procPassed = (forbidden.Count == 0) || !config.StrictTkaMode;
                SetCheckRow(3, procPassed, procPassed ? "[ LOLOS ]" : "[ BLOKIR ]", forbidden.Count == 0 ? "Bersih (Tidak ada aplikasi curang)" : "Ditemukan " + forbidden.Count + " aplikasi terlarang!", false);

                // Server reachability, like WebView2, fails the row whatever the strict-mode
                // setting.
                SetCheckRow(4, srvOk, srvOk ? "[ LOLOS ]" : "[ GAGAL ]", srvOk ? "Terhubung (" + latency + " ms)" : "Server tidak dapat dijangkau!", false);

                // The box holds one message, chosen in this order: forbidden processes, then
                // server, then virtual machine, then monitors. The forbidden branch is taken even
                // when procPassed is true because strict mode is off.
                if (forbidden.Count > 0)
                {
                    txtForbiddenDetails.ForeColor = Color.FromArgb(248, 113, 113);
                    List<string> lines = new List<string>();
                    lines.Add("APLIKASI TERLARANG TERDETEKSI (HARUS DITUTUP):");
                    foreach (var fp in forbidden)
                    {
                        lines.Add(" - [" + fp.ProcessName + "] " + fp.Category);
                    }
                    txtForbiddenDetails.Lines = lines.ToArray();
                    // Enabled for any non-empty list. The click handler closes the processes
                    // through SecurityEngine and then rescans.
                    btnKillForbidden.Enabled = true;
                }
                else if (!srvOk)
                {
                    txtForbiddenDetails.ForeColor = Color.FromArgb(248, 113, 113);
                    txtForbiddenDetails.Text = "GAGAL TERHUBUNG KE SERVER SEKOLAH:\r\n" + config.TargetUrl + "\r\nDetail: " + srvErr + "\r\nPeriksa koneksi Wi-Fi / LAN atau ubah Server di Pengaturan.";
                }
                else if (!vmPassed)
                {
                    txtForbiddenDetails.ForeColor = Color.FromArgb(248, 113, 113);
                    txtForbiddenDetails.Text = "KEAMANAN TKA: Aplikasi tidak boleh dijalankan di dalam Virtual Machine / Emulator (" + vmDetails + "). Gunakan PC/Laptop fisik.";
                }
                else if (!monPassed)
                {
                    txtForbiddenDetails.ForeColor = Color.FromArgb(248, 113, 113);
                    txtForbiddenDetails.Text = "KEAMANAN TKA: Terdeteksi " + monitorCount + " monitor. Tekan Win+P lalu pilih 'PC screen only' atau cabut kabel proyektor/HDMI.";
                }
                else
                {
                    // Reached whenever none of the four conditions above applies. A WebView2
                    // failure has no branch here and shows only in row 0.
                    txtForbiddenDetails.ForeColor = Color.FromArgb(52, 211, 153);
                    txtForbiddenDetails.Text = "STATUS KEAMANAN TKA: PRIMA (100% AMAN)\r\nSemua pemeriksaan sistem lulus tanpa kendala. Clipboard akan dibersihkan otomatis saat masuk ujian.";
                }

                // This single flag gates the start button, and all five row results must pass for
                // it to be true.
                allChecksPassed = wvOk && vmPassed && monPassed && procPassed && srvOk;

                if (allChecksPassed)
                {
                    btnStartExam.Enabled = true;
                    btnStartExam.BackColor = Color.FromArgb(16, 185, 129);
                    btnStartExam.Text = "MASUK UJIAN SEKARANG (MODE KIOSK TKA)";

                    // Auto-launch starts only after a fully passing scan. Because autoCountdown is
                    // reset to 1, the exam opens on the second timer tick, about two seconds
                    // later.
                    if (config.AutoLaunchKiosk && !settingsOpen) { autoCountdown = 1; StartAutoLaunchTimer(); }
                }
                else
                {
                    btnStartExam.Enabled = false;
                    btnStartExam.BackColor = Color.FromArgb(71, 85, 105);
                    btnStartExam.Text = "PERBAIKI KENDALA DI ATAS UNTUK LANJUT";
                }
            };
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Replaces any running countdown with a one-second Windows Forms timer whose ticks run on
        /// the UI thread. Trace with autoCountdown at 1: the first tick shows the countdown text
        /// with 1 and lowers the count to 0. The second tick sees 0, stops the timer, clears the
        /// clipboard, sets ShouldLaunchExam and closes.
        /// </summary>
        private void StartAutoLaunchTimer()
        {
            StopAutoTimer();
            autoLaunchTimer = new Timer();
            autoLaunchTimer.Interval = 1000;
            autoLaunchTimer.Tick += (s, e) => {
                if (autoCountdown <= 0)
                {
                    // The timer is disposed before Close so no further tick can fire on a closing
                    // form.
                    StopAutoTimer();
                    SecurityEngine.ClearClipboardSafely();
                    ShouldLaunchExam = true;
                    this.Close();
                }
                else
                {
                    btnStartExam.Text = "AUTO-START LAB DALAM " + autoCountdown + " DETIK...";
                    autoCountdown--;
                }
            };
            autoLaunchTimer.Start();
        }

        /// <summary>
        /// Stops the countdown and asks SecurityEngine to end the forbidden processes. It lists the
        /// closed names only when at least one was closed.
        /// </summary>
        private void BtnKillForbidden_Click(object sender, EventArgs e)
        {
            StopAutoTimer();
            List<string> killedNames;
            int killedCount = SecurityEngine.KillForbiddenProcesses(out killedNames);
            if (killedCount > 0)
            {
                MessageBox.Show(this, "Berhasil menutup " + killedCount + " proses terlarang:\n- " + string.Join("\n- ", killedNames), "Pembersihan Selesai", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            // The rescan runs even when nothing was closed, so a process that survived shows up
            // again in row 3 and in the details box.
            RunDiagnosticsAsync();
        }

        /// <summary>
        /// The timer is stopped before the modal dialog opens because timer ticks keep firing while
        /// a dialog is shown, and could otherwise close this form underneath it. After a cancel
        /// without an export, or a wrong password, the countdown is not restarted; a rescan or the
        /// start button is needed.
        /// </summary>
        private void BtnSwitchSchool_Click(object sender, EventArgs e)
        {
            StopAutoTimer();
            // A rescan happens only when the dialog reports that settings were saved or exported.
            // One still running then is followed by another.
            settingsOpen = true;
            bool changed = PromptProctorConfigDialog(this, config, true);
            settingsOpen = false;
            if (changed)
            {
                rescanPending = isScanning;
                RunDiagnosticsAsync();
            }
        }

        // ====================================================================
        // SMART SCHOOL PRESET DIALOG & PASSCODE LOCK
        // ====================================================================
        public static bool PromptProctorConfigDialog(IWin32Window owner, ExamConfig cfg, bool requireAuth)
        {
            // Returns true only after the settings dialog is confirmed and the config is saved, or
            // after an export changed the config.
            // When requireAuth is false, the password prompt is skipped and the settings dialog
            // opens directly.
            if (requireAuth)
            {
                // tb.Text is read after ShowDialog returns, while the prompt is hidden but not yet
                // disposed. The using block disposes the prompt afterwards.
                using (Form authForm = new Form())
                {
                    authForm.Width = 400; authForm.Height = 195; authForm.FormBorderStyle = FormBorderStyle.FixedDialog;
                    authForm.Text = "Otentikasi Pengawas / Teknisi Lab";
                    authForm.StartPosition = FormStartPosition.CenterScreen; authForm.TopMost = true;
                    authForm.BackColor = Color.FromArgb(15, 23, 42); authForm.ForeColor = Color.White;

                    Label lbl = new Label() { Left = 20, Top = 18, Text = "Masukkan Password Pengawas untuk Mengubah Sekolah:", Width = 350, ForeColor = Color.White };
                    TextBox tb = new TextBox() { Left = 20, Top = 48, Width = 345, PasswordChar = '*', Font = new Font("Segoe UI", 11f) };
                    Button btnOk = new Button() { Text = "Lanjut", Left = 245, Width = 120, Top = 98, Height = 36, BackColor = Color.FromArgb(21, 89, 214), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, DialogResult = DialogResult.OK };
                    Button btnCancel = new Button() { Text = "Batal", Left = 20, Width = 100, Top = 98, Height = 36, BackColor = Color.FromArgb(71, 85, 105), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, DialogResult = DialogResult.Cancel };

                    authForm.Controls.AddRange(new Control[] { lbl, tb, btnOk, btnCancel });
                    // Enter triggers the OK button and Escape the cancel button, and each one
                    // closes the prompt with its DialogResult.
                    authForm.AcceptButton = btnOk; authForm.CancelButton = btnCancel;
                    // Focus is set on Shown, once the window is visible, so typing goes straight
                    // into the password box.
                    authForm.Shown += (s, ev) => tb.Focus();

                    if (authForm.ShowDialog(owner) != DialogResult.OK) return false;
                    // The typed value is trimmed before it is compared with the stored
                    // ExitPassword. One wrong try ends the call with false, and the settings
                    // dialog never opens.
                    if (tb.Text.Trim() != cfg.ExitPassword)
                    {
                        MessageBox.Show(owner, "Password pengawas salah!", "Akses Ditolak", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return false;
                    }
                }
            }

            bool exported = false;
            using (Form form = new Form())
            {
                form.Width = 540; form.Height = 470; form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.Text = "Pengaturan Cepat Multi-Sekolah & Keamanan TKA";
                form.StartPosition = FormStartPosition.CenterScreen; form.TopMost = true;
                form.BackColor = Color.FromArgb(15, 23, 42); form.ForeColor = Color.White;

                // 1. Preset Selector Dropdown
                Label lblPreset = new Label() { Left = 20, Top = 15, Text = "1. Pilih Sekolah (Preset Cepat):", Width = 480, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), ForeColor = Color.White };
                // Filled with the presets, followed by one extra text entry at index
                // presets.Count. No item is preselected, so the text boxes start with the current
                // config values.
                ComboBox cmbPreset = new ComboBox() { Left = 20, Top = 38, Width = 480, DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 9.5f) };
                List<SchoolPreset> presets = ConfigManager.GetPresets();
                foreach (var p in presets) cmbPreset.Items.Add(p);
                cmbPreset.Items.Add("-- Sekolah Lain / Input Kode / IP LAN --");

                // 2. School Code / URL TextBox
                Label lblCode = new Label() { Left = 20, Top = 74, Text = "2. Kode Sekolah (misal: sman1bandung) atau URL / IP Server:", Width = 480, ForeColor = Color.FromArgb(148, 163, 184) };
                TextBox txtInput = new TextBox() { Left = 20, Top = 96, Width = 480, Font = new Font("Consolas", 10f), Text = cfg.TargetUrl };

                // 3. Friendly Display School Name
                Label lblName = new Label() { Left = 20, Top = 128, Text = "3. Nama Sekolah Tampil di Aplikasi:", Width = 480, ForeColor = Color.FromArgb(148, 163, 184) };
                TextBox txtSchoolName = new TextBox() { Left = 20, Top = 150, Width = 480, Font = new Font("Segoe UI", 9.5f), Text = cfg.SchoolName };

                // Auto-fill when selecting a preset
                cmbPreset.SelectedIndexChanged += (s, ev) => {
                    // The range check skips the trailing text entry, so choosing it leaves
                    // whatever the user typed in the code and name boxes untouched.
                    if (cmbPreset.SelectedIndex >= 0 && cmbPreset.SelectedIndex < presets.Count)
                    {
                        var p = presets[cmbPreset.SelectedIndex];
                        txtInput.Text = p.Url;
                        txtSchoolName.Text = p.Name;
                    }
                };

                // 4. Proctor Passcode
                Label lblPass = new Label() { Left = 20, Top = 186, Text = "4. Password Pengawas Baru (kosongkan jika tetap):", Width = 480, ForeColor = Color.FromArgb(148, 163, 184) };
                TextBox txtNewPass = new TextBox() { Left = 20, Top = 208, Width = 480, PasswordChar = '*' };

                // 5. Toggles
                CheckBox chkStrict = new CheckBox() { Left = 20, Top = 246, Width = 480, Text = "Aktifkan Keamanan Ketat Setara TKA (Blokir Remote, Recorder, Browser, Domain Luar)", Checked = cfg.StrictTkaMode, ForeColor = Color.FromArgb(52, 211, 153) };
                CheckBox chkAuto = new CheckBox() { Left = 20, Top = 272, Width = 480, Text = "Mode Lab Auto-Start (Otomatis masuk ujian jika semua cek keamanan lulus)", Checked = cfg.AutoLaunchKiosk, ForeColor = Color.White };
                CheckBox chkClear = new CheckBox() { Left = 20, Top = 298, Width = 480, Text = "Bersihkan Sesi Login/Cookie saat Keluar (Aman untuk PC Lab Bergantian)", Checked = cfg.ClearSessionOnExit, ForeColor = Color.White };
                CheckBox chkVm = new CheckBox() { Left = 20, Top = 324, Width = 480, Text = "Izinkan Virtual Machine / Thin-Client (Matikan Anti-VM)", Checked = cfg.AllowVm, ForeColor = Color.FromArgb(250, 204, 21) };

                // 6. Footer Action Buttons
                Button btnExport = new Button() { Text = "Ekspor Config Lab (.kstr)", Left = 20, Top = 370, Width = 185, Height = 38, BackColor = Color.FromArgb(51, 65, 85), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
                // Only Save and Cancel carry a DialogResult. Export has none, so the dialog stays
                // open after exporting.
                Button btnSave = new Button() { Text = "Simpan & Terapkan", Left = 330, Top = 370, Width = 170, Height = 38, BackColor = Color.FromArgb(21, 89, 214), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, DialogResult = DialogResult.OK };
                Button btnCancel = new Button() { Text = "Batal", Left = 215, Top = 370, Width = 105, Height = 38, BackColor = Color.FromArgb(71, 85, 105), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, DialogResult = DialogResult.Cancel };

                // Shared by Export and Save. It writes into cfg directly, so an export has already
                // changed the caller's config even if the dialog is cancelled afterwards. The raw
                // input goes through ConfigManager.NormalizeSchoolInputToUrl, which returns the
                // URL and also a school code and a fallback name.
                Action applyToCfg = () =>
                {
                    string outCode, outName;
                    cfg.TargetUrl = ConfigManager.NormalizeSchoolInputToUrl(txtInput.Text, out outCode, out outName);
                    cfg.SchoolCode = outCode;
                    // A typed display name wins; the name derived from the input is used only when
                    // the box is empty or whitespace.
                    cfg.SchoolName = string.IsNullOrWhiteSpace(txtSchoolName.Text) ? outName : txtSchoolName.Text.Trim();
                    // A blank box keeps the current password. A new one is stored trimmed, which
                    // matches the trimmed comparison in the password prompt.
                    if (!string.IsNullOrWhiteSpace(txtNewPass.Text)) cfg.ExitPassword = txtNewPass.Text.Trim();
                    cfg.StrictTkaMode = chkStrict.Checked;
                    cfg.AutoLaunchKiosk = chkAuto.Checked;
                    cfg.ClearSessionOnExit = chkClear.Checked;
                    cfg.AllowVm = chkVm.Checked;
                };

                btnExport.Click += (s, ev) => {
                    applyToCfg(); exported = true;
                    using (SaveFileDialog sfd = new SaveFileDialog())
                    {
                        sfd.Title = "Ekspor File Konfigurasi Lab Sekolah (Tersegel)";
                        sfd.Filter = "Galnetra School Config (*.kstr)|*.kstr|Config Text (*.txt)|*.txt";
                        sfd.FileName = "school.kstr";
                        if (sfd.ShowDialog(form) == DialogResult.OK)
                        {
                            // Written to the path the user chose, and that same path appears in
                            // the confirmation message.
                            ConfigManager.Save(cfg, sfd.FileName);
                            MessageBox.Show(form, "File konfigurasi berhasil diekspor ke:\n" + sfd.FileName + "\n\nCopy file ini ke sebelah MiriZa.exe di seluruh PC Lab sekolah!", "Ekspor Berhasil", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    }
                };

                form.Controls.AddRange(new Control[] { lblPreset, cmbPreset, lblCode, txtInput, lblName, txtSchoolName, lblPass, txtNewPass, chkStrict, chkAuto, chkClear, chkVm, btnExport, btnSave, btnCancel });
                form.AcceptButton = btnSave; form.CancelButton = btnCancel;

                if (form.ShowDialog(owner) == DialogResult.OK)
                {
                    applyToCfg();
                    // Saved with a null path, and ConfigManager decides which location that means.
                    // Returning true tells BtnSwitchSchool_Click to rescan with the new settings.
                    ConfigManager.Save(cfg, null);
                    MessageBox.Show(owner, "Konfigurasi berhasil disimpan untuk:\n" + cfg.SchoolName + "\n(" + cfg.TargetUrl + ")", "Tersimpan", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return true;
                }
            }
            // Reached when the settings dialog is cancelled. Nothing is saved here, though an
            // earlier export in the same dialog may already have changed cfg, and then the caller
            // rescans.
            return exported;
        }
    }
}
