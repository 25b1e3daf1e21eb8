namespace SolreLia.Adapters.F1
{
    /// <summary>F1 UDP packet ids (header byte 6) that F1UdpClient handles.</summary>
    internal enum PacketType : byte
    {
        Motion = 0,
        Session = 1,
        LapData = 2,
        Participants = 4,
        CarTelemetry = 6,
        CarStatus = 7
    }
}
