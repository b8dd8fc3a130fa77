/*
 * Holds the exam browser's settings and turns typed school input into a target address. It loads
 * settings from two files in the application folder and then from command-line arguments, and it
 * writes them back with a signature. Load tries the signed file first, falls back to the plain
 * file, and then lets arguments change the target. Both files go through ParseKeyValueFile, which
 * sends any URL value through NormalizeSchoolInputToUrl. A file's settings are taken as written
 * only when its SIGNATURE equals ComputeSignature over the other fields, so Save and Load must
 * agree on that computation.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;

namespace RenneTro.Exambro
{
    /// <summary>
    /// Represents a school preset/institution option in the dropdown.
    /// </summary>
    public class SchoolPreset
    {
        /// <summary>
        /// Code is matched case-insensitively against user input, both as a whole word and as the
        /// subdomain part of an address, in NormalizeSchoolInputToUrl.
        /// </summary>
        public string Code { get; set; }
        public string Name { get; set; }
        public string Url { get; set; }

        public SchoolPreset(string code, string name, string url)
        {
            Code = code;
            Name = name;
            Url = url;
        }

        public override string ToString()
        {
            // Display text, e.g. a preset named N with code c shows as "N (c)".
            return $"{Name} ({Code})";
        }
    }

    /// <summary>
    /// Represents dynamic configuration settings for the Exambro.
    /// </summary>
    public class ExamConfig
    {
        public string SchoolCode { get; set; }
        public string SchoolName { get; set; }
        public string TargetUrl { get; set; }
        public string ExitPassword { get; set; }
        public bool StrictTkaMode { get; set; }
        public bool AllowVm { get; set; }
        public bool AutoLaunchKiosk { get; set; }
        public bool ClearSessionOnExit { get; set; }
        /// <summary>
        /// Hex HMAC read from a file's SIGNATURE key; empty means unsigned, and the field is itself
        /// left out of the signed text.
        /// </summary>
        public string Signature { get; set; }

        /// <summary>
        /// ParseKeyValueFile compares SchoolCode and SchoolName against these exact default strings
        /// to decide whether a URL line may overwrite them.
        /// </summary>
        public ExamConfig()
        {
            SchoolCode = "pusat";
            SchoolName = "Galnetra Smart School (Pusat)";
            TargetUrl = "https://galnetra.example/login";
            ExitPassword = "EXIT_PASSWORD_PLACEHOLDER";
            StrictTkaMode = true;
            AllowVm = false;
            AutoLaunchKiosk = false;
            ClearSessionOnExit = true;
            Signature = "";
        }
    }

    /// <summary>
    /// Manages configuration loading, saving, URL normalizing and cryptographic signature validation.
    /// </summary>
    public static class ConfigManager
    {
        // Built-in secret for local integrity HMAC-SHA256 validation
        private static readonly string IntegritySecret = "INTEGRITY_SECRET_PLACEHOLDER";

        /// <summary>
        /// Builds a fresh list on every call; NormalizeSchoolInputToUrl walks it in this order, so
        /// for an input matching several entries the last match sets code and name.
        /// </summary>
        public static List<SchoolPreset> GetPresets()
        {
            return new List<SchoolPreset>
            {
                new SchoolPreset("melati", "SMA Melati Garut", "https://melati.galnetra.example/login"),
                new SchoolPreset("cendana", "SMA Cendana Garut", "https://cendana.galnetra.example/login"),
                new SchoolPreset("nusa3", "SMA Nusa 3 Garut", "https://nusa3.galnetra.example/login"),
                new SchoolPreset("pusat", "Portal Pusat Galnetra", "https://galnetra.example/login")
            };
        }

        public static string NormalizeSchoolInputToUrl(string input, out string derivedCode, out string derivedName)
        {
            // These starting values mark a non-preset input; the address branch later checks
            // derivedName against this exact text to learn whether a preset already named the
            // school.
            derivedCode = "custom";
            derivedName = "Sekolah Kustom";

            if (string.IsNullOrWhiteSpace(input))
            {
                derivedCode = "pusat";
                derivedName = "Galnetra Smart School (Pusat)";
                return "https://galnetra.example/login";
            }

            string trimmed = input.Trim();

            // 1. Check known presets (by short name or subdomain)
            foreach (var p in GetPresets())
            {
                // Matches either the bare code or an address containing the code as a portal
                // subdomain; for an address the loop only records code and name and carries on to
                // the address handling below.
                if (string.Equals(trimmed, p.Code, StringComparison.OrdinalIgnoreCase) ||
                    trimmed.IndexOf(p.Code + ".galnetra.example", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    derivedCode = p.Code;
                    derivedName = p.Name;
                    // A bare code such as "melati" returns the preset's URL at once; input with a
                    // dot or colon is treated as an address instead.
                    if (!trimmed.Contains(".") && !trimmed.Contains(":"))
                    {
                        return p.Url;
                    }
                }
            }

            // 2. Plain subdomain words (e.g. "melati" -> "https://melati.galnetra.example/login")
            if (!trimmed.Contains(".") && !trimmed.Contains(":") && !trimmed.Contains("/"))
            {
                // Spaces are removed and case lowered, so input "My School" becomes code
                // "myschool" and that subdomain of the portal.
                string lower = trimmed.ToLowerInvariant().Replace(" ", "");
                derivedCode = lower;
                derivedName = $"Portal Sekolah ({lower.ToUpperInvariant()})";
                return $"https://{lower}.galnetra.example/login";
            }

            // 3. Full URLs or School IPs
            if (!trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                // The scheme is picked by textual prefix only: input that begins like a LAN or
                // loopback host gets http, everything else https, so a 10.x address becomes an
                // http address.
                if (trimmed.StartsWith("192.168.") || trimmed.StartsWith("10.") ||
                    trimmed.StartsWith("172.") || trimmed.StartsWith("localhost") ||
                    trimmed.StartsWith("127."))
                {
                    trimmed = "http://" + trimmed; // Local school servers
                }
                else
                {
                    trimmed = "https://" + trimmed;
                }
            }

            // If Uri rejects the string, the catch below returns the scheme-prefixed text with
            // code and name as they were set so far.
            try
            {
                Uri uri = new Uri(trimmed);
                string host = uri.Host.ToLowerInvariant();

                if (host.EndsWith(".galnetra.example"))
                {
                    // Removes the portal suffix, so a host one level below yields its first label
                    // as the code; a deeper host keeps its remaining labels, dots included.
                    string sub = host.Replace(".galnetra.example", "");
                    derivedCode = sub;
                    // Only replaces the name when no preset matched in the loop above.
                    if (derivedName == "Sekolah Kustom")
                    {
                        derivedName = $"Portal Sekolah ({sub.ToUpperInvariant()})";
                    }

                    // Ensure standard login path
                    if (uri.AbsolutePath == "/" || string.IsNullOrEmpty(uri.AbsolutePath))
                    {
                        // Rebuilt from scheme and authority, so a port is kept while any query or
                        // fragment on a root-path address is dropped.
                        trimmed = uri.Scheme + "://" + uri.Authority + "/login";
                    }
                }
                else if (host == "galnetra.example")
                {
                    derivedCode = "pusat";
                    derivedName = "Galnetra Smart School (Pusat)";
                }
                else
                {
                    // Any other host, IP literals included, becomes the code itself, and the name
                    // shows host and port.
                    derivedCode = host;
                    derivedName = $"Server Lokal / Sekolah ({uri.Authority})";
                }
            }
            catch
            {
                // Invalid URI: keep trimmed url
            }

            return trimmed;
        }

        public static bool IsSafeSchoolHost(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return false;
            try
            {
                Uri uri = new Uri(url);
                string host = uri.Host.ToLowerInvariant();

                // Only allow the central portal itself or its subdomains
                if (host == "galnetra.example" || host.EndsWith(".galnetra.example")) return true;

                // Or loopback/local LAN addresses for local school internal servers
                if (host == "localhost" || host == "127.0.0.1") return true;
                // The prefix checks apply only to literal IPv4 hosts, so a DNS name that merely
                // begins with "10." is rejected.
                if (uri.HostNameType == UriHostNameType.IPv4)
                {
                    if (host.StartsWith("192.168.") || host.StartsWith("10.")) return true;
                    if (host.StartsWith("172."))
                    {
                        // The second octet decides the 172 range: 172.20.x.x gives 20, inside 16
                        // to 31, so true; 172.40.x.x gives false.
                        string[] oct = host.Split('.');
                        if (oct.Length >= 2 && int.TryParse(oct[1], out int subnet))
                        {
                            if (subnet >= 16 && subnet <= 31) return true;
                        }
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Joins the fields with '|' in a fixed order, Signature excluded, nulls as empty text and
        /// bools in "True"/"False" form, then HMAC-SHA256 with the built-in key. Adding or
        /// reordering fields changes every signature, so existing files would stop verifying.
        /// </summary>
        public static string ComputeSignature(ExamConfig cfg)
        {
            string canonical = (cfg.SchoolCode ?? "") + "|" +
                               (cfg.SchoolName ?? "") + "|" +
                               (cfg.TargetUrl ?? "") + "|" +
                               (cfg.ExitPassword ?? "") + "|" +
                               cfg.StrictTkaMode.ToString() + "|" +
                               cfg.AllowVm.ToString() + "|" +
                               cfg.AutoLaunchKiosk.ToString() + "|" +
                               cfg.ClearSessionOnExit.ToString();

            using (var hmac = new System.Security.Cryptography.HMACSHA256(Encoding.UTF8.GetBytes(IntegritySecret)))
            {
                byte[] hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(canonical));
                StringBuilder sb = new StringBuilder();
                foreach (byte b in hash)
                {
                    // Two lowercase hex digits per byte turn the 32-byte hash into 64 characters;
                    // Load compares ignoring case.
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }

        public static string GetConfigPath()
        {
            // Both config files live beside the executable, in the application base directory.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.txt");
        }

        public static string GetSignedConfigPath()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "school.kstr");
        }

        /// <summary>
        /// Arguments are applied after the file-based choice, so they can redirect the target but
        /// cannot unset auto-start or touch password and mode flags.
        /// </summary>
        public static ExamConfig Load(string[] args)
        {
            ExamConfig cfg = new ExamConfig();
            string signedPath = GetSignedConfigPath();
            string normalPath = GetConfigPath();

            bool configLoaded = false;

            // 1. Try signed config (.kstr)
            if (File.Exists(signedPath))
            {
                try
                {
                    var loaded = ParseKeyValueFile(File.ReadAllLines(signedPath, Encoding.UTF8));
                    // The signed file is accepted as a whole when its signature matches, without
                    // an IsSafeSchoolHost check; a mismatch or read error leaves the defaults and
                    // falls through to the plain file.
                    if (!string.IsNullOrEmpty(loaded.Signature) &&
                        string.Equals(loaded.Signature, ComputeSignature(loaded), StringComparison.OrdinalIgnoreCase))
                    {
                        cfg = loaded;
                        configLoaded = true;
                    }
                }
                catch { }
            }

            // 2. If no signed config or invalid, try basic config.txt
            if (!configLoaded && File.Exists(normalPath))
            {
                try
                {
                    // Three outcomes: signed and allowed host takes everything, allowed host alone
                    // keeps only the school, and any other host resets to the central portal.
                    var loaded = ParseKeyValueFile(File.ReadAllLines(normalPath, Encoding.UTF8));
                    // If basic config signature matching and safe school host
                    if (!string.IsNullOrEmpty(loaded.Signature) &&
                        string.Equals(loaded.Signature, ComputeSignature(loaded), StringComparison.OrdinalIgnoreCase) &&
                        IsSafeSchoolHost(loaded.TargetUrl))
                    {
                        cfg = loaded;
                    }
                    else if (IsSafeSchoolHost(loaded.TargetUrl))
                    {
                        // Preserve school but override settings for security
                        cfg = new ExamConfig();
                        // Only the address, school identity and auto-start survive from an
                        // unsigned or mis-signed file; the other settings are forced back to
                        // defaults.
                        cfg.TargetUrl = loaded.TargetUrl;
                        cfg.SchoolCode = loaded.SchoolCode;
                        cfg.SchoolName = loaded.SchoolName;
                        cfg.AutoLaunchKiosk = loaded.AutoLaunchKiosk;
                        
                        cfg.StrictTkaMode = true;
                        cfg.AllowVm = false;
                        cfg.ClearSessionOnExit = true;
                        cfg.ExitPassword = "EXIT_PASSWORD_PLACEHOLDER";
                    }
                    else
                    {
                        // Completely untrusted target url -> reset to safe default
                        cfg = new ExamConfig();
                        cfg.TargetUrl = "https://galnetra.example/login";
                        cfg.SchoolCode = "pusat";
                        cfg.SchoolName = "Galnetra Smart School (Direset - URL Tidak Sah)";
                        cfg.AutoLaunchKiosk = false;
                    }
                }
                catch { }
            }

            // Fallback: If target url is empty or a blocked domain, reset to standard
            if (string.IsNullOrWhiteSpace(cfg.TargetUrl) ||
                cfg.TargetUrl.IndexOf("spmb-sekolahlama.example", StringComparison.OrdinalIgnoreCase) >= 0 ||
                cfg.TargetUrl.IndexOf("ujian.spmb", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Runs on whichever source won, the signed file included: an empty target or one
                // containing either listed substring is replaced by the central portal.
                cfg.TargetUrl = "https://galnetra.example/login";
                cfg.SchoolCode = "pusat";
                cfg.SchoolName = "Galnetra Smart School (Pusat)";
            }

            // 3. Process Command Line Arguments (overrides config lightly)
            if (args != null && args.Length > 0)
            {
                // Arguments run in order, so a later --school or --url replaces an earlier one; an
                // argument whose resolved address fails IsSafeSchoolHost is ignored without
                // notice, and unknown arguments are skipped.
                foreach (string arg in args)
                {
                    if (string.IsNullOrWhiteSpace(arg)) continue;
                    string t = arg.Trim();

                    if (t.StartsWith("--school=", StringComparison.OrdinalIgnoreCase))
                    {
                        // 9 is the length of "--school=" and 6 below that of "--url="; both values
                        // go through the same normalizer.
                        string val = t.Substring(9).Trim();
                        string resolved = NormalizeSchoolInputToUrl(val, out string derivedCode, out string derivedName);
                        if (IsSafeSchoolHost(resolved))
                        {
                            cfg.TargetUrl = resolved;
                            cfg.SchoolCode = derivedCode;
                            cfg.SchoolName = derivedName;
                        }
                    }
                    else if (t.StartsWith("--url=", StringComparison.OrdinalIgnoreCase))
                    {
                        string val = t.Substring(6).Trim();
                        string resolved = NormalizeSchoolInputToUrl(val, out string derivedCode, out string derivedName);
                        if (IsSafeSchoolHost(resolved))
                        {
                            cfg.TargetUrl = resolved;
                            cfg.SchoolCode = derivedCode;
                            cfg.SchoolName = derivedName;
                        }
                    }
                    else if (string.Equals(t, "--autostart", StringComparison.OrdinalIgnoreCase))
                    {
                        cfg.AutoLaunchKiosk = true;
                    }
                }
            }

            return cfg;
        }

        /// <summary>
        /// Starts from defaults, skips blank and '#' lines, splits each line at its first '=' and
        /// upper-cases the key; unknown keys are ignored and a repeated key keeps its last value.
        /// </summary>
        private static ExamConfig ParseKeyValueFile(string[] lines)
        {
            ExamConfig cfg = new ExamConfig();
            foreach (string line in lines)
            {
                string t = line.Trim();
                if (string.IsNullOrEmpty(t) || t.StartsWith("#")) continue;

                int eq = t.IndexOf('=');
                if (eq <= 0)
                {
                    // A line with no '=', or starting with one, is used only when the whole file
                    // is that single line, read as a bare address; comment and blank lines count
                    // toward lines.Length, so any extra line disables this.
                    if (lines.Length == 1) // URL directly in first line
                    {
                        cfg.TargetUrl = NormalizeSchoolInputToUrl(t, out string c, out string n);
                        cfg.SchoolCode = c;
                        cfg.SchoolName = n;
                    }
                    continue;
                }

                string key = t.Substring(0, eq).Trim().ToUpperInvariant();
                string val = t.Substring(eq + 1).Trim();

                if (key == "URL")
                {
                    cfg.TargetUrl = NormalizeSchoolInputToUrl(val, out string c, out string n);
                    // The URL only fills code and name while they still hold defaults, so a
                    // SCHOOL_CODE or SCHOOL_NAME line placed before URL wins, and one placed after
                    // overwrites anyway.
                    if (cfg.SchoolCode == "pusat") cfg.SchoolCode = c;
                    if (cfg.SchoolName == "Galnetra Smart School (Pusat)") cfg.SchoolName = n;
                }
                else if (key == "SCHOOL_CODE") cfg.SchoolCode = val;
                else if (key == "SCHOOL_NAME") cfg.SchoolName = val;
                else if (key == "EXIT_PASSWORD" || key == "PIN") cfg.ExitPassword = val;
                else if (key == "STRICT_TKA") cfg.StrictTkaMode = ParseBool(val, true);
                else if (key == "ALLOW_VM") cfg.AllowVm = ParseBool(val, false);
                else if (key == "AUTO_START") cfg.AutoLaunchKiosk = ParseBool(val, false);
                else if (key == "CLEAR_SESSION") cfg.ClearSessionOnExit = ParseBool(val, true);
                else if (key == "SIGNATURE") cfg.Signature = val;
            }
            return cfg;
        }

        private static bool ParseBool(string val, bool defVal)
        {
            if (string.IsNullOrEmpty(val)) return defVal;
            string v = val.Trim().ToLowerInvariant();
            // Accepts English and Indonesian yes/no words plus 1/0 in any case; anything else,
            // e.g. "on", yields the caller's default for that field.
            if (v == "true" || v == "1" || v == "yes" || v == "ya") return true;
            if (v == "false" || v == "0" || v == "no" || v == "tidak") return false;
            return defVal;
        }

        public static void Save(ExamConfig cfg, string customPath)
        {
            // The signature is stored on the caller's object before writing, so the written fields
            // carry the value Load will verify.
            cfg.Signature = ComputeSignature(cfg);

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("# Konfigurasi Resmi RenneTro ExamBrowser (TKA-Grade Multi-School)");
            sb.AppendLine("# PERINGATAN: Perubahan URL manual ke domain tidak sah akan diblokir oleh sistem keamanan.");
            sb.AppendLine("SCHOOL_CODE=" + (cfg.SchoolCode ?? ""));
            sb.AppendLine("SCHOOL_NAME=" + (cfg.SchoolName ?? ""));
            sb.AppendLine("URL=" + (cfg.TargetUrl ?? ""));
            sb.AppendLine("EXIT_PASSWORD=" + (cfg.ExitPassword ?? "EXIT_PASSWORD_PLACEHOLDER"));
            // Bools are written lowercase; ParseBool reads them back and ComputeSignature renders
            // them again, so the case difference does not affect verification.
            sb.AppendLine("STRICT_TKA=" + cfg.StrictTkaMode.ToString().ToLowerInvariant());
            sb.AppendLine("ALLOW_VM=" + cfg.AllowVm.ToString().ToLowerInvariant());
            sb.AppendLine("AUTO_START=" + cfg.AutoLaunchKiosk.ToString().ToLowerInvariant());
            sb.AppendLine("CLEAR_SESSION=" + cfg.ClearSessionOnExit.ToString().ToLowerInvariant());
            sb.AppendLine("SIGNATURE=" + cfg.Signature);

            // An empty customPath writes config.txt and then school.kstr with identical content; a
            // failure writing the first reaches the caller, while a failure writing the second is
            // swallowed.
            string path = string.IsNullOrEmpty(customPath) ? GetConfigPath() : customPath;
            File.WriteAllText(path, sb.ToString(), Encoding.UTF8);

            // If default save, also save as signed school.kstr
            if (string.IsNullOrEmpty(customPath))
            {
                try
                {
                    File.WriteAllText(GetSignedConfigPath(), sb.ToString(), Encoding.UTF8);
                }
                catch { }
            }
        }
    }
}
