/*
 * Produces a synthetic three-lap practice session and sends it down the same path as recorded
 * data. GenerateSnapshots builds the TelemetrySnapshot list. BuildAndUploadAsync writes that list
 * as JSONL through WriteJsonl, has TelemetryJsonBuilder turn the file into session JSON, and
 * uploads the result through BelnoRaWebApi. Every signal derives from the lap fraction and a table
 * of speed keyframes: throttle, brake and longitudinal acceleration come from the slope of the
 * interpolated speed just ahead, and gear and RPM come from speed. Small random noise is added
 * from one seeded generator shared across the loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using SolreLia.Recording;

namespace SolreLia
{
    /// <summary>
    /// Synthesises 3 laps of IR18 Watkins Glen Long telemetry at 10 Hz — one call,
    /// full pipeline: JSONL snapshots → session JSON → upload to the website.
    /// </summary>
    internal static class TrackSynth
    {
        // ── Public API ────────────────────────────────────────────────────────

        /// <summary>Generates 3 laps of synthetic telemetry snapshots.</summary>
        internal static List<TelemetrySnapshot> GenerateSnapshots()
        {
            // Capacity matches the final count of 3 × 1000 = 3000 snapshots. The fixed seed makes
            // the noise and lap variation repeat from call to call; only the timestamps change,
            // since they are anchored to the current time.
            var snaps = new List<TelemetrySnapshot>(LapsToGen * PointsPerLap);
            var rng   = new Random(42);

            var lapVar = new float[LapsToGen];
            // Each lap gets a pace factor in [0.9, 1.1) that scales both its duration and its
            // speeds.
            for (int i = 0; i < LapsToGen; i++) lapVar[i] = 0.9f + (float)(rng.NextDouble() * 0.2);

            var lapStart = new float[LapsToGen];
            // Lap start times accumulate. With factors 1.0 and 1.05, the second lap starts at 100
            // s and the third at 205 s.
            for (int i = 0; i < LapsToGen; i++) lapStart[i] = i == 0 ? 0f : lapStart[i - 1] + LapTimeSec * lapVar[i - 1];
            float totalSessionSec = lapStart[LapsToGen - 1] + LapTimeSec * lapVar[LapsToGen - 1];
            // The session is placed so that its last sample ends at about the current UTC time.
            var   sessionStart    = DateTime.UtcNow.AddSeconds(-totalSessionSec);

            for (int lapIdx = 0; lapIdx < LapsToGen; lapIdx++)
            {
                // Laps are numbered from 2, so the three laps are 2, 3 and 4. The fuel formula
                // below subtracts this offset.
                int   lap     = lapIdx + 2;
                // With a pace factor of 1.0, the step is 100 / 1000 = 0.1 s, giving 10 Hz. Slower
                // laps get proportionally longer steps.
                float dt      = LapTimeSec * lapVar[lapIdx] / PointsPerLap;
                for (int pt = 0; pt < PointsPerLap; pt++)
                {
                    // pct runs from 0 to 0.999 and never reaches 1, so each lap holds exactly
                    // PointsPerLap samples without repeating the start/finish point.
                    float pct = pt / (float)PointsPerLap;
                    float t   = pt * dt;
                    float sessT = lapStart[lapIdx] + t;

                    // The speed is the keyframe speed scaled by the lap factor, plus ±1.5 mph of
                    // noise, floored at 30 mph.
                    float speedMph  = LerpSpeed(pct) * lapVar[lapIdx] + (float)(rng.NextDouble() * 3 - 1.5);
                    speedMph        = Math.Max(30f, speedMph);
                    float latG      = GetLatAccelG(pct, speedMph, rng);
                    float longG     = GetLongAccelG(pct, rng);
                    int   gear      = GetGear(speedMph);
                    // RPM noise is ±75. The snapshot clamps RPM to 3000–11000, but
                    // ShiftIndicatorPct tests this unclamped value against 9500.
                    float rpm       = GetRPM(speedMph, gear) + (float)(rng.NextDouble() * 150 - 75);
                    float yaw       = (float)(pct * 2 * Math.PI);
                    // Fuel starts at 22 on lap 2 and drops 1.2 per lap plus 0.0004 per sample. For
                    // example, lap 3 at point 500 gives 22 − 1.2 − 0.2 = 20.6, and FuelLevelPct =
                    // 20.6 / 25 = 0.824.
                    float fuel      = Math.Max(0f, 22f - (lap - 2) * 1.2f - pt * 0.0004f);

                    // Speed in m/s is mph / 2.23694, and accelerations are g × 9.80665. The X and
                    // Y velocity components follow yaw, which makes one full turn per lap.
                    snaps.Add(new TelemetrySnapshot
                    {
                        Timestamp         = sessionStart.AddSeconds(sessT),
                        SpeedMps          = speedMph / 2.23694f,
                        SpeedMph          = speedMph,
                        LapDistPct        = pct,
                        Lap               = lap,
                        SessionTime       = sessT,
                        SessionTimeRemain = totalSessionSec - sessT,
                        RPM               = Math.Min(11000f, Math.Max(3000f, rpm)),
                        Gear              = gear,
                        ShiftIndicatorPct = rpm > 9500f ? 1f : 0f,
                        Throttle          = GetThrottle(pct),
                        Brake             = GetBrake(pct),
                        Clutch            = 0f,
                        SteeringWheelAngle = latG * -0.12f,
                        LatAccel          = latG * 9.80665f,
                        LongAccel         = longG * 9.80665f,
                        VertAccel         = 9.80665f + (float)(rng.NextDouble() * 0.3 - 0.15),
                        Yaw               = yaw,
                        Pitch             = (float)(rng.NextDouble() * 0.015 - 0.0075),
                        Roll              = latG * -0.008f,
                        YawRate           = latG * (speedMph / 2.23694f) / 10f,
                        PitchRate         = longG * 0.05f,
                        RollRate          = (float)(rng.NextDouble() * 0.03 - 0.015),
                        VelocityX         = speedMph / 2.23694f * (float)Math.Cos(yaw),
                        VelocityY         = speedMph / 2.23694f * (float)Math.Sin(yaw),
                        VelocityZ         = 0f,
                        FuelLevel         = fuel,
                        FuelLevelPct      = fuel / 25f,
                        OilTemp           = 95f  + (float)(rng.NextDouble() * 5),
                        WaterTemp         = 87f  + (float)(rng.NextDouble() * 4),
                        AirTemp           = 22f,
                        TrackTemp         = 35f,
                        IsOnTrack         = true,
                        SessionState      = 4,
                        SessionFlags      = 0,
                        OilPress          = 54f  + (float)(rng.NextDouble() * 6),
                        FuelPress         = 42f  + (float)(rng.NextDouble() * 3),
                        Voltage           = 13.4f + (float)(rng.NextDouble() * 0.3),
                        Alt               = 201f  + (float)(rng.NextDouble() * 5 - 2.5),
                        BrakeRaw          = GetBrake(pct),
                        ThrottleRaw       = GetThrottle(pct),
                        ClutchRaw         = 0f,
                        RelativeHumidity  = 55f + (float)(rng.NextDouble() * 10),
                        WindDir           = 180f,
                        WindVel           = 3.5f + (float)(rng.NextDouble() * 1),
                        PlayerCarPosition = 1
                    });
                }
            }
            return snaps;
        }

        /// <summary>
        /// Writes snapshots as JSONL, builds the session JSON, uploads it.
        /// Returns (Success, StatusMessage, RequiresReAuth).
        /// </summary>
        internal static async Task<(bool Success, string Msg, bool ReAuth)> BuildAndUploadAsync(
            List<TelemetrySnapshot>            snapshots,
            TelemetryJsonBuilder.SessionMeta   meta,
            AppConfig                          config)
        {
            // Creates the telemetry directory if needed, before the JSONL file is written into it.
            Directory.CreateDirectory(config.TelemetryDirectory);

            string ts      = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            // meta.TrackName must be non-null because it is dereferenced here, and snapshots must
            // be non-empty because snapshots[0] is read below.
            string trkSafe = meta.TrackName.Replace(' ', '_');
            string srcName = $"{trkSafe}_{meta.SessionType}_{ts}_synth.jsonl";
            string srcPath = Path.Combine(config.TelemetryDirectory, srcName);

            // meta is completed before the build because BuildAndWrite reads it. The driver name
            // falls back to the e-mail when no display name is set.
            meta.DriverName    = string.IsNullOrEmpty(config.DisplayName) ? config.Email : config.DisplayName;
            meta.DriverEmail   = config.Email;
            meta.StartTimeUtc  = snapshots[0].Timestamp;
            meta.SourceFile    = srcName;

            WriteJsonl(snapshots, srcPath);

            string jsonPath = TelemetryJsonBuilder.BuildAndWrite(srcPath, meta);
            // An empty path from BuildAndWrite is treated as a failure, and nothing is uploaded.
            if (string.IsNullOrEmpty(jsonPath))
                return (false, "TrackSynth: failed to build session JSON.", false);

            var (ok, msg, reAuth, httpCode) = await BelnoRaWebApi.UploadWithAuthAsync(
                jsonPath, config.Email, config.Password);

            // Only failures that got an HTTP response (status not 0) are marked in
            // SessionUploadQueue; local and network errors are not. A 409 already counts as
            // success upstream.
            if (!ok && httpCode != 0)
                SessionUploadQueue.MarkFailed(jsonPath);

            // ReAuth is forced to false on success; on failure it is passed through from the
            // upload.
            return ok ? (true, msg, false) : (false, msg, reAuth);
        }

        /// <summary>Serialises snapshots as newline-delimited JSON.</summary>
        internal static void WriteJsonl(List<TelemetrySnapshot> snapshots, string path)
        {
            // Null properties are omitted, and each snapshot becomes one line. The file is written
            // as UTF-8 without a byte-order mark, and append false overwrites any existing file.
            var settings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };
            using (var writer = new StreamWriter(path, append: false, encoding: new System.Text.UTF8Encoding(false)))
            {
                foreach (var s in snapshots)
                    writer.WriteLine(JsonConvert.SerializeObject(s, Formatting.None, settings));
            }
            DebugLog.Info("TrackSynth: JSONL written — " + Path.GetFileName(path));
        }

        // ── Constants ─────────────────────────────────────────────────────────

        private const string SynthTrack   = "Watkins Glen Long";
        private const string SynthSession = "Practice";
        private const string SynthCar     = "Dallara IR18";
        private const int    LapsToGen    = 3;
        private const int    PointsPerLap = 1000;
        /// <summary>
        /// SampleStep serves only as a lap-fraction lookahead scale in the helpers below. The
        /// actual sample interval comes from LapTimeSec and PointsPerLap.
        /// </summary>
        private const float  SampleStep   = 0.1f;
        private const float  LapTimeSec   = 100f;

        // ── Speed keyframes (pct, mph) ───────────────────────────────────────
        private static readonly (float pct, float mph)[] SpeedKF =
        {
            (0.00f, 158), (0.08f, 174), (0.10f,  88),
            (0.14f, 108), (0.21f, 152), (0.26f,  73),
            (0.31f,  92), (0.36f, 128), (0.42f, 112),
            (0.48f, 132), (0.54f,  80), (0.58f, 108),
            (0.63f, 152), (0.71f, 176), (0.76f,  85),
            (0.82f,  98), (0.88f,  75), (0.93f, 122),
            (0.97f, 148), (1.00f, 158)
        };

        // ── Signal generation helpers ────────────────────────────────────────
        private static float LerpSpeed(float pct)
        {
            // Keyframes must stay sorted by pct from 0 to 1. The first segment whose bounds
            // contain pct wins, so the exact keyframe speed is returned at each keyframe's pct.
            // Example: pct 0.09 lies between (0.08, 174) and (0.10, 88), so t = 0.5 and the speed
            // is 131 mph.
            for (int i = 0; i < SpeedKF.Length - 1; i++)
            {
                if (pct >= SpeedKF[i].pct && pct <= SpeedKF[i + 1].pct)
                {
                    float t = (pct - SpeedKF[i].pct) / (SpeedKF[i + 1].pct - SpeedKF[i].pct);
                    return SpeedKF[i].mph + t * (SpeedKF[i + 1].mph - SpeedKF[i].mph);
                }
            }
            // Reached only for pct outside [0, 1], where the last keyframe speed is returned.
            return SpeedKF[SpeedKF.Length - 1].mph;
        }

        private static float GetThrottle(float pct)
        {
            float cur    = LerpSpeed(pct);
            // Looks 0.008 of a lap ahead. At pct 0 the speed rises 1.6 mph over that span, so
            // throttle is 1.6 / 8 = 0.2. Flat or falling speed gives zero throttle.
            float next   = LerpSpeed(Math.Min(1f, pct + SampleStep * 0.08f));
            float accel  = next - cur;
            if (accel <= 0) return 0f;
            return Math.Min(1f, accel / 8f);
        }

        private static float GetBrake(float pct)
        {
            float cur  = LerpSpeed(pct);
            float next = LerpSpeed(Math.Min(1f, pct + SampleStep * 0.08f));
            float decel = cur - next;
            // Drops of up to 3 mph give no brake. At pct 0.08 the speed falls 34.4 mph over the
            // lookahead, and 34.4 / 25 clamps to full brake, 1.0.
            if (decel <= 3) return 0f;
            return Math.Min(1f, decel / 25f);
        }

        private static float GetLatAccelG(float pct, float speedMph, Random rng)
        {
            // The amplitude shrinks linearly with speed and vanishes from 178 mph up, while the
            // sine makes 5.5 cycles per lap. At 89 mph the peak is 0.5 × 3.8 = 1.9 g, plus ±0.1 g
            // of noise.
            float sens = Math.Max(0f, 1f - speedMph / 178f);
            return (float)Math.Sin(pct * 2 * Math.PI * 5.5) * sens * 3.8f
                 + (float)(rng.NextDouble() * 0.2 - 0.1);
        }

        private static float GetLongAccelG(float pct, Random rng)
        {
            // Uses a shorter 0.005-lap lookahead. The speed change scaled by 15/178 is clamped to
            // −5.5..1.5 g before noise is added. At pct 0, a 1 mph rise gives about 0.084 g.
            float dSpeed = (LerpSpeed(Math.Min(1f, pct + SampleStep * 0.05f))
                          - LerpSpeed(pct)) / 178f * 15f;
            return Math.Max(-5.5f, Math.Min(1.5f, dSpeed))
                 + (float)(rng.NextDouble() * 0.3 - 0.15);
        }

        private static int GetGear(float speedMph)
        {
            // Thresholds are exclusive upper bounds, so exactly 45 mph is third gear. Because the
            // caller floors speed at 30 mph, gear 2 covers 30–45 mph.
            if (speedMph <   45) return 2;
            if (speedMph <   72) return 3;
            if (speedMph <   98) return 4;
            if (speedMph <  128) return 5;
            if (speedMph <  155) return 6;
            return 7;
        }

        private static float GetRPM(float speedMph, int gear)
        {
            // Indexed by gear; GetGear only returns 2 to 7, so the zero entries at 0 and 1 are not
            // reached from it. Example: 100 mph in fifth gives 44 × 100 = 4400 rpm.
            float[] rpmPerMph = { 0, 0, 92, 72, 57, 44, 34, 27 };
            // The clamp keeps any gear value inside the array bounds.
            int g = Math.Max(0, Math.Min(7, gear));
            return speedMph * rpmPerMph[g];
        }

        /// <summary>
        /// Scrambles each letter of a string using its own hash as the seed.
        /// Used when uploading synth data to avoid polluting real track records.
        /// </summary>
        internal static string ScrambleTrackName(string name)
        {
            // A Fisher–Yates shuffle: only the order of the characters changes, never the
            // characters themselves. An empty or one-character string comes back unchanged.
            var chars = name.ToCharArray();
            var rng   = new Random(name.GetHashCode());
            for (int i = chars.Length - 1; i > 0; i--)
            {
                int j = rng.Next(i + 1);
                (chars[i], chars[j]) = (chars[j], chars[i]);
            }
            return new string(chars);
        }
    }
}
