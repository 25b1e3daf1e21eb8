using System;
using System.Text;

namespace SolreLia.SimStandIn
{
    /// <summary>A little-endian byte buffer written at fixed offsets, as the sims lay out their data.</summary>
    public sealed class Bytes
    {
        public readonly byte[] Data;
        public Bytes(int size) { Data = new byte[size]; }

        public Bytes Int(int at, int v) => Put(at, BitConverter.GetBytes(v));
        public Bytes UInt(int at, uint v) => Put(at, BitConverter.GetBytes(v));
        public Bytes Short(int at, short v) => Put(at, BitConverter.GetBytes(v));
        public Bytes UShort(int at, int v) => Put(at, BitConverter.GetBytes((ushort)v));
        public Bytes ULong(int at, ulong v) => Put(at, BitConverter.GetBytes(v));
        public Bytes Float(int at, double v) => Put(at, BitConverter.GetBytes((float)v));
        public Bytes Double(int at, double v) => Put(at, BitConverter.GetBytes(v));
        public Bytes Byte(int at, int v) { Data[at] = unchecked((byte)v); return this; }
        /// <summary>NUL-terminated ASCII in a field of max bytes.</summary>
        public Bytes Ascii(int at, string s, int max) => Put(at, Encoding.ASCII.GetBytes(Fit(s, max - 1)));
        /// <summary>NUL-terminated UTF-16 in a field of max characters.</summary>
        public Bytes Utf16(int at, string s, int max) => Put(at, Encoding.Unicode.GetBytes(Fit(s, max - 1)));

        private static string Fit(string s, int max) => (s ?? "").Length > max ? s.Substring(0, max) : s ?? "";

        private Bytes Put(int at, byte[] b)
        {
            Buffer.BlockCopy(b, 0, Data, at, b.Length);
            return this;
        }
    }
}
