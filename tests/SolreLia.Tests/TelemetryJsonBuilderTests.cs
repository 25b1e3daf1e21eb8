using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolreLia.Recording;
using Xunit;

namespace SolreLia.Tests
{
    public class TelemetryJsonBuilderTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "solrelia-json-" + Guid.NewGuid().ToString("N"));

        public TelemetryJsonBuilderTests() => Directory.CreateDirectory(_dir);
        public void Dispose() => Directory.Delete(_dir, true);

        private string WriteJsonl(params string[] lines)
        {
            // The output takes the same path with a .json extension.
            string path = Path.Combine(_dir, "Track_Race_20260516_210000.jsonl");
            File.WriteAllLines(path, lines);
            return path;
        }

        private static string Frame(int lap, float time, float yaw = 0f) =>
            JsonConvert.SerializeObject(new TelemetrySnapshot { Lap = lap, SessionTime = time, Yaw = yaw, SpeedMph = 100f, IsOnTrack = true });

        [Fact]
        public void BuildsSessionJsonFromTwoLapsAndDeletesJsonl()
        {
            // The frames are out of order, and the malformed and blank lines are skipped.
            string jsonl = WriteJsonl(
                Frame(3, 20.0f), Frame(2, 10.0f, -0.5f), "{not json", "", Frame(2, 10.5f), Frame(3, 21.25f));
            var meta = new TelemetryJsonBuilder.SessionMeta
            {
                TrackName = "Road America", SessionType = "Qualifying", DeviceType = "LMU", CarName = "Car",
                DriverEmail = "a@b.c", Skies = "Clear", AirTempC = 22.2, WindVelMps = 2.5, HumidityPct = 55,
                StartTimeUtc = new DateTime(2026, 5, 16, 21, 0, 0, DateTimeKind.Utc)
            };

            string jsonPath = TelemetryJsonBuilder.BuildAndWrite(jsonl, meta);

            Assert.Equal(Path.ChangeExtension(jsonl, ".json"), jsonPath);
            Assert.False(File.Exists(jsonl));
            var o = JObject.Parse(File.ReadAllText(jsonPath));
            Assert.Equal("Road America", (string)o["track"]);
            // The start time is written as yyyyMMdd-HHmmss from the UTC start time.
            Assert.Equal("20260516-210000", (string)o["start_time"]);
            Assert.Equal("Qualifying", (string)o["session_type"]);
            Assert.Equal("LMU", (string)o["device_type"]);
            Assert.Equal("a@b.c", (string)o["driver_email"]);
            // 22.2 °C is 71.96 °F, rounded to 72. 2.5 m/s is 5.59 mph, rounded to 5.6.
            Assert.Equal(72, (int)o["weather_conditions"]["temperature"]);
            Assert.Equal(5.6, (double)o["weather_conditions"]["wind_speed"]);
            var samples = (JArray)o["samples"];
            Assert.Equal(4, samples.Count);
            // Chronological order, lap time counted from each lap's own first frame.
            Assert.Equal(new[] { 2, 2, 3, 3 }, samples.Select(s => (int)s["lap"]));
            // Lap 2 starts at 10.0 s, so 10.5 s gives 500 ms. Lap 3 starts at 20.0 s, so 21.25 s
            // gives 1250 ms.
            Assert.Equal(new[] { 0, 500, 0, 1250 }, samples.Select(s => (int)s["lap_time"]));
            // A yaw of -0.5 rad is -28.6°, which wraps into 0–360 as 331.4.
            Assert.Equal(331.4, (double)samples[0]["heading"]);
            Assert.Equal(0.0, (double)samples[1]["heading"]);
        }

        [Fact]
        public void BlankSessionTypeAndMissingDeviceTypeGetDefaults()
        {
            string jsonl = WriteJsonl(Frame(2, 1f));
            var meta = new TelemetryJsonBuilder.SessionMeta { TrackName = "T", SessionType = "  " };

            var o = JObject.Parse(File.ReadAllText(TelemetryJsonBuilder.BuildAndWrite(jsonl, meta)));

            // A session type made only of whitespace counts as blank.
            Assert.Equal("Race", (string)o["session_type"]);
            Assert.Equal("iRacing", (string)o["device_type"]);
        }

        [Fact]
        public void OnlyMalformedLinesGiveNoOutputAndKeepJsonl()
        {
            string jsonl = WriteJsonl("{oops", "[1,2");

            // With nothing valid to build from, no file is written and the JSONL is left in place.
            Assert.Null(TelemetryJsonBuilder.BuildAndWrite(jsonl, new TelemetryJsonBuilder.SessionMeta { TrackName = "T" }));
            Assert.True(File.Exists(jsonl));
        }

        [Theory]
        [InlineData("Clear", 0, "clear", "Clear")]
        [InlineData("Partly Cloudy", 2, "partly_cloudy", "Partly Cloudy")]
        [InlineData("Mostly Cloudy", 3, "partly_cloudy", "Mostly Cloudy")]
        [InlineData("Overcast", 3, "partly_cloudy", "Overcast")]
        [InlineData("Dynamic", 0, "clear", "Dynamic")]
        [InlineData("", 0, "clear", "Clear")]
        public void SkiesMapToWeatherCode(string skies, int code, string type, string description)
        {
            string jsonl = WriteJsonl(Frame(2, 1f));
            var meta = new TelemetryJsonBuilder.SessionMeta { TrackName = "T", Skies = skies };

            var w = JObject.Parse(File.ReadAllText(TelemetryJsonBuilder.BuildAndWrite(jsonl, meta)))["weather_conditions"];

            Assert.Equal(code, (int)w["code"]);
            Assert.Equal(type, (string)w["type"]);
            Assert.Equal(description, (string)w["description"]);
        }
    }
}
