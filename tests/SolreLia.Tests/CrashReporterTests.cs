using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace SolreLia.Tests
{
    public class CrashReporterTests
    {
        private static readonly string Reports = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SolreLia", "crash_reports");

        /// <summary>
        /// Reports go to the server under this path.
        /// </summary>
        private static readonly string ServerUrl = Environment.GetEnvironmentVariable("SOLRELIA_UPDATES_URL") + "/api/crash-report";

        static CrashReporterTests()
        {
            // As Program.Main does it.
            CrashReporter.Initialize(ServerUrl, "1.0.0.0");
            // A report saved while a drain runs waits for the next one, so let the start-up drain end first.
            StandIn.WaitUntil(() => Directory.GetFiles(Path.Combine(Reports, "pending"), "*.json").Length == 0);
            Thread.Sleep(500);
        }

        /// <summary>
        /// Report folders are shared with other tests and earlier runs, so files are matched by the
        /// unique marker they contain.
        /// </summary>
        private static string[] Holding(string dir, string text) =>
            Directory.GetFiles(dir, "*.json").Where(f => File.ReadAllText(f).Contains(text)).ToArray();

        private static string[] WaitFor(string dir, string text)
        {
            // Reports are sent in the background, so this waits until the file appears.
            StandIn.WaitUntil(() => Holding(dir, text).Length > 0);
            return Holding(dir, text);
        }

        [Fact]
        public void SubmitEndsInSubmittedAndOnTheServer()
        {
            string marker = "boom-" + Guid.NewGuid().ToString("N");

            CrashReporter.Submit(new InvalidOperationException(marker), "test");

            Assert.Single(WaitFor(Path.Combine(Reports, "submitted"), marker));
            Assert.Single(WaitFor(Path.Combine(StandIn.DataDir, "crash-reports"), marker));
            // Once a report is sent it no longer stays in pending.
            Assert.Empty(Holding(Path.Combine(Reports, "pending"), marker));
        }

        [Fact]
        public void SameSoftErrorTwiceGivesOneReport()
        {
            string marker = "soft-" + Guid.NewGuid().ToString("N");

            DebugLog.Error("same failure " + marker);
            DebugLog.Error("same failure " + marker);

            Assert.Single(WaitFor(Path.Combine(StandIn.DataDir, "crash-reports"), marker));
            // Gives a late duplicate time to arrive before checking that there is still only one.
            Thread.Sleep(500);
            Assert.Single(Holding(Path.Combine(StandIn.DataDir, "crash-reports"), marker));
        }

        [Fact]
        public void ReportThatTimesOutStaysPendingAndIsSentLater()
        {
            string marker = "slow-" + Guid.NewGuid().ToString("N");
            string pending = Path.Combine(Reports, "pending");
            // Takes connections and never answers.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            // Port 0 lets the system pick a free port.
            silent.Start();
            try
            {
                CrashReporter.Initialize("http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port, "1.0.0.0");
                // As in the static constructor, the start-up drain is allowed to end first.
                Thread.Sleep(500);
                CrashReporter.Submit(new InvalidOperationException(marker), "test");

                // The client gives up after 30 s; the report then waits with one retry counted.
                Thread.Sleep(TimeSpan.FromSeconds(30));
                Assert.True(StandIn.WaitUntil(() => File.Exists(Holding(pending, marker).Single() + ".meta")));
            }
            finally
            {
                silent.Stop();
                // Pointing back at the working server lets the held report go out, and the last
                // check waits for it.
                CrashReporter.Initialize(ServerUrl, "1.0.0.0");
            }
            Assert.Single(WaitFor(Path.Combine(StandIn.DataDir, "crash-reports"), marker));
        }
    }
}
