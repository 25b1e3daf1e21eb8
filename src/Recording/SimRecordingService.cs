using System;
using System.IO;
using System.Threading.Tasks;
using SolreLia.Adapters;

namespace SolreLia.Recording
{
    /// <summary>
    /// Manages telemetry recording lifecycle for a single sim adapter.
    /// Subscribes to adapter telemetry frames, gates recording on user-configured
    /// thresholds, and writes flat TelemetrySnapshot records to per-session JSONL files.
    /// </summary>
    internal class SimRecordingService : IDisposable
    {
        /// <summary>
        /// All event subscriptions are made in the constructor and none are removed in Dispose, so
        /// the adapter keeps this instance reachable for as long as the adapter itself lives.
        /// </summary>
        private readonly ISimAdapter _adapter;
        private AppConfig            _config;
        /// <summary>
        /// Guards _isRecording, _logger and _recordingMeta, which the telemetry, session and
        /// disconnect handlers can reach from different threads.
        /// </summary>
        private readonly object      _recordingLock = new object();

        private TelemetryLogger      _logger;
        /// <summary>
        /// Screen video of the open recording, beside its JSONL; null when ffmpeg was not found.
        /// </summary>
        private ScreenRecorder       _screenRecorder;
        /// <summary>
        /// True only between OpenNewFile and CloseCurrentFile; every close path checks it first, so
        /// closing twice is a no-op.
        /// </summary>
        private bool                 _isRecording;
        /// <summary>
        /// Replaced wholesale by OnSessionChanged; the start gate and the heartbeat read its
        /// fields, not the snapshot's, so the gate sees whatever context was last pushed.
        /// </summary>
        private SessionContext       _session;
        /// <summary>
        /// The track and session type last reported. Adapters push the same context object each
        /// time, changed in place, so the previous values are kept here rather than read from it.
        /// </summary>
        private string               _lastTrack;
        private string               _lastSessionType;
        private TelemetryJsonBuilder.SessionMeta _recordingMeta;

        // ----------------------------------------------------------------
        // Heartbeat
        // ----------------------------------------------------------------

        private int _frameCount;

        /// <summary>Log a telemetry heartbeat every this many frames.</summary>
        private const int HeartbeatEveryFrames = 100;

        // ----------------------------------------------------------------
        // Last generated session path (for post-race UI links)
        // ----------------------------------------------------------------

        /// <summary>
        /// Path to the most recently generated session JSON file, or null if none.
        /// </summary>
        public string LastSessionJsonPath { get; private set; }

        // ----------------------------------------------------------------
        // Constructor
        // ----------------------------------------------------------------

        public SimRecordingService(ISimAdapter adapter, AppConfig config)
        {
            _adapter = adapter;
            _config  = config;
            // Starts with the defaults "unknown"/"Race", so the first real session event always
            // differs from this and counts as a change.
            _session = new SessionContext();
            _lastTrack       = _session.TrackName;
            _lastSessionType = _session.SessionType;

            _adapter.TelemetryReceived += OnTelemetryReceived;
            _adapter.SessionChanged    += OnSessionChanged;
            _adapter.Disconnected      += OnDisconnected;
        }

        // ----------------------------------------------------------------
        // Lifecycle
        // ----------------------------------------------------------------

        /// <summary>
        /// Start the recording service — enables the adapter's telemetry pipeline.
        /// Recording is triggered automatically when speed and lap thresholds are met.
        /// </summary>
        public void Start()
        {
            _adapter.Start();
        }

        /// <summary>
        /// Stop the recording service — disables the adapter and closes any open file.
        /// </summary>
        public void Stop()
        {
            lock (_recordingLock)
            {
                CloseCurrentFile();
            }
            _adapter.Stop();
        }

        /// <summary>
        /// Apply updated configuration (speed/lap thresholds) without restarting the service.
        /// </summary>
        public void ApplyConfig(AppConfig config)
        {
            // Swapped by reference without the lock; the next frame's gate reads whichever config
            // object is current.
            _config = config;
            DebugLog.Info($"[{_adapter.SimName}] Config applied: " +
                          $"MinSpeedMph={config.MinSpeedMph}, MinLapNumber={config.MinLapNumber}");
        }

