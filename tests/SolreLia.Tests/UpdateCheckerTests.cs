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
            Assert.EndsWith("/downloads/SolreLia_Setup.exe", UpdateChecker.PendingDownloadUrl);
        }
    }
}
