using System.Linq;
using Xunit;

namespace SolreLia.Tests
{
    public class DebugLogTests
    {
        [Fact]
        public void KeepsTheNewestThousandEntries()
        {
            // Five entries past the limit drop the five oldest, so the first kept is entry 5 and
            // the last is MaxEntries + 4.
            for (int i = 0; i < DebugLog.MaxEntries + 5; i++)
                DebugLog.Info("ring entry " + i);

            var entries = DebugLog.GetEntries();
            Assert.Equal(DebugLog.MaxEntries, entries.Count);
            Assert.EndsWith("ring entry 5", entries.First());
            Assert.EndsWith("ring entry " + (DebugLog.MaxEntries + 4), entries.Last());
        }

        [Fact]
        public void RecentContextKeepsNewestEntryEvenWhenOverBudget()
        {
            DebugLog.Info("older entry");
            DebugLog.Warning(new string('x', 200));

            // The 200-character warning alone is over the 50-character budget. It is still kept
            // whole, and nothing older is added.
            string context = DebugLog.GetRecentLogContext(50);

            Assert.DoesNotContain("older entry", context);
            Assert.Contains("[WARNING  ]", context);
            Assert.EndsWith(new string('x', 200), context);
        }
    }
}
