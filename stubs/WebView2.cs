/*
 * Stand-in for the WebView2 runtime (Microsoft.Web.WebView2.Core and .WinForms), used off Windows
 * only, where the runtime can't run (see README). It holds just the members that src/ calls, with
 * the real namespaces and signatures. A navigation raises NavigationStarting, then fetches the page
 * with an HTTP GET and shows the response text; a redirect passes NavigationStarting again before
 * it is followed. Cookies are kept in the user data folder beside the exe ("<exe>.WebView2").
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        /// <summary>
        /// The stand-in is its own runtime, so its assembly version is the browser version.
        /// </summary>
        public static string GetAvailableBrowserVersionString(string browserExecutableFolder = null)
        {
            return typeof(CoreWebView2Environment).Assembly.GetName().Version.ToString();
        }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri)
        {
            Uri = uri;
        }

        public string Uri { get; private set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2CookieManager
    {
        // The runtime's default user data folder: "<exe name>.WebView2" beside the exe.
        private static readonly string CookieFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, AppDomain.CurrentDomain.FriendlyName + ".WebView2", "Cookies");
        private readonly Dictionary<string, Cookie> cookies = new Dictionary<string, Cookie>();

        internal CoreWebView2CookieManager()
        {
            if (!File.Exists(CookieFile)) return;
            foreach (string line in File.ReadAllLines(CookieFile))
            {
                // One cookie a line: domain, path, name and value, split by tabs.
                string[] f = line.Split('\t');
                if (f.Length == 4) Remember(new Cookie(f[2], f[3], f[1], f[0]));
            }
        }

        public void DeleteAllCookies()
        {
            cookies.Clear();
            Save();
        }

        internal CookieContainer ForRequest()
        {
            var jar = new CookieContainer();
            foreach (Cookie c in cookies.Values) jar.Add(c);
            return jar;
        }

        internal void Received(CookieCollection received)
        {
            if (received.Count == 0) return;
            foreach (Cookie c in received) Remember(c);
            Save();
        }

        private void Remember(Cookie c)
        {
            string key = c.Domain + "\t" + c.Path + "\t" + c.Name;
            if (c.Expired) cookies.Remove(key);
            else cookies[key] = c;
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CookieFile));
            var lines = new List<string>();
            foreach (Cookie c in cookies.Values) lines.Add(c.Domain + "\t" + c.Path + "\t" + c.Name + "\t" + c.Value);
            File.WriteAllLines(CookieFile, lines);
        }
    }

    public class CoreWebView2
    {
        private readonly TextBox page;

        internal CoreWebView2(TextBox page)
        {
            this.page = page;
            CookieManager = new CoreWebView2CookieManager();
        }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;

        public CoreWebView2CookieManager CookieManager { get; private set; }

        public async void Navigate(string uri)
        {
            // Browsers give up after 20 redirects.
            for (int hop = 0; hop <= 20; hop++)
            {
                var args = new CoreWebView2NavigationStartingEventArgs(uri);
                NavigationStarting?.Invoke(this, args);
                // A cancelled navigation leaves the current page as it is.
                if (args.Cancel) return;

                HttpWebResponse response;
                try
                {
                    var request = (HttpWebRequest)WebRequest.Create(uri);
                    request.AllowAutoRedirect = false;
                    request.CookieContainer = CookieManager.ForRequest();
                    response = (HttpWebResponse)await request.GetResponseAsync();
                }
                catch (WebException ex) when (ex.Response != null)
                {
                    response = (HttpWebResponse)ex.Response;
                }
                catch (Exception ex)
                {
                    page.Text = uri + "\r\n\r\n" + ex.Message;
                    return;
                }

                using (response)
                {
                    CookieManager.Received(response.Cookies);
                    string location = response.Headers["Location"];
                    if ((int)response.StatusCode / 100 == 3 && !string.IsNullOrEmpty(location))
                    {
                        uri = new Uri(response.ResponseUri, location).AbsoluteUri;
                        continue;
                    }
                    using (var reader = new StreamReader(response.GetResponseStream()))
                    {
                        page.Text = await reader.ReadToEndAsync();
                    }
                    return;
                }
            }
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    // A Panel rather than a bare Control, because Mono lays out a docked child only inside a Panel.
    public class WebView2 : Panel
    {
        private readonly TextBox page = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, BorderStyle = BorderStyle.None, Dock = DockStyle.Fill };

        public WebView2()
        {
            Controls.Add(page);
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(page);
            return Task.CompletedTask;
        }
    }
}
