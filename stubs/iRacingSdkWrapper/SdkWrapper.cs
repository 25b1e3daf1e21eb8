// Stand-in for the iRacingSdkWrapper library (not served by any package registry here): a small
// working replacement with only the members SolreLia's IracingAdapter uses. It reads iRacing's
// telemetry memory map as laid out in shared/irsdk-layout.md.
using System;
using System.Collections.Generic;
using System.IO.MemoryMappedFiles;
using System.Text;
using System.Threading;

namespace iRacingSdkWrapper
{
    public class SdkWrapper
    {
        private const string MapName = "Local\\IRSDKMemMapFileName";
        private const int ConnectedBit = 1;

        private readonly object _lock = new object();
        private Thread _thread;
        private volatile bool _running;
        private bool _connected;
        private int _lastTick = -1;
        private int _lastSessionInfoUpdate = -1;
        private Dictionary<string, VarHeader> _vars = new Dictionary<string, VarHeader>();
        private byte[] _data = new byte[0];

        /// <summary>Telemetry reads per second while the sim is connected.</summary>
        public double TelemetryUpdateFrequency { get; set; } = 60;

        public event EventHandler<TelemetryUpdatedEventArgs> TelemetryUpdated;
        public event EventHandler<SessionInfoUpdatedEventArgs> SessionInfoUpdated;
        public event EventHandler Disconnected;

        public void Start()
        {
            if (_running) return;
            _running = true;
            _thread = new Thread(Loop) { Name = "iRacingSdkWrapper", IsBackground = true };
            _thread.Start();
        }

        public void Stop()
        {
            _running = false;
        }

        /// <summary>The named variable from the newest data buffer read; Exists is false when the sim has no such variable.</summary>
        public TelemetryValue<T> GetTelemetryValue<T>(string name)
        {
            lock (_lock)
            {
                if (!_vars.TryGetValue(name, out var v))
                    return new TelemetryValue<T>(name, false, default(T));
                return new TelemetryValue<T>(name, true, (T)Convert.ChangeType(ReadRaw(_data, v), typeof(T)));
            }
        }

        private void Loop()
        {
            while (_running)
            {
                bool connected = false;
                try { connected = Poll(); }
                catch (Exception) { connected = false; }

                if (!connected && _connected)
                {
                    _connected = false;
                    _lastTick = -1;
                    _lastSessionInfoUpdate = -1;
                    Disconnected?.Invoke(this, EventArgs.Empty);
                }
                double hz = TelemetryUpdateFrequency > 0 ? TelemetryUpdateFrequency : 60;
                Thread.Sleep(_connected ? (int)Math.Max(1, 1000.0 / hz) : 1000);
            }
        }

        /// <summary>Reads the map once; returns whether the sim is connected.</summary>
        private bool Poll()
        {
            MemoryMappedFile map;
            try { map = MemoryMappedFile.OpenExisting(MapName, MemoryMappedFileRights.Read); }
            catch (Exception) { return false; }

            using (map)
            using (var view = map.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read))
            {
                if ((view.ReadInt32(4) & ConnectedBit) == 0) return false;
                _connected = true;

                int numBuf = Math.Max(1, Math.Min(4, view.ReadInt32(32)));
                int bufLen = view.ReadInt32(36);
                int newest = 0;
                for (int i = 1; i < numBuf; i++)
                    if (view.ReadInt32(48 + i * 16) > view.ReadInt32(48 + newest * 16)) newest = i;
                int tick = view.ReadInt32(48 + newest * 16);
                int bufOffset = view.ReadInt32(48 + newest * 16 + 4);

                if (tick != _lastTick)
                {
                    _lastTick = tick;
                    var data = new byte[bufLen];
                    view.ReadArray(bufOffset, data, 0, bufLen);
                    var vars = ReadVarHeaders(view, view.ReadInt32(24), view.ReadInt32(28));
                    lock (_lock) { _vars = vars; _data = data; }
                    // Events fire on this background thread; the library can raise them on the
                    // thread that started it instead.
                    TelemetryUpdated?.Invoke(this, new TelemetryUpdatedEventArgs(new TelemetryInfo(this)));
                }

                int sessionInfoUpdate = view.ReadInt32(12);
                if (sessionInfoUpdate != _lastSessionInfoUpdate)
                {
                    _lastSessionInfoUpdate = sessionInfoUpdate;
                    var text = new byte[view.ReadInt32(16)];
                    view.ReadArray(view.ReadInt32(20), text, 0, text.Length);
                    int len = Array.IndexOf(text, (byte)0);
                    string yaml = Encoding.GetEncoding("ISO-8859-1").GetString(text, 0, len < 0 ? text.Length : len);
                    SessionInfoUpdated?.Invoke(this, new SessionInfoUpdatedEventArgs(new SessionInfo(yaml)));
                }
                return true;
            }
        }

