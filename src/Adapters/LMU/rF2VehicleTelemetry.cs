using System.Runtime.InteropServices;

namespace SolreLia.Adapters.LMU
{
    /// <summary>
    /// One vehicle's telemetry entry; unread fields are reserved bytes that keep the mapped
    /// offsets.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    internal struct rF2VehicleTelemetry
    {
        public int mID;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] mReserved1;
        /// <summary>
        /// With Pack 4 this double sits at offset 12; default packing would move it to 16 and shift
        /// every later field.
        /// </summary>
        public double mElapsedTime;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 164)]
        public byte[] mReserved2;
        public rF2Vec3 mLocalVel;
        public rF2Vec3 mLocalAccel;
        /// <summary>
        /// The three orientation rows take 72 bytes, offsets 232 to 303.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public rF2Vec3[] mOri;
        public rF2Vec3 mLocalRot;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 24)]
        public byte[] mReserved3;
        public int mGear;
        public double mEngineRPM;
        public double mEngineWaterTemp;
        public double mEngineOilTemp;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 40)]
        public byte[] mReserved4;
        public double mFilteredThrottle;
        public double mFilteredBrake;
        public double mFilteredSteering;
        public double mFilteredClutch;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 72)]
        public byte[] mReserved5;
        public double mFuel;
        public double mEngineMaxRPM;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 68)]
        public byte[] mReserved6;
        public double mFuelCapacity;
        /// <summary>
        /// Brings each entry to 1888 bytes (616 read plus these 1272), the per-vehicle stride of
        /// the telemetry map.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1272)]
        public byte[] mReserved7;
    }
}
