/*
 * Runs the whole program against a local TestServer, drives the exam window on its UI thread
 * through ProgramRun and checks what the server received. Each saved config points at loopback
 * with AutoLaunchKiosk on, and the tests wait for the exam window without pressing start. The
 * tests cover the exit password, strict navigation and the session cookie. Each one ends by
 * exiting with the right password and waiting for the program's event.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace RenneTro.Exambro.Tests
{
    public class ExamBrowserTests
    {
        private static ExamConfig Saved(string url, bool strict, bool clearSession)
        {
            return new ExamConfig
            {
                SchoolCode = "127.0.0.1",
                SchoolName = "Lab Ujian",
                TargetUrl = url,
                ExitPassword = "pengawas",
                StrictTkaMode = strict,
                AutoLaunchKiosk = true,
                ClearSessionOnExit = clearSession
            };
        }

        /// <summary>
        /// Types the password into the exit prompt that the "Keluar" button opens.
        /// </summary>
        private static void Exit(ExamBrowserForm form, string password)
        {
            // The button is found by its text. Its click is posted for later because the password
            // prompt it opens is modal and would block this call.
            Button exit = ProgramRun.OnUi(form, () => ProgramRun.AllControls(form).OfType<Button>().First(b => b.Text == "Keluar"));
            ProgramRun.ClickLater(exit);
            Form prompt = ProgramRun.WaitForForm<Form>(f => f.Text == "Otentikasi Pengawas / Keluar Ujian");
            ProgramRun.OnUi(prompt, () =>
            {
                ProgramRun.AllControls(prompt).OfType<TextBox>().Single().Text = password;
                ((Button)prompt.AcceptButton).PerformClick();
            });
        }

        [Fact]
        public void ExamWindowOpensTargetUrlAndClosesOnlyWithProctorPassword()
        {
            using (var server = new TestServer("127.0.0.1", head => TestServer.Answer("200 OK", "", "<h1>Soal 1</h1>")))
            {
                ManualResetEvent program = ProgramRun.Start(Saved(server.Url, true, true));
                var form = ProgramRun.WaitForForm<ExamBrowserForm>();
                // The check screen's server probe comes first, then the exam window's page request.
                ProgramRun.Until(() => server.Count("GET / ") == 2, "the exam page request");

                // A plain Close has to be refused by OnFormClosing; the visibility check after the
                // wrong password shows the window survived both.
                ProgramRun.OnUi(form, form.Close);
                Exit(form, "salah");
                // A wrong password shows the warning box and leaves the program running, so the
                // event stays unset for half a second.
                Assert.Equal("Akses Ditolak", ProgramRun.CloseMessageBox());
                Assert.False(program.WaitOne(500));
                Assert.True(ProgramRun.OnUi(form, () => form.Visible));

                // The padded password is accepted because the exit check trims the typed text.
                Exit(form, " pengawas ");
                Assert.True(program.WaitOne(10000));
            }
        }

        [Theory]
        [InlineData(true, 0)]
        [InlineData(false, 1)]
        public void StrictModeCancelsRedirectToForeignHost(bool strict, int expectedForeignRequests)
        {
            using (var foreign = new TestServer("127.0.0.2", head => TestServer.Answer("200 OK", "", "<h1>Luar</h1>")))
            using (var school = new TestServer("127.0.0.1", head => head.StartsWith("GET /ujian ")
                ? TestServer.Answer("302 Found", "Location: " + foreign.Url + "\r\n", "")
                : TestServer.Answer("200 OK", "", "ok")))
            {
                ManualResetEvent program = ProgramRun.Start(Saved(school.Url + "ujian", strict, true));
                var form = ProgramRun.WaitForForm<ExamBrowserForm>();
                // Two requests to /ujian mean both the probe and the exam navigation ran; the
                // pause gives a followed redirect time to reach the foreign server before the
                // count.
                ProgramRun.Until(() => school.Count("GET /ujian ") == 2, "the exam page request");
                Thread.Sleep(1000);

                Assert.Equal(expectedForeignRequests, foreign.Count("GET / "));
                Exit(form, "pengawas");
                Assert.True(program.WaitOne(10000));
            }
        }

        [Theory]
        [InlineData(true, false)]
        [InlineData(false, true)]
        public void ClearSessionOnExitDeletesLoginCookies(bool clearSession, bool cookieKept)
        {
            // The same path CoreWebView2CookieManager saves to: the "<exe name>.WebView2" folder
            // beside the running exe.
            string cookieFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, AppDomain.CurrentDomain.FriendlyName + ".WebView2", "Cookies");
            using (var server = new TestServer("127.0.0.1", head => TestServer.Answer("200 OK", "Set-Cookie: sesi=siswa42; Path=/\r\n", "masuk")))
            {
                ManualResetEvent program = ProgramRun.Start(Saved(server.Url, true, clearSession));
                var form = ProgramRun.WaitForForm<ExamBrowserForm>();
                ProgramRun.Until(() => File.Exists(cookieFile) && File.ReadAllText(cookieFile).Contains("sesi"), "the login cookie");

                Exit(form, "pengawas");
                Assert.True(program.WaitOne(10000));
                // With clearing on, DeleteAllCookies rewrites the file without the login cookie;
                // with clearing off, the value written at login outlives the exit.
                Assert.Equal(cookieKept, File.ReadAllText(cookieFile).Contains("siswa42"));
            }
        }
    }
}
