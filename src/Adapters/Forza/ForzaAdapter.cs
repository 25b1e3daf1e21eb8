/*
 * Turns Forza UDP telemetry into telemetry snapshots and session events for the rest of the
 * program. Start binds the port and launches a background receive thread plus a polling timer. The
 * thread reads each datagram, marks the feed connected, throttles to ten frames per second, builds
 * a snapshot through ForzaPacketReader and raises TelemetryReceived; when the car ordinal changes
 * it raises SessionChanged first. The timer raises Disconnected once no packet has arrived for
 * five seconds, and Stop tears everything down. The two Generate methods never touch the socket;
 * they upload synthesized sessions tagged with this adapter's names.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using SolreLia.Recording;

namespace SolreLia.Adapters.Forza
{
    internal class ForzaAdapter : ISimAdapter, IDisposable
    {
        private const int TelemetryPort = 5300;

        public string SimName => "Forza";
        public string DeviceType => "Forza";
        /// <summary>
        /// No track identity is read from the packets, so the synthesized sessions use this
        /// placeholder name and no coordinates.
        /// </summary>
        public string SynthTrackName => "unknown";
        public double? SynthTrackLat => null;
        public double? SynthTrackLon => null;

        public event Action<TelemetrySnapshot> TelemetryReceived;
        public event Action<SessionContext> SessionChanged;
        public event Action Connected;
        public event Action Disconnected;

        /// <summary>
        /// Emitted frames are at least 100 ms apart, so there are at most 10 snapshots per second,
        /// and packets arriving in between are dropped.
        /// </summary>
        private static readonly TimeSpan FrameInterval = TimeSpan.FromMilliseconds(1000.0 / 10.0);
        private static readonly TimeSpan ConnectionTimeout = TimeSpan.FromSeconds(5);

        /// <summary>
        /// One context object is reused for every SessionChanged call. Handlers receive the same
        /// instance each time, with its fields updated in place.
        /// </summary>
        private readonly SessionContext _ctx = new SessionContext();
        private DateTime _lastPacketTime = DateTime.MinValue;
        private DateTime _lastFrameTime = DateTime.MinValue;
        /// <summary>
        /// The value -1 marks that no car has been seen yet, so the first snapshot with a real
        /// ordinal differs from it and raises SessionChanged.
        /// </summary>
        private int _lastCarOrdinal = -1;
        private UdpClient _client;
        private Thread _receiveThread;
        private Timer _connectionTimer;
        private volatile bool _running;
        private volatile bool _wasConnected;

        /// <summary>
        /// The 1000 ms receive timeout lets the loop wake each second to see _running turn false.
        /// The timer first fires after 3 s and then every 3 s. The receive thread runs in the
        /// background, so it does not keep the process alive. A bind failure is logged, and no
        /// thread or timer is started.
        /// </summary>
        public void Start()
        {
            try
            {
                DebugLog.Info($"ForzaAdapter: Starting - listening for UDP telemetry on port {TelemetryPort}...");
                _client = new UdpClient(TelemetryPort);
                _client.Client.ReceiveTimeout = 1000;
                _running = true;

                _connectionTimer = new Timer(OnConnectionPoll, null, 3000, 3000);
                _receiveThread = new Thread(ReceiveLoop)
                {
                    Name = "ForzaTelemetryReceiver",
                    IsBackground = true,
                };
                _receiveThread.Start();
            }
            catch (SocketException ex)
            {
                DebugLog.Warning($"ForzaAdapter: Could not bind to port {TelemetryPort} - {ex.Message}");
            }
            catch (Exception ex)
            {
                DebugLog.Exception("ForzaAdapter.Start", ex);
            }
        }

        /// <summary>
        /// _running is cleared before the socket is closed, so the exception thrown by the blocked
        /// Receive is seen with _running false and ends the loop. Resetting _wasConnected and
        /// _lastCarOrdinal makes a later Start raise Connected and SessionChanged again.
        /// Disconnected is not raised here.
        /// </summary>
        public void Stop()
        {
            DebugLog.Info("ForzaAdapter: Stopping");
            _running = false;
            _connectionTimer?.Dispose();
            _connectionTimer = null;
            try { _client?.Close(); } catch { }
            _client = null;
            _wasConnected = false;
            _lastCarOrdinal = -1;
        }

        /// <summary>
        /// Runs on a timer thread. The _wasConnected check keeps it silent before any packet has
        /// arrived, while _lastPacketTime is still MinValue. With a 3 s period and a 5 s timeout,
        /// Disconnected fires between 5 and 8 s after the last packet, once per outage. Resetting
        /// the ordinal makes the next packets raise SessionChanged again.
        /// </summary>
        private void OnConnectionPoll(object state)
        {
            try
            {
                if (DateTime.UtcNow - _lastPacketTime >= ConnectionTimeout && _wasConnected)
                {
                    _wasConnected = false;
                    _lastCarOrdinal = -1;
                    DebugLog.Warning("ForzaAdapter: Forza telemetry disconnected");
                    Disconnected?.Invoke();
                }
            }
            catch (Exception ex)
            {
                DebugLog.Exception("ForzaAdapter.OnConnectionPoll", ex);
            }
        }

        private void ReceiveLoop()
        {
            var endPoint = new IPEndPoint(IPAddress.Any, 0);
            while (_running)
            {
                try
                {
                    byte[] packet = _client.Receive(ref endPoint);
                    // Any datagram counts as activity, even one whose length is rejected just
                    // below. A stream of unrecognised packets therefore still keeps the connection
                    // marked as live.
                    _lastPacketTime = DateTime.UtcNow;

                    if (!_wasConnected)
                    {
                        _wasConnected = true;
                        DebugLog.Info("ForzaAdapter: Connected - receiving Forza telemetry");
                        Connected?.Invoke();
                    }

                    // Lengths other than the accepted dash formats are skipped before throttling,
                    // so they do not use up a frame slot.
                    if (!ForzaPacketReader.TryResolveOffset(packet, out int bufferOffset))
                        continue;

                    var now = DateTime.UtcNow;
                    // Example: if a frame was emitted at t=0 and packets arrive every 16 ms, they
                    // are dropped until one arrives at or after t=100 ms, which becomes the next
                    // frame.
                    if (now - _lastFrameTime < FrameInterval)
                        continue;
                    _lastFrameTime = now;

                    var telemetry = BuildSnapshot(packet, bufferOffset, now);
                    // A null snapshot means a field read failed. The frame slot is still used up,
                    // because _lastFrameTime was already set.
                    if (telemetry == null)
                        continue;

                    // The shared context mirrors the latest on-track state, lap and speed on every
                    // emitted frame, even when SessionChanged is not raised.
                    _ctx.IsOnTrack = telemetry.IsOnTrack;
                    _ctx.Lap = telemetry.Lap;
                    _ctx.SpeedMph = telemetry.SpeedMph;

                    int carOrdinal = telemetry.CarOrdinal ?? -1;
                    // The car ordinal is the only session identity this feed provides. A change of
                    // car is therefore treated as a new session, filled with placeholder track,
                    // session type and driver values.
                    if (carOrdinal != _lastCarOrdinal)
                    {
                        _lastCarOrdinal = carOrdinal;
                        _ctx.TrackName = "unknown";
                        _ctx.SessionType = "Race";
                        _ctx.CarName = carOrdinal >= 0 ? $"Forza Car {carOrdinal}" : "unknown";
                        _ctx.CarClass = "";
                        _ctx.DriverName = "Player";
                        SessionChanged?.Invoke(_ctx);
                        DebugLog.Info($"ForzaAdapter: Session info - track={_ctx.TrackName}, car={_ctx.CarName}");
                    }

                    // Events are raised on the receive thread, so handlers run there and a slow
                    // handler delays the next Receive.
                    TelemetryReceived?.Invoke(telemetry);
                }
                catch (SocketException ex)
                {
                    // A timeout is the normal idle case and just loops to recheck _running. Other
                    // socket errors while running are logged with a 100 ms pause, so a persistent
                    // fault does not spin the loop.
                    if (ex.SocketErrorCode == SocketError.TimedOut) continue;
                    if (_running) { DebugLog.Warning($"ForzaAdapter: Socket error: {ex.Message}"); Thread.Sleep(100); }
                    else break;
                }
                catch (ObjectDisposedException)
                {
                    if (!_running) break;
                }
                catch (Exception ex)
                {
                    DebugLog.Exception("ForzaAdapter.ReceiveLoop", ex);
                    if (!_running) break;
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// Motion values are read at fixed offsets, while dash values are read through
        /// bufferOffset. Any read past the end of the packet throws; the exception is logged and
        /// null is returned instead of a partial snapshot.
        /// </summary>
        private static TelemetrySnapshot BuildSnapshot(byte[] packet, int bufferOffset, DateTime now)
        {
            try
            {
                float speed  = ForzaPacketReader.Speed(packet, bufferOffset);
                float fuel   = ForzaPacketReader.Fuel(packet, bufferOffset);
                float rpm    = ForzaPacketReader.CurrentEngineRpm(packet);
                float maxRpm = ForzaPacketReader.EngineMaxRpm(packet);
                byte  accel  = ForzaPacketReader.Accelerator(packet, bufferOffset);
                byte  brake  = ForzaPacketReader.Brake(packet, bufferOffset);
                byte  clutch = ForzaPacketReader.Clutch(packet, bufferOffset);
                sbyte steer  = ForzaPacketReader.Steer(packet, bufferOffset);
                byte  gear   = ForzaPacketReader.Gear(packet, bufferOffset);

                // Speed in m/s times 2.23694 gives mph, so 50 m/s becomes about 111.8. Pedals
                // scale from 0–255 to 0–1, so 128 becomes about 0.502. Steer from -127 to 127 maps
                // to -π to π radians. The shift indicator is rpm over max rpm capped at 1, so
                // 7000/8000 gives 0.875; it is 0 when max rpm is not positive. Lap fraction and
                // remaining session time are set to zero.
                return new TelemetrySnapshot
                {
                    Timestamp           = now,
                    SpeedMps            = speed,
                    SpeedMph            = speed * 2.23694f,
                    LapDistPct          = 0f,
                    Lap                 = ForzaPacketReader.Lap(packet, bufferOffset),
                    SessionTime         = ForzaPacketReader.CurrentRaceTime(packet, bufferOffset),
                    SessionTimeRemain   = 0f,
                    RPM                 = rpm,
                    Gear                = gear,
                    ShiftIndicatorPct   = maxRpm > 0f ? Math.Min(1f, rpm / maxRpm) : 0f,
                    Throttle            = accel / 255f,
                    Brake               = brake / 255f,
                    Clutch              = clutch / 255f,
                    SteeringWheelAngle  = (steer / 127f) * (float)Math.PI,
                    LatAccel            = ForzaPacketReader.AccelerationX(packet),
                    LongAccel           = ForzaPacketReader.AccelerationZ(packet),
                    VertAccel           = ForzaPacketReader.AccelerationY(packet),
                    Yaw                 = ForzaPacketReader.Yaw(packet),
                    Pitch               = ForzaPacketReader.Pitch(packet),
                    Roll                = ForzaPacketReader.Roll(packet),
                    YawRate             = ForzaPacketReader.AngularVelocityY(packet),
                    PitchRate           = ForzaPacketReader.AngularVelocityX(packet),
                    RollRate            = ForzaPacketReader.AngularVelocityZ(packet),
                    VelocityX           = ForzaPacketReader.VelocityX(packet),
                    VelocityY           = ForzaPacketReader.VelocityY(packet),
                    VelocityZ           = ForzaPacketReader.VelocityZ(packet),
                    FuelLevel           = fuel,
                    FuelLevelPct        = fuel,
                    IsOnTrack           = ForzaPacketReader.IsRaceOn(packet),
                    PlayerCarPosition   = ForzaPacketReader.RacePosition(packet, bufferOffset),
                    PositionX           = ForzaPacketReader.PositionX(packet, bufferOffset),
                    PositionY           = ForzaPacketReader.PositionY(packet, bufferOffset),
                    PositionZ           = ForzaPacketReader.PositionZ(packet, bufferOffset),
                    Distance            = ForzaPacketReader.Distance(packet, bufferOffset),
                    CarOrdinal          = (int)ForzaPacketReader.CarOrdinal(packet),
                };
            }
            catch (Exception ex)
            {
                DebugLog.Exception("ForzaAdapter.BuildSnapshot", ex);
                return null;
            }
        }

        /// <summary>
        /// Uploads generated snapshots under the placeholder track name, with missing coordinates
        /// turned into 0. Exceptions are caught and returned as a failed result with ReAuth false
        /// rather than thrown.
        /// </summary>
        public async Task<(bool Ok, string Msg, bool ReAuth)> GenerateSynthSessionAsync(AppConfig config)
        {
            DebugLog.Info($"[{SimName}] Generating synthesized session for {SynthTrackName}...");
            try
            {
                var snapshots = TrackSynth.GenerateSnapshots();
                var meta = new TelemetryJsonBuilder.SessionMeta
                {
                    TrackName   = SynthTrackName,
                    TrackLat    = SynthTrackLat ?? 0,
                    TrackLon    = SynthTrackLon ?? 0,
                    SessionType = "Race",
                    CarName     = "Forza Car 100",
                    CarClass    = "",
                    DeviceType  = DeviceType,
                };
                return await TrackSynth.BuildAndUploadAsync(snapshots, meta, config);
            }
            catch (Exception ex)
            {
                DebugLog.Exception($"[{SimName}] GenerateSynthSession", ex);
                return (false, $"Error: {ex.Message}", false);
            }
        }

        /// <summary>
        /// Works like GenerateSynthSessionAsync, except the track name is passed through
        /// TrackSynth.ScrambleTrackName and the coordinates are fixed at 0.
        /// </summary>
        public async Task<(bool Ok, string Msg, bool ReAuth)> GenerateUnknownSynthSessionAsync(AppConfig config)
        {
            DebugLog.Info($"[{SimName}] Generating UNKNOWN synth session...");
            try
            {
                var snapshots = TrackSynth.GenerateSnapshots();
                var meta = new TelemetryJsonBuilder.SessionMeta
                {
                    TrackName   = TrackSynth.ScrambleTrackName(SynthTrackName),
                    TrackLat    = 0,
                    TrackLon    = 0,
                    SessionType = "Race",
                    CarName     = "Forza Car 100",
                    CarClass    = "",
                    DeviceType  = DeviceType,
                };
                return await TrackSynth.BuildAndUploadAsync(snapshots, meta, config);
            }
            catch (Exception ex)
            {
                DebugLog.Exception($"[{SimName}] GenerateUnknownSynthSession", ex);
                return (false, $"Error: {ex.Message}", false);
            }
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
