using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SolreLia.SimStandIn
{
    /// <summary>
    /// Assetto Corsa's remote telemetry over UDP on 127.0.0.1:9996: a handshake (operation 0) is
    /// answered with the session's names, a subscribe (1) starts the car updates, a dismiss (3)
    /// stops them.
    /// </summary>
    public sealed class AcSim : ISim
    {
        private const int HandshakeResponseSize = 408;
        private const int CarInfoSize = 326;

        private UdpClient _udp;
        private Thread _listener;
        private SimSession _session;
        private volatile IPEndPoint _subscriber;

        public void Begin(SimSession session)
        {
            if (_udp != null) return;
            _session = session;
            _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 9996));
            _listener = new Thread(Listen) { IsBackground = true, Name = "AcSim" };
            _listener.Start();
        }

        public bool WaitReady(TimeSpan timeout) => SpinWait.SpinUntil(() => _subscriber != null, timeout);

        private void Listen()
        {
            try
            {
                while (true)
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    byte[] req = _udp.Receive(ref from);
                    if (req.Length < 12) continue;
                    switch (BitConverter.ToInt32(req, 8))
                    {
                        case 0:
                            var hs = new Bytes(HandshakeResponseSize)
                                .Utf16(0, _session.Car, 50).Utf16(100, _session.Driver, 50)
                                .Int(200, 4242).Int(204, 1)
                                .Utf16(208, _session.Track, 50).Utf16(308, _session.TrackConfig, 50);
                            _udp.Send(hs.Data, hs.Data.Length, from);
                            break;
                        // Operation 2, the spot subscribe, has no case here, so no lap packets
                        // follow; Assetto Corsa answers it with lap updates.
                        case 1:
                            _subscriber = from;
                            break;
                        case 3:
                            _subscriber = null;
                            break;
                    }
                }
            }
            catch (Exception) { /* socket closed */ }
        }

        public void Write(SimFrame f, string sessionType)
        {
            var to = _subscriber;
            if (to == null) return;
            // Lap times at 38 to 46 are not written, unlike in the game.
            var p = new Bytes(CarInfoSize)
                .Int(0, 'a').Int(4, CarInfoSize)
                .Float(8, f.Speed * 3.6).Float(12, f.Speed * 2.23694).Float(16, f.Speed)
                .Byte(24, f.OnTrack ? 0 : 1)
                .Float(26, 1.0).Float(30, f.LatG).Float(34, f.LongG)
                .Int(50, f.Lap - 1)                       // laps completed
                .Float(54, f.Throttle).Float(58, f.Brake).Float(62, 0).Float(66, f.Rpm).Float(70, f.Steer)
                .Int(74, f.Gear + 1)                      // 0 reverse, 1 neutral, 2 first
                .Float(306, _session.TrackLength > 0 ? f.LapDist / _session.TrackLength : 0)
                .Float(314, f.X).Float(322, f.Z);
            try { _udp.Send(p.Data, p.Data.Length, to); } catch (SocketException) { }
        }

        public void End() => _subscriber = null;

        public void Dispose()
        {
            _subscriber = null;
            _udp?.Close();
        }
    }
}