        // ----------------------------------------------------------------
        // Adapter event handlers
        // ----------------------------------------------------------------

        /// <summary>
        /// Handle session info updates from the adapter.
        /// If the track or session type changes, close the current file — a new one will open
        /// on the next qualifying telemetry frame.
        /// </summary>
        private void OnSessionChanged(SessionContext ctx)
        {
            try
            {
                string prevTrack   = _lastTrack;
                string prevSession = _lastSessionType;
                // Assigned before the change check closes the file, but the file's metadata was
                // captured at open time in _recordingMeta, so a closing recording keeps its old
                // track and session.
                _session = ctx;
                _lastTrack       = ctx.TrackName;
                _lastSessionType = ctx.SessionType;

                // If the track or session type changed, close the current file so the
                // next qualifying frame starts a fresh recording with the correct metadata.
                bool changed = ctx.TrackName != prevTrack || ctx.SessionType != prevSession;
                if (changed)
                {
                    DebugLog.Info($"[{_adapter.SimName}] Session changed: " +
                        $"{prevTrack}/{prevSession} -> {ctx.TrackName}/{ctx.SessionType}");
                    lock (_recordingLock)
                    {
                        CloseCurrentFile();
                    }
                }

                DebugLog.Info($"[{_adapter.SimName}] Session info: " +
                    $"track={ctx.TrackName}, car={ctx.CarName}, class={ctx.CarClass}, " +
                    $"driver={ctx.DriverName}, session={ctx.SessionType}");
            }
            catch (Exception ex)
            {
                DebugLog.Exception($"[{_adapter.SimName}] OnSessionChanged", ex);
            }
        }

        /// <summary>
        /// Handle incoming telemetry frames.
        /// Opens a new log file on the first qualifying frame, writes snapshots while recording,
        /// and closes the file when the driver leaves the track.
        /// </summary>
        private void OnTelemetryReceived(TelemetrySnapshot snapshot)
        {
            try
            {
                lock (_recordingLock)
                {
                    // Close if driver left the track while recording (goes through Task.Run pipeline)
                    if (_isRecording && !_session.IsOnTrack)
                    {
                        DebugLog.Info($"[{_adapter.SimName}] Driver left track - stopping recording");
                        CloseCurrentFile();
                        return;
                    }

                    // Open new file when all start conditions are met
                    if (!_isRecording &&
                        _session.SpeedMph > _config.MinSpeedMph &&
                        _session.Lap >= _config.MinLapNumber &&
                        _session.IsOnTrack)
                    {
                        DebugLog.Info($"[{_adapter.SimName}] Recording triggered: " +
                                      $"speed={_session.SpeedMph:F1} mph, lap={_session.Lap}");
                        // The frame that triggers the open is also written by the block below, so
                        // a recording starts with the triggering frame.
                        OpenNewFile();
                    }

                    if (_isRecording)
                        _logger.Write(snapshot);
                }

                // Heartbeat — runs outside the lock
                _frameCount++;
                // With HeartbeatEveryFrames at 100 this logs on frames 100, 200, 300 and so on.
                if (_frameCount % HeartbeatEveryFrames == 0)
                    DebugLog.Info($"[{_adapter.SimName}] Telemetry heartbeat: " +
                        $"{_frameCount} frames, track={_session.TrackName}, " +
                        $"session={_session.SessionType}, recording={_isRecording}, " +
                        $"speed={_session.SpeedMph:F1}mph, lap={_session.Lap}, " +
                        $"onTrack={_session.IsOnTrack}");
            }
            catch (Exception ex)
            {
                DebugLog.Exception($"[{_adapter.SimName}] OnTelemetryReceived", ex);
            }
        }

        /// <summary>
        /// Handle an unexpected disconnection from the sim.
        /// Closes the current file so data is not lost on unclean exit.
        /// </summary>
        private void OnDisconnected()
        {
            try
            {
                DebugLog.Warning($"[{_adapter.SimName}] Disconnected");
                lock (_recordingLock)
                {
                    CloseCurrentFile();
                }
            }
            catch (Exception ex)
            {
                DebugLog.Exception($"[{_adapter.SimName}] OnDisconnected", ex);
            }
        }

