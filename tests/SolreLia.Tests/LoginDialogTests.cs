using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace SolreLia.Tests
{
    public class LoginDialogTests
    {
        [Fact]
        public void EmptyFieldIsRefusedThenSignInSetsLoginResult() => StandIn.OnUiThread(() =>
        {
            using (var dlg = new LoginDialog("", "Exit"))
            {
                // The first box takes the email and the second the password.
                var boxes = dlg.Controls.OfType<TextBox>().ToList();
                var signIn = dlg.Controls.OfType<Button>().Single(b => b.Text == "Sign In");
                string status = null;

                // The steps run in order while the dialog is shown: sign in without a password,
                // read the status label, then sign in with both fields.
                var result = StandIn.ShowDialog(dlg,
                    () => { boxes[0].Text = "driver@example.com"; signIn.PerformClick(); },
                    () => status = dlg.Controls.OfType<Label>().Last().Text,
                    () => { boxes[1].Text = "letmein"; signIn.PerformClick(); });

                Assert.Equal("Email and password are required.", status);
                // A successful sign-in closes the dialog with OK and keeps the password as it was
                // entered.
                Assert.Equal(DialogResult.OK, result);
                Assert.Equal("u-1001", dlg.LoginResult.Uid);
                Assert.Equal("driver@example.com", dlg.LoginResult.Email);
                Assert.Equal("letmein", dlg.EnteredPassword);
            }
        });
    }
}
