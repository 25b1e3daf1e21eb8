using System.Runtime.InteropServices;

namespace SolreLia.Adapters.LMU
{
    /// <summary>
    /// The telemetry map: version counters, the vehicle count and a fixed array of vehicles.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    internal struct rF2TelemetryBuffer
    {
        public uint mVersionUpdateBegin;
        public uint mVersionUpdateEnd;
        public int mBytesUpdatedHint;
        public int mNumVehicles;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = Rf2Constants.MaxMappedVehicles)]
        public rF2VehicleTelemetry[] mVehicles;
    }
}
