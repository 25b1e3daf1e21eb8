using System;
using System.IO;
using SolreLia.Recording;
using Xunit;

namespace SolreLia.Tests
{
    public class ScreenRecorderTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "solrelia-video-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
        }

        [Fact]
        public void SecondStartWhileOneRecordsIsRefused()
        {
            string ffmpeg = StandIn.RepoFile("stubs/bin/ffmpeg");
            using (var first = new ScreenRecorder(ffmpeg))
            using (var second = new ScreenRecorder(ffmpeg))
            {
                Assert.True(first.Start(Path.Combine(_dir, "a.mp4")));
                // The refusal holds across instances: the second recorder cannot start while the
                // first records, but it can once the first has stopped.
                Assert.False(second.Start(Path.Combine(_dir, "b.mp4")));

                first.Stop();
                Assert.True(second.Start(Path.Combine(_dir, "b.mp4")));
            }
        }
    }
}
