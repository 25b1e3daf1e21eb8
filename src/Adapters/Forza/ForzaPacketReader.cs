/*
 * Reads Forza telemetry values straight out of a raw UDP datagram at fixed byte offsets.
 * TryResolveOffset accepts a packet by its length and returns a shift. The dash accessors, at base
 * offset 232 and above, add that shift to their base offset, while the motion accessors below 232
 * ignore it. Every accessor goes through a bounds check that throws ArgumentException when the
 * field would run past the end of the packet, so callers handle failure by catching.
 */
using System;

namespace SolreLia.Adapters.Forza
{
    /// <summary>
    /// Parses Forza Motorsport UDP telemetry packets using BitConverter offsets.
    /// Supports FM7 "Dash" (311-byte), FH4 "Dash" (324-byte) and FM8 "Dash" (331-byte) packets.
    /// Sled packets are rejected.
    /// </summary>
    internal static class ForzaPacketReader
    {
        /// <summary>Resolve the buffer offset for the packet type. Returns false for Sled packets.</summary>
        public static bool TryResolveOffset(byte[] packet, out int bufferOffset)
        {
            // Any other length returns false with the offset left at 0.
            bufferOffset = 0;
            switch (packet.Length)
            {
                case Fm7DashPacketLength: // FM7 Dash = 311 bytes
                    return true;
                case Fh4PacketLength: // FH4 Dash = 324 bytes
                    // 324-byte packets carry 12 extra bytes before the dash fields. Speed, for
                    // example, is read from 244 + 12 = 256 instead of 244.
                    bufferOffset = 12;
                    return true;
                case Fm8PacketLength: // FM8 Dash = 331 bytes
                    bufferOffset = 0;
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The first four bytes are read as a float, and any positive value counts as the race
        /// being on.
        /// </summary>
        public static bool IsRaceOn(byte[] packet) => GetSingle(packet, 0) > 0;
        public static float CurrentEngineRpm(byte[] packet) => GetSingle(packet, 16);
        public static float AccelerationX(byte[] packet) => GetSingle(packet, 20);
        public static float AccelerationY(byte[] packet) => GetSingle(packet, 24);
        public static float AccelerationZ(byte[] packet) => GetSingle(packet, 28);
        public static float VelocityX(byte[] packet) => GetSingle(packet, 32);
        public static float VelocityY(byte[] packet) => GetSingle(packet, 36);
        public static float VelocityZ(byte[] packet) => GetSingle(packet, 40);
        public static float AngularVelocityX(byte[] packet) => GetSingle(packet, 44);
        public static float AngularVelocityY(byte[] packet) => GetSingle(packet, 48);
        public static float AngularVelocityZ(byte[] packet) => GetSingle(packet, 52);
        public static float Yaw(byte[] packet) => GetSingle(packet, 56);
        public static float Pitch(byte[] packet) => GetSingle(packet, 60);
        public static float Roll(byte[] packet) => GetSingle(packet, 64);
        public static uint CarOrdinal(byte[] packet) => GetUInt32(packet, 212);
        public static float EngineMaxRpm(byte[] packet) => GetSingle(packet, 8);

        /// <summary>
        /// Each dash field is read at its base offset plus the shift from TryResolveOffset.
        /// </summary>
        public static float PositionX(byte[] packet, int bufferOffset) => GetSingle(packet, 232 + bufferOffset);
        public static float PositionY(byte[] packet, int bufferOffset) => GetSingle(packet, 236 + bufferOffset);
        public static float PositionZ(byte[] packet, int bufferOffset) => GetSingle(packet, 240 + bufferOffset);
        public static float Speed(byte[] packet, int bufferOffset) => GetSingle(packet, 244 + bufferOffset);
        public static float Power(byte[] packet, int bufferOffset) => GetSingle(packet, 248 + bufferOffset);
        public static float Torque(byte[] packet, int bufferOffset) => GetSingle(packet, 252 + bufferOffset);
        public static float Fuel(byte[] packet, int bufferOffset) => GetSingle(packet, 276 + bufferOffset);
        public static float Distance(byte[] packet, int bufferOffset) => GetSingle(packet, 280 + bufferOffset);
        public static float CurrentRaceTime(byte[] packet, int bufferOffset) => GetSingle(packet, 296 + bufferOffset);
        public static ushort Lap(byte[] packet, int bufferOffset) => GetUInt16(packet, 300 + bufferOffset);
        public static byte RacePosition(byte[] packet, int bufferOffset) => GetByte(packet, 302 + bufferOffset);
        public static byte Accelerator(byte[] packet, int bufferOffset) => GetByte(packet, 303 + bufferOffset);
        public static byte Brake(byte[] packet, int bufferOffset) => GetByte(packet, 304 + bufferOffset);
        public static byte Clutch(byte[] packet, int bufferOffset) => GetByte(packet, 305 + bufferOffset);
        public static byte Gear(byte[] packet, int bufferOffset) => GetByte(packet, 307 + bufferOffset);
        public static sbyte Steer(byte[] packet, int bufferOffset) => GetSByte(packet, 308 + bufferOffset);

        /// <summary>
        /// TryResolveOffset accepts only these lengths.
        /// </summary>
        private const int Fm7DashPacketLength = 311;
        private const int Fh4PacketLength = 324;
        private const int Fm8PacketLength = 331;

        /// <summary>
        /// Values are decoded with BitConverter, so they come out in the host's byte order.
        /// </summary>
        private static float GetSingle(byte[] bytes, int index)
        {
            EnsureBytes(bytes, index, 4);
            return BitConverter.ToSingle(bytes, index);
        }

        private static ushort GetUInt16(byte[] bytes, int index)
        {
            EnsureBytes(bytes, index, 2);
            return BitConverter.ToUInt16(bytes, index);
        }

        private static uint GetUInt32(byte[] bytes, int index)
        {
            EnsureBytes(bytes, index, 4);
            return BitConverter.ToUInt32(bytes, index);
        }

        private static byte GetByte(byte[] bytes, int index)
        {
            EnsureBytes(bytes, index, 1);
            return bytes[index];
        }

        private static sbyte GetSByte(byte[] bytes, int index)
        {
            EnsureBytes(bytes, index, 1);
            // Reinterprets the byte as signed, so 0xFF reads as -1 and 0x80 as -128.
            return unchecked((sbyte)bytes[index]);
        }

        /// <summary>
        /// Only the upper end is checked. For example, Steer on a 311-byte packet reads byte 308,
        /// and 308 + 1 = 309 fits; any field ending past the array length throws.
        /// </summary>
        private static void EnsureBytes(byte[] bytes, int index, int byteCount)
        {
            if (index + byteCount > bytes.Length)
                throw new ArgumentException("Not enough bytes in the packet.");
        }
    }
}
