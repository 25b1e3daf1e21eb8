using System.Runtime.InteropServices;

namespace SolreLia.Adapters.LMU
{
    /// <summary>
    /// Three doubles make 24 bytes; Pack 4 keeps the vector unpadded inside the mapped vehicle
    /// structs.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    internal struct rF2Vec3
    {
        public double x;
        public double y;
        public double z;
    }
}
