/*
 * Answers the pre-flight checks with plain return values and out parameters, and most of its
 * methods catch their own failures, turning them into false, an empty string, an error message or
 * a smaller count. The process scan and the kill share the ForbiddenProcesses table.
 * KillForbiddenProcesses scans again rather than taking an earlier list, so it targets what is
 * running at that moment. The VM check matches WMI manufacturer and model text against
 * VmSignatures in table order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management;
using System.Net;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace RenneTro.Exambro
{
    /// <summary>
    /// Runs the pre-flight checks of PreFlightForm: WebView2 runtime, virtual machine, forbidden
    /// processes and school server, plus the kill action and the clipboard wipe before the exam.
    /// </summary>
    public static class SecurityEngine
    {
        // Process names (without .exe) that strict mode blocks, with the category shown to the user.
        private static readonly Dictionary<string, string> ForbiddenProcesses = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "anydesk", "Remote Desktop" },
            { "teamviewer", "Remote Desktop" },
            { "rustdesk", "Remote Desktop" },
            { "mstsc", "Remote Desktop" },
            { "vncviewer", "Remote Desktop" },
            { "ultraviewer_desktop", "Remote Desktop" },
            { "obs64", "Perekam Layar" },
            { "obs", "Perekam Layar" },
            { "bdcam", "Perekam Layar" },
            { "sharex", "Perekam Layar" },
            { "camtasia", "Perekam Layar" },
            { "chrome", "Browser Lain" },
            { "firefox", "Browser Lain" },
            { "msedge", "Browser Lain" },
            { "opera", "Browser Lain" },
            { "brave", "Browser Lain" }
        };

        // Lower-case text found in the WMI manufacturer or model of a virtual machine, with the name shown.
        private static readonly string[,] VmSignatures =
        {
            { "vmware", "VMware" },
            { "virtualbox", "VirtualBox" },
            { "qemu", "QEMU/KVM" },
            { "kvm", "QEMU/KVM" },
            { "virtual machine", "Hyper-V" },
            { "xen", "Xen" },
            { "parallels", "Parallels" }
        };

        /// <summary>
        /// The runtime counts as present only when a non-empty version string comes back; a null
        /// result and any exception both end as an empty version and false, so callers can use the
        /// version text without a null check.
        /// </summary>
        public static bool CheckWebView2Available(out string version)
        {
            try
            {
                version = CoreWebView2Environment.GetAvailableBrowserVersionString() ?? "";
            }
            catch
            {
                version = "";
            }
            return version.Length > 0;
        }

        /// <summary>
        /// Joins manufacturer and model with a space, lowercases the result and looks for each
        /// signature as a substring, and the first row that matches wins. For example, manufacturer
        /// "Acme" and model "Virtual Machine" give "acme virtual machine", which matches the
        /// "virtual machine" row, so details becomes that row's display name, ": " and "Acme
        /// Virtual Machine" in its original case.
        /// </summary>
        public static bool IsVirtualMachine(out string details)
        {
            details = "";
            // Any WMI failure is swallowed and reported as no virtual machine, so a broken query
            // does not block this check.
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT Manufacturer, Model FROM Win32_ComputerSystem"))
                using (var results = searcher.Get())
                {
                    foreach (ManagementBaseObject system in results)
                    {
                        // A null property becomes an empty string, and Trim drops the joining
                        // space when one side is empty.
                        string hardware = ((system["Manufacturer"] ?? "") + " " + (system["Model"] ?? "")).Trim();
                        string lower = hardware.ToLowerInvariant();
                        // GetLength(0) is the row count; column 0 holds the lowercase search text
                        // and column 1 the name written into details.
                        for (int i = 0; i < VmSignatures.GetLength(0); i++)
                        {
                            if (lower.Contains(VmSignatures[i, 0]))
                            {
                                details = VmSignatures[i, 1] + ": " + hardware;
                                return true;
                            }
                        }
                    }
                }
            }
            catch { }
            return false;
        }

        public static List<ForbiddenProcessInfo> ScanForbiddenProcesses()
        {
            var found = new List<ForbiddenProcessInfo>();
            // The current process is skipped, so it is never reported and never handed to the
            // kill.
            int ownPid = Process.GetCurrentProcess().Id;
            foreach (Process p in Process.GetProcesses())
            {
                try
                {
                    string category;
                    // The dictionary ignores case, so a mixed-case process name still matches its
                    // lowercase key. A process that exits mid-scan can throw here; the catch drops
                    // it and the loop goes on.
                    if (p.Id != ownPid && ForbiddenProcesses.TryGetValue(p.ProcessName, out category))
                    {
                        found.Add(new ForbiddenProcessInfo(p.Id, p.ProcessName, category));
                    }
                }
                catch { }
                finally
                {
                    // Every Process from GetProcesses is disposed, whether it matched or not.
                    p.Dispose();
                }
            }
            return found;
        }

        /// <summary>
        /// Returns how many kills went through. A process whose lookup or Kill throws is left out
        /// of killedNames, so the count can be smaller than the scan.
        /// </summary>
        public static int KillForbiddenProcesses(out List<string> killedNames)
        {
            killedNames = new List<string>();
            foreach (var fp in ScanForbiddenProcesses())
            {
                try
                {
                    using (Process p = Process.GetProcessById(fp.Pid))
                    {
                        p.Kill();
                        // The wait is capped at 3000 ms so one slow process cannot stall the loop;
                        // the name is added once Kill has returned without throwing.
                        p.WaitForExit(3000);
                    }
                    killedNames.Add(fp.ProcessName);
                }
                catch { }
            }
            return killedNames.Count;
        }

        /// <summary>
        /// latencyMs covers the whole request, connect included, and stays 0 on failure. Redirects
        /// are not followed, so a 302 counts as an answer from the first host.
        /// </summary>
        public static bool CheckServerReachable(string url, out int latencyMs, out string error)
        {
            latencyMs = 0;
            error = "";
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Timeout = 5000;
                request.AllowAutoRedirect = false;
                using (request.GetResponse()) { }
            }
            catch (WebException ex) when (ex.Response != null)
            {
                // Any HTTP status, an error page included, still proves the server answers.
                ex.Response.Dispose();
            }
            catch (Exception ex)
            {
                // error is set only on this path, when no HTTP response came back at all, for
                // example a refused connection or a timeout after 5000 ms.
                error = ex.Message;
                return false;
            }
            latencyMs = (int)sw.ElapsedMilliseconds;
            return true;
        }

        /// <summary>
        /// Clipboard access can throw, for instance when another program holds the clipboard; the
        /// error is ignored so a failed wipe never reaches the caller.
        /// </summary>
        public static void ClearClipboardSafely()
        {
            try
            {
                Clipboard.Clear();
            }
            catch { }
        }
    }
}
