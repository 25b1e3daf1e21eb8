/*
 * Listens for F1 game UDP telemetry on a bound port, with a background thread handing packets one
 * at a time to F1UdpClient, which keeps the latest packet of each kind. Connection is inferred
 * rather than negotiated: a 3-second timer compares the client's last packet time with a 5-second
 * timeout and raises Connected or Disconnected only on a change of state. While connected, the
 * receive loop checks the latest session packet for a new session UID, track or session type and
 * refreshes the shared SessionContext, then at most every 100 ms builds a snapshot from the
 * player's motion, telemetry, lap and status entries. The receive thread runs from Start to Stop
 * whether or not the game is sending.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SolreLia.Recording;

namespace SolreLia.Adapters.F1
{
    /// <summary>
    /// Simulator adapter for F1 24/25 games via UDP telemetry.
    /// </summary>
    internal class F1Adapter : ISimAdapter
    {
        /// <summary>
        /// Holds the latest packet of each kind plus the player index, name and session UID that
        /// the methods below read.
        /// </summary>
        private readonly F1UdpClient _client = new F1UdpClient();
        /// <summary>
        /// A single instance mutated on each session change and on each emitted frame;
        /// SessionChanged subscribers receive this same object.
        /// </summary>
        private readonly SessionContext _ctx = new SessionContext();

        private Timer _connectionTimer;
        private Thread _receiveThread;
        /// <summary>
        /// Volatile because the timer callback, the receive thread and Stop touch these from
        /// different threads.
        /// </summary>
        private volatile bool _running;
        private volatile bool _wasConnected;

        // Session tracking
        private ulong _lastSessionUID;
        /// <summary>
        /// Starting values for change detection: the first session packet counts as a change unless
        /// its UID is 0, track id -128 and type -1 all at once.
        /// </summary>
        private sbyte _lastTrackId = -128;
        private int _lastSessionType = -1;
        /// <summary>
        /// Taken from the session packet and used as the divisor for LapDistPct; 0 until a session
        /// packet has been seen.
        /// </summary>
        private float _trackLengthM;

        // Frame rate limiter
        private DateTime _lastFrameTime = DateTime.MinValue;
        private static readonly TimeSpan FrameInterval = TimeSpan.FromMilliseconds(100);
        /// <summary>
        /// Polling every 3 s against a 5 s timeout means a disconnect is reported 5 to 8 seconds
        /// after the last packet: with the last packet at t=0, a poll at 4.9 s still sees it
        /// connected and the next at 7.9 s does not.
        /// </summary>
        private static readonly TimeSpan ConnectionTimeout = TimeSpan.FromSeconds(5);

        // --- ISimAdapter identity ---

        public string SimName => "F1";
        public string DeviceType => "F1";
        public string SynthTrackName => "Silverstone";
        /// <summary>
        /// Used only for the synthetic session metadata.
        /// </summary>
        public double? SynthTrackLat => 52.0786;
        public double? SynthTrackLon => -1.0169;

        // --- Events ---

        public event Action<TelemetrySnapshot> TelemetryReceived;
        public event Action<SessionContext> SessionChanged;
        public event Action Connected;
        public event Action Disconnected;

        // --- Start / Stop ---

        public void Start()
        {
            DebugLog.Info("F1Adapter: Starting — listening for F1 24/25 on port 20777...");

            // If the port can't be bound the adapter stays idle: no timer, no receive thread, and
            // Connected is never raised.
            if (!_client.TryBind())
            {
                DebugLog.Warning("F1Adapter: Could not bind to port 20777 — F1 telemetry unavailable");
                return;
            }

            // Poll every 3 seconds to detect F1 game connect/disconnect
            _connectionTimer = new Timer(OnConnectionPoll, null, 3000, 3000);

            // Set before the thread starts so the loop's first check sees true.
            _running = true;
            _receiveThread = new Thread(ReceiveLoop)
            {
                Name = "F1TelemetryReceiver",
                IsBackground = true
            };
            _receiveThread.Start();
        }

        /// <summary>
        /// Clearing _running ends the receive loop after its current ProcessOne returns; the thread
        /// is not joined.
        /// </summary>
        public void Stop()
        {
            DebugLog.Info("F1Adapter: Stopping");
            _running = false;
            _connectionTimer?.Dispose();
            _connectionTimer = null;
            _client.Close();
            _wasConnected = false;
        }

        private void OnConnectionPoll(object state)
        {
            try
            {
                // Connected means a packet arrived within the last 5 seconds, e.g. last packet 2 s
                // ago is connected and 6 s ago is not.
                var nowConnected = (DateTime.UtcNow - _client.LastPacketTime) < ConnectionTimeout;

                if (nowConnected && !_wasConnected)
                {
                    _wasConnected = true;
                    DebugLog.Info("F1Adapter: Connected — receiving F1 telemetry");
                    Connected?.Invoke();
                }
                else if (!nowConnected && _wasConnected)
                {
                    _wasConnected = false;
                    // Clearing the UID makes CheckSessionChange raise SessionChanged again after
                    // reconnecting, even for the same session if its UID is nonzero.
                    _lastSessionUID = 0;
                    DebugLog.Warning("F1Adapter: F1 game disconnected");
                    Disconnected?.Invoke();
                }
            }
            catch (Exception ex)
            {
                DebugLog.Exception("F1Adapter.OnConnectionPoll", ex);
            }
        }

        // --- Dedicated receive thread ---

        private void ReceiveLoop()
        {
            while (_running)
            {
                try
                {
                    // Packets are taken in before the connection check, so the client's
                    // latest-packet state stays current even while no snapshots are emitted.
                    _client.ProcessOne();

                    // Nothing is emitted until the timer has marked the game connected.
                    if (!_wasConnected)
                        continue;

                    // Check for session changes
                    CheckSessionChange();

                    // Frame rate limit
                    var now = DateTime.UtcNow;
                    // The first frame passes because _lastFrameTime starts at MinValue; afterwards
                    // packets within 100 ms of the last emission are skipped.
                    if (now - _lastFrameTime < FrameInterval)
                        continue;
                    _lastFrameTime = now;

                    // Build and fire telemetry snapshot
                    var snapshot = BuildSnapshot();
                    if (snapshot != null)
                    {
                        // The context mirrors the emitted snapshot's on-track, lap and speed
                        // values.
                        _ctx.IsOnTrack = snapshot.IsOnTrack;
                        _ctx.Lap = snapshot.Lap;
                        _ctx.SpeedMph = snapshot.SpeedMph;
                        TelemetryReceived?.Invoke(snapshot);
                    }
                }
                catch (Exception ex)
                {
                    DebugLog.Exception("F1Adapter.ReceiveLoop", ex);
                    if (!_running) break;
                    // A 100 ms pause after an error keeps a repeating failure from spinning; a
                    // stop breaks out at once.
                    Thread.Sleep(100);
                }
            }
        }

        // --- Session change detection ---

        private void CheckSessionChange()
        {
            // Nothing happens until a session packet has arrived.
            var session = _client.LastSession;
            if (session == null) return;

            var uid = _client.SessionUID;
            // A change in any one of UID, track id or session type counts as a new session.
            if (uid == _lastSessionUID && session.TrackId == _lastTrackId && session.SessionType == _lastSessionType)
                return;

            // Session changed — update context
            _lastSessionUID = uid;
            _lastTrackId = session.TrackId;
            _lastSessionType = session.SessionType;
            _trackLengthM = session.TrackLength;

            // Track name
            if (!F1Lookups.TrackNames.TryGetValue(session.TrackId, out var trackName))
                trackName = $"F1 Track {session.TrackId}";
            _ctx.TrackName = trackName;

            // Track coordinates (0 when unknown)
            if (F1Lookups.TrackCoords.TryGetValue(session.TrackId, out var coords))
            {
                _ctx.TrackLat = coords[0];
                _ctx.TrackLon = coords[1];
            }
            else
            {
                _ctx.TrackLat = 0;
                _ctx.TrackLon = 0;
            }

            _ctx.SessionType = F1Lookups.SessionTypeName(session.SessionType);
            _ctx.AirTempC = session.AirTemperature;
            // WeatherType and Skies both receive the same weather name.
            _ctx.WeatherType = F1Lookups.WeatherName(session.Weather);
            _ctx.Skies = F1Lookups.WeatherName(session.Weather);

            // Falls back to "Player" when the client has no player name.
            _ctx.DriverName = _client.PlayerName ?? "Player";
            _ctx.CarName = "F1 Car";
            _ctx.CarClass = "";

            SessionChanged?.Invoke(_ctx);
            DebugLog.Info($"F1Adapter: Session — {_ctx.TrackName} ({_ctx.SessionType})");
        }

        // --- Telemetry snapshot construction ---

        private TelemetrySnapshot BuildSnapshot()
        {
            // Snapshots need all three of motion, car telemetry and lap data; if any has not
            // arrived yet, no frame is built.
            var motion = _client.LastMotion;
            var carTelem = _client.LastCarTelemetry;
            var lapData = _client.LastLapData;

            if (motion == null || carTelem == null || lapData == null)
                return null;

            try
            {
                var idx = _client.PlayerCarIndex;
                // Each per-car array is indexed by the player index, and any index of 22 or more
                // skips the frame.
                if (idx >= 22) return null;

                var m = motion.Value.m_carMotionData[idx];
                var c = carTelem.Value.m_carTelemetryData[idx];
                var l = lapData.Value.m_lapData[idx];

                // Speed (km/h → m/s)
                float speedMs = c.m_speed * (1000f / 3600f);

                // Lap distance percentage
                float lapDistPct = _trackLengthM > 0 && l.m_lapDistance >= 0
                    ? Math.Min(1f, l.m_lapDistance / _trackLengthM)
                    : 0f;

                // Shift indicator (using MaxRPM from car status)
                float shiftPct = 0;
                var carStatus = _client.LastCarStatus;
                // Car status is optional; the default struct stands in when it is absent, and the
                // fuel fields below check carStatus before using it.
                F1CarStatusData status = default;
                if (carStatus != null)
                {
                    status = carStatus.Value.m_carStatusData[idx];
                    // RPM as a fraction of max RPM, capped at 1, e.g. 11000 / 12000 ≈ 0.917; it
                    // stays 0 when max RPM is unknown.
                    if (status.m_maxRPM > 0)
                        shiftPct = Math.Min(1f, (float)c.m_engineRPM / status.m_maxRPM);
                }

                var session = _client.LastSession;

                return new TelemetrySnapshot
                {
                    Timestamp = DateTime.UtcNow,
                    SpeedMps = speedMs,
                    SpeedMph = c.m_speed * 0.62137276f,
                    LapDistPct = lapDistPct,
                    Lap = l.m_currentLapNum,
                    SessionTime = motion.Value.m_header.m_sessionTime,
                    SessionTimeRemain = session != null ? session.SessionTimeLeft : 0,

                    // Engine
                    RPM = c.m_engineRPM,
                    Gear = c.m_gear,
                    ShiftIndicatorPct = shiftPct,

                    // Inputs
                    Throttle = c.m_throttle,
                    Brake = c.m_brake,
                    Clutch = c.m_clutch / 100f, // 0-100 → 0-1
                    SteeringWheelAngle = (float)(c.m_steer * Math.PI), // -1..1 → -π..+π

                    // Motion (G-forces → m/s²)
                    LatAccel = m.m_gForceLateral * 9.80665f,
                    LongAccel = m.m_gForceLongitudinal * 9.80665f,
                    VertAccel = m.m_gForceVertical * 9.80665f,
                    Yaw = m.m_yaw,
                    Pitch = m.m_pitch,
                    Roll = m.m_roll,
                    VelocityX = m.m_worldVelocityX,
                    VelocityY = m.m_worldVelocityY,
                    VelocityZ = m.m_worldVelocityZ,

                    // Fuel
                    FuelLevel = carStatus != null ? status.m_fuelInTank : 0,
                    FuelLevelPct = carStatus != null && status.m_fuelCapacity > 0
                        ? status.m_fuelInTank / status.m_fuelCapacity : 0,

                    // Temps
                    WaterTemp = c.m_engineTemperature,
                    AirTemp = session != null ? session.AirTemperature : 0,
                    TrackTemp = session != null ? session.TrackTemperature : 0,

                    // Position
                    IsOnTrack = l.m_driverStatus >= 1 && l.m_driverStatus <= 4 && l.m_pitStatus == 0,
                    PlayerCarPosition = l.m_carPosition,
                };
            }
            catch (Exception ex)
            {
                DebugLog.Exception("F1Adapter.BuildSnapshot", ex);
                // Returning null lets the loop skip this frame and keep running.
                return null;
            }
        }

        // --- Synthesized session generation ---

        public async Task<(bool Ok, string Msg, bool ReAuth)> GenerateSynthSessionAsync(AppConfig config)
        {
            DebugLog.Info($"[{SimName}] Generating synthesized session for {SynthTrackName}...");
            try
            {
                // Generated independently of any live game data.
                var snapshots = TrackSynth.GenerateSnapshots();
                var meta = new TelemetryJsonBuilder.SessionMeta
                {
                    TrackName = SynthTrackName,
                    TrackLat = SynthTrackLat ?? 0,
                    TrackLon = SynthTrackLon ?? 0,
                    SessionType = "Race",
                    CarName = "F1 Car",
                    CarClass = "",
                    DeviceType = DeviceType,
                };
                return await TrackSynth.BuildAndUploadAsync(snapshots, meta, config);
            }
            catch (Exception ex)
            {
                DebugLog.Exception($"[{SimName}] GenerateSynthSession", ex);
                // Errors are reported as a failed tuple with ReAuth false instead of being thrown.
                return (false, $"Error: {ex.Message}", false);
            }
        }

        public async Task<(bool Ok, string Msg, bool ReAuth)> GenerateUnknownSynthSessionAsync(AppConfig config)
        {
            DebugLog.Info($"[{SimName}] Generating UNKNOWN synth session...");
            try
            {
                var snapshots = TrackSynth.GenerateSnapshots();
                var meta = new TelemetryJsonBuilder.SessionMeta
                {
                    TrackName = TrackSynth.ScrambleTrackName(SynthTrackName),
                    TrackLat = 99.9999,
                    TrackLon = 99.9999,
                    SessionType = "Race",
                    CarName = "F1 Car",
                    CarClass = "",
                    DeviceType = DeviceType,
                };
                return await TrackSynth.BuildAndUploadAsync(snapshots, meta, config);
            }
            catch (Exception ex)
            {
                DebugLog.Exception($"[{SimName}] GenerateUnknownSynthSession", ex);
                return (false, $"Error: {ex.Message}", false);
            }
        }

        /// <summary>
        /// Stop closes the client before the client itself is disposed.
        /// </summary>
        public void Dispose()
        {
            Stop();
            _client.Dispose();
        }
    }
}
