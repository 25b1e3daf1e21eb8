/*
 * Turns unhandled exceptions and logged errors into JSON reports, saves each one to a pending
 * folder and posts them to a configured URL in the background. Initialize has to run first: it
 * sets the settings, creates the pending, submitted and failed folders, hooks the global exception
 * events, and starts a drain and an endless loop that prunes the dedup cache. Submit and
 * SubmitSoftError build a report, write it to disk through a temporary file and start a drain.
 * Only one drain runs at a time. A drain posts files oldest first, keeps a retry count per file in
 * a .meta sidecar, and moves each file to submitted or failed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace SolreLia
{
    /// <summary>
    /// Captures unhandled exceptions and logged errors and submits them to the crash report server.
    /// Reports are queued on disk and drained in the background.
    /// </summary>
    public static class CrashReporter
    {
        /// <summary>
        /// Sits under the roaming application-data folder; the pending, submitted and failed
        /// folders all live beneath it.
        /// </summary>
        private static readonly string BaseDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SolreLia", "crash_reports");

        private static readonly string PendingDir   = Path.Combine(BaseDir, "pending");
        private static readonly string SubmittedDir = Path.Combine(BaseDir, "submitted");
        private static readonly string FailedDir    = Path.Combine(BaseDir, "failed");

        /// <summary>
        /// These settings are written by Initialize and SetUserEmail and read by BuildReport on
        /// whichever thread submits; the initial values apply until then.
        /// </summary>
        private static string _serverUrl  = "";
        private static string _appVersion = "0.0.0";
        private static string _component  = "solrelia";
        private static string _userEmail  = "";
        /// <summary>
        /// Checked only by SubmitSoftError; Submit and the exception handlers do not check it.
        /// </summary>
        private static bool   _initialized;

        /// <summary>
        /// Has a single slot and is taken with WaitAsync(0), so a second drain returns at once
        /// instead of waiting. A file saved after a running pass has listed the folder waits for
        /// the next drain.
        /// </summary>
        private static readonly SemaphoreSlim _drainLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Maps a short hash of a log line to when it was first seen. Entries are removed only by
        /// the prune loop, so a repeat stays suppressed for between 5 and about 7 minutes.
        /// </summary>
        private static readonly ConcurrentDictionary<string, DateTime> _recentHashes = new ConcurrentDictionary<string, DateTime>();
        private static readonly TimeSpan DedupeWindow = TimeSpan.FromMinutes(5);

        /// <summary>
        /// A single client is shared by every drain. Its 30-second timeout shows up as
        /// TaskCanceledException, which the drain counts as a retryable failure.
        /// </summary>
        private static readonly HttpClient _http = CreateHttpClient();

        private static HttpClient CreateHttpClient()
        {
            // Every request carries the same X-Api-Key header, set once here.
            var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            client.DefaultRequestHeaders.Add("X-Api-Key", "YOUR_API_KEY");
            return client;
        }

        /// <summary>Update the user email used for crash report labelling.</summary>
        public static void SetUserEmail(string email) { _userEmail = email ?? ""; }

        // ---- Public API --------------------------------------------------

        /// <summary>
        /// Initialize the crash reporter. Registers global exception handlers and
        /// drains any crash reports left from the previous session.
        /// </summary>
        public static void Initialize(string serverUrl, string appVersion,
            string component = "solrelia")
        {
            _serverUrl  = serverUrl.TrimEnd('/');
            _appVersion = appVersion;
            _component  = component;

            Directory.CreateDirectory(PendingDir);
            Directory.CreateDirectory(SubmittedDir);
            Directory.CreateDirectory(FailedDir);

            // An ExceptionObject that is not an Exception is wrapped in one built from its text.
            // Submit writes the report to disk synchronously, so it is saved even if the process
            // ends before the drain it starts can post it.
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                var ex = e.ExceptionObject as Exception
                    ?? new Exception(e.ExceptionObject?.ToString() ?? "Unknown");
                DebugLog.Info("[UnhandledException] " + ex.GetType().Name + ": " + ex.Message);
                Submit(ex, "AppDomain.UnhandledException");
            };
            // SetObserved runs after the report is saved, marking the task exception as handled.
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (s, e) =>
            {
                DebugLog.Info("[UnobservedTaskException] " + e.Exception.GetType().Name + ": " + e.Exception.Message);
                Submit(e.Exception, "TaskScheduler.UnobservedTaskException");
                e.SetObserved();
            };

            // Clean up old crashlog_*.log files next to the executable
            CleanupLegacyCrashLogs();

            // From here on, DebugLog errors become soft reports; errors logged earlier in
            // Initialize are not reported.
            _initialized = true;

            // Drain on startup (fire-and-forget)
            Task.Run(() => DrainQueueAsync());

            // Prune dedup cache every 2 minutes
            Task.Run(async () =>
            {
                // Runs for the life of the process; the catch keeps one failed pass from ending
                // the loop.
                while (true)
                {
                    try
                    {
                        await Task.Delay(TimeSpan.FromMinutes(2)).ConfigureAwait(false);
                        // Matching keys are copied to a list before any removal. Once a hash is
                        // removed, the same message can be reported again.
                        foreach (var key in _recentHashes.Where(kv => DateTime.UtcNow - kv.Value > DedupeWindow).Select(kv => kv.Key).ToList())
                            _recentHashes.TryRemove(key, out _);
                    }
                    catch (Exception) { }
                }
            });
        }

        /// <summary>Remove old crashlog_*.log files next to the executable.</summary>
        private static void CleanupLegacyCrashLogs()
        {
            try
            {
                // Failing to find or list the folder is ignored. Each delete is wrapped on its
                // own, so one locked file does not stop the rest.
                string dir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                foreach (string f in System.IO.Directory.GetFiles(dir, "crashlog_*.log"))
                {
                    try { System.IO.File.Delete(f); } catch (Exception) { }
                }
            }
            catch (Exception) { }
        }

        /// <summary>Submit an exception synchronously (blocks until report is saved to disk).</summary>
        public static void Submit(Exception ex, string source)
        {
            try
            {
                // ex.ToString() carries the stack trace and inner exceptions. A null ex throws
                // inside the try, so no report is made.
                var report = BuildReport(source, ex.GetType().FullName ?? "Unknown", ex.Message, ex.ToString());
                SavePending(report);
                // If a drain is already running, this one returns at once.
                Task.Run(() => DrainQueueAsync());
            }
            catch (Exception) { }
        }

        /// <summary>Submit a soft error (DebugLog.Error) as a crash report with deduplication.</summary>
        public static void SubmitSoftError(string logLine)
        {
            // Logged errors are dropped until Initialize has run.
            if (!_initialized) return;
            try
            {
                // Strip timestamp prefix for stable hashing
                int bracketClose = logLine.IndexOf(']');
                // For "[14:03:07.125] [ERROR    ] Disk full", only " [ERROR    ] Disk full" is
                // hashed. The same message logged at another time then gets the same hash, while
                // the full line with its time is still sent as the message.
                string afterTimestamp = bracketClose >= 0 ? logLine.Substring(bracketClose + 1) : logLine;
                string hash = ComputeHash(afterTimestamp);

                // TryAdd is atomic, so two threads logging the same line at once make only one
                // report.
                if (!_recentHashes.TryAdd(hash, DateTime.UtcNow))
                    return; // already submitted within dedup window

                // Soft errors have no stack trace, so StackTrace is set to an empty string.
                var report = BuildReport("SoftError", "LoggedError", logLine, "");
                SavePending(report);
                Task.Run(() => DrainQueueAsync());
            }
            catch (Exception) { }
        }

        // ---- Internals ---------------------------------------------------

        private static CrashReport BuildReport(string source, string exceptionType,
            string message, string stackTrace) => new CrashReport
        {
            Id            = Guid.NewGuid().ToString("N").Substring(0, 12),
            Timestamp     = DateTime.UtcNow,
            Source        = source,
            ExceptionType = exceptionType,
            Message       = message,
            StackTrace    = stackTrace,
            LogContext     = DebugLog.GetRecentLogContext(),
            AppVersion    = _appVersion,
            OsVersion     = Environment.OSVersion.ToString(),
            MachineName   = Environment.MachineName,
            DotNetVersion = Environment.Version.ToString(),
            Component     = _component,
            UserEmail     = _userEmail,
            Labels        = new List<string> { $"auto-crash-report-{_component}" },
            DevicePlatform = "windows",
            DeviceModel    = Environment.MachineName
        };

        /// <summary>
        /// Colons are left out of the time in the file name, because Windows file names cannot
        /// contain them. Writing to "x.json.tmp" first and then renaming keeps the drain, which
        /// lists only *.json, from reading a half-written file.
        /// </summary>
        private static void SavePending(CrashReport report)
        {
            string filename = $"{report.Timestamp:yyyy-MM-ddTHH-mm-ss}_{report.Component}_{report.Id}.json";
            string path     = Path.Combine(PendingDir, filename);
            string tempPath = path + ".tmp";
            string json     = JsonConvert.SerializeObject(report, Formatting.Indented);
            File.WriteAllText(tempPath, json);
            // File.Move fails if the destination exists, so an older file with the same name is
            // deleted first.
            if (File.Exists(path)) File.Delete(path);
            File.Move(tempPath, path);
        }

        private static async Task DrainQueueAsync()
        {
            // Returns without touching the lock if another drain holds it, so the finally below
            // runs only after a real acquire.
            if (!await _drainLock.WaitAsync(0)) return;
            try
            {
                // Timestamp-first names make this name sort put the oldest reports first.
                var files = Directory.GetFiles(PendingDir, "*.json")
                    .OrderBy(f => f)
                    .ToList();
                foreach (var file in files)
                {
                    try
                    {
                        string json = File.ReadAllText(file);
                        var content  = new StringContent(json, Encoding.UTF8, "application/json");
                        // The saved JSON is posted unchanged as the request body.
                        var response = await _http.PostAsync(_serverUrl, content);

                        if (response.IsSuccessStatusCode)
                        {
                            string dest = Path.Combine(SubmittedDir, Path.GetFileName(file));
                            if (File.Exists(dest)) File.Delete(dest);
                            File.Move(file, dest);
                            // Removes the retry sidecar, which still sits beside the old pending
                            // path.
                            DeleteMeta(file);
                            // The response body is read and then thrown away.
                            await response.Content.ReadAsStringAsync();
                        }
                        else
                        {
                            // A non-success status adds one to the retry count and moves the file
                            // to failed once the limit is reached. The break ends the pass, and
                            // the files after it stay pending for a later drain.
                            int retries = IncrementRetryCount(file);
                            if (retries >= AppConstants.MaxUploadRetries) MoveToFailed(file);
                            break;
                        }
                    }
                    catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
                    {
                        int retries = IncrementRetryCount(file);
                        if (retries >= AppConstants.MaxUploadRetries) MoveToFailed(file);
                        break;
                    }
                    catch (Exception)
                    {
                        // Any other error, such as an unreadable file, moves the file straight to
                        // failed with no retry count, and the loop goes on to the next file.
                        MoveToFailed(file);
                    }
                }

                // Prune submitted reports older than 30 days
                foreach (var file in Directory.GetFiles(SubmittedDir, "*.json"))
                    if (File.GetCreationTimeUtc(file) < DateTime.UtcNow.AddDays(-30))
                        File.Delete(file);
            }
            finally
            {
                // Released in finally, so an exception from the pruning still frees the lock for
                // later drains.
                _drainLock.Release();
            }
        }

        // ---- Retry state (.meta sidecar) ----

        private static string MetaPath(string jsonFile) => jsonFile + ".meta";

        /// <summary>
        /// A missing, unreadable or non-numeric .meta file counts as zero retries.
        /// </summary>
        private static int GetRetryCount(string jsonFile)
        {
            try
            {
                string metaPath = MetaPath(jsonFile);
                if (!File.Exists(metaPath)) return 0;
                return int.TryParse(File.ReadAllText(metaPath).Trim(), out int count) ? count : 0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Returns the new count even if writing it fails.
        /// </summary>
        private static int IncrementRetryCount(string jsonFile)
        {
            int count = GetRetryCount(jsonFile) + 1;
            try { File.WriteAllText(MetaPath(jsonFile), count.ToString()); }
            catch { }
            return count;
        }

        private static void DeleteMeta(string jsonFile)
        {
            try { File.Delete(MetaPath(jsonFile)); }
            catch { }
        }

        /// <summary>
        /// If the move fails the error is ignored, and the file stays pending for the next drain.
        /// </summary>
        private static void MoveToFailed(string file)
        {
            try
            {
                string dest = Path.Combine(FailedDir, Path.GetFileName(file));
                if (File.Exists(dest)) File.Delete(dest);
                File.Move(file, dest);
                DeleteMeta(file);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Keeps the first 8 bytes of the SHA-256 digest as 16 uppercase hex characters.
        /// </summary>
        private static string ComputeHash(string input)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(input));
                var sb = new StringBuilder(16);
                for (int i = 0; i < 8; i++)
                    sb.Append(hash[i].ToString("X2"));
                return sb.ToString();
            }
        }
    }
}
