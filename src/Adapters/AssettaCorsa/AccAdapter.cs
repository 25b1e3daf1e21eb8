/*
 * Polls every 3 seconds until the UDP client completes a handshake with Assetto Corsa, then fills
 * the shared SessionContext from the handshake, raises SessionChanged and then Connected, and
 * starts a background thread that reads telemetry packets. That thread drops packets arriving
 * within 100 ms of the last emitted frame, updates the context's on-track, lap and speed fields,
 * turns each remaining packet into a TelemetrySnapshot and raises TelemetryReceived. Loss of
 * connection is noticed either by the timer or by the receive loop; both clear _wasConnected and
 * _running before raising Disconnected, so the next timer tick starts a fresh handshake and a new
 * thread. The synth methods build a fixed practice session through TrackSynth and upload it,
 * independent of the live connection.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SolreLia.Recording;

namespace SolreLia.Adapters.AssettaCorsa
{
    /// <summary>
    /// Simulator adapter for Assetto Corsa via UDP telemetry.
    /// </summary>
    internal class AccAdapter : ISimAdapter
    {
        /// <summary>
        /// Owned by this adapter and disposed in Dispose; its IsConnected flag is what both the
        /// timer and the receive loop watch for disconnection.
        /// </summary>
        private readonly AccUdpClient _client = new AccUdpClient();
        /// <summary>
        /// One instance is reused and mutated for every connection, so SessionChanged subscribers
        /// receive the same object each time and see later field changes made by the receive
        /// thread.
        /// </summary>
        private readonly SessionContext _ctx = new SessionContext();
        /// <summary>
        /// Created in Start; its callback runs on a thread-pool thread, not the caller's thread.
        /// </summary>
        private Timer _connectionTimer;
        private Thread _receiveThread;
        /// <summary>
        /// Volatile because the timer callback, the receive thread and Stop all write these flags
        /// from different threads.
        /// </summary>
        private volatile bool _running;
        private volatile bool _wasConnected;

        // Frame rate limiter
        private DateTime _lastFrameTime = DateTime.MinValue;
        /// <summary>
        /// With a 100 ms interval at most about ten snapshots per second are emitted, whatever the
        /// packet rate.
        /// </summary>
        private static readonly TimeSpan FrameInterval = TimeSpan.FromMilliseconds(100);

        // Session tracking
        private DateTime _sessionStartTime;
        /// <summary>
        /// Reset on each successful connect, so the first frame of every connection is logged once.
        /// </summary>
        private bool _firstSnapshotLogged;

        // --- ISimAdapter identity ---
        public string SimName => "Assetto Corsa";
        public string DeviceType => "Assetto Corsa";
        public string SynthTrackName => "Monza";
        /// <summary>
        /// Null coordinates become 0 through the ?? in GenerateSynthSessionAsync.
        /// </summary>
        public double? SynthTrackLat => null;
        public double? SynthTrackLon => null;

        // --- Events ---
        public event Action<TelemetrySnapshot> TelemetryReceived;
        /// <summary>
        /// These events are raised from the timer callback or the receive thread, so handlers must
        /// do their own thread marshalling.
        /// </summary>
        public event Action<SessionContext> SessionChanged;
        public event Action Connected;
        public event Action Disconnected;

        // --- Start / Stop ---
        public void Start()
        {
            DebugLog.Info("AccAdapter: Starting — waiting for Assetto Corsa...");
            // Due time 0 runs the first poll immediately; later polls follow every 3000 ms.
            _connectionTimer = new Timer(OnConnectionPoll, null, 0, 3000);
        }

        /// <summary>
        /// Clearing _running lets the receive loop exit after its current blocking read returns;
        /// the thread is not joined here.
        /// </summary>
        public void Stop()
        {
            DebugLog.Info("AccAdapter: Stopping");
            _running = false;
            // Disposing the timer stops further reconnect attempts before the client sends its
            // dismiss and closes the socket.
            _connectionTimer?.Dispose();
            _connectionTimer = null;
            _client.Disconnect();
            _wasConnected = false;
        }

        private void OnConnectionPoll(object state)
        {
            try
            {
                // The client clears IsConnected when a read fails, so this branch catches a loss
                // the receive loop has not already reported.
                if (_wasConnected && !_client.IsConnected)
                {
                    DebugLog.Warning("AccAdapter: Assetto Corsa disconnected");
                    _wasConnected = false;
                    _running = false;
                    Disconnected?.Invoke();
                    return;
                }

                // While connected the timer does nothing else; the receive loop handles telemetry.
                if (_wasConnected) return; // already connected, nothing to do

                // TryConnect blocks for up to the client's 2-second receive timeout when the game
                // is not answering.
                if (_client.TryConnect())
                {
                    _wasConnected = true;
                    // Base time for SessionTime in BuildSnapshot, so that value counts seconds
                    // since this connection, not game session time.
                    _sessionStartTime = DateTime.UtcNow;
                    _firstSnapshotLogged = false;

                    // Populate session context from handshake
                    var hs = _client.SessionInfo;
                    // Blank names fall back to "unknown"; a non-blank config is appended after a
                    // space, so trackName " A " with config "B" gives "A B".
                    var track = string.IsNullOrWhiteSpace(hs.trackName) ? "unknown" : hs.trackName.Trim();
                    if (!string.IsNullOrWhiteSpace(hs.trackConfig))
                        track += " " + hs.trackConfig.Trim();
                    _ctx.TrackName = track;
                    _ctx.CarName = string.IsNullOrWhiteSpace(hs.carName) ? "unknown" : hs.carName.Trim();
                    _ctx.DriverName = string.IsNullOrWhiteSpace(hs.driverName) ? "unknown" : hs.driverName.Trim();
                    DebugLog.Info($"AccAdapter: Connected to Assetto Corsa — track={_ctx.TrackName}, car={_ctx.CarName}, driver={_ctx.DriverName}");
                    // The handshake provides no session type or car class here, so fixed values
                    // are used.
                    _ctx.SessionType = "Practice";
                    _ctx.CarClass = "";
                    // SessionChanged fires before Connected, so Connected handlers already find
                    // the context filled.
                    SessionChanged?.Invoke(_ctx);
                    Connected?.Invoke();

                    // Start dedicated receive thread
                    _running = true;
                    // A new thread per connection; the previous one has left its loop because
                    // _running was false when the connection dropped.
                    _receiveThread = new Thread(ReceiveLoop)
                    {
                        Name = "AccTelemetryReceiver",
                        IsBackground = true
                    };
                    _receiveThread.Start();
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed so the timer keeps polling.
                DebugLog.Exception("AccAdapter.OnConnectionPoll", ex);
            }
        }

        // --- Dedicated receive thread (avoids ThreadPool starvation from blocking UDP reads) ---

        private void ReceiveLoop()
        {
            while (_running)
            {
                try
                {
                    // ReadUpdate blocks until a packet arrives or the 2-second socket timeout
                    // expires; a timeout makes the client clear IsConnected and return null, so a
                    // gap of 2 seconds counts as a disconnect.
                    var rt = _client.ReadUpdate();
                    // Null also comes back for an undersized packet while still connected; that
                    // case just reads again.
                    if (!rt.HasValue)
                    {
                        // Connection lost
                        if (!_client.IsConnected && _wasConnected)
                        {
                            _wasConnected = false;
                            _running = false;
                            Disconnected?.Invoke();
                        }
                        // After a disconnect _running is false, so this continue ends the loop.
                        continue;
                    }

                    // Frame rate limit — skip if too soon since last emission
                    var now = DateTime.UtcNow;
                    // _lastFrameTime starts at MinValue, so the first frame always passes;
                    // afterwards a packet 60 ms after the last emission is dropped and one at 100
                    // ms or later is emitted and restarts the interval.
                    if (now - _lastFrameTime < FrameInterval)
                        continue;
                    _lastFrameTime = now;

                    var data = rt.Value;
                    // Context fields change only on emitted frames, not on packets dropped by the
                    // limiter.
                    _ctx.IsOnTrack = data.isInPit == 0;
                    _ctx.Lap = data.lapCount + 1; // 0-indexed → 1-indexed
                    _ctx.SpeedMph = data.speed_Mph;

                    // A null snapshot means BuildSnapshot failed and logged; the frame is skipped.
                    var snapshot = BuildSnapshot(data);
                    if (snapshot != null)
                    {
                        if (!_firstSnapshotLogged)
                        {
                            _firstSnapshotLogged = true;
                            DebugLog.Info(
                                $"AccAdapter: first telemetry frame — " +
                                $"speed={snapshot.SpeedMph:F1}mph, rpm={snapshot.RPM:F0}, gear={snapshot.Gear}, " +
                                $"throttle={snapshot.Throttle:F2}, brake={snapshot.Brake:F2}, " +
                                $"lapDistPct={snapshot.LapDistPct:F3}, lap={snapshot.Lap}, " +
                                $"latG={data.accG_horizontal:F2}, longG={data.accG_frontal:F2}");
                        }
                        TelemetryReceived?.Invoke(snapshot);
                    }
                }
                catch (Exception ex)
                {
                    // If Stop cleared _running the loop quits at once; otherwise it waits 100 ms
                    // so a repeating failure does not spin the CPU.
                    DebugLog.Exception("AccAdapter.ReceiveLoop", ex);
                    if (!_running) break;
                    Thread.Sleep(100); // brief backoff on error
                }
            }
        }

        // --- Telemetry snapshot construction ---

        private TelemetrySnapshot BuildSnapshot(AcRTCarInfo data)
        {
            try
            {
                // Measured from the connect time set in OnConnectionPoll.
                var sessionTime = (float)(DateTime.UtcNow - _sessionStartTime).TotalSeconds;

                // Lap uses the same +1 shift as the context, and G values are scaled by standard
                // gravity 9.80665 to m/s², e.g. 1.5 G becomes about 14.71 m/s².
                return new TelemetrySnapshot
                {
                    Timestamp = DateTime.UtcNow,
                    SpeedMps = data.speed_Ms,
                    SpeedMph = data.speed_Mph,
                    LapDistPct = data.carPositionNormalized,
                    Lap = data.lapCount + 1,
                    SessionTime = sessionTime,

                    RPM = data.engineRPM,
                    Gear = data.gear,

                    Throttle = data.gas,
                    Brake = data.brake,
                    Clutch = data.clutch,
                    SteeringWheelAngle = data.steer,

                    LatAccel = (float)(data.accG_horizontal * 9.80665),
                    LongAccel = (float)(data.accG_frontal * 9.80665),
                    VertAccel = (float)(data.accG_vertical * 9.80665),
                    Pitch = data.carSlope,

                    IsOnTrack = data.isInPit == 0,
                };
            }
            catch (Exception ex)
            {
                // Returning null instead of throwing lets the receive loop skip just this frame.
                DebugLog.Exception("AccAdapter.BuildSnapshot", ex);
                return null;
            }
        }

        // --- Synthesized session generation ---

        public async Task<(bool Ok, string Msg, bool ReAuth)> GenerateSynthSessionAsync(AppConfig config)
        {
            DebugLog.Info($"[{SimName}] Generating synthesized session for {SynthTrackName}...");
            try
            {
                // The synthetic session is unrelated to any live connection and can run while
                // disconnected.
                var snapshots = TrackSynth.GenerateSnapshots();
                var meta = new TelemetryJsonBuilder.SessionMeta
                {
                    TrackName = SynthTrackName,
                    TrackLat = SynthTrackLat ?? 0,
                    TrackLon = SynthTrackLon ?? 0,
                    SessionType = "Practice",
                    CarName = "Ferrari 488 GT3",
                    CarClass = "GT3",
                    DeviceType = DeviceType,
                };
                return await TrackSynth.BuildAndUploadAsync(snapshots, meta, config);
            }
            catch (Exception ex)
            {
                DebugLog.Exception($"[{SimName}] GenerateSynthSession", ex);
                // Failures are returned as a tuple with ReAuth false instead of being thrown to
                // the caller.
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
                    TrackLat = 0,
                    TrackLon = 0,
                    SessionType = "Practice",
                    CarName = "Ferrari 488 GT3",
                    CarClass = "GT3",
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
        /// Stop already disconnects the client; the client's Dispose calls Disconnect again, which
        /// only disposes a socket that is now null.
        /// </summary>
        public void Dispose()
        {
            Stop();
            _client.Dispose();
        }
    }
}
