using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace SolreLia.Tests
{
    public class SettingsDialogTests
    {
        [Fact]
        public void RefusesZeroAndStaysOpenThenAcceptsTrimmedNumber()
        {
            using (var dlg = new SettingsDialog("Minimum lap number to start recording:", 2))
            {
                var box = dlg.Controls.OfType<TextBox>().Single();
                var ok = dlg.Controls.OfType<Button>().Single(b => b.Text == "OK");
                bool openAfterZero = false, warned = false;
                int step = 0;
                var timer = new Timer { Interval = 300 };
                timer.Tick += (s, e) =>
                {
                    switch (++step)
                    {
                        case 1:
                            box.Text = "0";
                            dlg.BeginInvoke((MethodInvoker)ok.PerformClick);
                            break;
                        case 2:
                            // The warning box is another open form; close it like the user would.
                            foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f != dlg).ToList())
                            {
                                warned = true;
                                f.Close();
                            }
                            break;
                        case 3:
                            openAfterZero = dlg.Visible;
                            box.Text = " 25 ";
                            timer.Stop();
                            ok.PerformClick();
                            break;
                    }
                };
                timer.Start();

                var result = dlg.ShowDialog();

                Assert.True(warned);
                Assert.True(openAfterZero);
                Assert.Equal(DialogResult.OK, result);
                Assert.Equal(25, dlg.ResultValue);
            }
        }
    }
}
