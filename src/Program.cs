/*
 * Starts the app by loading settings from the command-line arguments and running a pre-launch
 * check form in its own message loop. Only if that form allows it does the exam browser form run,
 * using the config the check form returns. Also defines a borderless, topmost window that covers
 * one screen with a warning to disconnect it.
 */
using System;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace RenneTro.Exambro
{
    public class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            var config = ConfigManager.Load(args);
            
            // Launch Pre-Flight Check UI
            using (var preFlightForm = new PreFlightForm(config))
            {
                Application.Run(preFlightForm);
                // Application.Run returns only when the check form closes, and its
                // ShouldLaunchExam flag decides whether the exam window ever opens.
                if (!preFlightForm.ShouldLaunchExam)
                {
                    return;
                }
                // The check form may change the settings, so its ResultingConfig replaces the
                // loaded config before the exam form is built.
                config = preFlightForm.ResultingConfig;
            }

            var form = new ExamBrowserForm(config);
            Application.Run(form);
        }
    }

    public class SecondaryMonitorBlockerForm : Form
    {
        public SecondaryMonitorBlockerForm(Screen screen)
        {
            FormBorderStyle = FormBorderStyle.None;
            // A manual start position makes the bounds below apply, so the window covers that
            // screen exactly.
            StartPosition = FormStartPosition.Manual;
            this.Bounds = screen.Bounds;
            TopMost = true;
            this.BackColor = System.Drawing.Color.FromArgb(15, 23, 42);
            ShowInTaskbar = false;

            var lbl = new Label
            {
                Text = "AKSES MONITOR EKSTERNAL DIBLOKIR (KEAMANAN TKA)\r\n\r\nSistem Ujian RenneTro mendeteksi layar kedua / proyektor aktif.\r\nSilakan cabut kabel HDMI / VGA / Type-C atau ubah tampilan ke 'PC Screen Only' (Win + P).",
                Font = new System.Drawing.Font("Segoe UI", 16, System.Drawing.FontStyle.Bold),
                ForeColor = System.Drawing.Color.FromArgb(248, 113, 113),
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                Dock = DockStyle.Fill
            };
            Controls.Add(lbl);
        }

        /// <summary>
        /// The blocker shows without taking focus, so input stays with the active window.
        /// </summary>
        protected override bool ShowWithoutActivation => true;
    }
}
