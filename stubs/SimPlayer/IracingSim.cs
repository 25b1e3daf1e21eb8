using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.MemoryMappedFiles;
using System.Text;

namespace SolreLia.SimStandIn
{
    /// <summary>
    /// iRacing's telemetry memory map (shared/irsdk-layout.md): a header, the variable headers,
    /// the session info YAML and three rotating data buffers, one tick per frame.
    /// </summary>
    public sealed class IracingSim : ISim
    {
        private const int HeaderSize = 112, VarHeaderSize = 144, SessionInfoLen = 16384, NumBuf = 3;
        private const int Char = 0, Bool = 1, Int = 2, BitField = 3, Float = 4, Double = 5;

        /// <summary>
        /// A small subset of iRacing's variables; those Write never sets, such as Clutch, Yaw or
        /// SessionFlags, are never written.
        /// </summary>
        private static readonly (string Name, int Type)[] Vars =
        {
            ("IsOnTrack", Bool), ("Lap", Int), ("Speed", Float), ("LapDistPct", Float),
            ("SessionTime", Double), ("SessionTimeRemain", Double), ("SessionNum", Int), ("SessionState", Int),
            ("SessionFlags", BitField), ("RPM", Float), ("Gear", Int), ("ShiftIndicatorPct", Float),
            ("Throttle", Float), ("Brake", Float), ("Clutch", Float), ("SteeringWheelAngle", Float),
            ("LatAccel", Float), ("LongAccel", Float), ("VertAccel", Float), ("Yaw", Float), ("Pitch", Float),
            ("Roll", Float), ("YawRate", Float), ("PitchRate", Float), ("RollRate", Float), ("VelocityX", Float),
            ("VelocityY", Float), ("VelocityZ", Float), ("FuelLevel", Float), ("FuelLevelPct", Float),
            ("OilTemp", Float), ("WaterTemp", Float), ("AirTemp", Float), ("TrackTemp", Float),
            ("OilPress", Float), ("PlayerCarPosition", Int)
        };

        private readonly Dictionary<string, int> _offsets = new Dictionary<string, int>();
        private MemoryMappedFile _map;
        private SimSession _session;
        private int _bufLen, _sessionInfoOffset, _bufStart, _tick, _infoUpdate;
        private string _sessionType;

        public void Begin(SimSession session)
        {
            if (_map != null) return;
            _session = session;
            int at = 0;
            foreach (var v in Vars)
            {
                _offsets[v.Name] = at;
                at += v.Type == Double ? 8 : v.Type <= Bool ? 1 : 4;
            }
            _bufLen = (at + 15) / 16 * 16;
            _sessionInfoOffset = HeaderSize + Vars.Length * VarHeaderSize;
            _bufStart = _sessionInfoOffset + SessionInfoLen;

            var head = new Bytes(_bufStart)
                .Int(0, 2).Int(4, 0).Int(8, 60).Int(16, SessionInfoLen).Int(20, _sessionInfoOffset)
                .Int(24, Vars.Length).Int(28, HeaderSize).Int(32, NumBuf).Int(36, _bufLen);
            for (int i = 0; i < NumBuf; i++)
                head.Int(48 + i * 16, -1).Int(52 + i * 16, _bufStart + i * _bufLen);
            for (int i = 0; i < Vars.Length; i++)
            {
                int h = HeaderSize + i * VarHeaderSize;
                // Description and unit fields are not written here; iRacing fills them for every
                // variable.
                head.Int(h, Vars[i].Type).Int(h + 4, _offsets[Vars[i].Name]).Int(h + 8, 1).Ascii(h + 16, Vars[i].Name, 32);
            }
            _map = MemoryMappedFile.CreateNew("Local\\IRSDKMemMapFileName", _bufStart + NumBuf * _bufLen);
            using (var view = _map.CreateViewAccessor()) view.WriteArray(0, head.Data, 0, head.Data.Length);
        }

        public bool WaitReady(TimeSpan timeout) => true;

        public void Write(SimFrame f, string sessionType)
        {
            using (var view = _map.CreateViewAccessor())
            {
                if (sessionType != _sessionType)
                {
                    _sessionType = sessionType;
                    var yaml = Encoding.GetEncoding("ISO-8859-1").GetBytes(SessionYaml(sessionType) + "\0");
                    view.WriteArray(_sessionInfoOffset, yaml, 0, Math.Min(yaml.Length, SessionInfoLen));
                    view.Write(12, ++_infoUpdate);
                }

                var d = new Bytes(_bufLen);
                void F(string name, double value) => d.Float(_offsets[name], value);
                d.Byte(_offsets["IsOnTrack"], f.OnTrack ? 1 : 0).Int(_offsets["Lap"], f.Lap)
                    .Double(_offsets["SessionTime"], f.T).Double(_offsets["SessionTimeRemain"], Math.Max(0, 3600 - f.T))
                    .Int(_offsets["SessionState"], 4).Int(_offsets["Gear"], f.Gear).Int(_offsets["PlayerCarPosition"], f.Position);
                F("Speed", f.Speed); F("LapDistPct", _session.TrackLength > 0 ? f.LapDist / _session.TrackLength : 0);
                F("RPM", f.Rpm); F("Throttle", f.Throttle); F("Brake", f.Brake); F("SteeringWheelAngle", f.Steer * Math.PI);
                F("LatAccel", f.LatG * 9.80665); F("LongAccel", f.LongG * 9.80665); F("VertAccel", 9.80665);
                F("VelocityX", f.Speed); F("FuelLevel", 40); F("FuelLevelPct", 0.4); F("OilTemp", 95); F("WaterTemp", 85);
                F("AirTemp", _session.AirTemp); F("TrackTemp", _session.TrackTemp); F("OilPress", 4.5);

                // No data-valid event is signalled; iRacing also sets the named event
                // Local\\IRSDKDataValidEvent each tick for readers that wait on it.
                _tick++;
                int slot = _tick % NumBuf;
                view.WriteArray(_bufStart + slot * _bufLen, d.Data, 0, _bufLen);
                view.Write(4, 1);                          // connected
                view.Write(48 + slot * 16, _tick);
            }
        }

        private string SessionYaml(string sessionType)
        {
            var inv = CultureInfo.InvariantCulture;
            return "---\nWeekendInfo:\n" +
                   $" TrackName: {_session.Track.ToLowerInvariant().Replace(' ', '_')}\n" +
                   $" TrackDisplayName: {_session.Track}\n" +
                   $" TrackConfigName: {_session.TrackConfig}\n" +
                   " TrackLatitude: 42.336 m\n TrackLongitude: -76.927 m\n" +
                   " TrackWeatherType: Constant\n" +
                   $" TrackSkies: {_session.Skies}\n" +
                   $" TrackAirTemp: {_session.AirTemp.ToString("0.0", inv)} C\n" +
                   " TrackWindVel: 2.5 m/s\n TrackRelativeHumidity: 55 %\n" +
                   "SessionInfo:\n Sessions:\n - SessionNum: 0\n" +
                   $"   SessionType: {sessionType}\n" +
                   "DriverInfo:\n DriverCarIdx: 0\n Drivers:\n - CarIdx: 0\n" +
                   $"   UserName: {_session.Driver}\n   CarScreenName: {_session.Car}\n" +
                   $"   CarScreenNameShort: {_session.Car}\n   CarClassShortName: {_session.CarClass}\n...\n";
        }

        /// <summary>The sim leaves: the connected bit clears.</summary>
        public void End()
        {
            using (var view = _map.CreateViewAccessor()) view.Write(4, 0);
        }

        public void Dispose() => _map?.Dispose();
    }
}
