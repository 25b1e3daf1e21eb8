using System;
using System.IO;
using Newtonsoft.Json;
using SolreLia.Recording;
using Xunit;

namespace SolreLia.Tests
{
    public class SessionUploadQueueTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "solrelia-queue-" + Guid.NewGuid().ToString("N"));

        public SessionUploadQueueTests() => Directory.CreateDirectory(Path.Combine(_dir, "pending"));
        public void Dispose() => Directory.Delete(_dir, true);

        [Fact]
        public void InitializeMovesLeftoversToFailedAndResendUploadsThem()
        {
            string jsonl = Path.Combine(_dir, "left.jsonl");
            File.WriteAllText(jsonl, JsonConvert.SerializeObject(new TelemetrySnapshot { Lap = 2, SessionTime = 3f }));
            // A valid session left in the folder root, which Initialize must move to failed.
            File.Move(TelemetryJsonBuilder.BuildAndWrite(jsonl, new TelemetryJsonBuilder.SessionMeta
            {
                TrackName = "Queue Park " + Guid.NewGuid().ToString("N"), StartTimeUtc = DateTime.UtcNow
            }), Path.Combine(_dir, "good.json"));
            File.WriteAllText(Path.Combine(_dir, "raw.jsonl"), "{}");
            File.WriteAllText(Path.Combine(_dir, "raw.jsonl.sessionmeta"), "{}");
            // This file has no .sessionmeta beside it, and unlike raw.jsonl it stays where it is.
            File.WriteAllText(Path.Combine(_dir, "recording.jsonl"), "{}");
            // Files in pending are moved too, even ones that cannot be read as a session.
            File.WriteAllText(Path.Combine(_dir, "pending", "broken.json"), "not a session");

            SessionUploadQueue.Initialize(_dir);

            string failed = Path.Combine(_dir, "failed");
            Assert.True(File.Exists(Path.Combine(failed, "good.json")));
            Assert.True(File.Exists(Path.Combine(failed, "raw.jsonl")));
            Assert.True(File.Exists(Path.Combine(failed, "raw.jsonl.sessionmeta")));
            Assert.True(File.Exists(Path.Combine(failed, "broken.json")));
            Assert.True(File.Exists(Path.Combine(_dir, "recording.jsonl")));
            Assert.True(SessionUploadQueue.HasPendingFiles());

            // good.json uploads. broken.json cannot be uploaded, so it stays in failed and is
            // counted as not sent.
            var (sent, notSent) = SessionUploadQueue.ResendAllAsync().Result;

            Assert.Equal(1, sent);
            Assert.Equal(1, notSent);
            Assert.True(File.Exists(Path.Combine(_dir, "uploaded", "good.json")));
            Assert.True(File.Exists(Path.Combine(failed, "broken.json")));
            // Anything left in failed still counts as pending.
            Assert.True(SessionUploadQueue.HasPendingFiles());
            File.Delete(Path.Combine(failed, "broken.json"));
            Assert.False(SessionUploadQueue.HasPendingFiles());
        }
    }
}
