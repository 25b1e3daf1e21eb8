using System.Runtime.InteropServices;

namespace SolreLia.Adapters.LMU
{
    /// <summary>
    /// One vehicle's scoring entry; unread fields are reserved bytes that keep the mapped offsets.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    internal struct rF2VehicleScoring
    {
        public int mID;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] mDriverName;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public byte[] mVehicleName;
        public short mTotalLaps;
        /// <summary>
        /// Two bytes after the short mTotalLaps place mLapDist at offset 104.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public byte[] mReserved1;
        public double mLapDist;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 84)]
        public byte[] mReserved2;
        public byte mIsPlayer;
        public byte mReserved3;
        public byte mInPits;
        public byte mPlace;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] mVehicleClass;
        /// <summary>
        /// Brings each entry to 584 bytes (232 read plus these 352), the per-vehicle stride of the
        /// scoring map.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 352)]
        public byte[] mReserved4;
    }
}
