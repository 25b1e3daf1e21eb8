using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace SolreLia.Tests
{
    public class SettingsDialogTests
    {
        [Fact]
        public void RefusesZeroAndStaysOpenThenAcceptsTrimmedNumber() => StandIn.OnUiThread(() =>
        {
            using (var dlg = new SettingsDialog("Minimum lap number to start recording:", 2))
            {
                var box = dlg.Controls.OfType<TextBox>().Single();
                var ok = dlg.Controls.OfType<Button>().Single(b => b.Text == "OK");
                int warnings = 0;
                bool openAfterZero = false;

                var result = StandIn.ShowDialog(dlg,
                    () => { box.Text = "0"; dlg.BeginInvoke((MethodInvoker)ok.PerformClick); },
                    () => warnings = StandIn.CloseOthers(dlg),
                    () => { openAfterZero = dlg.Visible; box.Text = " 25 "; ok.PerformClick(); });

                Assert.Equal(1, warnings);
                Assert.True(openAfterZero);
                Assert.Equal(DialogResult.OK, result);
                Assert.Equal(25, dlg.ResultValue);
            }
        });
    }
}
