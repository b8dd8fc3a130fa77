/*
 * Drives the check screen end to end. It starts the program with --url pointing at a local
 * TestServer, or with a saved config, waits for the scan and reads badges, buttons and details
 * text through private fields. Rows are read by index: 1 is the virtual machine row, 3 the
 * forbidden process row and 4 the server row. The tests cover a clean pass, a process blocked
 * until the kill button removes it, a rescan after settings are saved mid-scan, the VM rule with
 * and without AllowVm, and a refused server probe.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace RenneTro.Exambro.Tests
{
    public class PreFlightTests
    {
        /// <summary>
        /// Every request gets the same 200 page, whatever its request line.
        /// </summary>
        private static string Ok(string head)
        {
            return TestServer.Answer("200 OK", "", "<h1>Ujian</h1>");
        }

        /// <summary>
        /// Waits until the check form has finished its scan and returns the badge of each row.
        /// </summary>
        private static string[] ScanResult(PreFlightForm form)
        {
            Label[] icons = ProgramRun.Field<Label[]>(form, "lblStatusIcons");
            // isScanning alone is not enough. The last row must also have left its "[ ... ]"
            // pending text, so a scan that has not started yet is not taken for a finished one.
            ProgramRun.Until(() => ProgramRun.OnUi(form, () => !ProgramRun.Field<bool>(form, "isScanning") && icons[4].Text != "[ ... ]"), "the scan");
            return ProgramRun.OnUi(form, () => Array.ConvertAll(icons, l => l.Text));
        }

        private static void Close(PreFlightForm form, ManualResetEvent program)
        {
            ProgramRun.OnUi(form, form.Close);
            // Closing the check screen is expected to end the program within ten seconds.
            Assert.True(program.WaitOne(10000));
        }

        [Fact]
        public void AllChecksPassAgainstLocalServerAndEnableStart()
        {
            using (var server = new TestServer("127.0.0.1", Ok))
            {
                ManualResetEvent program = ProgramRun.Start(null, "--url=" + server.Url);
                var form = ProgramRun.WaitForForm<PreFlightForm>();

                Assert.All(ScanResult(form), badge => Assert.Equal("[ LOLOS ]", badge));
                Assert.True(ProgramRun.OnUi(form, () => ProgramRun.Field<Button>(form, "btnStartExam").Enabled));
                Assert.Contains("PRIMA", ProgramRun.OnUi(form, () => ProgramRun.Field<TextBox>(form, "txtForbiddenDetails").Text));
                Close(form, program);
            }
        }

        [Fact]
        public void ForbiddenProcessBlocksInStrictModeUntilKilled()
        {
            string dir = Path.Combine(Path.GetTempPath(), "miriza-proc");
            Directory.CreateDirectory(dir);
            string fake = Path.Combine(dir, "anydesk");
            // Copying /bin/sleep under a name from the forbidden list gives a process whose
            // ProcessName matches the table. It sleeps 60 seconds, longer than the test needs.
            File.Copy("/bin/sleep", fake, true);
            using (Process remote = Process.Start(fake, "60"))
            using (var server = new TestServer("127.0.0.1", Ok))
            {
                ManualResetEvent program = ProgramRun.Start(null, "--url=" + server.Url);
                var form = ProgramRun.WaitForForm<PreFlightForm>();
                Label[] icons = ProgramRun.Field<Label[]>(form, "lblStatusIcons");

                // While the process runs, row 3 blocks, the details list its name with its
                // category and start stays disabled.
                Assert.Equal("[ BLOKIR ]", ScanResult(form)[3]);
                Assert.Contains("[anydesk] Remote Desktop", ProgramRun.OnUi(form, () => ProgramRun.Field<TextBox>(form, "txtForbiddenDetails").Text));
                Assert.False(ProgramRun.OnUi(form, () => ProgramRun.Field<Button>(form, "btnStartExam").Enabled));

                // The kill click is posted because its result box is modal. Once that box is
                // closed, the process must really exit and a rescan must turn row 3 to pass.
                ProgramRun.ClickLater(ProgramRun.Field<Button>(form, "btnKillForbidden"));
                Assert.Equal("Pembersihan Selesai", ProgramRun.CloseMessageBox());
                Assert.True(remote.WaitForExit(5000));
                ProgramRun.Until(() => ProgramRun.OnUi(form, () => icons[3].Text) == "[ LOLOS ]", "the rescan to pass row 4");
                Close(form, program);
            }
        }

        [Fact]
        public void SettingsSavedDuringScanAreScannedAgain()
        {
            // The slow server holds each answer for 3 seconds, so the settings change lands while
            // the first scan is still probing it.
            using (var slow = new TestServer("127.0.0.1", head => { Thread.Sleep(3000); return Ok(head); }))
            using (var next = new TestServer("127.0.0.1", Ok))
            {
                ManualResetEvent program = ProgramRun.Start(null, "--url=" + slow.Url);
                var form = ProgramRun.WaitForForm<PreFlightForm>();

                ProgramRun.ClickLater(ProgramRun.Field<Button>(form, "btnSwitchSchool"));
                Form prompt = ProgramRun.WaitForForm<Form>(f => f.Text == "Otentikasi Pengawas / Teknisi Lab");
                ProgramRun.OnUi(prompt, () =>
                {
                    // Switching school first asks for the technician password, and a config built
                    // from --url accepts this value, the same one a tampered load resets to.
                    ProgramRun.AllControls(prompt).OfType<TextBox>().Single().Text = "EXIT_PASSWORD_PLACEHOLDER";
                    ((Button)prompt.AcceptButton).PerformClick();
                });
                Form settings = ProgramRun.WaitForForm<Form>(f => f.Text == "Pengaturan Cepat Multi-Sekolah & Keamanan TKA");
                ProgramRun.OnUi(settings, () =>
                {
                    // The first text box of the settings form takes the new school URL.
                    ProgramRun.AllControls(settings).OfType<TextBox>().First().Text = next.Url;
                    ((Button)settings.AcceptButton).PerformClick();
                });
                Assert.Equal("Tersimpan", ProgramRun.CloseMessageBox());

                // A passed server row, exactly one request on the new server and the new URL label
                // together show the scan ran again on the saved settings, not just finished with
                // the old server's result.
                Assert.Equal("[ LOLOS ]", ScanResult(form)[4]);
                Assert.Equal(1, next.Count("GET / "));
                Assert.Equal(next.Url, ProgramRun.OnUi(form, () => ProgramRun.Field<Label>(form, "lblSchoolUrl").Text));
                Close(form, program);
            }
        }

        [Theory]
        [InlineData(false, "[ BLOKIR ]")]
        [InlineData(true, "[ LOLOS ]")]
        public void VirtualMachineBlocksInStrictModeUnlessAllowed(bool allowVm, string expectedBadge)
        {
            // Vendor and product files in a temp folder named by WMI_STANDIN_DMI_DIR make the VM
            // check see a virtual machine signature on any host.
            string dmi = Path.Combine(Path.GetTempPath(), "miriza-dmi");
            Directory.CreateDirectory(dmi);
            File.WriteAllText(Path.Combine(dmi, "sys_vendor"), "VMware, Inc.\n");
            File.WriteAllText(Path.Combine(dmi, "product_name"), "VMware Virtual Platform\n");
            Environment.SetEnvironmentVariable("WMI_STANDIN_DMI_DIR", dmi);
            try
            {
                using (var server = new TestServer("127.0.0.1", Ok))
                {
                    // Only AllowVm differs between the two cases, and it alone decides whether row
                    // 1 blocks.
                    var saved = new ExamConfig { SchoolCode = "127.0.0.1", SchoolName = "Lab", TargetUrl = server.Url, AllowVm = allowVm };
                    ManualResetEvent program = ProgramRun.Start(saved);
                    var form = ProgramRun.WaitForForm<PreFlightForm>();

                    Assert.Equal(expectedBadge, ScanResult(form)[1]);
                    Close(form, program);
                }
            }
            finally
            {
                // The variable is cleared even when an assertion fails, so later tests read the
                // machine's real DMI data again.
                Environment.SetEnvironmentVariable("WMI_STANDIN_DMI_DIR", null);
            }
        }

        [Fact]
        public void ClosedPortFailsServerRowWithReason()
        {
            // Binding to port 0 lets the system pick a free port; stopping the listener leaves
            // nothing there, so the probe is refused.
            var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            ManualResetEvent program = ProgramRun.Start(null, "--url=127.0.0.1:" + port);
            var form = ProgramRun.WaitForForm<PreFlightForm>();

            // The server row fails, and the details carry the failure heading plus a non-empty
            // Detail line with the reason.
            Assert.Equal("[ GAGAL ]", ScanResult(form)[4]);
            string details = ProgramRun.OnUi(form, () => ProgramRun.Field<TextBox>(form, "txtForbiddenDetails").Text);
            Assert.Contains("GAGAL TERHUBUNG KE SERVER SEKOLAH", details);
            Assert.Matches("Detail: .+", details);
            Close(form, program);
        }
    }
}
