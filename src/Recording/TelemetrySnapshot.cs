using System;
using Newtonsoft.Json;

namespace SolreLia.Recording
{
    /// <summary>
    /// Flat, sim-agnostic telemetry snapshot written by SimRecordingService
    /// to the per-session JSONL log file.
    /// Values are in SI / raw units — no display conversion.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class TelemetrySnapshot
    {
        /// <summary>
        /// With default settings this is written as an ISO 8601 date-time string.
        /// </summary>
        [JsonProperty("ts")]
        public DateTime Timestamp { get; set; }

        // ---- Speed ----
        [JsonProperty("speed_mps")]
        public float SpeedMps { get; set; }

        /// <summary>
        /// Kept alongside SpeedMps because the JSON builder reads this field for the "speed_mph"
        /// sample value instead of converting.
        /// </summary>
        [JsonProperty("speed_mph")]
        public float SpeedMph { get; set; }

        // ---- Position ----
        [JsonProperty("lap_dist_pct")]
        public float LapDistPct { get; set; }

        /// <summary>
        /// Nullable fields marked Ignore are left out of the line entirely when null, which keeps
        /// lines short for sims that lack them.
        /// </summary>
        [JsonProperty("lat", NullValueHandling = NullValueHandling.Ignore)]
        public double? Lat { get; set; }

        [JsonProperty("lon", NullValueHandling = NullValueHandling.Ignore)]
        public double? Lon { get; set; }

        /// <summary>
        /// Converted and rounded to 3 decimals in the JSON samples, and left out there when null.
        /// </summary>
        [JsonProperty("position_x", NullValueHandling = NullValueHandling.Ignore)]
        public float? PositionX { get; set; }

        [JsonProperty("position_y", NullValueHandling = NullValueHandling.Ignore)]
        public float? PositionY { get; set; }

        [JsonProperty("position_z", NullValueHandling = NullValueHandling.Ignore)]
        public float? PositionZ { get; set; }

        /// <summary>Cumulative distance along the track. Null when the sim doesn't supply it.
        /// Distinct from LapDistPct which resets each lap.</summary>
        [JsonProperty("distance", NullValueHandling = NullValueHandling.Ignore)]
        public float? Distance { get; set; }

        /// <summary>
        /// Passed through to the JSON samples unchanged, including null.
        /// </summary>
        [JsonProperty("car_ordinal", NullValueHandling = NullValueHandling.Ignore)]
        public int? CarOrdinal { get; set; }

        // ---- Session ----
        [JsonProperty("lap")]
        public int Lap { get; set; }

        [JsonProperty("session_time")]
        public float SessionTime { get; set; }

        [JsonProperty("session_time_remain")]
        public float SessionTimeRemain { get; set; }

        // ---- Engine ----
        [JsonProperty("rpm")]
        public float RPM { get; set; }

        /// <summary>
        /// Copied to the output unchanged.
        /// </summary>
        [JsonProperty("gear")]
        public int Gear { get; set; }

        [JsonProperty("shift_pct")]
        public float ShiftIndicatorPct { get; set; }

        // ---- Controls ----
        /// <summary>
        /// Normalized 0.0–1.0. 0.0 = coasting, 1.0 = full throttle.
        /// </summary>
        [JsonProperty("throttle")]
        public float Throttle { get; set; }

        /// <summary>Normalized 0.0–1.0 (0.0 = released, 1.0 = full brake).</summary>
        [JsonProperty("brake")]
        public float Brake { get; set; }

        /// <summary>Normalized 0.0–1.0 (0.0 = released, 1.0 = fully depressed / declutched).</summary>
        [JsonProperty("clutch")]
        public float Clutch { get; set; }

        /// <summary>
        /// The JSON builder treats this as radians and converts it to degrees.
        /// </summary>
        [JsonProperty("steering")]
        public float SteeringWheelAngle { get; set; }

        // ---- Inputs — raw driver pedal values ----
        // Null when the sim doesn't supply them.

        /// <summary>Raw pedal brake travel, 0.0–1.0. Null when sim doesn't supply.</summary>
        [JsonProperty("brake_raw", NullValueHandling = NullValueHandling.Ignore)]
        public float? BrakeRaw { get; set; }

        /// <summary>Raw pedal accelerator, 0.0–1.0. Null when sim doesn't supply.</summary>
        [JsonProperty("throttle_raw", NullValueHandling = NullValueHandling.Ignore)]
        public float? ThrottleRaw { get; set; }

        /// <summary>Raw clutch travel, 0.0–1.0. Null when sim doesn't supply.</summary>
        [JsonProperty("clutch_raw", NullValueHandling = NullValueHandling.Ignore)]
        public float? ClutchRaw { get; set; }

        // ---- Dynamics ----
        [JsonProperty("lat_accel")]
        public float LatAccel { get; set; }

        [JsonProperty("long_accel")]
        public float LongAccel { get; set; }

        [JsonProperty("vert_accel")]
        public float VertAccel { get; set; }

        // ---- Attitude ----
        [JsonProperty("yaw")]
        public float Yaw { get; set; }

        [JsonProperty("pitch")]
        public float Pitch { get; set; }

        [JsonProperty("roll")]
        public float Roll { get; set; }

        /// <summary>
        /// The rates are rounded but not converted to degrees, so they stay in the sim's own units.
        /// </summary>
        [JsonProperty("yaw_rate")]
        public float YawRate { get; set; }

        [JsonProperty("pitch_rate")]
        public float PitchRate { get; set; }

        [JsonProperty("roll_rate")]
        public float RollRate { get; set; }

        [JsonProperty("velocity_x")]
        public float VelocityX { get; set; }

        [JsonProperty("velocity_y")]
        public float VelocityY { get; set; }

        [JsonProperty("velocity_z")]
        public float VelocityZ { get; set; }

        // ---- Fuel ----
        [JsonProperty("fuel_level")]
        public float FuelLevel { get; set; }

        [JsonProperty("fuel_level_pct")]
        public float FuelLevelPct { get; set; }

        [JsonProperty("fuel_press", NullValueHandling = NullValueHandling.Ignore)]
        public float? FuelPress { get; set; }

        // ---- Thermals ----
        [JsonProperty("oil_temp")]
        public float OilTemp { get; set; }

        /// <summary>
        /// Rounded to 1 decimal but not converted, despite the "Psi" name it gets in the builder.
        /// </summary>
        [JsonProperty("oil_press", NullValueHandling = NullValueHandling.Ignore)]
        public float? OilPress { get; set; }

        [JsonProperty("water_temp")]
        public float WaterTemp { get; set; }

        [JsonProperty("air_temp")]
        public float AirTemp { get; set; }

        [JsonProperty("track_temp")]
        public float TrackTemp { get; set; }

        [JsonProperty("voltage", NullValueHandling = NullValueHandling.Ignore)]
        public float? Voltage { get; set; }

        [JsonProperty("alt", NullValueHandling = NullValueHandling.Ignore)]
        public float? Alt { get; set; }

        // ---- Environment ----
        [JsonProperty("relative_humidity", NullValueHandling = NullValueHandling.Ignore)]
        public float? RelativeHumidity { get; set; }

        [JsonProperty("wind_dir", NullValueHandling = NullValueHandling.Ignore)]
        public float? WindDir { get; set; }

        [JsonProperty("wind_vel", NullValueHandling = NullValueHandling.Ignore)]
        public float? WindVel { get; set; }

        // ---- Session flags ----
        [JsonProperty("is_on_track")]
        public bool IsOnTrack { get; set; }

        [JsonProperty("session_state")]
        public int SessionState { get; set; }

        [JsonProperty("session_flags")]
        public int SessionFlags { get; set; }

        // ---- Position ----
        [JsonProperty("p", NullValueHandling = NullValueHandling.Ignore)]
        public int? PlayerCarPosition { get; set; }
    }
}
