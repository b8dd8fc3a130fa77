/*
 * Tests two SecurityEngine checks: whether a server counts as reachable, using a loopback
 * TestServer, and whether the machine is told to be virtual from manufacturer and model text
 * written to a fresh temporary directory.
 */
using System;
using System.IO;
using Xunit;

namespace RenneTro.Exambro.Tests
{
    public class SecurityEngineTests
    {
        [Fact]
        public void ServerCheckCountsAnyHttpAnswerAndReportsWhyThereIsNone()
        {
            // The server answers every request with a 500 status, yet the check is expected to
            // succeed with an empty error.
            using (var server = new TestServer("127.0.0.1", head => TestServer.Answer("500 Internal Server Error", "", "rusak")))
            {
                int latency;
                string error;
                Assert.True(SecurityEngine.CheckServerReachable(server.Url, out latency, out error));
                Assert.Equal("", error);

                // A URL with no host must fail and give a non-empty reason.
                Assert.False(SecurityEngine.CheckServerReachable("http://", out latency, out error));
                Assert.NotEqual("", error);
            }
        }

        [Theory]
        [InlineData("Microsoft Corporation", "Virtual Machine", true, "Hyper-V")]
        [InlineData("QEMU", "Standard PC (Q35 + ICH9, 2009)", true, "QEMU/KVM")]
        [InlineData("Dell Inc.", "OptiPlex 7090", false, "")]
        [InlineData(null, null, false, "")]
        public void VirtualMachineIsToldFromManufacturerAndModel(string vendor, string product, bool expected, string named)
        {
            string dmi = Path.Combine(Path.GetTempPath(), "miriza-dmi-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dmi);
            // A null vendor or product leaves its file unwritten, so the last case has neither
            // file.
            if (vendor != null) File.WriteAllText(Path.Combine(dmi, "sys_vendor"), vendor + "\n");
            if (product != null) File.WriteAllText(Path.Combine(dmi, "product_name"), product + "\n");
            Environment.SetEnvironmentVariable("WMI_STANDIN_DMI_DIR", dmi);
            try
            {
                string details;
                Assert.Equal(expected, SecurityEngine.IsVirtualMachine(out details));
                // Starting with an empty name always passes, so non-virtual cases check only the
                // result.
                Assert.StartsWith(named, details);
            }
            finally
            {
                // Cleared in finally so later tests never see a deleted directory.
                Environment.SetEnvironmentVariable("WMI_STANDIN_DMI_DIR", null);
                Directory.Delete(dmi, true);
            }
        }
    }
}
