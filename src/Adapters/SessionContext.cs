namespace SolreLia.Adapters
{
    /// <summary>
    /// Snapshot of general session metadata read from the sim.
    /// </summary>
    internal class SessionContext
    {
        /// <summary>
        /// These defaults are what OnSessionChanged compares against before the first real context
        /// arrives.
        /// </summary>
        public string TrackName     = "unknown";
        public string SessionType   = "Race";
        public string CarName       = "unknown";
        public string CarClass      = "";
        public string DriverName    = "unknown";
        public string WeatherType   = "";
        public string Skies         = "";       // e.g. "Overcast", "Partly Cloudy"
        public double AirTempC      = 0;        // Celsius
        public double WindVelMps    = 0;        // meters/second
        public int    HumidityPct   = 0;        // 0–100
        public double TrackLat      = 0;
        public double TrackLon      = 0;
        /// <summary>
        /// Starts false, so no recording can begin until a context reports the driver on track.
        /// </summary>
        public bool   IsOnTrack     = false;
        public int    Lap           = 0;
        /// <summary>
        /// The start gate compares this against MinSpeedMph, so it must be filled in by whatever
        /// pushes new contexts.
        /// </summary>
        public float  SpeedMph      = 0f;
    }
}
