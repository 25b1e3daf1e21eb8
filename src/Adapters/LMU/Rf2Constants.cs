/*
 * Holds shared values: the fixed vehicle-slot count for inline arrays, and the names of three
 * buffers.
 */
namespace SolreLia.Adapters.LMU
{
    internal static class Rf2Constants
    {
        public const int MaxMappedVehicles = 128;

        public const string TelemetryBufferName = "$rFactor2SMMP_Telemetry$";
        public const string ScoringBufferName   = "$rFactor2SMMP_Scoring$";
        public const string ExtendedBufferName  = "$rFactor2SMMP_Extended$";
    }
}
