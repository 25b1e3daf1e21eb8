/*
 * Holds the user's settings and account details and round-trips them through a config.json beside
 * the running assembly using Newtonsoft.Json. Load falls back to defaults when the file is absent
 * or unreadable. Save writes the whole object indented and only logs failures. The password is
 * never written as typed: serialization goes through a private property that encrypts it for the
 * current Windows user and decrypts it on load.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SolreLia
{
    public class AppConfig
    {
        public int MinSpeedMph { get; set; } = 20;
        public int MinLapNumber { get; set; } = 2;
        public string Email { get; set; } = "";
        [Newtonsoft.Json.JsonIgnore]
        public string Password { get; set; } = "";

        /// <summary>
        /// Newtonsoft includes this private property because of the attribute, under the JSON key
        /// "Password", while the public Password is ignored. Each serialization calls the getter,
        /// so the file gets a freshly encrypted value. Deserialization calls the setter, which
        /// fills Password with the decrypted text.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("Password")]
        private string StoredPassword
        {
            get => ProtectPassword(Password);
            set => Password = UnprotectPassword(value);
        }
        public string UserUid { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public bool AutoUpdate { get; set; } = true;
        /// <summary>
        /// ffmpeg for screen video during recordings; empty means search PATH.
        /// </summary>
        public string FfmpegPath { get; set; } = "";

        [Newtonsoft.Json.JsonIgnore]
        public string AppDirectory =>
            Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
        [Newtonsoft.Json.JsonIgnore]
        public string ConfigFilePath => Path.Combine(AppDirectory, "config.json");
        [Newtonsoft.Json.JsonIgnore]
        public string TelemetryDirectory => Path.Combine(AppDirectory, "telemetry");

        /// <summary>
        /// Static, so it rebuilds the same path as ConfigFilePath without needing an instance. A
        /// file holding the JSON literal null deserializes to null and is replaced by defaults. Any
        /// read or parse exception is logged and defaults are returned, while the bad file stays on
        /// disk until the next Save overwrites it.
        /// </summary>
        public static AppConfig Load()
        {
            var configPath = Path.Combine(
                Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location),
                "config.json");

            if (File.Exists(configPath))
            {
                try
                {
                    var json = File.ReadAllText(configPath);
                    var cfg = Newtonsoft.Json.JsonConvert.DeserializeObject<AppConfig>(json) ?? new AppConfig();
                    DebugLog.Info($"Config loaded: MinSpeedMph={cfg.MinSpeedMph}, MinLapNumber={cfg.MinLapNumber}, Email={cfg.Email}");
                    return cfg;
                }
                catch (Exception ex)
                {
                    DebugLog.Warning("Config file corrupt, using defaults: " + ex.Message);
                }
            }
            else
            {
                DebugLog.Info("No config file found, using defaults");
            }
            return new AppConfig();
        }

        /// <summary>
        /// Null or empty stays empty, so an unset password is written as "". Otherwise the UTF-8
        /// bytes are encrypted with Windows data protection for the current user and stored as
        /// base64.
        /// </summary>
        private static string ProtectPassword(string plain)
        {
            if (string.IsNullOrEmpty(plain))
                return "";
            var bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(bytes);
        }

        /// <summary>
        /// Text that is not base64, or that the current user's data protection cannot decrypt,
        /// comes back unchanged, so a plain value in the file is used as the password as written.
        /// </summary>
        private static string UnprotectPassword(string stored)
        {
            if (string.IsNullOrEmpty(stored))
                return "";
            try
            {
                var bytes = ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(bytes);
            }
            catch (FormatException)
            {
                return stored;
            }
            catch (CryptographicException)
            {
                return stored;
            }
        }

        /// <summary>
        /// Exceptions from serializing or writing are logged and not rethrown, so callers cannot
        /// tell whether the file was written.
        /// </summary>
        public void Save()
        {
            try
            {
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);
                File.WriteAllText(ConfigFilePath, json);
                DebugLog.Info($"Config saved: MinSpeedMph={MinSpeedMph}, MinLapNumber={MinLapNumber}, Email={Email}");
            }
            catch (Exception ex)
            {
                DebugLog.Exception("AppConfig.Save", ex);
            }
        }
    }
}