        private static Dictionary<string, VarHeader> ReadVarHeaders(MemoryMappedViewAccessor view, int count, int offset)
        {
            var vars = new Dictionary<string, VarHeader>();
            var name = new byte[32];
            for (int i = 0; i < count; i++)
            {
                int at = offset + i * 144;
                view.ReadArray(at + 16, name, 0, 32);
                int len = Array.IndexOf(name, (byte)0);
                var key = Encoding.ASCII.GetString(name, 0, len < 0 ? 32 : len);
                // The count field at at + 8 is not read, so each variable yields its first element
                // only; the library returns arrays for variables with a count above one.
                vars[key] = new VarHeader { Type = view.ReadInt32(at), Offset = view.ReadInt32(at + 4) };
            }
            return vars;
        }

        private static object ReadRaw(byte[] data, VarHeader v)
        {
            switch (v.Type)
            {
                case 0: return data[v.Offset];
                case 1: return data[v.Offset] != 0;
                case 2: case 3: return BitConverter.ToInt32(data, v.Offset);
                case 4: return BitConverter.ToSingle(data, v.Offset);
                case 5: return BitConverter.ToDouble(data, v.Offset);
                default: throw new NotSupportedException("irsdk variable type " + v.Type);
            }
        }

        private struct VarHeader
        {
            public int Type;
            public int Offset;
        }

        public class TelemetryUpdatedEventArgs : EventArgs
        {
            public TelemetryUpdatedEventArgs(TelemetryInfo info) { TelemetryInfo = info; }
            public TelemetryInfo TelemetryInfo { get; }
        }

