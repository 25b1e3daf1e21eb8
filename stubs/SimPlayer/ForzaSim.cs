using System;
using System.Net.Sockets;

namespace SolreLia.SimStandIn
{
    /// <summary>Forza's "Dash" data-out packets (311 bytes) sent to 127.0.0.1:5300, one per frame.</summary>
    public sealed class ForzaSim : ISim
    {
        private const double G = 9.80665;
        private UdpClient _udp;
        private SimSession _session;

        public void Begin(SimSession session)
        {
            if (_udp != null) return;
            _session = session;
            _udp = new UdpClient();
            _udp.Connect("127.0.0.1", 5300);
        }

        public bool WaitReady(TimeSpan timeout) => true;

        public void Write(SimFrame f, string sessionType)
        {
            // Lap times, tyre temperatures, power and torque are not written; the game fills them.
            var p = new Bytes(311)
                .Int(0, f.OnTrack ? 1 : 0)                       // IsRaceOn
                .Float(8, 9000).Float(12, 900).Float(16, f.Rpm)
                .Float(20, f.LatG * G).Float(24, G).Float(28, f.LongG * G)
                .Float(40, f.Speed)                              // velocity, car frame (z forward)
                .Int(212, 1234)                                  // car ordinal
                .Float(232, f.X).Float(236, 0).Float(240, f.Z)
                .Float(244, f.Speed).Float(276, 0.8)
                .Float(280, (f.Lap - 1) * _session.TrackLength + f.LapDist)
                .Float(296, f.T).UShort(300, f.Lap).Byte(302, f.Position)
                .Byte(303, (int)(f.Throttle * 255)).Byte(304, (int)(f.Brake * 255)).Byte(305, 0)
                .Byte(307, f.Gear).Byte(308, (sbyte)Math.Round(f.Steer * 127));
            _udp.Send(p.Data, p.Data.Length);
        }

        public void End() { }

        public void Dispose() => _udp?.Close();
    }
}