        // ----------------------------------------------------------------
        // File management (called under _recordingLock)
        // ----------------------------------------------------------------

        private void OpenNewFile()
        {
            string filename = BuildFilename();

            // Populate the recording meta from the current session context before opening the
            // file, so the metadata is captured at the start of the recording.
            _recordingMeta = new TelemetryJsonBuilder.SessionMeta
            {
                TrackName   = _session.TrackName,
                TrackLat    = _session.TrackLat,
                TrackLon    = _session.TrackLon,
                SessionType = _session.SessionType,
                CarName     = _session.CarName,
                CarClass    = _session.CarClass,
                DriverName  = _session.DriverName,
                DriverEmail = _config.Email,
                WeatherType = _session.WeatherType,
                Skies       = _session.Skies,
                AirTempC    = _session.AirTempC,
                WindVelMps  = _session.WindVelMps,
                HumidityPct = _session.HumidityPct,
                StartTimeUtc = DateTime.UtcNow,
                SourceFile  = filename,
                DeviceType  = _adapter.DeviceType
            };

            // Open logs and swallows its own failures, so _isRecording is set even when no file
            // was created; writes then do nothing and the later build finds no source file.
            _logger = new TelemetryLogger(_config.TelemetryDirectory, filename);
            _logger.Open();
            _isRecording = true;

            string ffmpeg = ScreenRecorder.ResolveFfmpegPath(_config.FfmpegPath);
            if (ffmpeg != null)
            {
                _screenRecorder = new ScreenRecorder(ffmpeg);
                if (!_screenRecorder.Start(Path.ChangeExtension(_logger.FilePath, ".mp4")))
                {
                    _screenRecorder.Dispose();
                    _screenRecorder = null;
                }
            }
        }

        /// <summary>
        /// Must be called with _recordingLock held. Returns at once when nothing is recording,
        /// which makes repeated closes from several handlers harmless.
        /// </summary>
        private void CloseCurrentFile()
        {
            if (!_isRecording) return;

            // Snapshot the JSONL path and meta before any state change
            string jsonlPath = _logger.FilePath;
            var    meta      = _recordingMeta;

            // Unlock recording immediately so new frames aren't dropped while we process
            _isRecording = false;
            _logger?.Close();
            _logger = null;
            // Dispose stops the capture, waiting for ffmpeg to finish the file.
            _screenRecorder?.Dispose();
            _screenRecorder = null;

            // Convert JSONL -> JSON and upload entirely off the caller thread
            Task.Run(async () => await ProcessCompletedRecordingAsync(jsonlPath, meta));
        }

        // ----------------------------------------------------------------
        // Post-race conversion + upload (runs on a background Task)
        // ----------------------------------------------------------------

        /// <summary>
        /// Converts the JSONL recording to a .json telemetry library file and attempts an immediate upload.
        /// On upload failure, the file is left on disk and marked as failed in the upload queue.
        /// </summary>
        private async Task ProcessCompletedRecordingAsync(string jsonlPath, TelemetryJsonBuilder.SessionMeta meta)
        {
            // Forza recordings don't carry track names in metadata. Classify the track
            // from the telemetry and stamp the result into the meta before the JSON build runs.
            if (string.Equals(meta.DeviceType, "Forza", StringComparison.OrdinalIgnoreCase))
            {
                // The Forza path does its own build and upload, so the return keeps it from being
                // done twice.
                await ProcessForzaRecordingAsync(jsonlPath, meta);
                return;
            }

            string jsonPath = TelemetryJsonBuilder.BuildAndWrite(jsonlPath, meta);
            // On a failed build nothing is queued; only the raw .jsonl, if any, remains.
            if (string.IsNullOrEmpty(jsonPath)) return; // conversion failed — .jsonl left on disk

            // Track for post-race upload link
            LastSessionJsonPath = jsonPath;

            await UploadOrQueueJsonAsync(jsonPath);
        }