        public class SessionInfoUpdatedEventArgs : EventArgs
        {
            public SessionInfoUpdatedEventArgs(SessionInfo info) { SessionInfo = info; }
            public SessionInfo SessionInfo { get; }
        }
    }

    public class TelemetryValue<T>
    {
        public TelemetryValue(string name, bool exists, T value) { Name = name; Exists = exists; Value = value; }
        public string Name { get; }
        public bool Exists { get; }
        public T Value { get; }
    }

    public class SessionInfo
    {
        /// <summary>
        /// Only the raw text is kept; the library's SessionInfo also answers path queries into the
        /// YAML.
        /// </summary>
        public SessionInfo(string yaml) { Yaml = yaml; }
        public string Yaml { get; }
    }

    /// <summary>The typed telemetry variables of one tick, read when the tick arrives.</summary>
    public class TelemetryInfo
    {
        public TelemetryInfo(SdkWrapper sdk)
        {
            IsOnTrack = sdk.GetTelemetryValue<bool>("IsOnTrack");
            Lap = sdk.GetTelemetryValue<int>("Lap");
            Speed = sdk.GetTelemetryValue<float>("Speed");
            LapDistPct = sdk.GetTelemetryValue<float>("LapDistPct");
            SessionTime = sdk.GetTelemetryValue<double>("SessionTime");
            SessionTimeRemain = sdk.GetTelemetryValue<double>("SessionTimeRemain");
            SessionState = sdk.GetTelemetryValue<int>("SessionState");
            RPM = sdk.GetTelemetryValue<float>("RPM");
            Gear = sdk.GetTelemetryValue<int>("Gear");
            ShiftIndicatorPct = sdk.GetTelemetryValue<float>("ShiftIndicatorPct");
            Throttle = sdk.GetTelemetryValue<float>("Throttle");
            Brake = sdk.GetTelemetryValue<float>("Brake");
            Clutch = sdk.GetTelemetryValue<float>("Clutch");
            SteeringWheelAngle = sdk.GetTelemetryValue<float>("SteeringWheelAngle");
            LatAccel = sdk.GetTelemetryValue<float>("LatAccel");
            LongAccel = sdk.GetTelemetryValue<float>("LongAccel");
            VertAccel = sdk.GetTelemetryValue<float>("VertAccel");
            Yaw = sdk.GetTelemetryValue<float>("Yaw");
            Pitch = sdk.GetTelemetryValue<float>("Pitch");
            Roll = sdk.GetTelemetryValue<float>("Roll");
            YawRate = sdk.GetTelemetryValue<float>("YawRate");
            PitchRate = sdk.GetTelemetryValue<float>("PitchRate");
            RollRate = sdk.GetTelemetryValue<float>("RollRate");
            VelocityX = sdk.GetTelemetryValue<float>("VelocityX");
            VelocityY = sdk.GetTelemetryValue<float>("VelocityY");
            VelocityZ = sdk.GetTelemetryValue<float>("VelocityZ");
            FuelLevel = sdk.GetTelemetryValue<float>("FuelLevel");
            FuelLevelPct = sdk.GetTelemetryValue<float>("FuelLevelPct");
            OilTemp = sdk.GetTelemetryValue<float>("OilTemp");
            WaterTemp = sdk.GetTelemetryValue<float>("WaterTemp");
            AirTemp = sdk.GetTelemetryValue<float>("AirTemp");
            TrackTemp = sdk.GetTelemetryValue<float>("TrackTemp");
        }

        public TelemetryValue<bool> IsOnTrack { get; }
        public TelemetryValue<int> Lap { get; }
        public TelemetryValue<float> Speed { get; }
        public TelemetryValue<float> LapDistPct { get; }
        public TelemetryValue<double> SessionTime { get; }
        public TelemetryValue<double> SessionTimeRemain { get; }
        public TelemetryValue<int> SessionState { get; }
        public TelemetryValue<float> RPM { get; }
        public TelemetryValue<int> Gear { get; }
        public TelemetryValue<float> ShiftIndicatorPct { get; }
        public TelemetryValue<float> Throttle { get; }
        public TelemetryValue<float> Brake { get; }
        public TelemetryValue<float> Clutch { get; }
        public TelemetryValue<float> SteeringWheelAngle { get; }
        public TelemetryValue<float> LatAccel { get; }
        public TelemetryValue<float> LongAccel { get; }
        public TelemetryValue<float> VertAccel { get; }
        public TelemetryValue<float> Yaw { get; }
        public TelemetryValue<float> Pitch { get; }
        public TelemetryValue<float> Roll { get; }
        public TelemetryValue<float> YawRate { get; }
        public TelemetryValue<float> PitchRate { get; }
        public TelemetryValue<float> RollRate { get; }
        public TelemetryValue<float> VelocityX { get; }
        public TelemetryValue<float> VelocityY { get; }
        public TelemetryValue<float> VelocityZ { get; }
        public TelemetryValue<float> FuelLevel { get; }
        public TelemetryValue<float> FuelLevelPct { get; }
        public TelemetryValue<float> OilTemp { get; }
        public TelemetryValue<float> WaterTemp { get; }
        public TelemetryValue<float> AirTemp { get; }
        public TelemetryValue<float> TrackTemp { get; }
    }
}
