using System;
using System.IO.MemoryMappedFiles;

namespace SolreLia.SimStandIn
{
    /// <summary>
    /// rFactor 2 / Le Mans Ultimate shared memory: the telemetry and scoring maps, written whole
    /// for each frame between the begin and end version counters (shared/rf2-layout.md). The
    /// player is the only vehicle, id 1.
    /// </summary>
    public sealed class LmuSim : ISim
    {
        private const int TelemetrySize = 16 + 128 * 1888, ScoringSize = 12 + 548 + 128 * 584;
        private const double G = 9.80665;
        private MemoryMappedFile _telemetry, _scoring;
        private SimSession _session;
        private uint _version;

        public void Begin(SimSession session)
        {
            if (_telemetry != null) return;
            _session = session;
            // The plugin also publishes rules, extended and other maps; only these two exist here.
            _telemetry = MemoryMappedFile.CreateNew("$rFactor2SMMP_Telemetry$", TelemetrySize);
            _scoring = MemoryMappedFile.CreateNew("$rFactor2SMMP_Scoring$", ScoringSize);
        }

        public bool WaitReady(TimeSpan timeout) => true;

        public void Write(SimFrame f, string sessionType)
        {
            _version++;
            const int info = 12, car = 560;
            // Both counters are written together here; the plugin raises the begin counter before
            // copying and the end one after.
            var s = new Bytes(ScoringSize).UInt(0, _version).UInt(4, _version)
                .Ascii(info + 0, _session.Track, 64).Int(info + 64, SessionNumber(sessionType))
                .Double(info + 68, f.T).Double(info + 76, 3600).Double(info + 88, _session.TrackLength)
                .Int(info + 104, 1)
                .Double(info + 212, Cloud(_session.Skies)).Double(info + 228, _session.AirTemp)
                .Double(info + 236, _session.TrackTemp).Double(info + 244, 3).Double(info + 260, 4)
                .Int(car + 0, 1).Ascii(car + 4, _session.Driver, 32).Ascii(car + 36, _session.Car, 64)
                .Short(car + 100, (short)(f.Lap - 1)).Double(car + 104, f.LapDist)
                .Byte(car + 196, 1).Byte(car + 198, f.OnTrack ? 0 : 1).Byte(car + 199, f.Position)
                .Ascii(car + 200, _session.CarClass, 32);

            const int v = 16;
            var t = new Bytes(TelemetrySize).UInt(0, _version).UInt(4, _version).Int(12, 1)
                .Int(v + 0, 1).Double(v + 12, f.T)
                .Double(v + 200, f.Speed)                                   // local velocity z (forward)
                .Double(v + 208, f.LatG * G).Double(v + 216, G).Double(v + 224, f.LongG * G)
                .Double(v + 248, 1).Double(v + 264, 1).Double(v + 288, 1)  // orientation rows
                .Int(v + 352, f.Gear).Double(v + 356, f.Rpm).Double(v + 364, 85).Double(v + 372, 95)
                .Double(v + 420, f.Throttle).Double(v + 428, f.Brake).Double(v + 436, f.Steer).Double(v + 444, 1)
                .Double(v + 524, 60).Double(v + 532, 9000).Double(v + 608, 100);

            using (var view = _scoring.CreateViewAccessor()) view.WriteArray(0, s.Data, 0, s.Data.Length);
            using (var view = _telemetry.CreateViewAccessor()) view.WriteArray(0, t.Data, 0, t.Data.Length);
        }

        private static int SessionNumber(string type)
        {
            switch (type)
            {
                case "Practice": return 1;
                case "Qualifying": return 5;
                case "Warmup": return 9;
                case "Race": return 10;
                default: return 0;   // test day
            }
        }

        private static double Cloud(string skies) => skies == "Overcast" ? 0.9 : skies == "Partly Cloudy" ? 0.5 : 0.1;

        public void End() { }

        public void Dispose()
        {
            _telemetry?.Dispose();
            _scoring?.Dispose();
        }
    }
}
