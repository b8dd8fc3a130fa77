using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenneTro.Exambro.Tests
{
    /// <summary>
    /// A loopback HTTP server that records the head of each request and answers it with the text
    /// that the given function makes.
    /// </summary>
    public sealed class TestServer : IDisposable
    {
        private readonly TcpListener listener;
        private readonly List<string> requests = new List<string>();
        public string Url { get; private set; }

        public TestServer(string ip, Func<string, string> respond)
        {
            listener = new TcpListener(IPAddress.Parse(ip), 0);
            listener.Start();
            Url = "http://" + ip + ":" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        using (TcpClient client = listener.AcceptTcpClient())
                        {
                            NetworkStream stream = client.GetStream();
                            var reader = new StreamReader(stream, Encoding.ASCII);
                            var head = new StringBuilder();
                            string line;
                            while (!string.IsNullOrEmpty(line = reader.ReadLine())) head.AppendLine(line);
                            lock (requests) requests.Add(head.ToString());
                            byte[] answer = Encoding.ASCII.GetBytes(respond(head.ToString()));
                            stream.Write(answer, 0, answer.Length);
                        }
                    }
                }
                catch { }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// How many requests so far began with the given text, such as "GET /ujian ".
        /// </summary>
        public int Count(string requestStart)
        {
            lock (requests) return requests.Count(r => r.StartsWith(requestStart));
        }

        public static string Answer(string status, string headers, string body)
        {
            return "HTTP/1.1 " + status + "\r\n" + headers + "Content-Length: " + body.Length + "\r\nConnection: close\r\n\r\n" + body;
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }

    /// <summary>
    /// Runs Program.Main on its own STA thread with config files beside the test assembly, as the
    /// program starts, and reaches into its forms from the test thread.
    /// </summary>
    public static class ProgramRun
    {
        // Mono's WinForms posts completions to the first UI thread it saw, so every run of the
        // program uses this one STA thread, as one process's main thread would.
        private static readonly BlockingCollection<Action> uiWork = StartUiThread();

        private static BlockingCollection<Action> StartUiThread()
        {
            var work = new BlockingCollection<Action>();
            var thread = new Thread(() => { foreach (Action a in work.GetConsumingEnumerable()) a(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return work;
        }

        /// <summary>
        /// Starts Program.Main with the saved config and arguments; the returned event is set when
        /// Main returns.
        /// </summary>
        public static ManualResetEvent Start(ExamConfig saved, params string[] args)
        {
            ResetConfigFiles();
            if (saved != null) ConfigManager.Save(saved, null);
            var ended = new ManualResetEvent(false);
            uiWork.Add(() =>
            {
                try { Program.Main(args); }
                finally { ended.Set(); }
            });
            return ended;
        }

        public static void ResetConfigFiles()
        {
            File.Delete(ConfigManager.GetConfigPath());
            File.Delete(ConfigManager.GetSignedConfigPath());
        }

        public static void Until(Func<bool> condition, string what)
        {
            for (int i = 0; i < 300; i++)
            {
                if (condition()) return;
                Thread.Sleep(100);
            }
            Assert.Fail("Timed out waiting for " + what);
        }

        public static T WaitForForm<T>(Func<T, bool> match = null) where T : Form
        {
            T found = null;
            Until(() => (found = Application.OpenForms.OfType<T>().FirstOrDefault(f => match == null || match(f))) != null, typeof(T).Name);
            return found;
        }

        public static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        public static T OnUi<T>(Control control, Func<T> read)
        {
            return (T)control.Invoke(read);
        }

        public static void OnUi(Control control, Action act)
        {
            control.Invoke(act);
        }

        /// <summary>
        /// Clicks a button whose handler opens a modal dialog, without waiting for the dialog.
        /// </summary>
        public static void ClickLater(Button button)
        {
            button.BeginInvoke((Action)button.PerformClick);
        }

        public static IEnumerable<Control> AllControls(Control root)
        {
            foreach (Control c in root.Controls)
            {
                yield return c;
                foreach (Control inner in AllControls(c)) yield return inner;
            }
        }

        /// <summary>
        /// Closes the open message box, as its OK button does, and returns its caption.
        /// </summary>
        public static string CloseMessageBox()
        {
            Form box = WaitForForm<Form>(f => f.GetType().Name == "MessageBoxForm");
            string caption = box.Text;
            OnUi(box, box.Close);
            Until(() => !Application.OpenForms.OfType<Form>().Contains(box), "the message box to close");
            return caption;
        }
    }
}
