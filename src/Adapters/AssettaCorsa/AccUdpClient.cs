/*
 * Talks to the Assetto Corsa telemetry endpoint on localhost port 9996 over UDP by marshalling
 * AcHandshake structs to bytes and unmarshalling replies into AcHandshakeResponse and AcRTCarInfo.
 * TryConnect sends a handshake, blocks for the reply with a 2-second timeout, stores it as
 * SessionInfo and then sends a subscribe-update request; after that, each ReadUpdate call receives
 * one car packet. IsConnected is set only by a successful handshake and is cleared by socket
 * errors, timeouts or other exceptions in either method and by Disconnect, which sends a dismiss
 * request before disposing the socket.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace SolreLia.Adapters.AssettaCorsa
{
    /// <summary>
    /// UDP client for the Assetto Corsa remote telemetry protocol.
    /// Sends handshake packets and receives RTCarInfo telemetry snapshots.
    /// </summary>
    internal class AccUdpClient : IDisposable
    {
        private UdpClient _client;
        private IPEndPoint _endPoint;
        /// <summary>
        /// Fixed local endpoint; the game is expected on the same machine.
        /// </summary>
        private const int Port = 9996;
        private const string Host = "127.0.0.1";

        // Operation IDs
        private const int OP_HANDSHAKE = 0;
        private const int OP_SUBSCRIBE_UPDATE = 1;
        private const int OP_SUBSCRIBE_SPOT = 2;
        private const int OP_DISMISS = 3;

        public bool IsConnected { get; private set; }
        /// <summary>
        /// Keeps the last successful handshake; a disconnect does not clear it.
        /// </summary>
        public AcHandshakeResponse SessionInfo { get; private set; }

        /// <summary>Attempt to connect and receive the handshake response.</summary>
        public bool TryConnect()
        {
            // An existing connection is reused without a new handshake.
            if (IsConnected) return true;

            try
            {
                // Each attempt starts from a fresh socket, so a half-failed earlier attempt leaves
                // nothing behind.
                _client?.Dispose();
                _client = new UdpClient();
                // With a receive timeout, Receive throws SocketException when nothing arrives in 2
                // seconds, which both TryConnect and ReadUpdate treat as not connected.
                _client.Client.ReceiveTimeout = 2000;
                _client.Client.SendTimeout = 2000;
                _endPoint = new IPEndPoint(IPAddress.Parse(Host), Port);

                // Send handshake with OP_HANDSHAKE
                var hs = new AcHandshake
                {
                    identifier = 1,
                    version = 1,
                    operationId = OP_HANDSHAKE,
                };
                var hsBytes = StructToBytes(hs);
                _client.Send(hsBytes, hsBytes.Length, _endPoint);

                // Wait for handshake response
                var from = new IPEndPoint(IPAddress.Any, 0);
                // Replies are accepted from any sender address.
                var data = _client.Receive(ref from);
                var expected = Marshal.SizeOf(typeof(AcHandshakeResponse));

                DebugLog.Info($"AccUdpClient: handshake response received — {data.Length} bytes (expected {expected})");

                // Larger replies are accepted; only the first struct-sized bytes are unmarshalled.
                if (data.Length >= expected)
                {
                    SessionInfo = BytesToStruct<AcHandshakeResponse>(data);
                    // Set before the subscribe is sent; if that send throws, the catch blocks
                    // clear it again.
                    IsConnected = true;

                    // Subscribe to real-time car updates
                    var sub = new AcHandshake
                    {
                        identifier = 1,
                        version = 1,
                        operationId = OP_SUBSCRIBE_UPDATE,
                    };
                    var subBytes = StructToBytes(sub);
                    _client.Send(subBytes, subBytes.Length, _endPoint);
                    return true;
                }

                // An undersized reply returns false with the socket left open; the next TryConnect
                // disposes it.
                DebugLog.Warning($"AccUdpClient: handshake response too small ({data.Length} bytes, expected {expected})");
                return false;
            }
            catch (SocketException)
            {
                // Timeouts land here every poll while the game is not running, so this path does
                // not log.
                IsConnected = false;
                return false;
            }
            catch (Exception ex)
            {
                DebugLog.Exception("AccUdpClient.TryConnect", ex);
                IsConnected = false;
                return false;
            }
        }

        /// <summary>Read one RTCarInfo UDP packet. Returns null if unavailable.</summary>
        public AcRTCarInfo? ReadUpdate()
        {
            // Without a successful TryConnect there is nothing to read.
            if (!IsConnected || _client == null) return null;

            try
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                var data = _client.Receive(ref from);
                var expected = Marshal.SizeOf(typeof(AcRTCarInfo));

                if (data.Length >= expected)
                {
                    return BytesToStruct<AcRTCarInfo>(data);
                }

                // Undersized packets leave IsConnected true, so the caller simply reads again.
                DebugLog.Warning($"AccUdpClient: unexpected packet size {data.Length} (expected >= {expected})");
                return null;
            }
            catch (SocketException)
            {
                // A receive timeout ends up here, turning a 2-second silence into a disconnect.
                IsConnected = false;
                return null;
            }
            catch (Exception ex)
            {
                DebugLog.Exception("AccUdpClient.ReadUpdate", ex);
                IsConnected = false;
                return null;
            }
        }

        /// <summary>Send dismissal and close.</summary>
        public void Disconnect()
        {
            // The dismiss is sent only while connected; send failures are logged and teardown
            // still continues.
            if (_client != null && IsConnected)
            {
                try
                {
                    var dismiss = new AcHandshake
                    {
                        identifier = 1,
                        version = 1,
                        operationId = OP_DISMISS,
                    };
                    var bytes = StructToBytes(dismiss);
                    _client.Send(bytes, bytes.Length, _endPoint);
                }
                catch (Exception ex)
                {
                    DebugLog.Warning($"AccUdpClient: dismiss send failed: {ex.Message}");
                }
            }

            // Safe to call repeatedly: once _client is null this only resets the flag.
            IsConnected = false;
            _client?.Dispose();
            _client = null;
        }

        /// <summary>
        /// Pins a fresh buffer of the struct's marshalled size and writes the struct into it;
        /// fDeleteOld is false because the buffer holds no earlier structure.
        /// </summary>
        private static byte[] StructToBytes<T>(T s) where T : struct
        {
            var size = Marshal.SizeOf(typeof(T));
            var buf = new byte[size];
            var handle = GCHandle.Alloc(buf, GCHandleType.Pinned);
            try { Marshal.StructureToPtr(s, handle.AddrOfPinnedObject(), false); }
            finally { handle.Free(); }
            return buf;
        }

        /// <summary>
        /// Reads the struct's marshalled size from the start of data; both callers check the length
        /// first, since a shorter array would be read past its end.
        /// </summary>
        private static T BytesToStruct<T>(byte[] data) where T : struct
        {
            var handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            try { return (T)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(T)); }
            finally { handle.Free(); }
        }

        public void Dispose() => Disconnect();
    }
}
