using System.Runtime.InteropServices;

namespace SolreLia.Adapters.LMU
{
    /// <summary>
    /// Session-wide scoring data; only the fields the adapter reads are named, the rest are kept
    /// as reserved bytes so every named field stays at its mapped offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    internal struct rF2ScoringInfo
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public byte[] mTrackName;
        public int mSession;
        public double mCurrentET;
        public double mEndET;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] mReserved1;
        public double mLapDist;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] mReserved2;
        public int mNumVehicles;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 104)]
        public byte[] mReserved3;
        public double mDarkCloud;
        public double mRaining;
        public double mAmbientTemp;
        public double mTrackTemp;
        public rF2Vec3 mWind;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] mReserved4;
        public double mMaxPathWetness;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 264)]
        public byte[] mReserved5;
    }
}
