/*
 * Polls the simulator's shared memory on two timers and turns the player car's raw data into
 * TelemetrySnapshot events. A 2-second connection timer calls TryOpen. When the connection first
 * appears, it raises Connected, seeds session info and starts a 100 ms telemetry timer. When the
 * connection goes away, it disposes that timer, resets the log-once flags and raises Disconnected.
 * Each telemetry tick reads the scoring and telemetry buffers, refreshes the shared SessionContext
 * when the track name or session number changes, finds the player in scoring, matches the same car
 * by ID in telemetry, and emits a converted snapshot. The synth methods build and upload generated
 * sessions without touching shared memory.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SolreLia.Recording;

namespace SolreLia.Adapters.LMU
{
    /// <summary>
    /// LMU / rFactor 2 shared memory adapter.
    ///
    /// Architecture:
    ///   - A 2-second timer polls for connection (opening the shared memory succeeds only while the sim is running).
    ///   - Once connected, a 100ms telemetry timer harvests scoring + telemetry buffers,
    ///     extracts the player vehicle, converts units, and fires TelemetryReceived.
    ///   - Session info is re-read whenever the track or session number changes.
    ///
    /// Coordinate conventions (rF2):
    ///   - mOri is the orientation matrix (3 rows × 3 cols).
    ///   - mLocalVel is in car-local frame: x=right, y=up, z=forward.
    ///   - mLocalRot is rotation rates in car-local frame (rad/sec).
    ///   - mLocalAccel is acceleration in car-local frame (m/s²).
    /// </summary>
    internal class LmuAdapter : ISimAdapter, IDisposable
    {
        /// <summary>
        /// Owns the shared-memory handle: it is opened by TryOpen on every connection poll, closed
        /// in Stop, and disposed in Dispose.
        /// </summary>
        private readonly LmuSharedMemory _memory = new LmuSharedMemory();
        /// <summary>
        /// A single context object is mutated in place by the session reads and by every telemetry
        /// tick, then handed to SessionChanged subscribers. Because it is a reference type, a
        /// subscriber that keeps it will see later lap, speed and on-track updates.
        /// </summary>
        private readonly SessionContext _ctx = new SessionContext();

        /// <summary>
        /// Kept in a field so the timer stays referenced and can be disposed; it runs from Start
        /// until Stop.
        /// </summary>
        private Timer _connectionTimer;
        /// <summary>
        /// Exists only while connected. It is null before the first connection, after a disconnect
        /// and after Stop.
        /// </summary>
        private Timer _telemetryTimer;

        /// <summary>
        /// Volatile because both timer callbacks run on thread pool threads. Each callback checks
        /// this flag first, so ticks already queued when Stop runs return without reading memory.
        /// </summary>
        private volatile bool _stopped;
        /// <summary>
        /// Edge flag for the connection state. The connection poll acts only when TryOpen's result
        /// differs from this flag, and the telemetry poll also clears it when a buffer read fails.
        /// </summary>
        private volatile bool _wasConnected;
        private string       _lastTrackName = "";
        /// <summary>
        /// Starts at -1 so the first telemetry tick counts as a session change, unless
        /// ReadSessionInfo has already seeded it.
        /// </summary>
        private int          _lastSession    = -1;
        /// <summary>
        /// The player's mID from the scoring buffer, used to find the same car in the telemetry
        /// buffer by ID rather than by index.
        /// </summary>
        private int          _playerScoringId = -1;
        /// <summary>
        /// mLapDist from the scoring info, or 0 when that value is NaN, infinite or not positive. A
        /// value of 0 makes BuildSnapshot report LapDistPct as 0.
        /// </summary>
        private double       _trackLength;

        // Log-once flags for high-rate diagnostic messages
        private volatile bool _playerNotFoundLogged;
        /// <summary>
        /// The not-found flags are cleared again after a successful match, so a later loss logs a
        /// new warning. The first-match and first-snapshot flags reset only on disconnect.
        /// </summary>
        private volatile bool _playerTelemNotFoundLogged;
        private volatile bool _firstSnapshotLogged;
        private volatile bool _firstPlayerMatchLogged;

        /// <summary>
        /// Also used as the log prefix in both synth methods.
        /// </summary>
        public string SimName => "LMU";
        public string DeviceType => "LMU";
        /// <summary>
        /// The synth track has null coordinates, so the synth metadata falls back to latitude and
        /// longitude 0.
        /// </summary>
        public string SynthTrackName => "Sebring";
        public double? SynthTrackLat => null;
        public double? SynthTrackLon => null;

        /// <summary>
        /// All four events are raised on timer thread pool threads, not on the thread that called
        /// Start.
        /// </summary>
        public event Action<TelemetrySnapshot> TelemetryReceived;
        public event Action<SessionContext> SessionChanged;
        public event Action Connected;
        public event Action Disconnected;

        /// <summary>
        /// Call Start before any polling happens; Stop or Dispose ends it.
        /// </summary>
        public void Start()
        {
            DebugLog.Info("LmuAdapter: Starting — waiting for LMU/rFactor 2...");
            _stopped = false;
            // A due time of 0 runs the first poll immediately on the thread pool, then every 2000
            // ms.
            _connectionTimer = new Timer(OnConnectionPoll, null, 0, 2000);
        }

        public void Stop()
        {
            DebugLog.Info("LmuAdapter: Stopping");
            // Set before disposing the timers so that callbacks still in flight or queued
            // afterwards bail out at their _stopped check.
            _stopped = true;
            _connectionTimer?.Dispose();
            _connectionTimer = null;
            _telemetryTimer?.Dispose();
            _telemetryTimer = null;
            // Stop clears _wasConnected without raising Disconnected. The next Start will raise
            // Connected again once TryOpen succeeds.
            _memory.Close();
            _wasConnected = false;
        }

        /// <summary>
        /// Runs every 2 s. It only reacts to changes between the TryOpen result and _wasConnected,
        /// and it logs and swallows any exception so the timer keeps firing.
        /// </summary>
        private void OnConnectionPoll(object state)
        {
            if (_stopped) return;
            try
            {
                // Called on every tick, including while already connected.
                bool connected = _memory.TryOpen();

                if (connected && !_wasConnected)
                {
                    DebugLog.Info("LmuAdapter: Connected to LMU/rFactor 2 shared memory");
                    _wasConnected = true;
                    // Connected is raised before the session read, so subscribers see Connected
                    // before the first SessionChanged.
                    Connected?.Invoke();

                    // This seeds the track, session and track length before the first telemetry
                    // poll. If either buffer reads null, the keys stay as they were and the first
                    // telemetry poll fills them in.
                    ReadSessionInfo();

                    // Disposes any leftover telemetry timer first so that only one telemetry timer
                    // ever runs.
                    _telemetryTimer?.Dispose();
                    // A due time of 0 makes the first telemetry read immediate, then every 100 ms.
                    _telemetryTimer = new Timer(OnTelemetryPoll, null, 0, 100);
                }
                else if (!connected && _wasConnected)
                {
                    // The connection was lost: telemetry stops and the diagnostics are re-armed
                    // for the next connection.
                    DebugLog.Warning("LmuAdapter: LMU/rFactor 2 disconnected");
                    _wasConnected = false;
                    _telemetryTimer?.Dispose();
                    _telemetryTimer = null;
                    // Reset log-once flags so next connection logs first snapshot too
                    _firstSnapshotLogged = false;
                    _firstPlayerMatchLogged = false;
                    _playerNotFoundLogged = false;
                    _playerTelemNotFoundLogged = false;
                    Disconnected?.Invoke();
                }
            }
            catch (Exception ex) { DebugLog.Exception("LmuAdapter.OnConnectionPoll", ex); }
        }

        // ============================================================
        // Telemetry Polling + Buffer Harvesting
        // ============================================================

        private void OnTelemetryPoll(object state)
        {
            // Runs every 100 ms while connected. A frame is skipped without an event whenever a
            // count is out of range, the player cannot be found, or snapshot building fails.
            if (_stopped) return;
            try
            {
                // Both reads return nullable structs, and a null from either one is treated as
                // loss of the shared memory.
                var scoringRaw = _memory.ReadScoring();
                var telemRaw   = _memory.ReadTelemetry();

                // If TryOpen later succeeds again, the connection poll sees _wasConnected as
                // false, treats it as a new connection, raises Connected again and restarts this
                // timer.
                if (scoringRaw == null || telemRaw == null)
                {
                    // Buffer unavailable — shared memory went away
                    if (_wasConnected)
                    {
                        DebugLog.Warning("[LMU] Disconnected");
                        _wasConnected = false;
                        // Disposing the timer from inside its own callback stops any further
                        // ticks.
                        _telemetryTimer?.Dispose();
                        _telemetryTimer = null;
                        _firstSnapshotLogged = false;
                        _firstPlayerMatchLogged = false;
                        _playerNotFoundLogged = false;
                        _playerTelemNotFoundLogged = false;
                        Disconnected?.Invoke();
                    }
                    return;
                }

                // Both null checks have passed, so .Value is valid here.
                var scoring = scoringRaw.Value;
                var telem   = telemRaw.Value;

                // Check for session/track change and re-read SessionContext
                string trackKey = Rf2StringHelper.ToString(scoring.mScoringInfo.mTrackName);
                int sessionKey = scoring.mScoringInfo.mSession;

                // For example, if the track stays the same but mSession moves from 5 to 10
                // (Qualifying to Race under the mapping below), the keys differ, so the track
                // length is re-derived and SessionChanged fires once.
                if (trackKey != _lastTrackName || sessionKey != _lastSession)
                {
                    _lastTrackName = trackKey;
                    _lastSession   = sessionKey;
                    double len = scoring.mScoringInfo.mLapDist;
                    _trackLength = Double.IsNaN(len) || Double.IsInfinity(len) || len <= 0 ? 0 : len;
                    // Reuses the buffers already read on this tick rather than reading shared
                    // memory a second time.
                    ReadSessionInfoFromBuffers(scoring, telem);
                }

                // Find player vehicle — use actual counts from buffers, not fixed 128
                int scoringCount = scoring.mScoringInfo.mNumVehicles;
                // The telemetry buffer carries its own vehicle count, which is checked separately
                // from the scoring count.
                int telemCount = telem.mNumVehicles;

                // Sanity check: an out-of-range count indicates a struct layout mismatch.
                if (scoringCount < 0 || scoringCount > Rf2Constants.MaxMappedVehicles)
                {
                    // This case shares its log-once flag with the player-not-found warning, so
                    // only the first of those two warnings is logged until a player is matched.
                    if (!_playerNotFoundLogged)
                    {
                        _playerNotFoundLogged = true;
                        DebugLog.Warning($"LmuAdapter: invalid scoring mNumVehicles={scoringCount} — possible struct layout mismatch");
                    }
                    return;
                }
                if (telemCount < 0 || telemCount > Rf2Constants.MaxMappedVehicles)
                {
                    if (!_playerTelemNotFoundLogged)
                    {
                        _playerTelemNotFoundLogged = true;
                        DebugLog.Warning($"LmuAdapter: invalid telemetry mNumVehicles={telemCount} — possible struct layout mismatch");
                    }
                    return;
                }

                // A negative result means no player entry was found among the first scoringCount
                // vehicles.
                int playerIdx = LmuSharedMemory.FindPlayerIndex(scoring.mVehicles, scoringCount);
                if (playerIdx < 0)
                {
                    if (!_playerNotFoundLogged)
                    {
                        _playerNotFoundLogged = true;
                        DebugLog.Warning($"LmuAdapter: player vehicle not found in scoring buffer ({scoringCount} vehicles)");
                    }
                    return;
                }
                // Cleared so that a later loss of the player logs a new warning.
                _playerNotFoundLogged = false;

                var playerScore = scoring.mVehicles[playerIdx];
                _playerScoringId = playerScore.mID;

                // Log-once on first player match — diagnostic confirmation
                if (!_firstPlayerMatchLogged)
                {
                    _firstPlayerMatchLogged = true;
                    string driver = Rf2StringHelper.ToString(playerScore.mDriverName);
                    string car = Rf2StringHelper.ToString(playerScore.mVehicleName);
                    // Logs the raw mTotalLaps value, while the snapshot and the context report
                    // mTotalLaps + 1.
                    DebugLog.Info($"LmuAdapter: player matched — id={_playerScoringId}, driver={driver}, car={car}, lap={playerScore.mTotalLaps}");
                }

                // Matches by the scoring ID; a negative result means the player's car is not
                // present in the telemetry buffer.
                int telemIdx = LmuSharedMemory.FindVehicleById(telem.mVehicles, telemCount, _playerScoringId);
                if (telemIdx < 0)
                {
                    if (!_playerTelemNotFoundLogged)
                    {
                        _playerTelemNotFoundLogged = true;
                        DebugLog.Warning($"LmuAdapter: player ID {_playerScoringId} not found in telemetry buffer ({telemCount} vehicles)");
                    }
                    return;
                }
                _playerTelemNotFoundLogged = false;

                var playerTelem = telem.mVehicles[telemIdx];

                // BuildSnapshot returns null if it throws, in which case this frame is dropped.
                var snapshot = BuildSnapshot(playerTelem, playerScore, scoring.mScoringInfo);
                if (snapshot != null)
                {
                    // Log-once on first snapshot — full diagnostic confirmation
                    if (!_firstSnapshotLogged)
                    {
                        _firstSnapshotLogged = true;
                        DebugLog.Info("LmuAdapter: first telemetry frame — " +
                            $"speed={snapshot.SpeedMph:F1}mph, rpm={snapshot.RPM:F0}, gear={snapshot.Gear}, " +
                            $"throttle={snapshot.Throttle:F2}, brake={snapshot.Brake:F2}, " +
                            $"lapDistPct={snapshot.LapDistPct:F3}, lap={snapshot.Lap}, " +
                            $"latAccel={snapshot.LatAccel:F2}, longAccel={snapshot.LongAccel:F2}, " +
                            $"fuel={snapshot.FuelLevel:F1}L, oilTemp={snapshot.OilTemp:F0}C, waterTemp={snapshot.WaterTemp:F0}C");
                    }

                    // The car counts as on track only when mInPits is exactly 0.
                    _ctx.IsOnTrack = playerScore.mInPits == 0;
                    // For example, mTotalLaps of 0 gives lap 1, which is the same value the
                    // snapshot reports.
                    _ctx.Lap       = playerScore.mTotalLaps + 1;
                    _ctx.SpeedMph  = snapshot.SpeedMph;

                    // The context is updated before the event, so handlers that read it see this
                    // frame's lap and speed.
                    TelemetryReceived?.Invoke(snapshot);
                }
            }
            catch (Exception ex) { DebugLog.Exception("LmuAdapter.OnTelemetryPoll", ex); }
        }

        // ============================================================
        // Session Info
        // ============================================================

        private void ReadSessionInfo()
        {
            // Called once on connect and does its own reads of both buffers.
            var scoringRaw = _memory.ReadScoring();
            var telemRaw   = _memory.ReadTelemetry();
            // In this case no SessionChanged event is raised.
            if (scoringRaw == null || telemRaw == null) return;

            // Sets the same change-detection keys the telemetry tick compares against, so the
            // first tick does not re-trigger a session read.
            _lastTrackName = Rf2StringHelper.ToString(scoringRaw.Value.mScoringInfo.mTrackName);
            _lastSession   = scoringRaw.Value.mScoringInfo.mSession;
            double len = scoringRaw.Value.mScoringInfo.mLapDist;
            _trackLength = Double.IsNaN(len) || Double.IsInfinity(len) || len <= 0 ? 0 : len;

            ReadSessionInfoFromBuffers(scoringRaw.Value, telemRaw.Value);
        }

        /// <summary>
        /// Fills the shared context from the scoring info and raises SessionChanged once per call.
        /// Session type mapping: mSession 10 or above is Race, 9 is Warmup, 5 to 8 is Qualifying,
        /// and anything below 5, including negatives, is Practice.
        /// </summary>
        private void ReadSessionInfoFromBuffers(rF2ScoringBuffer scoring, rF2TelemetryBuffer telemetry)
        {
            var info = scoring.mScoringInfo;

            // Track
            string track = Rf2StringHelper.ToString(info.mTrackName);
            // A blank or null track name becomes "unknown"; otherwise the name is trimmed.
            _ctx.TrackName = string.IsNullOrWhiteSpace(track) ? "unknown" : track.Trim();

            // Session type from mSession
            if (info.mSession >= 10)
                _ctx.SessionType = "Race";
            else if (info.mSession == 9)
                _ctx.SessionType = "Warmup";
            else if (info.mSession >= 5)
                _ctx.SessionType = "Qualifying";
            else
                _ctx.SessionType = "Practice";

            // Air temp, weather, wind (NaN-guarded)
            _ctx.AirTempC    = Double.IsNaN(info.mAmbientTemp) ? 0 : info.mAmbientTemp;
            // Strictly above 0.5 counts as rain, so exactly 0.5 counts as Dry.
            _ctx.WeatherType = info.mRaining > 0.5 ? "Rain" : "Dry";
            // For example, 0.8 gives Overcast, 0.5 gives Partly Cloudy, and 0.3 gives Clear
            // because the comparison is strictly greater.
            _ctx.Skies = info.mDarkCloud > 0.7 ? "Overcast" :
                         info.mDarkCloud > 0.3 ? "Partly Cloudy" : "Clear";

            var wind = info.mWind;
            // For example, a wind vector of (3, 0, 4) gives 25 here, which becomes 5 m/s after the
            // square root.
            double windMag = wind.x * wind.x + wind.y * wind.y + wind.z * wind.z;
            _ctx.WindVelMps = Double.IsNaN(windMag) || windMag < 0 ? 0 : Math.Sqrt(windMag);
            // The value is scaled by 100 and truncated by the int cast, so 0.456 becomes 45.
            _ctx.HumidityPct = Double.IsNaN(info.mMaxPathWetness) ? 0 :
                               (int)(info.mMaxPathWetness * 100.0);

            // Player car info from scoring buffer.
            int playerIdx = LmuSharedMemory.FindPlayerIndex(scoring.mVehicles, info.mNumVehicles);
            // When no player is found, the car, class and driver fields keep their previous
            // values, but SessionChanged is still raised.
            if (playerIdx >= 0)
            {
                var player = scoring.mVehicles[playerIdx];
                string vname  = Rf2StringHelper.ToString(player.mVehicleName);
                string vclass = Rf2StringHelper.ToString(player.mVehicleClass);
                string driver = Rf2StringHelper.ToString(player.mDriverName);

                _ctx.CarName  = string.IsNullOrWhiteSpace(vname)  ? "unknown" : vname.Trim();
                // A blank class becomes an empty string, whereas blank car and driver names become
                // "unknown".
                _ctx.CarClass = string.IsNullOrWhiteSpace(vclass) ? ""        : vclass.Trim();
                _ctx.DriverName = string.IsNullOrWhiteSpace(driver) ? "unknown" : driver.Trim();
            }

            // Raised on whichever thread called this method, which is a timer thread in both
            // paths.
            SessionChanged?.Invoke(_ctx);
        }

        // ============================================================
        // Snapshot Builder — Unit-Safe Conversion
        // ============================================================

        /// <summary>
        /// Builds a TelemetrySnapshot from raw rF2 vehicle data with explicit unit conversion.
        ///
        /// rF2 unit conventions:
        ///   - mLocalVel:      m/s (meters per second)
        ///   - mLocalRot:      rad/sec (radians per second)
        ///   - mLocalAccel:    m/s² (meters per second squared)
        ///   - mOri:           3×3 orientation matrix
        ///   - mEngineRPM:     rev/min (RPM)
        ///   - mFuel:          liters
        ///   - mEngineOilTemp: °C (Celsius)
        ///   - mEngineWaterTemp: °C (Celsius)
        ///   - mAmbientTemp:   °C (Celsius)
        ///   - mTrackTemp:     °C (Celsius)
        ///
        /// Yaw, pitch, roll are extracted from the orientation matrix:
        ///   yaw   = atan2(ori[0].x, ori[0].z)
        ///   pitch = asin(-ori[0].y)
        ///   roll  = atan2(ori[2].x, ori[2].y)
        /// </summary>
        private TelemetrySnapshot BuildSnapshot(rF2VehicleTelemetry telem, rF2VehicleScoring scoring, rF2ScoringInfo session)
        {
            // Any exception here is logged and null is returned, so the caller drops the frame
            // instead of crashing the timer.
            try
            {
                // Speed from local velocity vector magnitude
                double speedSq =
                    telem.mLocalVel.x * telem.mLocalVel.x +
                    telem.mLocalVel.y * telem.mLocalVel.y +
                    telem.mLocalVel.z * telem.mLocalVel.z;
                // For example, a local velocity of (0, 0, 50) gives 50 m/s, which becomes 111.8
                // mph using the 2.23694 conversion factor.
                double speedMps = Double.IsNaN(speedSq) || speedSq < 0 ? 0 : Math.Sqrt(speedSq);

                // Lap distance percentage
                double lapPct = _trackLength > 0
                    ? scoring.mLapDist / _trackLength : 0;
                // For example, mLapDist 1500 on a 6000 m track gives 0.25. The ratio is not
                // clamped to the range 0 to 1.
                float safeLapDistPct = Double.IsNaN(lapPct) || Double.IsInfinity(lapPct) ? 0f : (float)lapPct;

                // Orientation — extract yaw, pitch, roll from rotation matrix
                double yaw   = 0, pitch = 0, roll = 0;
                // When the matrix is missing or has fewer than 3 rows, yaw, pitch and roll stay at
                // 0.
                if (telem.mOri != null && telem.mOri.Length >= 3)
                {
                    yaw   = Math.Atan2(telem.mOri[0].x, telem.mOri[0].z);
                    double sinPitch = -telem.mOri[0].y;
                    // Clamping to [-1, 1] keeps Asin from returning NaN when rounding pushes the
                    // value slightly past 1.
                    pitch = Math.Asin(Math.Max(-1.0, Math.Min(1.0, sinPitch)));
                    roll  = Math.Atan2(telem.mOri[2].x, telem.mOri[2].y);
                }

                // Shift indicator — RPM as percentage of max RPM (0.0–1.0)
                double shiftPct = telem.mEngineMaxRPM > 0 && !Double.IsNaN(telem.mEngineRPM)
                    ? Math.Min(1.0, Math.Max(0.0, telem.mEngineRPM / telem.mEngineMaxRPM)) : 0;

                // Time remaining
                double timeRemain = session.mEndET > 0
                    ? Math.Max(0, session.mEndET - session.mCurrentET) : 0;

                // Shift example: 7000 rpm with a maximum of 8000 gives 0.875, and a NaN rpm or a
                // zero maximum gives 0. Time remaining example: mEndET 3600 with mCurrentET 3700
                // gives 0 rather than a negative value. Clutch is inverted, so a raw
                // mFilteredClutch of 0 is reported as 1. FuelLevelPct is 0 when capacity is 0.
                // OilPress and Voltage are always null for this sim.
                return new TelemetrySnapshot
                {
                    Timestamp = DateTime.UtcNow,

                    // Speed
                    SpeedMps = (float)speedMps,
                    SpeedMph = (float)(speedMps * 2.23694),

                    // Track position
                    LapDistPct = safeLapDistPct,
                    Lap        = scoring.mTotalLaps + 1,

                    // Session
                    SessionTime       = (float)telem.mElapsedTime,
                    SessionTimeRemain = (float)timeRemain,

                    // Engine
                    RPM           = (float)telem.mEngineRPM,
                    Gear          = telem.mGear,
                    ShiftIndicatorPct = (float)shiftPct,

                    // Driver inputs
                    Throttle         = (float)telem.mFilteredThrottle,
                    Brake            = (float)telem.mFilteredBrake,
                    Clutch           = (float)(1.0 - telem.mFilteredClutch),
                    SteeringWheelAngle = (float)telem.mFilteredSteering,

                    // Accelerations (car-local frame: X=right, Y=up, Z=forward)
                    LatAccel  = (float)telem.mLocalAccel.x,
                    LongAccel = (float)telem.mLocalAccel.z,
                    VertAccel = (float)telem.mLocalAccel.y,

                    // Orientation (extracted from rotation matrix)
                    Yaw   = (float)yaw,
                    Pitch = (float)pitch,
                    Roll  = (float)roll,

                    // Rotation rates (car-local frame: X=right pitch rate, Y=up yaw rate, Z=forward roll rate)
                    YawRate   = (float)telem.mLocalRot.y,
                    PitchRate = (float)telem.mLocalRot.x,
                    RollRate  = (float)telem.mLocalRot.z,

                    // Velocity (car-local frame: X=right, Y=up, Z=forward)
                    VelocityX = (float)telem.mLocalVel.x,
                    VelocityY = (float)telem.mLocalVel.y,
                    VelocityZ = (float)telem.mLocalVel.z,

                    // Fuel
                    FuelLevel    = (float)telem.mFuel,
                    FuelLevelPct = telem.mFuelCapacity > 0
                        ? (float)(telem.mFuel / telem.mFuelCapacity) : 0,

                    // Temps
                    OilTemp   = (float)telem.mEngineOilTemp,
                    WaterTemp = (float)telem.mEngineWaterTemp,
                    AirTemp   = (float)session.mAmbientTemp,
                    TrackTemp = (float)session.mTrackTemp,
                    OilPress  = null,
                    Voltage   = null,

                    // Status
                    IsOnTrack = scoring.mInPits == 0,
                    PlayerCarPosition = scoring.mPlace
                };
            }
            catch (Exception ex)
            {
                // Logged under this method's name, after which null tells OnTelemetryPoll to skip
                // the frame.
                DebugLog.Exception("LmuAdapter.BuildSnapshot", ex);
                return null;
            }
        }

        // ============================================================
        // Synth Session
        // ============================================================

        public async Task<(bool Ok, string Msg, bool ReAuth)> GenerateSynthSessionAsync(AppConfig config)
        {
            // Works independently of the shared-memory connection state and of the timers.
            DebugLog.Info($"[{SimName}] Generating synthesized session for {SynthTrackName}...");
            try
            {
                // The snapshots come from TrackSynth, while the metadata below is fixed: Practice
                // session type, a set car name and class, and this adapter's device type.
                var snapshots = TrackSynth.GenerateSnapshots();
                // The track latitude and longitude fall back to 0 because SynthTrackLat and
                // SynthTrackLon are null.
                var meta = new TelemetryJsonBuilder.SessionMeta
                {
                    TrackName = SynthTrackName,
                    TrackLat = SynthTrackLat ?? 0,
                    TrackLon = SynthTrackLon ?? 0,
                    SessionType = "Practice",
                    CarName = "Porsche 963",
                    CarClass = "Hypercar",
                    DeviceType = DeviceType
                };
                // The upload result tuple is passed straight through to the caller.
                return await TrackSynth.BuildAndUploadAsync(snapshots, meta, config);
            }
            catch (Exception ex)
            {
                DebugLog.Exception($"[{SimName}] GenerateSynthSession", ex);
                // Failures are returned as a result tuple with ReAuth false rather than
                // thrown to the caller.
                return (false, "Error: " + ex.Message, false);
            }
        }

        /// <summary>
        /// Differs from GenerateSynthSessionAsync only in that the track name is passed through
        /// ScrambleTrackName and the coordinates are set to 0 directly.
        /// </summary>
        public async Task<(bool Ok, string Msg, bool ReAuth)> GenerateUnknownSynthSessionAsync(AppConfig config)
        {
            DebugLog.Info($"[{SimName}] Generating UNKNOWN synth session...");
            try
            {
                var snapshots = TrackSynth.GenerateSnapshots();
                var meta = new TelemetryJsonBuilder.SessionMeta
                {
                    TrackName = TrackSynth.ScrambleTrackName(SynthTrackName),
                    TrackLat = 0,
                    TrackLon = 0,
                    SessionType = "Practice",
                    CarName = "Porsche 963",
                    CarClass = "Hypercar",
                    DeviceType = DeviceType
                };
                return await TrackSynth.BuildAndUploadAsync(snapshots, meta, config);
            }
            catch (Exception ex)
            {
                DebugLog.Exception($"[{SimName}] GenerateUnknownSynthSession", ex);
                // Follows the same failure convention as the other synth method: the exception is
                // logged and returned as a tuple with Ok and ReAuth both false.
                return (false, "Error: " + ex.Message, false);
            }
        }

        // ============================================================
        // Cleanup
        // ============================================================

        public void Dispose()
        {
            // Stop halts both timers and closes the memory before the memory object itself is
            // disposed.
            Stop();
            _memory.Dispose();
        }
    }
}
