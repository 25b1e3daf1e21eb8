/*
 * Polls a JSON version endpoint every five minutes and compares the advertised version with the
 * running assembly's version. Once a newer version appears, it stores that version and its
 * download URL and raises UpdateAvailable through the context captured by Start. After the first
 * detection, timer ticks skip further checks. A manual check uses the same logic and also reports
 * every outcome in a message box. DownloadAndLaunchAsync saves the installer to a temp folder,
 * starts it and exits the application.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace SolreLia
{
    internal static class UpdateChecker
    {
        private const string VersionUrl = "https://updates.example/api/version/solrelia.json";
        /// <summary>
        /// Separate clients give the small version request a 10-second limit and the installer
        /// download a 10-minute one.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        private static readonly HttpClient _downloadHttp = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        private const int CheckIntervalMs = 300_000; // 5 minutes

        private static System.Threading.Timer _timer;
        private static volatile bool _updateDetected = false;
        private static SynchronizationContext _uiContext;

        public static string PendingDownloadUrl { get; private set; }
        public static string PendingVersion { get; private set; }

        /// <summary>
        /// Raised on the UI thread when a newer version is found.
        /// </summary>
        public static event Action<string, string> UpdateAvailable; // (version, downloadUrl)

        public static void Start()
        {
            // Start must run on the UI thread, because the captured context is how the event
            // reaches that thread; when it is null, the event is never raised.
            _uiContext = SynchronizationContext.Current;
            // A due time of 0 runs the first check at once, then once every CheckIntervalMs.
            _timer = new System.Threading.Timer(OnTimer, null, 0, CheckIntervalMs);
        }

        public static void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }

        private static async void OnTimer(object state)
        {
            if (_updateDetected) return; // already found one, stop checking
            await CheckForUpdateAsync();
        }

        public static async Task CheckNowAsync()
        {
            await CheckForUpdateAsync(manual: true);
        }

        private static async Task CheckForUpdateAsync(bool manual = false)
        {
            string label = manual ? "Manual update check" : "Update check";
            try
            {
                var current = Assembly.GetExecutingAssembly().GetName().Version;
                DebugLog.Info($"{label}: current version {current}");
                string updatesUrl = Environment.GetEnvironmentVariable("SOLRELIA_UPDATES_URL");
                // With SOLRELIA_UPDATES_URL set, only its base is used and VersionUrl's path is
                // appended; a trailing slash is trimmed first so the result has no double slash.
                string json = await _http.GetStringAsync(updatesUrl == null ? VersionUrl
                    : updatesUrl.TrimEnd('/') + new Uri(VersionUrl).PathAndQuery);
                var obj = JObject.Parse(json);
                string latestStr  = obj["version"]?.Value<string>();
                string downloadUrl = obj["url"]?.Value<string>();
                // A response missing either field counts as a failed check, not as up to date.
                if (string.IsNullOrEmpty(latestStr) || string.IsNullOrEmpty(downloadUrl))
                {
                    DebugLog.Warning($"{label}: missing version or url in response");
                    if (manual) MessageBox.Show("Unable to check for updates. Please try again later.",
                        "Check For Updates", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // A malformed version string throws here and is handled by the catch below.
                // Version treats unset parts as lower than zero, so an advertised 1.2 counts as
                // older than a running 1.2.0.0.
                var latest = new Version(latestStr);
                DebugLog.Info($"{label}: latest version {latest}");
                if (latest <= current)
                {
                    DebugLog.Info($"{label}: up to date");
                    if (manual) MessageBox.Show($"You are running the latest version ({current}).",
                        "Check For Updates", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                DebugLog.Info($"{label}: new version available ({current} → {latest})");
                // Setting the flag stops later timer ticks from checking again; the pending values
                // are stored before the post, so handlers can also read them from the properties.
                _updateDetected = true;
                PendingDownloadUrl = downloadUrl;
                PendingVersion = latest.ToString();
                _uiContext?.Post(_ => UpdateAvailable?.Invoke(PendingVersion, PendingDownloadUrl), null);
            }
            catch (Exception ex)
            {
                DebugLog.Warning($"{label} failed: {ex.Message}");
                if (manual) MessageBox.Show($"Unable to check for updates:\n{ex.Message}",
                    "Check For Updates", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        public static async Task DownloadAndLaunchAsync(string url, string version, bool silent = false)
        {
            try
            {
                DebugLog.Info($"Downloading update from {url}...");
                string tempDir  = Path.Combine(Path.GetTempPath(), "SolreLia_Update");
                Directory.CreateDirectory(tempDir);
                string filePath = Path.Combine(tempDir, $"SolreLia_Setup_{version}.exe");
                byte[] bytes    = await _downloadHttp.GetByteArrayAsync(url);
                File.WriteAllBytes(filePath, bytes);
                DebugLog.Info($"Update downloaded: {filePath} ({bytes.Length:N0} bytes)");

                // In silent mode, cmd runs the installer without prompts; because of &&, the app
                // is restarted only if the installer exits with code 0.
                if (silent)
                {
                    string exePath = Assembly.GetExecutingAssembly().Location;
                    var psi = new ProcessStartInfo
                    {
                        FileName        = "cmd.exe",
                        Arguments       = $"/c \"\"{filePath}\" /VERYSILENT /SUPPRESSMSGBOXES /NORESTART && start \"\" \"{exePath}\"\"",
                        WindowStyle     = ProcessWindowStyle.Hidden,
                        CreateNoWindow  = true,
                    };
                    Process.Start(psi);
                    DebugLog.Info("Silent installer launched with auto-restart — exiting current instance");
                }
                else
                {
                    Process.Start(filePath);
                    DebugLog.Info("Installer launched — exiting current instance");
                }
                // The app exits right after starting the installer in both modes; a failed
                // download or launch is logged and rethrown to the caller.
                Application.Exit();
            }
            catch (Exception ex)
            {
                DebugLog.Error($"Update download failed: {ex.Message}");
                throw;
            }
        }
    }
}
