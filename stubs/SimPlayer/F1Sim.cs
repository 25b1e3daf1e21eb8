using System;
using System.Net.Sockets;
using System.Text;

namespace SolreLia.SimStandIn
{
    /// <summary>
    /// The F1 games' UDP telemetry (2025 packet format) sent to 127.0.0.1:20777: for each frame a
    /// Session, Participants, Motion, LapData, CarTelemetry and CarStatus packet, the player in
    /// car slot 0.
    /// </summary>
    public sealed class F1Sim : ISim
    {
        private const int Header = 29, Cars = 22;
        private UdpClient _udp;
        private SimSession _session;
        private ulong _sessionUid;
        private string _sessionType;
        private uint _frameId;
        private readonly Random _rng = new Random();

        public void Begin(SimSession session)
        {
            if (_udp != null) return;
            _session = session;
            _udp = new UdpClient();
            _udp.Connect("127.0.0.1", 20777);
        }

        public bool WaitReady(TimeSpan timeout) => true;

        public void Write(SimFrame f, string sessionType)
        {
            if (sessionType != _sessionType)
            {
                // A new session is a new session UID, as in the game.
                _sessionType = sessionType;
                _sessionUid = (ulong)_rng.Next() << 32 | (uint)_rng.Next();
            }
            _frameId++;

            // The game's Session packet runs to several hundred bytes; only its first 64 are sent
            // here.
            var session = Packet(1, 64, f)
                .Byte(29, Weather(_session.Skies)).Byte(30, (int)_session.TrackTemp).Byte(31, (int)_session.AirTemp)
                .Byte(32, 5).UShort(33, (int)_session.TrackLength).Byte(35, SessionTypeId(sessionType))
                .Byte(36, _session.F1TrackId).UShort(38, 3600);
            var participants = Packet(4, 30 + Cars * 57, f).Byte(29, 1)
                .Ascii(30 + 7, _session.Driver, 32);
            var motion = Packet(0, Header + Cars * 60, f)
                .Float(Header + 0, f.X).Float(Header + 8, f.Z).Float(Header + 20, f.Speed)
                .Float(Header + 36, f.LatG).Float(Header + 40, f.LongG).Float(Header + 44, 1.0);
            var lap = Packet(2, Header + Cars * 57 + 2, f)
                .Float(Header + 20, f.LapDist).Float(Header + 24, (f.Lap - 1) * _session.TrackLength + f.LapDist)
                .Byte(Header + 32, f.Position).Byte(Header + 33, f.Lap)
                .Byte(Header + 34, f.OnTrack ? 0 : 1)    // pit status: 0 none, 1 pitting
                .Byte(Header + 44, 4);                   // driver status: on track
            var telemetry = Packet(6, Header + Cars * 60 + 3, f)
                .UShort(Header + 0, (int)Math.Round(f.Speed * 3.6)).Float(Header + 2, f.Throttle)
                .Float(Header + 6, f.Steer).Float(Header + 10, f.Brake).Byte(Header + 15, f.Gear)
                .UShort(Header + 16, (int)f.Rpm).UShort(Header + 38, 90);
            var status = Packet(7, Header + Cars * 55, f)
                .Float(Header + 5, 40).Float(Header + 9, 110).UShort(Header + 17, 13000);

            // Every packet goes out each frame; the game sends Session twice a second and
            // Participants every five seconds.
            foreach (var p in new[] { session, participants, motion, lap, telemetry, status })
                _udp.Send(p.Data, p.Data.Length);
        }

        private Bytes Packet(int id, int size, SimFrame f) =>
            new Bytes(size).UShort(0, 2025).Byte(2, 25).Byte(3, 1).Byte(5, 1).Byte(6, id)
                .ULong(7, _sessionUid).Float(15, f.T).UInt(19, _frameId).UInt(23, _frameId).Byte(27, 0).Byte(28, 255);

        private static int SessionTypeId(string type)
        {
            switch (type)
            {
                case "Practice": return 4;
                case "Qualifying": return 8;
                case "Race": return 15;
                default: return 18;   // time trial
            }
        }

        private static int Weather(string skies) => skies == "Overcast" ? 2 : skies == "Partly Cloudy" ? 1 : 0;

        public void End() { }

        public void Dispose() => _udp?.Close();
    }
}
