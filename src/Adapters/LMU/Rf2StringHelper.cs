using System;
using System.Text;

namespace SolreLia.Adapters.LMU
{
    /// <summary>
    /// Shared utility for converting rF2 fixed-length C char arrays to C# strings.
    /// </summary>
    internal static class Rf2StringHelper
    {
        /// <summary>Convert rF2 fixed-length byte[] (C char array) to C# string.</summary>
        public static string ToString(byte[] bytes)
        {
            // A null array and an array that starts with a NUL both give "".
            if (bytes == null) return "";
            int len = 0;
            while (len < bytes.Length && bytes[len] != 0) len++;
            return len > 0 ? Encoding.ASCII.GetString(bytes, 0, len) : "";
        }
    }
}
