using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace SolreLia.SimStandIn
{
    /// <summary>
    /// The input file: one JSON object with "session" (what the sim says about the session) and
    /// "frames" (the car, one object per moment, played at its time "t").
    /// </summary>
    public class SimInput
    {
        public SimSession Session { get; set; } = new SimSession();
        public List<SimFrame> Frames { get; set; } = new List<SimFrame>();

        public static SimInput Load(string path) => JsonConvert.DeserializeObject<SimInput>(File.ReadAllText(path));
    }

    public class SimSession
    {
        public string Track { get; set; } = "Road America";
        public string TrackConfig { get; set; } = "";
        /// <summary>F1 games send a track id instead of a name.</summary>
        public int F1TrackId { get; set; } = 7;
        public double TrackLength { get; set; } = 4000;
        public string Car { get; set; } = "Test Car";
        public string CarClass { get; set; } = "";
        public string Driver { get; set; } = "Test Driver";
        /// <summary>Practice, Qualifying, Warmup or Race.</summary>
        public string Type { get; set; } = "Race";
        /// <summary>Clear, Partly Cloudy or Overcast.</summary>
        public string Skies { get; set; } = "Clear";
        public double AirTemp { get; set; } = 20;
        public double TrackTemp { get; set; } = 30;
    }

    public class SimFrame
    {
        /// <summary>Seconds from the start of the stream.</summary>
        public double T { get; set; }
        /// <summary>The lap being driven, from 1.</summary>
        public int Lap { get; set; }
        /// <summary>m/s.</summary>
        public double Speed { get; set; }
        /// <summary>False in the pit lane or garage.</summary>
        public bool OnTrack { get; set; }
        /// <summary>Metres round the current lap.</summary>
        public double LapDist { get; set; }
        public double Rpm { get; set; }
        /// <summary>-1 reverse, 0 neutral, 1 first ...</summary>
        public int Gear { get; set; }
        /// <summary>Pedals 0-1, steering -1 (left) to 1.</summary>
        public double Throttle { get; set; }
        public double Brake { get; set; }
        public double Steer { get; set; }
        /// <summary>Accelerations in g.</summary>
        public double LatG { get; set; }
        public double LongG { get; set; }
        /// <summary>World position in metres (x across, z along).</summary>
        public double X { get; set; }
        public double Z { get; set; }
        public int Position { get; set; } = 1;
        /// <summary>When set, the session type changes to this from this frame on.</summary>
        public string SessionType { get; set; }
    }
}
