/*
 * Listens for F1 game telemetry on a UDP port and keeps the most recent copy of each packet kind
 * it understands. A caller binds with TryBind, then calls ProcessOne repeatedly. Each call blocks
 * for one datagram, reads the shared header, and routes the bytes by packet id either to a
 * whole-struct copy or to a small hand parser. The cached values are overwritten in place as
 * packets arrive, and Close drops the socket and the cached packets. F1Lookups turns numeric
 * track, session and weather ids into display text and coordinates.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Runtime.InteropServices;

namespace SolreLia.Adapters.F1
{
    internal class F1SessionInfo
    {
        /// <summary>
        /// These are the few session-packet fields that ParseSession picks out by fixed byte
        /// offset. The temperatures and track id are signed, so raw bytes from 128 to 255 read as
        /// negative values.
        /// </summary>
        public byte Weather;
        public sbyte TrackTemperature;
        public sbyte AirTemperature;
        public byte TotalLaps;
        public ushort TrackLength;
        public byte SessionType;
        public sbyte TrackId;
        public ushort SessionTimeLeft;
    }

    /// <summary>UDP receiver for F1 game telemetry on port 20777.</summary>
    internal class F1UdpClient : IDisposable
    {
        private const int Port = 20777;
        /// <summary>
        /// Every packet starts with a header of this size. Shorter datagrams are dropped, and the
        /// session and participant parsers read their fields from offsets at or after it.
        /// </summary>
        private const int HeaderSize = 29;

        private UdpClient _client;
        private IPEndPoint _remoteEP = new IPEndPoint(IPAddress.Any, 0);

        public F1PacketMotionData? LastMotion { get; private set; }
        /// <summary>
        /// Unlike the other Last* values, this is a class built by ParseSession rather than a
        /// marshalled struct. It stays null until the first session packet of at least 42 bytes
        /// arrives.
        /// </summary>
        public F1SessionInfo LastSession { get; private set; }
        public F1PacketLapData? LastLapData { get; private set; }
        public F1PacketCarTelemetryData? LastCarTelemetry { get; private set; }
        public F1PacketCarStatusData? LastCarStatus { get; private set; }
        public string PlayerName { get; private set; }
        public byte PlayerCarIndex { get; private set; }
        public ulong SessionUID { get; private set; }
        public DateTime LastPacketTime { get; private set; }

        /// <summary>
        /// Any earlier socket is disposed first, so a rebind does not leave the old one holding the
        /// port. The 2000 ms receive timeout bounds how long ProcessOne blocks when nothing
        /// arrives. A SocketException, such as the port already being in use, is logged and
        /// reported as false.
        /// </summary>
        public bool TryBind()
        {
            try
            {
                _client?.Dispose();
                _client = new UdpClient(Port);
                _client.Client.ReceiveTimeout = 2000;
                return true;
            }
            catch (SocketException ex)
            {
                DebugLog.Warning($"F1UdpClient: Cannot bind to port {Port}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Does nothing until TryBind has succeeded, and consumes at most one datagram per call.
        /// Timeouts and a socket closed by Close surface as exceptions that are swallowed, so the
        /// call just returns.
        /// </summary>
        public void ProcessOne()
        {
            if (_client == null) return;
            try
            {
                byte[] bytes = _client.Receive(ref _remoteEP);
                if (bytes.Length < HeaderSize) return;
                // LastPacketTime, PlayerCarIndex and SessionUID are refreshed for every datagram
                // with a full header, whatever its packet id. They can therefore change even when
                // the packet itself is ignored.
                LastPacketTime = DateTime.UtcNow;
                // Header layout used here: the format is a 16-bit value at byte 0, the packet id
                // is at byte 6, the session id is 64 bits from byte 7, and the player car index is
                // at byte 27.
                byte packetId = bytes[6];
                byte playerCarIdx = bytes[27];
                ushort packetFormat = BitConverter.ToUInt16(bytes, 0);
                PlayerCarIndex = playerCarIdx;
                SessionUID = BitConverter.ToUInt64(bytes, 7);
                switch (packetId)
                {
                    case (byte)PacketType.Motion:
                        // The size check keeps PtrToStructure from reading past the end of a short
                        // datagram. A packet that is too short leaves the previous value in place;
                        // the same applies to the checks below.
                        if (bytes.Length >= Marshal.SizeOf(typeof(F1PacketMotionData)))
                            LastMotion = BytesToStruct<F1PacketMotionData>(bytes);
                        break;
                    case (byte)PacketType.Session:
                        ParseSession(bytes);
                        break;
                    case (byte)PacketType.LapData:
                        if (bytes.Length >= Marshal.SizeOf(typeof(F1PacketLapData)))
                            LastLapData = BytesToStruct<F1PacketLapData>(bytes);
                        break;
                    case (byte)PacketType.Participants:
                        ParseParticipants(bytes, packetFormat, playerCarIdx);
                        break;
                    case (byte)PacketType.CarTelemetry:
                        if (bytes.Length >= Marshal.SizeOf(typeof(F1PacketCarTelemetryData)))
                            LastCarTelemetry = BytesToStruct<F1PacketCarTelemetryData>(bytes);
                        break;
                    case (byte)PacketType.CarStatus:
                        if (bytes.Length >= Marshal.SizeOf(typeof(F1PacketCarStatusData)))
                            LastCarStatus = BytesToStruct<F1PacketCarStatusData>(bytes);
                        break;
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// Requires 42 bytes so that every read stays inside the array; the last read covers bytes
        /// 38 and 39. Each call replaces LastSession with a new object rather than changing the old
        /// one.
        /// </summary>
        private void ParseSession(byte[] data)
        {
            if (data.Length < 42) return;
            LastSession = new F1SessionInfo
            {
                Weather = data[29],
                TrackTemperature = unchecked((sbyte)data[30]),
                AirTemperature = unchecked((sbyte)data[31]),
                TotalLaps = data[32],
                TrackLength = BitConverter.ToUInt16(data, 33),
                SessionType = data[35],
                TrackId = unchecked((sbyte)data[36]),
                SessionTimeLeft = BitConverter.ToUInt16(data, 38),
            };
        }

        /// <summary>
        /// The active-car count sits at byte 29, and car entries start at byte 30, with each name 7
        /// bytes into its entry. From format 2025 an entry is 57 bytes with a 32-byte name;
        /// otherwise it is 60 bytes with a 48-byte name. Example for format 2024 and player 3:
        /// nameOff = 30 + 3*60 + 7 = 217, which needs 217 + 48 = 265 bytes.
        /// </summary>
        private void ParseParticipants(byte[] data, ushort packetFormat, byte playerCarIndex)
        {
            if (data.Length < 31) return;
            byte numActive = data[HeaderSize];
            if (playerCarIndex >= numActive) return;
            int entrySize = packetFormat >= 2025 ? 57 : 60;
            int nameMax = packetFormat >= 2025 ? 32 : 48;
            int nameOff = 30 + playerCarIndex * entrySize + 7;
            if (nameOff + nameMax > data.Length) return;
            // The name ends at the first zero byte or at nameMax bytes, whichever comes first. An
            // empty name keeps the previous PlayerName.
            int len = 0;
            while (len < nameMax && data[nameOff + len] != 0) len++;
            if (len > 0)
                PlayerName = Encoding.UTF8.GetString(data, nameOff, len);
        }

        /// <summary>
        /// PlayerName, PlayerCarIndex, SessionUID and LastPacketTime are not reset here and keep
        /// their last values.
        /// </summary>
        public void Close()
        {
            _client?.Dispose();
            _client = null;
            LastMotion = null;
            LastSession = null;
            LastLapData = null;
            LastCarTelemetry = null;
            LastCarStatus = null;
        }

        /// <summary>
        /// The array is pinned so the garbage collector cannot move it while PtrToStructure copies
        /// from its address. The pin is freed in finally even if the copy throws. Copying starts at
        /// byte 0, so T includes the header bytes.
        /// </summary>
        private static T BytesToStruct<T>(byte[] data) where T : struct
        {
            GCHandle handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                return (T)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(T));
            }
            finally
            {
                handle.Free();
            }
        }

        public void Dispose() => Close();
    }

    /// <summary>Track ID to display name and approx lat/lon.</summary>
    internal static class F1Lookups
    {
        /// <summary>
        /// Keyed by the raw track id from the session packet. Ids that are not listed have no
        /// entry, so lookups must handle a missing key.
        /// </summary>
        public static readonly System.Collections.Generic.Dictionary<int, string> TrackNames = new System.Collections.Generic.Dictionary<int, string>
        {
            { 0, "Melbourne" }, { 2, "Shanghai" }, { 3, "Sakhir" }, { 4, "Catalunya" },
            { 5, "Monaco" }, { 6, "Montreal" }, { 7, "Silverstone" }, { 9, "Hungaroring" },
            { 10, "Spa" }, { 11, "Monza" }, { 12, "Singapore" }, { 13, "Suzuka" },
            { 14, "Abu Dhabi" }, { 15, "COTA" }, { 16, "Interlagos" }, { 17, "Red Bull Ring" },
            { 19, "Autodromo Hermanos Rodriguez" }, { 20, "Baku" }, { 26, "Zandvoort" },
            { 27, "Imola" }, { 29, "Jeddah" }, { 30, "Miami" }, { 31, "Las Vegas" },
            { 32, "Losail" }, { 39, "Silverstone Short" }, { 40, "Red Bull Ring Short" },
            { 41, "Zandvoort Short" }
        };

        /// <summary>
        /// Each value is a latitude and longitude pair. Ids 39 to 41 have names above but no
        /// coordinates here.
        /// </summary>
        public static readonly System.Collections.Generic.Dictionary<int, double[]> TrackCoords = new System.Collections.Generic.Dictionary<int, double[]>
        {
            { 0, new[] { -37.8497, 144.968 } }, { 2, new[] { 31.3389, 121.2198 } }, { 3, new[] { 26.0325, 50.5106 } },
            { 4, new[] { 41.57, 2.2611 } }, { 5, new[] { 43.7347, 7.4206 } }, { 6, new[] { 45.5, -73.5228 } },
            { 7, new[] { 52.0786, -1.0169 } }, { 9, new[] { 47.5789, 19.2486 } }, { 10, new[] { 50.4372, 5.9714 } },
            { 11, new[] { 45.6156, 9.2811 } }, { 12, new[] { 1.2914, 103.864 } }, { 13, new[] { 34.8431, 136.5406 } },
            { 14, new[] { 24.4672, 54.6031 } }, { 15, new[] { 30.1328, -97.6411 } }, { 16, new[] { -23.7036, -46.6997 } },
            { 17, new[] { 47.2197, 14.7647 } }, { 19, new[] { 19.4042, -99.0907 } }, { 20, new[] { 40.3725, 49.8533 } },
            { 26, new[] { 52.3888, 4.5409 } }, { 27, new[] { 44.3439, 11.7167 } }, { 29, new[] { 21.6319, 39.1044 } },
            { 30, new[] { 25.9581, -80.2389 } }, { 31, new[] { 36.1147, -115.1728 } }, { 32, new[] { 25.49, 51.4542 } },
        };

        /// <summary>
        /// Ids 8 and 9 share a label, as do 13 and 14. Id 0 and any unknown id fall back to
        /// Practice.
        /// </summary>
        public static string SessionTypeName(int id)
        {
            switch (id)
            {
                case 1: return "Practice 1";
                case 2: return "Practice 2";
                case 3: return "Practice 3";
                case 4: return "Practice";
                case 5: return "Qualifying 1";
                case 6: return "Qualifying 2";
                case 7: return "Qualifying 3";
                case 8: case 9: return "Qualifying";
                case 10: return "Sprint Shootout 1";
                case 11: return "Sprint Shootout 2";
                case 12: return "Sprint Shootout 3";
                case 13: case 14: return "Sprint Shootout";
                case 15: return "Race";
                case 16: return "Race 2";
                case 17: return "Race 3";
                case 18: return "Time Trial";
                default: return "Practice";
            }
        }

        /// <summary>
        /// Unknown weather ids fall back to Clear, the same text as id 0.
        /// </summary>
        public static string WeatherName(int id)
        {
            switch (id)
            {
                case 0: return "Clear";
                case 1: return "Light Cloud";
                case 2: return "Overcast";
                case 3: return "Light Rain";
                case 4: return "Heavy Rain";
                case 5: return "Storm";
                default: return "Clear";
            }
        }
    }
}
