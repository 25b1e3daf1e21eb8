using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using SolreLia.Adapters;
using SolreLia.Recording;
using SolreLia.SimStandIn;
using Xunit;

namespace SolreLia.Tests
{
    /// <summary>
    /// Each sim's recording path: the stand-in plays the sample as that sim, the adapter and a
    /// SimRecordingService record it, and the built session is uploaded to the stand-in server.
    /// </summary>
    public class SimRecordingTests : IDisposable
    {
        internal static readonly string SampleFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample-session.json");

        private readonly DateTime _start = DateTime.UtcNow;
        private readonly AppConfig _config = new AppConfig { Email = "driver@example.com" };
        private readonly List<IDisposable> _cleanup = new List<IDisposable>();

        public SimRecordingTests()
        {
            // Each test starts with an empty telemetry folder, so file counts and uploaded checks
            // see only that test's output.
            if (Directory.Exists(_config.TelemetryDirectory))
                Directory.Delete(_config.TelemetryDirectory, true);
            SessionUploadQueue.Initialize(_config.TelemetryDirectory);
        }

        public void Dispose()
        {
            // Reverse order disposes the recorder first, then the adapter, then the sim.
            foreach (var d in Enumerable.Reverse(_cleanup)) d.Dispose();
        }

        /// <summary>Records while the stand-in plays the input; the sim's channel is open before the adapter starts.</summary>
        internal SimRecordingService Play(ISimAdapter adapter, ISim sim, SimInput input)
        {
            var recorder = new SimRecordingService(adapter, _config);
            _cleanup.Add(sim);
            _cleanup.Add(adapter);
            _cleanup.Add(recorder);
            sim.Begin(input.Session);
            recorder.Start();
            Player.Play(sim, input);
            return recorder;
        }

        private JObject UploadedSession(string deviceType)
        {
            // Polls for up to 30 s (300 × 100 ms).
            for (int i = 0; i < 300; i++)
            {
                // Sessions from earlier tests are skipped by write time. The one second of slack
                // keeps a file written right at the start from being missed.
                var found = StandIn.Sessions.Where(f => File.GetLastWriteTimeUtc(f) >= _start.AddSeconds(-1))
                    .Select(f => JObject.Parse(File.ReadAllText(f)))
                    .FirstOrDefault(o => (string)o["device_type"] == deviceType);
                if (found != null) return found;
                Thread.Sleep(100);
            }
            throw new TimeoutException("no " + deviceType + " session reached the server");
        }

        private static void AssertSampleRecorded(JObject session, string track, string sessionType, string deviceType)
        {
            Assert.Equal(track, (string)session["track"]);
            Assert.Equal(sessionType, (string)session["session_type"]);
            Assert.Equal(deviceType, (string)session["device_type"]);
            Assert.Equal("driver@example.com", (string)session["driver_email"]);
            var samples = (JArray)session["samples"];
            // Only laps 2 and 3 above 20 mph appear, because the default MinLapNumber of 2 and
            // MinSpeedMph of 20 keep other frames out.
            Assert.Equal(new[] { 2, 3 }, samples.Select(s => (int)s["lap"]).Distinct());
            Assert.All(samples, s => Assert.True((double)s["speed_mph"] > 20));
        }

        [Fact]
        public void AssettoCorsa()
        {
            Play(new Adapters.AssettaCorsa.AccAdapter(), new AcSim(), SimInput.Load(SampleFile));
            AssertSampleRecorded(UploadedSession("Assetto Corsa"), "Road America", "Practice", "Assetto Corsa");
        }

        [Fact]
        public void F1()
        {
            Play(new Adapters.F1.F1Adapter(), new F1Sim(), SimInput.Load(SampleFile));
            AssertSampleRecorded(UploadedSession("F1"), "Silverstone", "Race", "F1");
        }

        [Fact]
        public void LeMansUltimate()
        {
            Play(new Adapters.LMU.LmuAdapter(), new LmuSim(), SimInput.Load(SampleFile));
            AssertSampleRecorded(UploadedSession("LMU"), "Road America", "Race", "LMU");
        }

        [Fact]
        public void IRacingWithEmptyLayoutAndClass()
        {
            var input = SimInput.Load(SampleFile);
            // An empty class must come through as "" rather than be dropped.
            input.Session.CarClass = "";
            Play(new Adapters.iRacing.IracingAdapter(), new IracingSim(), input);
            var session = UploadedSession("iRacing");
            AssertSampleRecorded(session, "Road America", "Race", "iRacing");
            Assert.Equal("", (string)session["car"]["class"]);
        }

