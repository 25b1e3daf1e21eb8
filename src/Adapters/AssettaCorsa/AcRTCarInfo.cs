/*
 * Mirrors a block of car physics values as a sequential, byte-packed struct so the marshaler can
 * map it field by field onto raw memory. It holds speeds in three units, driver-aid and pit flags
 * as single bytes, lap timing as ints, pedal and engine values, fourteen four-element per-wheel
 * float arrays and car position data.
 */
using System.Runtime.InteropServices;

namespace SolreLia.Adapters.AssettaCorsa
{
    /// <summary>
    /// Pack = 1 removes all padding. The six byte flags occupy offsets 20 to 25, so accG_vertical
    /// sits at the unaligned offset 26. The struct marshals to 326 bytes (8 + 12 + 6 + 12 + 16 + 20
    /// + 4 + 4 + 224 + 8 + 12), and changing any field's type or order shifts every field after it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct AcRTCarInfo
    {
        public int identifier;
        public int size;
        public float speed_Kmh;
        public float speed_Mph;
        public float speed_Ms;
        /// <summary>
        /// Each flag is a plain byte so it takes exactly one byte in the layout, unlike a marshaled
        /// bool, which defaults to four bytes.
        /// </summary>
        public byte isAbsEnabled;
        public byte isAbsInAction;
        public byte isTcEnabled;
        public byte isTcInAction;
        public byte isInPit;
        public byte isEngineLimiterOn;
        public float accG_vertical;
        public float accG_horizontal;
        public float accG_frontal;
        public int lapTime;
        public int lastLap;
        public int bestLap;
        public int lapCount;
        public float gas;
        public float brake;
        public float clutch;
        public float engineRPM;
        public float steer;
        public int gear;
        public float cgHeight;
        /// <summary>
        /// ByValArray embeds four floats (16 bytes) inline rather than a pointer, and unmarshaling
        /// always yields a four-element array.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] wheelAngularSpeed;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] slipAngle;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] slipAngle_ContactPatch;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] slipRatio;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] tyreSlip;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] ndSlip;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] load;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] Dy;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] Mz;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] tyreDirtyLevel;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] camberRAD;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] tyreRadius;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] tyreLoadedRadius;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] suspensionHeight;
        public float carPositionNormalized;
        public float carSlope;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public float[] carCoordinates;
    }
}
