using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SolreLia.Tests
{
    public class TrayApplicationContextTests
    {
        /// <summary>Clicks a menu item and pumps messages until the message box it leads to is closed; returns its caption.</summary>
        private static string ClickAndCloseMessage(ToolStripItem item)
        {
            string caption = null;
            // The timer starts before the click because PerformClick may not return until the box
            // is closed; its ticks still fire inside the box's own message loop.
            using (var timer = new System.Windows.Forms.Timer { Interval = 200 })
            {
                timer.Tick += (s, e) =>
                {
                    // Closes every open form, so the caption returned is that of the last form in
                    // the list.
                    foreach (var f in Application.OpenForms.Cast<Form>().ToList()) { caption = f.Text; f.Close(); }
                };
                timer.Start();
                item.PerformClick();
                // Gives up after 60 seconds and returns null, so a click that opens no box fails
                // the assertion rather than hanging the run.
                for (var clock = Stopwatch.StartNew(); caption == null && clock.Elapsed < TimeSpan.FromSeconds(60);)
                {
                    Application.DoEvents();
                    Thread.Sleep(20);
                }
            }
            return caption;
        }

        /// <summary>
        /// Newest by write time; First throws when no session of that device type exists.
        /// </summary>
        private static JObject NewestSession(string deviceType) =>
            StandIn.Sessions.OrderByDescending(File.GetLastWriteTimeUtc).Select(f => JObject.Parse(File.ReadAllText(f)))
                .First(o => (string)o["device_type"] == deviceType);

        [Fact]
        public void SynthItemsUploadASessionForTheirSim() => StandIn.OnUiThread(() =>
        {
            var config = new AppConfig { Email = "driver@example.com", Password = "letmein", DisplayName = "Test Driver" };
            config.Save();
            var context = new TrayApplicationContext();
            // Reads the private field by name, so renaming _menu breaks this test.
            var menu = (ContextMenuStrip)typeof(TrayApplicationContext)
                .GetField("_menu", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(context);
            try
            {
                var synth = menu.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == "Generate Synth Session");
                Assert.Equal(10, synth.DropDownItems.Count);

                Assert.Equal("Generate Synth Session", ClickAndCloseMessage(synth.DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == "LMU")));
                var lmu = NewestSession("LMU");
                Assert.Equal("Sebring", (string)lmu["track"]);
                // Distinct keeps first-seen order, so the laps must also appear in ascending
                // order.
                Assert.Equal(new[] { 2, 3, 4 }, lmu["samples"].Select(s => (int)s["lap"]).Distinct());
                // The synthetic laps end now, so the session started at least three short laps ago.
                Assert.True(DateTime.ParseExact((string)lmu["start_time"], "yyyyMMdd-HHmmss", CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal) < DateTime.UtcNow.AddSeconds(-250));

                ClickAndCloseMessage(synth.DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == "iRacing (unknown track)"));
                var unknown = NewestSession("iRacing");
                string track = (string)unknown["track"];
                Assert.NotEqual("Watkins Glen Long", track);
                // Same letters as the known track name in a different order.
                Assert.Equal("Watkins Glen Long".OrderBy(c => c), track.OrderBy(c => c));
                Assert.Equal(99.9999, (double)unknown["lat"]);
            }
            finally
            {
                // In finally, so shutdown and config removal run even after a failed assertion.
                menu.Items.Cast<ToolStripItem>().Single(i => i.Text == "Shutdown SolreLia").PerformClick();
                File.Delete(config.ConfigFilePath);
            }
        });
    }
}
