/*
 * Lays out one scoring buffer with 4-byte packing: two uints and an int, the scoring info, then
 * exactly Rf2Constants.MaxMappedVehicles (128) vehicle records inline.
 */
using System.Runtime.InteropServices;

namespace SolreLia.Adapters.LMU
{
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    internal struct rF2ScoringBuffer
    {
        public uint mVersionUpdateBegin;
        public uint mVersionUpdateEnd;
        public int mBytesUpdatedHint;
        public rF2ScoringInfo mScoringInfo;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = Rf2Constants.MaxMappedVehicles)]
        public rF2VehicleScoring[] mVehicles;
    }
}
