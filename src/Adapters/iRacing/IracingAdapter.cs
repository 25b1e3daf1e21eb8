/*
 * Adapts the iRacing SDK wrapper to ISimAdapter. The constructor subscribes to the wrapper's
 * telemetry, session-info and disconnect events, and Start and Stop only forward to the wrapper.
 * Each session-info update carries a YAML string, which the regex helpers search line by line to
 * fill the shared _ctx before it is raised through SessionChanged. Telemetry updates at 10 Hz
 * refresh _currentSessionNum, raise Connected on the first frame after start or after a
 * disconnect, copy a few values into _ctx and publish a TelemetrySnapshot. The two synth methods
 * build sessions from TrackSynth output with fixed car metadata and upload them.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using SolreLia.Recording;

namespace SolreLia.Adapters.iRacing
{
    /// <summary>
    /// iRacing SimAdapter — uses iRacingSdkWrapper to read iRacing telemetry and session info.
    /// </summary>
    internal class IracingAdapter : ISimAdapter
    {
        public string SimName { get { return "iRacing"; } }
        public string DeviceType { get { return "iRacing"; } }

        // ── Synth session ──
        public string SynthTrackName { get { return "Watkins Glen Long"; } }
        public double? SynthTrackLat { get { return 42.3364; } }
        public double? SynthTrackLon { get { return -76.9272; } }

        // ── Events ──
        public event Action<TelemetrySnapshot> TelemetryReceived;
        public event Action<SessionContext> SessionChanged;
        public event Action Connected;
        public event Action Disconnected;

        private readonly iRacingSdkWrapper.SdkWrapper _wrapper;
        /// <summary>
        /// One instance is reused for the adapter's lifetime. Every SessionChanged call passes this
        /// same object, and later updates keep mutating it, including the per-frame fields set in
        /// OnTelemetryUpdated.
        /// </summary>
        private readonly SessionContext _ctx = new SessionContext();
        /// <summary>
        /// Written by the telemetry handler and read by the next session-info parse to pick the
        /// session entry. It stays 0 until a telemetry frame reports SessionNum.
        /// </summary>
        private int _currentSessionNum;
        /// <summary>
        /// Cleared on disconnect so that Connected fires again on the next telemetry frame.
        /// </summary>
        private bool _hasConnected;

        public IracingAdapter()
        {
            try
            {
                _wrapper = new iRacingSdkWrapper.SdkWrapper();
                // The wrapper raises TelemetryUpdated at this rate, 10 times per second.
                _wrapper.TelemetryUpdateFrequency = 10.0; // Hz
                _wrapper.TelemetryUpdated += OnTelemetryUpdated;
                _wrapper.SessionInfoUpdated += OnSessionInfoUpdated;
                _wrapper.Disconnected += OnDisconnected;
                DebugLog.Info("IracingAdapter initialized (10 Hz telemetry)");
            }
            catch (Exception ex)
            {
                DebugLog.Exception("IracingAdapter.Constructor", ex);
                // Rethrown after logging, so a wrapper that cannot be created fails adapter
                // construction instead of leaving _wrapper null.
                throw;
            }
        }

        public void Start()
        {
            // Start and Stop log and swallow exceptions, so callers get no signal that either one
            // failed.
            try { DebugLog.Info("Starting iRacing SDK wrapper — waiting for iRacing..."); _wrapper.Start(); }
            catch (Exception ex) { DebugLog.Exception("IracingAdapter.Start", ex); }
        }

        public void Stop()
        {
            try { DebugLog.Info("Stopping iRacing SDK wrapper"); _wrapper.Stop(); }
            catch (Exception ex) { DebugLog.Exception("IracingAdapter.Stop", ex); }
        }

        // ── Session info (contains YAML metadata) ──

        private void OnSessionInfoUpdated(object sender, iRacingSdkWrapper.SdkWrapper.SessionInfoUpdatedEventArgs e)
        {
            try
            {
                var yaml = e.SessionInfo?.Yaml;
                // A missing or empty YAML leaves _ctx unchanged and raises no SessionChanged.
                if (string.IsNullOrEmpty(yaml)) { DebugLog.Warning("SessionInfo YAML is null or empty"); return; }

                // Logs at most the first 500 characters; Math.Min keeps Substring in range for
                // shorter text.
                DebugLog.Info("SessionInfo YAML (" + yaml.Length + " chars): " + yaml.Substring(0, Math.Min(500, yaml.Length)));

                // The fallback order is TrackDisplayName, then TrackName, then "unknown". A
                // non-blank TrackConfigName is then appended even after the "unknown" fallback, so
                // "Watkins Glen" with config "Long" becomes "Watkins Glen Long".
                var trackName = YamlValue(yaml, "TrackDisplayName");
                if (string.IsNullOrWhiteSpace(trackName)) trackName = YamlValue(yaml, "TrackName");
                trackName = string.IsNullOrWhiteSpace(trackName) ? "unknown" : trackName.Trim();
                var trackConfig = YamlValue(yaml, "TrackConfigName");
                if (!string.IsNullOrWhiteSpace(trackConfig)) { trackName = trackName + " " + trackConfig.Trim(); }

                // Session type from SessionInfo.Sessions[CurrentSessionNum].SessionType
                var sessionType = YamlSessionType(yaml, _currentSessionNum);
                if (string.IsNullOrWhiteSpace(sessionType)) sessionType = YamlSessionType(yaml, 0);
                sessionType = string.IsNullOrWhiteSpace(sessionType) ? "Race" : sessionType.Trim();

                // Driver info from DriverInfo.Drivers[DriverCarIdx]
                var carIdx = (YamlValue(yaml, "DriverCarIdx") ?? "0").Trim();
                var carName = YamlDriverField(yaml, carIdx, "CarScreenNameShort");
                if (string.IsNullOrWhiteSpace(carName)) carName = YamlDriverField(yaml, carIdx, "CarScreenName");
                carName = string.IsNullOrWhiteSpace(carName) ? "unknown" : carName.Trim();
                var carClass = YamlDriverField(yaml, carIdx, "CarClassShortName");
                carClass = string.IsNullOrWhiteSpace(carClass) ? "" : carClass.Trim();
                var driverName = YamlDriverField(yaml, carIdx, "UserName");
                driverName = string.IsNullOrWhiteSpace(driverName) ? "unknown" : driverName.Trim();

                var lat  = YamlDouble(yaml, "TrackLatitude");
                var lon  = YamlDouble(yaml, "TrackLongitude");
                var wx   = YamlValue(yaml, "TrackWeatherType") ?? "";
                var sky  = YamlValue(yaml, "TrackSkies") ?? "";
                var at   = YamlDouble(yaml, "TrackAirTemp");
                var wv   = YamlDouble(yaml, "TrackWindVel");
                // Missing or unparsable humidity becomes 0 through YamlDouble, and the int cast
                // drops any fraction, so 55.7 becomes 55.
                var hum  = (int)YamlDouble(yaml, "TrackRelativeHumidity");

                _ctx.TrackName      = trackName;
                _ctx.TrackLat       = lat;
                _ctx.TrackLon       = lon;
                _ctx.SessionType    = sessionType;
                _ctx.CarName        = carName;
                _ctx.CarClass       = carClass;
                _ctx.DriverName     = driverName;
                _ctx.WeatherType    = wx;
                _ctx.Skies          = sky;
                _ctx.AirTempC       = at;
                _ctx.WindVelMps     = wv;
                _ctx.HumidityPct    = hum;

                // Raised synchronously with the shared _ctx instance, before the failure check
                // below runs.
                SessionChanged?.Invoke(_ctx);

                // This is only a heuristic, since a real latitude of exactly 0.0 cannot be told
                // apart from the YamlDouble default.
                if (_ctx.TrackName == "unknown" && _ctx.TrackLat == 0.0 && _ctx.CarName == "unknown")
                {
                    DebugLog.Error("SESSION INFO PARSING FAILED — all fields are defaults. Check raw YAML log above for diagnosis.");
                }
            }
            catch (Exception ex) { DebugLog.Exception("IracingAdapter.OnSessionInfoUpdated", ex); }
        }

        // ── Telemetry (fires at 10 Hz) ──

        private void OnTelemetryUpdated(object sender, iRacingSdkWrapper.SdkWrapper.TelemetryUpdatedEventArgs e)
        {
            try
            {
                var ti = e.TelemetryInfo;

                // Update session num from telemetry
                var sessionNum = _wrapper.GetTelemetryValue<int>("SessionNum");
                // If the SessionNum field is absent, the previous value is kept.
                if (sessionNum.Exists) _currentSessionNum = sessionNum.Value;

                // Detect connection
                if (!_hasConnected)
                {
                    // Connected is raised from the first telemetry frame, not from the wrapper's
                    // own connection.
                    _hasConnected = true;
                    DebugLog.Info("IracingAdapter: Connected to iRacing");
                    Connected?.Invoke();
                }

                // These fields update _ctx on every frame without raising SessionChanged.
                _ctx.IsOnTrack = ti.IsOnTrack.Value;
                _ctx.Lap = ti.Lap.Value;
                // 2.23694 converts metres per second to miles per hour.
                _ctx.SpeedMph = ti.Speed.Value * 2.23694f;

                var snap = BuildSnapshot(e, _wrapper);
                // BuildSnapshot returns null when any read throws, and that frame is then dropped.
                if (snap != null) TelemetryReceived?.Invoke(snap);
            }
            catch (Exception ex) { DebugLog.Exception("IracingAdapter.OnTelemetryUpdated", ex); }
        }

        private void OnDisconnected(object sender, EventArgs e)
        {
            // Only resets the flag and forwards the event; _ctx keeps its last values.
            _hasConnected = false;
            Disconnected?.Invoke();
        }

        // ── Snapshot builder ──

        private static TelemetrySnapshot BuildSnapshot(
            iRacingSdkWrapper.SdkWrapper.TelemetryUpdatedEventArgs e,
            iRacingSdkWrapper.SdkWrapper wrapper)
        {
            try
            {
                var ti = e.TelemetryInfo;
                var snap = new TelemetrySnapshot
                {
                    Timestamp = DateTime.UtcNow,
                    SpeedMps = ti.Speed.Value,
                    SpeedMph = ti.Speed.Value * 2.23694f,
                    LapDistPct = (float)ti.LapDistPct.Value,
                    Lap = (int)ti.Lap.Value,
                    SessionTime = (float)ti.SessionTime.Value,
                    SessionTimeRemain = (float)ti.SessionTimeRemain.Value,
                    RPM = (float)ti.RPM.Value,
                    Gear = (int)ti.Gear.Value,
                    ShiftIndicatorPct = (float)ti.ShiftIndicatorPct.Value,
                    Throttle = (float)ti.Throttle.Value,
                    Brake = (float)ti.Brake.Value,
                    Clutch = (float)ti.Clutch.Value,
                    SteeringWheelAngle = (float)ti.SteeringWheelAngle.Value,
                    LatAccel = (float)ti.LatAccel.Value,
                    LongAccel = (float)ti.LongAccel.Value,
                    VertAccel = (float)ti.VertAccel.Value,
                    Yaw = (float)ti.Yaw.Value,
                    Pitch = (float)ti.Pitch.Value,
                    Roll = (float)ti.Roll.Value,
                    YawRate = (float)ti.YawRate.Value,
                    PitchRate = (float)ti.PitchRate.Value,
                    RollRate = (float)ti.RollRate.Value,
                    VelocityX = (float)ti.VelocityX.Value,
                    VelocityY = (float)ti.VelocityY.Value,
                    VelocityZ = (float)ti.VelocityZ.Value,
                    FuelLevel = (float)ti.FuelLevel.Value,
                    FuelLevelPct = (float)ti.FuelLevelPct.Value,
                    OilTemp = (float)ti.OilTemp.Value,
                    WaterTemp = (float)ti.WaterTemp.Value,
                    AirTemp = (float)ti.AirTemp.Value,
                    TrackTemp = (float)ti.TrackTemp.Value,
                    IsOnTrack = ti.IsOnTrack.Value,
                    SessionState = (int)ti.SessionState.Value
                };

                // SessionFlags optional
                var sf = wrapper.GetTelemetryValue<int>("SessionFlags");
                // An absent SessionFlags field is reported as 0, which the snapshot cannot tell
                // apart from no flags set.
                snap.SessionFlags = sf.Exists ? sf.Value : 0;

                // Optional raw scales
                snap.BrakeRaw = GetOptionalFloat(wrapper, "BrakeRaw");
                snap.ThrottleRaw = GetOptionalFloat(wrapper, "ThrottleRaw");
                snap.ClutchRaw = GetOptionalFloat(wrapper, "ClutchRaw");
                snap.FuelPress = GetOptionalFloat(wrapper, "FuelPress");
                snap.OilPress = GetOptionalFloat(wrapper, "OilPress");
                snap.Voltage = GetOptionalFloat(wrapper, "Voltage");
                snap.Alt = GetOptionalFloat(wrapper, "Alt");
                snap.RelativeHumidity = GetOptionalFloat(wrapper, "RelativeHumidity");
                snap.WindDir = GetOptionalFloat(wrapper, "WindDir");
                snap.WindVel = GetOptionalFloat(wrapper, "WindVel");

                // PlayerCarPosition
                var pcp = wrapper.GetTelemetryValue<int>("PlayerCarPosition");
                snap.PlayerCarPosition = pcp.Exists ? (int?)pcp.Value : null;

                return snap;
            }
            catch (Exception ex) { DebugLog.Exception("IracingAdapter.BuildSnapshot", ex); return null; }
        }

        private static float? GetOptionalFloat(iRacingSdkWrapper.SdkWrapper wrapper, string fieldName)
        {
            var tv = wrapper.GetTelemetryValue<float>(fieldName);
            return tv.Exists ? (float?)tv.Value : null;
        }

        // ── YAML parsing helpers ──

        private static string YamlValue(string yaml, string key)
        {
            // Multiline pattern: matches a line whose first non-blank text is the key plus a
            // colon, then captures and trims the rest of that line. Indentation is ignored, so the
            // first matching line anywhere in the YAML wins at any nesting depth. Returns null
            // when no line matches.
            var pattern = @"(?m)^\s*" + Regex.Escape(key) + @":[ \t]*(.+)$";
            var m = Regex.Match(yaml, pattern);
            return m.Success ? m.Groups[1].Value.Trim() : null;
        }

        private static double YamlDouble(string yaml, string key)
        {
            var val = YamlValue(yaml, key);
            if (val == null) return 0.0;
            // Take first numeric token (values may carry a unit suffix)
            var first = val.Split(' ')[0];
            return double.TryParse(first, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0.0;
        }

        private static string YamlSessionType(string yaml, int sessionNum)
        {
            // Matches a line like "- SessionNum: 1", with the dash optional. The trailing \s*$
            // stops session 1 from matching "SessionNum: 10".
            var sessionPat = @"(?m)^\s*-?\s*SessionNum:\s*" + sessionNum + @"\s*$";
            var m = Regex.Match(yaml, sessionPat);
            if (!m.Success) return null;

            var afterPos = m.Index;
            // The section runs from this match to the next SessionNum line, or to the end of the
            // YAML, and SessionType is searched only inside that span. nextSession.Index is
            // relative to the text after the match, which is why m.Length is added.
            var nextSession = Regex.Match(yaml.Substring(afterPos + m.Length), @"(?m)^\s*-?\s*SessionNum:");
            var section = nextSession.Success ? yaml.Substring(afterPos, m.Length + nextSession.Index) : yaml.Substring(afterPos);

            var stm = Regex.Match(section, @"(?m)^\s*SessionType:[ \t]*(.+)$");
            return stm.Success ? stm.Groups[1].Value.Trim() : null;
        }

        private static string YamlDriverField(string yaml, string carIdx, string field)
        {
            // Driver entries must start with "- CarIdx: N". Regex.Escape guards the carIdx text,
            // which comes straight from the YAML.
            var driverPat = @"(?m)^\s*-\s*CarIdx:\s*" + Regex.Escape(carIdx) + @"\s*$";
            var m = Regex.Match(yaml, driverPat);
            if (!m.Success) return null;

            var afterPos = m.Index;
            // Uses the same slicing as YamlSessionType: the field is searched only between this
            // CarIdx line and the next one, so fields listed after another driver's CarIdx are
            // excluded.
            var nextDriver = Regex.Match(yaml.Substring(afterPos + m.Length), @"(?m)^\s*-\s*CarIdx:");
            var section = nextDriver.Success ? yaml.Substring(afterPos, m.Length + nextDriver.Index) : yaml.Substring(afterPos);

            var fm = Regex.Match(section, @"(?m)^\s*" + Regex.Escape(field) + @":[ \t]*(.+)$");
            return fm.Success ? fm.Groups[1].Value.Trim() : null;
        }

        // ── Synth session ──

        public async Task<(bool Ok, string Msg, bool ReAuth)> GenerateSynthSessionAsync(AppConfig config)
        {
            DebugLog.Info("[" + SimName + "] Generating synthesized session for " + SynthTrackName + "...");
            try
            {
                // The snapshots come from TrackSynth, not from live iRacing data; only the
                // metadata below is specific to this adapter.
                var result = TrackSynth.GenerateSnapshots();
                var meta = new TelemetryJsonBuilder.SessionMeta
                {
                    TrackName = SynthTrackName,
                    TrackLat = SynthTrackLat ?? 0,
                    TrackLon = SynthTrackLon ?? 0,
                    SessionType = "Practice",
                    CarName = "Dallara IR18",
                    CarClass = "Indy Car",
                    DeviceType = DeviceType
                };
                return await TrackSynth.BuildAndUploadAsync(result, meta, config);
            }
            catch (Exception ex)
            {
                DebugLog.Exception("[" + SimName + "] GenerateSynthSession", ex);
                // Exceptions become a failed tuple with ReAuth false instead of propagating to the
                // caller.
                return (false, "Error: " + ex.Message, false);
            }
        }

        public async Task<(bool Ok, string Msg, bool ReAuth)> GenerateUnknownSynthSessionAsync(AppConfig config)
        {
            DebugLog.Info("[" + SimName + "] Generating UNKNOWN synth session...");
            try
            {
                var result = TrackSynth.GenerateSnapshots();
                var meta = new TelemetryJsonBuilder.SessionMeta
                {
                    TrackName = TrackSynth.ScrambleTrackName(SynthTrackName),
                    TrackLat = 99.9999,
                    TrackLon = 99.9999,
                    SessionType = "Practice",
                    CarName = "Dallara IR18",
                    CarClass = "Indy Car",
                    DeviceType = DeviceType
                };
                return await TrackSynth.BuildAndUploadAsync(result, meta, config);
            }
            catch (Exception ex)
            {
                DebugLog.Exception("[" + SimName + "] GenerateUnknownSynthSession", ex);
                return (false, "Error: " + ex.Message, false);
            }
        }

        public void Dispose()
        {
            // Only stops the wrapper, logging any exception instead of throwing from Dispose.
            try { _wrapper?.Stop(); } catch (Exception ex) { DebugLog.Exception("IracingAdapter.Dispose", ex); }
        }
    }
}
