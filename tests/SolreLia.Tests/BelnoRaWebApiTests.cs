using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolreLia.Recording;
using Xunit;

namespace SolreLia.Tests
{
    public class BelnoRaWebApiTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "solrelia-api-" + Guid.NewGuid().ToString("N"));

        public BelnoRaWebApiTests() => Directory.CreateDirectory(_dir);
        public void Dispose() => Directory.Delete(_dir, true);

        [Fact]
        public void LoginSucceedsOrGivesTheServersMessage()
        {
            // The server accepts this pair and answers with the uid and display name checked
            // below.
            var (ok, _, result) = BelnoRaWebApi.LoginAsync("driver@example.com", "letmein").Result;
            Assert.True(ok);
            Assert.Equal("u-1001", result.Uid);
            Assert.Equal("Test Driver", result.DisplayName);

            // On a refused sign-in the server's message comes back as it is and the result is
            // null.
            var (bad, message, none) = BelnoRaWebApi.LoginAsync("driver@example.com", "wrong").Result;
            Assert.False(bad);
            Assert.Equal("Invalid email or password.", message);
            Assert.Null(none);
        }

        [Fact]
        public void WithoutServerLoginIsAConnectionErrorAndUploadGivesCodeZero()
        {
            string session = BuildSession("Nowhere");
            // Values go into and out of the delegate only through AppDomain data: "session"
            // carries the path in, and "result" carries the outcome out.
            var message = (string)StandIn.WithoutServer(() => AppDomain.CurrentDomain.SetData("result",
                BelnoRaWebApi.LoginAsync("driver@example.com", "letmein").Result.Message));
            Assert.StartsWith("Connection error", message);

            AppDomain.CurrentDomain.SetData("session", session);
            var code = (int)StandIn.WithoutServer(() => AppDomain.CurrentDomain.SetData("result",
                BelnoRaWebApi.UploadSessionAsync((string)AppDomain.CurrentDomain.GetData("session")).Result.HttpStatusCode));
            // With no server there is no HTTP answer, so the status code is 0.
            Assert.Equal(0, code);
        }

        [Fact]
        public void UploadStoresOnceThenCountsConflictAsDone()
        {
            // A unique track name lets the single-copy check below find only this upload.
            string track = "Upload Ring " + Guid.NewGuid().ToString("N");
            string path = BuildSession(track);

            var first = BelnoRaWebApi.UploadSessionAsync(path).Result;
            var second = BelnoRaWebApi.UploadSessionAsync(path).Result;

            Assert.True(first.Success);
            Assert.Equal(201, first.HttpStatusCode);
            Assert.True(second.Success);
            // A second upload of the same session gets 409, and that still counts as success.
            Assert.Equal(409, second.HttpStatusCode);
            Assert.Single(StandIn.Sessions, f => (string)JObject.Parse(File.ReadAllText(f))["track"] == track);
        }

        [Fact]
        public void RejectedApiKeyAsksForSignIn()
        {
            string path = BuildSession("Key Ring");
            // The server now expects a key other than the one the client sends, so it answers 401.
            using (StandIn.Override("api-key.txt", "another-key"))
            {
                var result = BelnoRaWebApi.UploadSessionAsync(path).Result;
                Assert.False(result.Success);
                Assert.True(result.RequiresReAuth);
                Assert.Equal(401, result.HttpStatusCode);
            }
        }

        [Fact]
        public void ClassifySendsTheFirstTwentySecondsOfValidSamples()
        {
            // Only on-track, moving samples with a position count. The window starts at the first
            // of them (35 s) and spans 20 s, so 55 is kept and 55.5 is dropped.
            string jsonl = WriteForzaJsonl(
                Sample(30f, -2000, 1200, onTrack: false),   // in the pits: dropped
                Sample(32f, -2000, 1200, speed: 0.5f),      // standing: dropped
                Sample(33f, null, null),                    // no position: dropped
                Sample(35f, 1490, -790),
                Sample(55f, 1400, -700),
                Sample(55.5f, 0, 0));                       // past the window

            var result = BelnoRaWebApi.ClassifyForzaTrackAsync(jsonl).Result;

            Assert.True(result.Success);
            Assert.Equal("Silverstone", result.TrackName);
            // The server keeps the body of the last classify request in this file.
            var sent = JObject.Parse(File.ReadAllText(Path.Combine(StandIn.DataDir, "classify-last.json")));
            Assert.Equal(new[] { 35.0, 55.0 }, sent["samples"].Select(s => (double)s["t"]));
            Assert.Equal("Forza", (string)sent["game"]);
        }

        [Fact]
        public void ClassifyRetriesServerErrorsButNotMissingSamples()
        {
            // With no valid samples there is nothing to send, so retrying would not help.
            var none = BelnoRaWebApi.ClassifyForzaTrackAsync(WriteForzaJsonl(Sample(1f, 0, 0, onTrack: false))).Result;
            Assert.False(none.Success);
            Assert.False(none.ShouldRetry);

            // An empty track list makes the server answer 503, which is worth a retry.
            using (StandIn.Override("tracks.json", "[]"))
            {
                var failed = BelnoRaWebApi.ClassifyForzaTrackAsync(WriteForzaJsonl(Sample(1f, 0, 0))).Result;
                Assert.False(failed.Success);
                Assert.True(failed.ShouldRetry);
                Assert.Equal(503, failed.StatusCode);
            }
        }

        private string BuildSession(string track)
        {
            string jsonl = Path.Combine(_dir, Guid.NewGuid().ToString("N") + ".jsonl");
            // One readable frame is enough for BuildAndWrite to produce a session file.
            File.WriteAllText(jsonl, JsonConvert.SerializeObject(new TelemetrySnapshot { Lap = 2, SessionTime = 1f, SpeedMph = 90f }));
            return TelemetryJsonBuilder.BuildAndWrite(jsonl, new TelemetryJsonBuilder.SessionMeta
            {
                TrackName = track, SessionType = "Practice", DeviceType = "F1",
                DriverEmail = "driver@example.com", StartTimeUtc = DateTime.UtcNow
            });
        }

        private static TelemetrySnapshot Sample(float t, float? x, float? z, bool onTrack = true, float speed = 30f) =>
            new TelemetrySnapshot
            {
                SessionTime = t, Lap = 1, IsOnTrack = onTrack, SpeedMps = speed,
                PositionX = x, PositionY = x.HasValue ? 5f : (float?)null, PositionZ = z, Distance = t * 30f, CarOrdinal = 42
            };

        private string WriteForzaJsonl(params TelemetrySnapshot[] samples)
        {
            string path = Path.Combine(_dir, Guid.NewGuid().ToString("N") + ".jsonl");
            TrackSynth.WriteJsonl(samples.ToList(), path);
            return path;
        }
    }
}
