using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using SolreLia.SimStandIn;
using Xunit;

namespace SolreLia.Tests
{
    public class LogEmailServiceTests
    {
        [Fact]
        public void SendsOneMessageWithLogAndLastUploadedSessionZipped()
        {
            string mail = Path.Combine(StandIn.DataDir, "mail");
            // Counted first, since the mail folder may already hold messages.
            int before = Directory.GetFiles(mail).Length;
            // Borrows the sim recording setup to record and upload a real session first.
            using (var sims = new SimRecordingTests())
            {
                var recorder = sims.Play(new Adapters.AssettaCorsa.AccAdapter(), new AcSim(), SimInput.Load(SimRecordingTests.SampleFile));
                string uploaded = Path.Combine(new AppConfig().TelemetryDirectory, "uploaded");
                // Waits until the recorded session has been uploaded before mailing it.
                Assert.True(StandIn.WaitUntil(() => Directory.GetFiles(uploaded, "*.json").Length > 0));
                string session = recorder.LastSessionJsonPath;
                DebugLog.Info("line for the mailed log");

                var (ok, message) = LogEmailService.SendLogAsync(session).Result;

                Assert.True(ok, message);
                // Sorted oldest first, so the new message is last.
                var sent = Directory.GetFiles(mail).OrderBy(File.GetLastWriteTimeUtc).ToList();
                Assert.Equal(before + 1, sent.Count);
                string eml = File.ReadAllText(sent.Last());
                // Takes the base64 body after the headers of the first part with the given content
                // type, joins its lines and decodes it.
                Func<string, byte[]> part = type => Convert.FromBase64String(Regex.Match(eml,
                    @"(?is)content-type: " + type + @".*?\r?\n\r?\n([A-Za-z0-9+/=\r\n]+)").Groups[1].Value.Replace("\r", "").Replace("\n", ""));
                Assert.Contains("Session JSON: " + Path.GetFileName(session), System.Text.Encoding.UTF8.GetString(part("text/plain")));
                using (var zip = new ZipArchive(new MemoryStream(part("application/zip"))))
                {
                    // The zip holds exactly two entries: the log first, then the session file.
                    Assert.Equal(new[] { "debug_log.txt", Path.GetFileName(session) }, zip.Entries.Select(e => e.Name));
                    using (var reader = new StreamReader(zip.GetEntry("debug_log.txt").Open()))
                        Assert.Contains("line for the mailed log", reader.ReadToEnd());
                }
            }
        }
    }
}