        [Fact]
        public void ForzaTrackComesFromClassification()
        {
            // The track name comes from the server's classification, not from the sim.
            Play(new Adapters.Forza.ForzaAdapter(), new ForzaSim(), SimInput.Load(SampleFile));
            var session = UploadedSession("Forza");
            AssertSampleRecorded(session, "Road America", "Race", "Forza");
            Assert.Equal("Forza Car 1234", (string)session["car"]["name"]);
        }

        [Fact]
        public void ForzaFailedClassificationQueuesRawJsonl()
        {
            string failed = Path.Combine(_config.TelemetryDirectory, "failed");
            SimRecordingService recorder;
            // With an empty track list classification fails. The wait stays inside the override so
            // the failure happens while the override is in place.
            using (StandIn.Override("tracks.json", "[]"))
            {
                recorder = Play(new Adapters.Forza.ForzaAdapter(), new ForzaSim(), SimInput.Load(SampleFile));
                StandIn.WaitUntil(() => Directory.GetFiles(failed, "*.sessionmeta").Length > 0);
            }

            // The raw recording is kept with its .sessionmeta, the track is marked "unknown", and
            // no session JSON is built.
            var jsonl = Assert.Single(Directory.GetFiles(failed, "*.jsonl"));
            var meta = JObject.Parse(File.ReadAllText(jsonl + ".sessionmeta"));
            Assert.Equal("Forza", (string)meta["DeviceType"]);
            Assert.Equal("unknown", (string)meta["TrackName"]);
            Assert.Null(recorder.LastSessionJsonPath);
        }

        /// <summary>Frames at 5 Hz: each segment is one second of (session type, lap, m/s, on track).</summary>
        private static SimInput Segments(params (string Type, int Lap, double Speed, bool OnTrack)[] segments)
        {
            var input = new SimInput();
            input.Session.Type = segments[0].Type;
            // Example: three segments give 15 frames at T 0 to 2.8 s. LapDist rises 8 per frame,
            // which is 40 per second.
            for (int i = 0; i < segments.Length * 5; i++)
            {
                var seg = segments[i / 5];
                input.Frames.Add(new SimFrame
                {
                    T = i * 0.2, SessionType = seg.Type, Lap = seg.Lap, Speed = seg.Speed, OnTrack = seg.OnTrack,
                    LapDist = i * 8, Rpm = 7000, Gear = 4, Throttle = 1
                });
            }
            return input;
        }

        private SimRecordingService RecordLmu(SimInput input) => Play(new Adapters.LMU.LmuAdapter(), new LmuSim(), input);

        [Fact]
        public void NoRecordingBelowMinSpeedBelowMinLapOrOffTrack()
        {
            // Each segment breaks exactly one rule: too slow, lap below 2, or off track.
            var recorder = RecordLmu(Segments(
                ("Race", 3, 5, true),      // 11 mph
                ("Race", 1, 40, true),
                ("Race", 3, 40, false)));
            // Stopping ends the recording before the check that no file exists anywhere under the
            // folder.
            recorder.Stop();

            Assert.Empty(Directory.GetFiles(_config.TelemetryDirectory, "*", SearchOption.AllDirectories));
        }

        [Fact]
        public void SessionChangeClosesTheRecordingAndTheNextFrameOpensANewOne()
        {
            // The switch from Practice to Race ends the first recording, and the off-track second
            // ends the second one.
            RecordLmu(Segments(
                ("Practice", 2, 40, true), ("Practice", 2, 40, true),
                ("Race", 2, 40, true), ("Race", 2, 40, true),
                ("Race", 2, 40, false)));

            string uploaded = Path.Combine(_config.TelemetryDirectory, "uploaded");
            StandIn.WaitUntil(() => Directory.GetFiles(uploaded, "*.json").Length >= 2);
            var types = Directory.GetFiles(uploaded, "*.json")
                .Select(f => (string)JObject.Parse(File.ReadAllText(f))["session_type"]).OrderBy(t => t);
            Assert.Equal(new[] { "Practice", "Race" }, types);
        }

        [Fact]
        public void RecordingWithFfmpegLeavesTheVideoBesideTheSession()
        {
            _config.FfmpegPath = StandIn.RepoFile("stubs/bin/ffmpeg");

            var recorder = RecordLmu(Segments(("Race", 2, 40, true), ("Race", 2, 40, true), ("Race", 2, 40, false)));

            StandIn.WaitUntil(() => recorder.LastSessionJsonPath != null);
            var video = Assert.Single(Directory.GetFiles(_config.TelemetryDirectory, "*.mp4"));
            // The video shares the base name of the session file.
            Assert.Equal(Path.GetFileNameWithoutExtension(recorder.LastSessionJsonPath), Path.GetFileNameWithoutExtension(video));
            // The stand-in writes this when it ends on the "q" that stopping sends.
            Assert.EndsWith("stopped on q\n", File.ReadAllText(video));
        }
    }
}
