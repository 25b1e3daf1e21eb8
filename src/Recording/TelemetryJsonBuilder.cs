using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace SolreLia.Recording
{
    /// <summary>
    /// Converts a raw JSONL telemetry recording into the BelnoRa telemetry library JSON format.
    ///
    /// Output format (one file per session):
    /// <code>
    /// {
    ///   "track": "...", "lat": 0.0, "lon": 0.0,
    ///   "start_time": "20260516-210000", "session_type": "Race", "device_type": "iRacing",
    ///   "driver_email": "...", "weather": { "time": "..." },
    ///   "car": { "ordinal": "", "name": "...", "class": "" },
    ///   "weather_conditions": { "temperature": 72, "humidity": 45, "code": 0, "wind_speed": 2.5, ... },
    ///   "samples": [ { "lap": 10, "time": 0.0, ... } ]
    /// }
    /// </code>
    /// </summary>
    internal static class TelemetryJsonBuilder
    {
        // ----------------------------------------------------------------
        // Public entry point
        // ----------------------------------------------------------------

        /// <summary>
        /// Convert the JSONL file at <paramref name="jsonlPath"/> into a .json telemetry library file
        /// in the same directory, then delete the .jsonl on success.
        /// </summary>
        public static string BuildAndWrite(string jsonlPath, SessionMeta meta)
        {
            try
            {
                if (!File.Exists(jsonlPath))
                {
                    DebugLog.Warning($"TelemetryJsonBuilder: source file not found: {jsonlPath}");
                    return null;
                }

                var snapshots = ReadSnapshots(jsonlPath);
                // An empty file or one with only malformed lines gives no output.
                if (snapshots.Count == 0)
                {
                    DebugLog.Warning("TelemetryJsonBuilder: no valid frames in recording");
                    return null;
                }

                var output = BuildSessionObject(snapshots, meta);
                var json   = JsonConvert.SerializeObject(output, Formatting.Indented);

                // Same directory and base name: "X_Race_20260516_210000.jsonl" becomes
                // "X_Race_20260516_210000.json".
                string jsonPath = Path.ChangeExtension(jsonlPath, ".json");
                // An existing .json of the same name is overwritten.
                File.WriteAllText(jsonPath, json);

                DebugLog.Info($"Session JSON written: {Path.GetFileName(jsonPath)} ({snapshots.Count} frames)");

                // Delete the raw .jsonl now that we have the .json
                try { File.Delete(jsonlPath); }
                catch (Exception ex) { DebugLog.Warning($"Could not delete JSONL: {ex.Message}"); }

                return jsonPath;
            }
            catch (Exception ex)
            {
                DebugLog.Exception("TelemetryJsonBuilder.BuildAndWrite", ex);
                return null;
            }
        }

        /// <summary>Parse all well-formed snapshots from a JSONL file.</summary>
        internal static List<TelemetrySnapshot> ReadSnapshots(string jsonlPath)
        {
            var snapshots = new List<TelemetrySnapshot>();
            using (var reader = new StreamReader(jsonlPath))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (string.IsNullOrEmpty(line)) continue;
                    try
                    {
                        var s = JsonConvert.DeserializeObject<TelemetrySnapshot>(line);
                        if (s != null) snapshots.Add(s);
                    }
                    catch { /* skip malformed lines */ }
                }
            }
            return snapshots;
        }

        // ----------------------------------------------------------------
        // Session metadata passed in by SimRecordingService
        // ----------------------------------------------------------------

        public struct SessionMeta
        {
            public string   TrackName;
            public double   TrackLat;
            public double   TrackLon;
            public string   SessionType;
            public string   CarName;
            public string   CarClass;
            public string   DriverName;
            public string   DriverEmail;
            public string   WeatherType;
            public string   Skies;         // e.g. "Partly Cloudy"
            public double   AirTempC;
            public double   WindVelMps;
            public int      HumidityPct;   // 0–100
            public DateTime StartTimeUtc;
            public string   SourceFile;    // original .jsonl filename
            public string   DeviceType;    // e.g. "iRacing", "Forza"
        }

        // ----------------------------------------------------------------
        // Build the final session object
        // ----------------------------------------------------------------

        private static object BuildSessionObject(List<TelemetrySnapshot> snapshots, SessionMeta meta)
        {
            // Built from the UTC start, unlike the local time in the recording's file name.
            string startTime = meta.StartTimeUtc.ToString("yyyyMMdd-HHmmss");

            // Lap start session times derived from SessionTime at first frame of each lap
            var lapStartSessionTime = snapshots
                .GroupBy(s => s.Lap)
                .OrderBy(g => g.Key)
                .ToDictionary(g => g.Key, g => g.Min(s => s.SessionTime));

            var samples = new List<object>();

            // Sort by SessionTime so samples are chronologically ordered across laps.
            foreach (var s in snapshots.OrderBy(s => s.SessionTime))
            {
                // Every lap number in the snapshots has a key here, so the lookup cannot miss.
                float lapStart = lapStartSessionTime[s.Lap];
                // Time since the lap's first recorded frame in ms; 121.0 − 120.5 gives 500. A lap
                // joined partway through starts at 0 from the first recorded frame, not the real
                // lap start.
                int   tMs      = (int)Math.Round((s.SessionTime - lapStart) * 1000.0);
                samples.Add(ToSample(s, tMs));
            }

            // Blank session types default to "Race" and missing device types to "iRacing" in the
            // output.
            var sessionType = string.IsNullOrWhiteSpace(meta.SessionType) ? "Race" : meta.SessionType;
            var deviceType  = string.IsNullOrEmpty(meta.DeviceType) ? "iRacing" : meta.DeviceType;

            return new
            {
                track        = meta.TrackName,
                lat          = meta.TrackLat,
                lon          = meta.TrackLon,
                start_time   = startTime,
                session_type = sessionType,
                device_type  = deviceType,
                driver_email = meta.DriverEmail,
                weather      = new { time = meta.StartTimeUtc.ToString("O") },
                car          = new { ordinal = "", name = meta.CarName, @class = meta.CarClass ?? "" },
                weather_conditions = MapWeather(meta),
                samples      = samples
            };
        }

        private static object MapWeather(SessionMeta meta)
        {
            // Map iRacing "Skies" string → display type + description
            string sky = (meta.Skies ?? "").Trim();
            string skyLower = sky.ToLowerInvariant();

            int    code;
            string type;
            string description;

            // Checked in order and by substring, so "Partly Cloudy" matches "partly" before any
            // later test; anything unmatched keeps its own text with code 0.
            if      (skyLower.Contains("clear"))    { code = 0; type = "clear";        description = "Clear"; }
            else if (skyLower.Contains("partly"))   { code = 2; type = "partly_cloudy"; description = "Partly Cloudy"; }
            else if (skyLower.Contains("mostly"))   { code = 3; type = "partly_cloudy"; description = "Mostly Cloudy"; }
            else if (skyLower.Contains("overcast")) { code = 3; type = "partly_cloudy"; description = "Overcast"; }
            else                                    { code = 0; type = "clear";        description = string.IsNullOrEmpty(sky) ? "Clear" : sky; }

            // 20 °C gives 68 °F; 22.2 °C gives 71.96, which rounds to 72.
            int    tempF       = (int)Math.Round(meta.AirTempC * 9.0 / 5.0 + 32.0);
            // Metres per second to miles per hour; 2.5 m/s gives 5.59235, which rounds to 5.6.
            double windMph     = Math.Round(meta.WindVelMps * 2.23694, 1);

            return new
            {
                temperature      = tempF,
                humidity         = meta.HumidityPct,
                code             = code,
                wind_speed       = windMph,
                type             = type,
                description      = description,
            };
        }

        private static object ToSample(TelemetrySnapshot s, int lapMs)
        {
            // Unit conversions: SI → imperial / display-friendly
            const double standardGravity = 9.80665;
            const double radToDeg        = 57.2957795;
            const double cToF            = 1.8;

            double t          = Math.Round(s.SessionTime, 1);
            // A missing latitude or longitude is written as 0.0, not left out like the other
            // nullable fields.
            double lat        = s.Lat.HasValue ? Math.Round(s.Lat.Value, 6) : 0.0;
            double lon        = s.Lon.HasValue ? Math.Round(s.Lon.Value, 6) : 0.0;
            double speed      = Math.Round(s.SpeedMph, 1);
            double latAcc     = Math.Round(s.LatAccel  / standardGravity, 3);
            double lonAcc     = Math.Round(s.LongAccel / standardGravity, 3);
            // These fields are always written as 0.
            int    deltaToSB  = 0;
            int    deltaToPB  = 0;
            int    sessionPos = 0;
            int    lapNum     = 0;
            int    lapsRemain = 0;
            // Truncated toward zero, not rounded: 6999.9 gives 6999.
            int    rpm        = (int)s.RPM;
            double throttle  = Math.Round(s.Throttle * 100.0, 1);
            double brake     = Math.Round(s.Brake * 100.0, 1);
            double clutch    = Math.Round(s.Clutch * 100.0, 1);
            double steering  = Math.Round(s.SteeringWheelAngle * radToDeg, 2);
            double speedMs   = Math.Round(s.SpeedMps, 2);
            double pctBehind = Math.Round(s.LapDistPct * 100.0, 2);
            double vertAcc   = Math.Round(s.VertAccel / standardGravity, 3);
            // Both modulos keep negative angles in range: −0.5 rad is −28.6°, which becomes
            // 331.4°.
            double heading   = Math.Round(((s.Yaw * radToDeg) % 360.0 + 360.0) % 360.0, 1);
            double pitch     = Math.Round(s.Pitch * radToDeg, 2);
            double roll      = Math.Round(s.Roll * radToDeg, 2);
            double pitchRate = Math.Round(s.PitchRate, 3);
            double rollRate  = Math.Round(s.RollRate, 3);
            double yawRate   = Math.Round(s.YawRate, 3);
            double velocityX = Math.Round(s.VelocityX, 3);
            double velocityY = Math.Round(s.VelocityY, 3);
            double velocityZ = Math.Round(s.VelocityZ, 3);
            double fuelLevel = Math.Round(s.FuelLevel, 2);
            double fuelLevelPct = Math.Round(s.FuelLevelPct, 3);
            // 90 °C gives 194.0 °F.
            double oilTempF  = Math.Round(s.OilTemp  * cToF + 32.0, 1);
            double waterTempF= Math.Round(s.WaterTemp * cToF + 32.0, 1);
            double airTempF  = Math.Round(s.AirTemp   * cToF + 32.0, 1);
            double trackTempF= Math.Round(s.TrackTemp * cToF + 32.0, 1);
            // Null stays null, which the serializer writes out as an explicit null field in the
            // JSON.
            double? oilPressPsi  = s.OilPress  is float vop ? (double?)Math.Round(vop, 1) : null;
            double? fuelPressPsi = s.FuelPress is float vfp ? (double?)Math.Round(vfp, 1) : null;
            double? voltage      = s.Voltage   is float vv  ? (double?)Math.Round(vv,  1) : null;
            double? alt          = s.Alt       is float va  ? (double?)Math.Round(va,  1) : null;

            double  shiftIndicatorPct   = Math.Round(s.ShiftIndicatorPct, 2);
            double  sessionTimeRemain   = Math.Round(s.SessionTimeRemain, 1);
            double? positionX           = s.PositionX is float vpx ? (double?)Math.Round(vpx, 3) : null;
            double? positionY           = s.PositionY is float vpy ? (double?)Math.Round(vpy, 3) : null;
            double? positionZ           = s.PositionZ is float vpz ? (double?)Math.Round(vpz, 3) : null;
            double? distance            = s.Distance  is float vds ? (double?)Math.Round(vds, 3) : null;

            return new
            {
                lap                   = s.Lap,
                time                  = t,
                lat                   = lat,
                lon                   = lon,
                speed_mph             = speed,
                lat_acc               = latAcc,
                lon_acc               = lonAcc,
                lap_time              = lapMs,
                delta_to_session_best = deltaToSB,
                delta_to_personal_best = deltaToPB,
                session_position      = sessionPos,
                lap_number            = lapNum,
                laps_remaining        = lapsRemain,
                rpm                   = rpm,
                gear                  = s.Gear,
                throttle              = throttle,
                brake                 = brake,
                clutch                = clutch,
                steering_position     = steering,
                speed_ms              = speedMs,
                pct_behind            = pctBehind,
                vert_acc              = vertAcc,
                heading               = heading,
                pitch                 = pitch,
                roll                  = roll,
                pitch_rate            = pitchRate,
                roll_rate             = rollRate,
                yaw_rate              = yawRate,
                velocity_x            = velocityX,
                velocity_y            = velocityY,
                velocity_z            = velocityZ,
                fuel_level            = fuelLevel,
                fuel_level_pct        = fuelLevelPct,
                oil_temp              = oilTempF,
                water_temp            = waterTempF,
                air_temp              = airTempF,
                track_temp            = trackTempF,
                oil_press             = oilPressPsi,
                fuel_press            = fuelPressPsi,
                voltage               = voltage,
                alt                   = alt,
                shift_indicator_pct   = shiftIndicatorPct,
                session_time_remain   = sessionTimeRemain,
                position_x            = positionX,
                position_y            = positionY,
                position_z            = positionZ,
                distance              = distance,
                car_ordinal           = s.CarOrdinal
            };
        }
    }
}
