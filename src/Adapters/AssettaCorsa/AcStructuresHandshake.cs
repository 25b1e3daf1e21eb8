/*
 * Defines the fixed-layout request and Unicode response records of a handshake exchange. The
 * request is three ints (12 bytes), and the response mixes fixed-width strings with ints.
 */
using System.Runtime.InteropServices;

namespace SolreLia.Adapters.AssettaCorsa
{
    /// <summary>AC handshake request struct.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct AcHandshake
    {
        public int identifier;
        public int version;
        public int operationId;
    }

    /// <summary>AC handshake response struct — returned after sending the request (Unicode).</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
    internal struct AcHandshakeResponse
    {
        /// <summary>
        /// Each ByValTStr field is an inline buffer of 50 UTF-16 chars (100 bytes), so the response
        /// totals 408 bytes. Strings are read up to the first null.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 50)] public string carName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 50)] public string driverName;
        public int identifier;
        public int version;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 50)] public string trackName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 50)] public string trackConfig;
    }
}
