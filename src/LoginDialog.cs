/*
 * Modal sign-in form that collects an email and password and calls BelnoRaWebApi.LoginAsync. On
 * success it closes with DialogResult.OK and exposes the login result and the accepted password
 * through its properties. A failure keeps the dialog open and shows the error in the status label,
 * and the cancel button closes it with DialogResult.Cancel. The caller supplies the initial email
 * and the cancel button's caption.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace SolreLia
{
    internal class LoginDialog : Form
    {
        private TextBox _emailBox;
        private TextBox _passwordBox;
        private Label   _statusLabel;
        private Button  _signInButton;

        public BelnoRaWebApi.LoginResult LoginResult  { get; private set; }
        /// <summary>
        /// Set only after a successful login, together with LoginResult; both stay null if the
        /// dialog is cancelled.
        /// </summary>
        public string EnteredPassword                   { get; private set; }

        public LoginDialog(string prefilledEmail = "", string cancelText = "Cancel")
        {
            Text            = "SolreLia — Sign In";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox     = false;
            MinimizeBox     = false;
            StartPosition   = FormStartPosition.CenterScreen;
            ClientSize      = new Size(380, 280);

            var logoPic = new PictureBox
            {
                Left       = 0, Top = 0, Width = 380, Height = 90,
                SizeMode   = PictureBoxSizeMode.Zoom,
                BackColor  = Color.White,
            };
            // The logo is an embedded resource. If it is missing, the picture box stays blank; a
            // load error is only logged, so the dialog still opens.
            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                // Not disposed: the bitmap reads from its stream for as long as it lives.
                var stream = assembly.GetManifestResourceStream("SolreLia.belnora_logo.png");
                if (stream != null) logoPic.Image = new Bitmap(stream);
            }
            catch (Exception ex)
            {
                DebugLog.Warning($"LoginDialog: could not load logo: {ex.Message}");
            }

            var emailLabel    = new Label { Text = "Email:",    Left = 20, Top = 106, Width = 65,  Height = 20 };
            _emailBox         = new TextBox { Left = 95, Top = 103, Width = 265, Height = 24, Text = prefilledEmail };

            var passwordLabel = new Label { Text = "Password:", Left = 20, Top = 142, Width = 65,  Height = 20 };
            _passwordBox      = new TextBox { Left = 95, Top = 139, Width = 265, Height = 24, UseSystemPasswordChar = true };

            _statusLabel = new Label
            {
                Left      = 20, Top = 172, Width = 340, Height = 36,
                ForeColor = Color.Firebrick,
            };

            _signInButton     = new Button { Text = "Sign In", Left = 185, Top = 237, Width = 85, Height = 28 };
            var cancelButton  = new Button { Text = cancelText, Left = 280, Top = 237, Width = 85, Height = 28 };

            _signInButton.Click += OnSignIn;
            cancelButton.Click  += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            // AcceptButton makes Enter start sign-in from either text box.
            AcceptButton = _signInButton;

            Controls.AddRange(new Control[] { logoPic, emailLabel, _emailBox, passwordLabel, _passwordBox,
                                              _statusLabel, _signInButton, cancelButton });
        }

        private async void OnSignIn(object sender, EventArgs e)
        {
            // The email is trimmed, but the password is used exactly as typed, so leading or
            // trailing spaces remain part of it.
            string email    = _emailBox.Text.Trim();
            string password = _passwordBox.Text;
            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
            {
                ShowStatus("Email and password are required.", Color.Firebrick);
                return;
            }
            // Disabling the button stops a second request while one is in flight; it is re-enabled
            // only on failure, since success closes the dialog.
            _signInButton.Enabled = false;
            ShowStatus("Signing in…", Color.DimGray);

            // The await resumes on the UI thread, so the controls below can be updated directly.
            var (success, error, result) = await BelnoRaWebApi.LoginAsync(email, password);

            if (success)
            {
                LoginResult     = result;
                EnteredPassword = password;
                DialogResult    = DialogResult.OK;
                Close();
            }
            else
            {
                ShowStatus(error, Color.Firebrick);
                _signInButton.Enabled = true;
            }
        }

        private void ShowStatus(string text, Color color)
        {
            _statusLabel.ForeColor = color;
            _statusLabel.Text      = text;
        }
    }
}
