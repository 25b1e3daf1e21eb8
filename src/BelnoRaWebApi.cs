/*
 * Wraps this client's calls to a remote HTTP API: login, gzip upload of a built session JSON file,
 * Forza track classification from a short telemetry excerpt, and bearer-token validation. All
 * calls share one static HttpClient, whose base address comes from an environment variable when it
 * is set. The request methods catch their own exceptions and turn HTTP errors and thrown failures
 * into result values. Callers therefore branch on flags such as RequiresReAuth or ShouldRetry
 * instead of handling exceptions. Error bodies go through one helper that takes a message field
 * from JSON or falls back to text built from the status code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolreLia.Recording;

namespace SolreLia
{
    internal static class BelnoRaWebApi
    {
        /// <summary>
        /// One client serves the whole process and every call. The 60-second timeout applies to
        /// each request, and a timeout surfaces as an exception that the caller's catch block turns
        /// into a failure result. BaseUrl can be used here before its declaration because constants
        /// are compile-time values, not fields initialised in order.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient
        {
            BaseAddress = new Uri(Environment.GetEnvironmentVariable("SOLRELIA_API_URL") ?? BaseUrl),
            Timeout     = TimeSpan.FromSeconds(60)
        };

        private const string BaseUrl = "https://sessions-api.example";

        // ── Login ─────────────────────────────────────────────────────────────

        public class LoginResult
        {
            /// <summary>
            /// Filled from a successful response: Token comes from the top-level token field and
            /// the rest from the nested user object. Any of them is null when its field is absent.
            /// </summary>
            public string Token       { get; set; }
            public string Uid         { get; set; }
            public string Email       { get; set; }
            public string DisplayName { get; set; }
        }

        /// <summary>
        /// Authenticates the user with the BelnoRa web API.
        /// Returns a JWT token on success, null + error message on failure.
        /// </summary>
        public static async Task<(bool Success, string Message, LoginResult Result)>
            LoginAsync(string email, string password)
        {
            try
            {
                // Besides the credentials, the body reports the client name and the running
                // assembly's version.
                var body = JsonConvert.SerializeObject(new
                {
                    email,
                    password,
                    clientName    = "SolreLia",
                    clientVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString()
                });

                var content  = new StringContent(body, Encoding.UTF8, "application/json");
                var response = await _http.PostAsync("/api/auth/login", content);
                var json     = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    // If a success status arrives with a body that is not valid JSON, Parse throws
                    // and the catch below reports it as a connection error.
                    var obj    = JObject.Parse(json);
                    var result = new LoginResult
                    {
                        Token       = obj["token"]?.Value<string>(),
                        Uid         = obj["user"]?["uid"]?.Value<string>(),
                        Email       = obj["user"]?["email"]?.Value<string>(),
                        DisplayName = obj["user"]?["displayName"]?.Value<string>()
                    };
                    DebugLog.Info($"Login successful for {result.Email}");
                    return (true, "Login successful.", result);
                }

                // The fallback text carries the numeric status. For example, a 401 with an empty
                // body yields "Login failed (401)".
                var errMsg = ParseErrorMessage(json, $"Login failed ({(int)response.StatusCode})");
                DebugLog.Warning($"Login failed: {errMsg}");
                return (false, errMsg, null);
            }
            catch (Exception ex)
            {
                // Network failures, timeouts and JSON parse errors all end here, with a null
                // result.
                DebugLog.Exception("BelnoRaWebApi.Login", ex);
                return (false, "Connection error: " + ex.Message, null);
            }
        }

        // ── Upload ────────────────────────────────────────────────────────────

        /// <summary>
        /// Uploads a built session JSON file to the BelnoRa website using an API key.
        /// Returns (success, statusMessage, requiresReauth, httpStatusCode).
        /// </summary>
        public static async Task<(bool Success, string Message, bool RequiresReAuth, int HttpStatusCode)>
            UploadSessionAsync(string jsonFilePath)
        {
            try
            {
                // The whole file is read into memory before compressing. A missing file throws and
                // is reported through the catch as an upload error with status 0.
                var raw = System.IO.File.ReadAllBytes(jsonFilePath);

                // ── GZip compress the payload ─────────────────────────────────
                byte[] compressed;
                using (var ms = new System.IO.MemoryStream())
                {
                    // leaveOpen keeps the MemoryStream usable after the GZipStream is disposed.
                    // Disposing the GZipStream is what writes the final gzip block and trailer, so
                    // ToArray must run after the inner using ends.
                    using (var gz = new System.IO.Compression.GZipStream(
                        ms, System.IO.Compression.CompressionMode.Compress, leaveOpen: true))
                    {
                        gz.Write(raw, 0, raw.Length);
                    }
                    compressed = ms.ToArray();
                }

                DebugLog.Info($"Upload size: {raw.Length:N0} -> {compressed.Length:N0} bytes (gzip)");

                var content = new ByteArrayContent(compressed);
                // The body stays typed as JSON, while Content-Encoding tells the server it is
                // gzip-compressed and must be decompressed before parsing.
                content.Headers.ContentType     = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
                content.Headers.ContentEncoding.Add("gzip");

                var request = new HttpRequestMessage(HttpMethod.Post, "/api/sessions") { Content = content };
                request.Headers.Add("X-Api-Key",        "YOUR_UPLOAD_API_KEY");
                request.Headers.Add("X-Client-Version", Assembly.GetExecutingAssembly().GetName().Version.ToString());

                var response = await _http.SendAsync(request);
                var code     = (int)response.StatusCode;
                var body     = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode || code == 409) // 409 = already exists, treat as success
                {
                    string note = code == 409 ? "already exists" : "uploaded";
                    DebugLog.Info($"Session {note}: {System.IO.Path.GetFileName(jsonFilePath)}");
                    return (true, $"Session {note}.", false, code);
                }

                // Only 401 and 403 ask the caller to re-authenticate. Other failures, such as 400
                // or 500, return RequiresReAuth false along with the status code.
                bool needsReauth = code == 401 || code == 403;
                var  errMsg      = ParseErrorMessage(body, $"Upload failed ({code})");
                DebugLog.Warning($"Session upload failed (HTTP {code}): {errMsg}");
                return (false, errMsg, needsReauth, code);
            }
            catch (Exception ex)
            {
                DebugLog.Exception("BelnoRaWebApi.Upload", ex);
                // Status 0 marks a failure with no HTTP response, which lets callers tell local or
                // network errors apart from server rejections.
                return (false, "Upload error: " + ex.Message, false, 0);
            }
        }

        // Compatibility wrapper; the credentials are not used.
        public static Task<(bool Success, string Message, bool RequiresReAuth, int HttpStatusCode)> UploadWithAuthAsync(
            string jsonFilePath, string email, string password)
        {
            return UploadSessionAsync(jsonFilePath);
        }

        // ── Track classification ──────────────────────────────────────────────

        public class TrackClassificationResult
        {
            /// <summary>
            /// Success is true only when a non-blank track name came back. StatusCode is 0 when no
            /// request was sent or the call threw.
            /// </summary>
            public bool   Success     { get; set; }
            public string TrackName   { get; set; }
            public string Message     { get; set; }
            public bool   ShouldRetry { get; set; }
            public int    StatusCode  { get; set; }
        }

        /// <summary>
        /// Sends the first 20 seconds of valid Forza position samples to the web API
        /// and returns the track name it recognises.
        /// </summary>
        public static async Task<TrackClassificationResult> ClassifyForzaTrackAsync(string jsonlPath)
        {
            try
            {
                // A missing file, or a file with no usable samples, returns before any request is
                // made, with ShouldRetry false and StatusCode 0.
                if (!System.IO.File.Exists(jsonlPath))
                {
                    return new TrackClassificationResult
                    {
                        Success     = false,
                        Message     = "Classification source file not found: " + jsonlPath,
                        ShouldRetry = false,
                        StatusCode  = 0
                    };
                }

                // Snapshots are read from the JSONL file and reduced to at most a 20-second window
                // of on-track samples by BuildForzaClassificationSnippet.
                var samples = BuildForzaClassificationSnippet(TelemetryJsonBuilder.ReadSnapshots(jsonlPath));
                if (samples.Count == 0)
                {
                    return new TrackClassificationResult
                    {
                        Success     = false,
                        Message     = "No valid Forza telemetry samples available for track classification.",
                        ShouldRetry = false,
                        StatusCode  = 0
                    };
                }

                var body = JsonConvert.SerializeObject(new
                {
                    game          = "Forza",
                    clientName    = "SolreLia",
                    clientVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                    samples
                });

                var content  = new StringContent(body, Encoding.UTF8, "application/json");
                var response = await _http.PostAsync("/api/forza/classify-track", content);
                int code     = (int)response.StatusCode;
                var json     = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    // Request timeout (408), rate limiting (429) and any 5xx are marked retryable.
                    // Other errors, such as 400 or 404, are final.
                    bool retry  = code == 408 || code == 429 || code >= 500;
                    var  errMsg = ParseErrorMessage(json, $"Track classification failed ({code})");
                    DebugLog.Warning($"Forza track classification failed (HTTP {code}): {errMsg}");
                    return new TrackClassificationResult
                    {
                        Success     = false,
                        Message     = errMsg,
                        ShouldRetry = retry,
                        StatusCode  = code
                    };
                }

                var obj       = JObject.Parse(json);
                // The name comes from the first non-null of three fields, checked in order:
                // trackName, then matchedTrackName, then name.
                var trackName = obj["trackName"]?.Value<string>()
                             ?? obj["matchedTrackName"]?.Value<string>()
                             ?? obj["name"]?.Value<string>();

                // A 2xx answer without a usable name counts as a failure that is not retried; the
                // real status code is kept.
                if (string.IsNullOrWhiteSpace(trackName))
                {
                    return new TrackClassificationResult
                    {
                        Success     = false,
                        Message     = "Track classification response did not include a track name.",
                        ShouldRetry = false,
                        StatusCode  = code
                    };
                }

                trackName = trackName.Trim();
                DebugLog.Info("Forza track classified: " + trackName);
                return new TrackClassificationResult
                {
                    Success     = true,
                    TrackName   = trackName,
                    Message     = "Track classified.",
                    ShouldRetry = false,
                    StatusCode  = code
                };
            }
            catch (Exception ex)
            {
                // Unlike the HTTP error path, every thrown failure lands here and is marked
                // retryable, including network errors, timeouts and an unparsable success body.
                DebugLog.Warning("Forza track classification error: " + ex.Message);
                return new TrackClassificationResult
                {
                    Success     = false,
                    Message     = "Track classification error: " + ex.Message,
                    ShouldRetry = true,
                    StatusCode  = 0
                };
            }
        }

        // ── Token validation ──────────────────────────────────────────────────

        /// <summary>
        /// Validates a JWT token by hitting an authenticated endpoint.
        /// Returns (isValid, wasNetworkError).
        /// On 401/403: isValid=false.
        /// On network error: isValid=true, wasNetworkError=true (fail-open).
        /// On any other status: isValid=true.
        /// </summary>
        public static async Task<(bool IsValid, bool WasNetworkError)> ValidateTokenAsync(string jwtToken)
        {
            try
            {
                // Any status other than 401/403 counts as valid.
                var request  = new HttpRequestMessage(HttpMethod.Get, "/api/user");
                // The token is sent as a bearer credential. The response body is never read; only
                // the status code decides the outcome.
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", jwtToken);
                // Exceptions from SendAsync, including the client's 60-second timeout, go to the
                // catch below.
                var response = await _http.SendAsync(request);
                int code     = (int)response.StatusCode;
                bool isValid = code != 401 && code != 403;
                DebugLog.Info($"Token validation: HTTP {code} -> {(isValid ? "valid" : "INVALID")}");
                return (isValid, false);
            }
            catch (Exception ex)
            {
                DebugLog.Warning($"Token validation network error (assuming valid): {ex.Message}");
                return (true, true); // network error = fail-open, don't interrupt
            }
        }

        // ── Helpers ───────────────────────────────────────────────────────────

        private static string ParseErrorMessage(string json, string fallback)
        {
            try
            {
                // An empty or non-JSON body, or a JSON array at the root, makes Parse throw, and
                // the fallback is returned. A JSON object with neither a message nor an error
                // field also yields the fallback.
                var obj = JObject.Parse(json);
                return obj["message"]?.Value<string>() ?? obj["error"]?.Value<string>() ?? fallback;
            }
            catch { return fallback; }
        }

        private static List<object> BuildForzaClassificationSnippet(List<TelemetrySnapshot> snapshots)
        {
            // A sample qualifies only if it has all three position coordinates and a distance, is
            // on track, and moves at least 1 m/s. Sorting by SessionTime makes valid[0] the
            // earliest qualifying sample, which anchors the window.
            var valid = snapshots
                .Where(s => s.PositionX.HasValue && s.PositionY.HasValue && s.PositionZ.HasValue
                         && s.Distance.HasValue && s.IsOnTrack && s.SpeedMps >= 1f)
                .OrderBy(s => s.SessionTime)
                .ToList();

            if (valid.Count == 0)
                return new List<object>();

            // The window is inclusive and measured from the first valid sample. For example, a
            // first sample at 12.3 s keeps everything up to 32.3 s, including samples that follow
            // gaps inside that span.
            float endTime = valid[0].SessionTime + 20f;
            return valid
                .Where(s => s.SessionTime <= endTime)
                .Select(s => (object)new
                {
                    // Values are rounded: time to 0.1 s, positions and distance to 3 decimals,
                    // speed to 2. The anonymous object's member names become the JSON property
                    // names sent to the server.
                    t          = Math.Round(s.SessionTime, 1),
                    lap        = s.Lap,
                    x          = Math.Round(s.PositionX.Value, 3),
                    y          = Math.Round(s.PositionY.Value, 3),
                    z          = Math.Round(s.PositionZ.Value, 3),
                    speedMps   = Math.Round(s.SpeedMps, 2),
                    distance   = Math.Round(s.Distance.Value, 3),
                    carOrdinal = s.CarOrdinal
                })
                .ToList();
        }
    }
}
