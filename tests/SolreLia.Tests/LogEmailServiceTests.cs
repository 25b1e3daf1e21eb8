using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace SolreLia.Tests
{
    public class LogEmailServiceTests
    {
        [Fact]
        public void SendsOneMessageWithLogAndSessionZipped()
        {
            string mail = Path.Combine(StandIn.DataDir, "mail");
            int before = Directory.GetFiles(mail).Length;
            string session = Path.Combine(Path.GetTempPath(), "Mail_Track_" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(session, "{\"track\":\"Mail Track\"}");
            DebugLog.Info("line for the mailed log");

            var (ok, message) = LogEmailService.SendLogAsync(session).Result;
            File.Delete(session);

            Assert.True(ok, message);
            var sent = Directory.GetFiles(mail).OrderBy(File.GetLastWriteTimeUtc).ToList();
            Assert.Equal(before + 1, sent.Count);
            string eml = File.ReadAllText(sent.Last());
            var b64 = Regex.Match(eml, @"(?is)content-type: application/zip.*?\r?\n\r?\n([A-Za-z0-9+/=\r\n]+)");
            Assert.True(b64.Success);
            using (var zip = new ZipArchive(new MemoryStream(Convert.FromBase64String(b64.Groups[1].Value.Replace("\r", "").Replace("\n", "")))))
            {
                Assert.Equal(new[] { "debug_log.txt", Path.GetFileName(session) }, zip.Entries.Select(e => e.Name));
                using (var reader = new StreamReader(zip.GetEntry("debug_log.txt").Open()))
                    Assert.Contains("line for the mailed log", reader.ReadToEnd());
            }
        }
    }
}
