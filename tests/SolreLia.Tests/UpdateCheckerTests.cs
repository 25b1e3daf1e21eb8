using System;
using System.IO;
using Xunit;

namespace SolreLia.Tests
{
    public class UpdateCheckerTests
    {
        [Fact]
        public void NewerVersionOnTheFeedBecomesPending()
        {
            using (StandIn.Override("version.txt", "9.9.9.9"))
                UpdateChecker.CheckNowAsync().Wait();

            Assert.Equal("9.9.9.9", UpdateChecker.PendingVersion);
            // Only the suffix is checked because the host part comes from the feed.
            Assert.EndsWith("/downloads/SolreLia_Setup.exe", UpdateChecker.PendingDownloadUrl);
        }

        [Fact]
        public void DownloadAndLaunchStartsTheInstallerFromTheFeed()
        {
            string runs = Path.Combine(Path.GetTempPath(), "SolreLia_Update", "installer-runs.txt");
            // Clears any earlier record so the wait below sees only this run; File.Delete does not
            // throw when the file is absent.
            File.Delete(runs);

            // In its own domain: the download ends with Application.Exit.
            StandIn.InNewDomain(() => UpdateChecker.DownloadAndLaunchAsync(
                Environment.GetEnvironmentVariable("SOLRELIA_UPDATES_URL") + "/downloads/SolreLia_Setup.exe", "9.9.9.9").Wait());

            // The record may be written after the call returns, so poll for it.
            StandIn.WaitUntil(() => File.Exists(runs));
            Assert.Contains("version 9.9.9.9, switches: (none)", File.ReadAllText(runs));
        }
    }
}