        private async Task ProcessForzaRecordingAsync(string jsonlPath, TelemetryJsonBuilder.SessionMeta meta)
        {
            var track = await BelnoRaWebApi.ClassifyForzaTrackAsync(jsonlPath);
            if (!track.Success)
            {
                DebugLog.Warning($"[{_adapter.SimName}] Track classification failed: {track.Message}");
                // Classification failure queues the raw .jsonl with its meta, because no .json can
                // be built without a track name.
                SessionUploadQueue.MarkFailedRaw(jsonlPath, meta);
                return;
            }

            // meta is a struct passed by value, so this change stays within this call and the
            // build below.
            meta.TrackName = track.TrackName;

            string jsonPath = TelemetryJsonBuilder.BuildAndWrite(jsonlPath, meta);
            // Unlike a failed classification, a failed build here queues nothing.
            if (string.IsNullOrEmpty(jsonPath)) return;

            LastSessionJsonPath = jsonPath;
            await UploadOrQueueJsonAsync(jsonPath);
        }

        private async Task UploadOrQueueJsonAsync(string jsonPath)
        {
            try
            {
                // The fourth value of the result is discarded.
                var (success, error, requiresReAuth, _) =
                    await BelnoRaWebApi.UploadSessionAsync(jsonPath);

                if (success)
                {
                    DebugLog.Info($"[{_adapter.SimName}] Session uploaded to BelnoRaCloud");
                    LastSessionJsonPath = SessionUploadQueue.MarkUploaded(jsonPath);
                    return;
                }
                else if (requiresReAuth)
                {
                    DebugLog.Error($"[{_adapter.SimName}] Session upload auth failed - " +
                        "please update credentials via the Account menu");
                }
                else
                {
                    DebugLog.Warning($"[{_adapter.SimName}] Session upload failed: {error}");
                }
            }
            catch (Exception ex)
            {
                DebugLog.Warning($"[{_adapter.SimName}] Session upload failed: {ex.Message}");
            }

            // Reached by every non-success path, including thrown exceptions, so each failed
            // upload is queued for retry.
            LastSessionJsonPath = SessionUploadQueue.MarkFailed(jsonPath); // Queue for retry
        }

        /// <summary>
        /// Build a filename in the format: {track}_{sessiontype}_{yyyyMMdd_HHmmss}.jsonl
        /// </summary>
        private string BuildFilename()
        {
            string track       = SanitizeName(_session.TrackName);
            string session     = SanitizeName(_session.SessionType);
            // Local time to the second, so two recordings of the same track and session started
            // within one second get the same name, and the second one overwrites the first.
            string timestamp   = DateTime.Now.ToString("yyyyMMdd_HHmmss");

            // e.g. track "Road America", session "Race" at 21:00:00 on 16 May 2026 gives
            // "Road_America_Race_20260516_210000.jsonl".
            return $"{track}_{session}_{timestamp}.jsonl";
        }

        /// <summary>
        /// Sanitize a raw sim name for use in a filename.
        /// Replaces spaces with underscores and strips all non-alphanumeric/underscore characters.
        /// </summary>
        private static string SanitizeName(string raw)
        {
            // Null, empty or blank names become "unknown" so the filename never has an empty part.
            if (string.IsNullOrWhiteSpace(raw))
                return "unknown";

            // Spaces become underscores first, then anything other than a word character is
            // dropped; "Spa-Francorchamps GP" becomes "SpaFrancorchamps_GP".
            return System.Text.RegularExpressions.Regex.Replace(
                raw.Replace(' ', '_'), @"[^\w]", "");
        }

        // ----------------------------------------------------------------
        // IDisposable
        // ----------------------------------------------------------------

        public void Dispose()
        {
            try
            {
                lock (_recordingLock)
                {
                    // Close queues the background conversion and upload; Dispose does not wait for
                    // them to finish.
                    CloseCurrentFile();
                }
            }
            catch (Exception ex)
            {
                DebugLog.Exception("SimRecordingService.Dispose", ex);
            }
        }
    }
}
