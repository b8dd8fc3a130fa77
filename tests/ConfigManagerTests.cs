/*
 * Tests ConfigManager through Save and Load against the config files on disk, the command-line
 * arguments, NormalizeSchoolInputToUrl and IsSafeSchoolHost. Each test that reads or writes config
 * first calls ProgramRun.ResetConfigFiles, so one test's files cannot leak into the next. Together
 * they pin three rules. A signed save round-trips whole. An edited unsigned file keeps its school
 * details but gets strict security defaults. A URL outside the portal and local networks falls
 * back to the central portal.
 */
using System.IO;
using Xunit;

namespace RenneTro.Exambro.Tests
{
    public class ConfigManagerTests
    {
        /// <summary>
        /// Each security setting here differs from what a tampered load gives back (strict off, VMs
        /// allowed, session kept), so the load tests can tell a trusted load from a reset one.
        /// </summary>
        private static ExamConfig SavedConfig()
        {
            return new ExamConfig
            {
                SchoolCode = "melati",
                SchoolName = "SMA Melati Garut",
                TargetUrl = "http://192.168.10.5/ujian",
                ExitPassword = "rahasia",
                StrictTkaMode = false,
                AllowVm = true,
                AutoLaunchKiosk = true,
                ClearSessionOnExit = false
            };
        }

        [Fact]
        public void LoadTakesSavedSignedConfigWhole()
        {
            ProgramRun.ResetConfigFiles();
            ConfigManager.Save(SavedConfig(), null);

            ExamConfig cfg = ConfigManager.Load(new string[0]);

            Assert.Equal("melati", cfg.SchoolCode);
            Assert.Equal("SMA Melati Garut", cfg.SchoolName);
            Assert.Equal("http://192.168.10.5/ujian", cfg.TargetUrl);
            Assert.Equal("rahasia", cfg.ExitPassword);
            Assert.False(cfg.StrictTkaMode);
            Assert.True(cfg.AllowVm);
            Assert.True(cfg.AutoLaunchKiosk);
            Assert.False(cfg.ClearSessionOnExit);
        }

        [Fact]
        public void LoadOfTamperedConfigKeepsSchoolButResetsSecurity()
        {
            ProgramRun.ResetConfigFiles();
            ConfigManager.Save(SavedConfig(), null);
            // With the signed file deleted and the plain one edited, the config can no longer be
            // verified. The URL, name and autostart are expected to survive, while strict mode,
            // the VM ban, session clearing and the reset exit password come back.
            File.Delete(ConfigManager.GetSignedConfigPath());
            string path = ConfigManager.GetConfigPath();
            // Only the password line changes, by a text replace on the saved KEY=VALUE file.
            File.WriteAllText(path, File.ReadAllText(path).Replace("EXIT_PASSWORD=rahasia", "EXIT_PASSWORD=1234"));

            ExamConfig cfg = ConfigManager.Load(new string[0]);

            Assert.Equal("http://192.168.10.5/ujian", cfg.TargetUrl);
            Assert.Equal("SMA Melati Garut", cfg.SchoolName);
            Assert.True(cfg.AutoLaunchKiosk);
            Assert.True(cfg.StrictTkaMode);
            Assert.False(cfg.AllowVm);
            Assert.True(cfg.ClearSessionOnExit);
            Assert.Equal("EXIT_PASSWORD_PLACEHOLDER", cfg.ExitPassword);
        }

        /// <summary>
        /// The first case is a host outside the portal and the private ranges. The second is a
        /// private 10.x address with a path the loader rejects. Each gets its own fallback school
        /// name, so the two reasons stay apart.
        /// </summary>
        [Theory]
        [InlineData("URL=https://ujian-bocor.example/login", "Galnetra Smart School (Direset - URL Tidak Sah)")]
        [InlineData("URL=http://10.0.0.9/ujian.spmb/login", "Galnetra Smart School (Pusat)")]
        public void LoadFallsBackToCentralPortalForUntrustedOrBlockedUrl(string line, string expectedName)
        {
            ProgramRun.ResetConfigFiles();
            // A config file holding a single URL line is enough for Load to parse.
            File.WriteAllText(ConfigManager.GetConfigPath(), line);

            ExamConfig cfg = ConfigManager.Load(new string[0]);

            Assert.Equal("https://galnetra.example/login", cfg.TargetUrl);
            Assert.Equal("pusat", cfg.SchoolCode);
            Assert.Equal(expectedName, cfg.SchoolName);
        }

        [Fact]
        public void LoadTakesSchoolAndUrlArgumentsOnlyForSafeHosts()
        {
            ProgramRun.ResetConfigFiles();

            ExamConfig school = ConfigManager.Load(new[] { "--school=cendana", "--autostart" });
            Assert.Equal("https://cendana.galnetra.example/login", school.TargetUrl);
            Assert.Equal("SMA Cendana Garut", school.SchoolName);
            Assert.True(school.AutoLaunchKiosk);

            ExamConfig lan = ConfigManager.Load(new[] { "--url=192.168.1.20:8080" });
            Assert.Equal("http://192.168.1.20:8080", lan.TargetUrl);
            Assert.Equal("192.168.1.20", lan.SchoolCode);

            ExamConfig refused = ConfigManager.Load(new[] { "--url=ujian-bocor.example" });
            Assert.Equal("https://galnetra.example/login", refused.TargetUrl);
        }

        /// <summary>
        /// Empty input maps to the central portal with code "pusat". A plain name is lowercased
        /// with its spaces removed and becomes a portal subdomain, so "sman 1 garut" gives code
        /// "sman1garut". A full portal host keeps only its first label as code. localhost gets http
        /// and other hosts get https, and a path in the input is kept.
        /// </summary>
        [Theory]
        [InlineData("", "https://galnetra.example/login", "pusat")]
        [InlineData("Melati", "https://melati.galnetra.example/login", "melati")]
        [InlineData("sman 1 garut", "https://sman1garut.galnetra.example/login", "sman1garut")]
        [InlineData("nusa3.galnetra.example", "https://nusa3.galnetra.example/login", "nusa3")]
        [InlineData("localhost:8000", "http://localhost:8000", "localhost")]
        [InlineData("ujian.sekolah.example/masuk", "https://ujian.sekolah.example/masuk", "ujian.sekolah.example")]
        public void NormalizeSchoolInputToUrlResolvesEachKindOfInput(string input, string expectedUrl, string expectedCode)
        {
            string code, name;
            Assert.Equal(expectedUrl, ConfigManager.NormalizeSchoolInputToUrl(input, out code, out name));
            Assert.Equal(expectedCode, code);
        }

        [Theory]
        [InlineData("https://galnetra.example/login", true)]
        [InlineData("https://cendana.galnetra.example/login", true)]
        [InlineData("http://127.0.0.1:8000/", true)]
        [InlineData("http://10.1.2.3/", true)]
        [InlineData("http://172.20.0.1/", true)]
        [InlineData("http://172.32.0.1/", false)]
        [InlineData("http://127.0.0.2/", false)]
        [InlineData("https://galnetra.example.evil.example/", false)]
        [InlineData("bukan url", false)]
        public void IsSafeSchoolHostAcceptsOnlyPortalAndLocalNetworks(string url, bool expected)
        {
            Assert.Equal(expected, ConfigManager.IsSafeSchoolHost(url));
        }
    }
}
