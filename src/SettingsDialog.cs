/*
 * A fixed-size modal form that asks for one positive whole number under a caller-supplied prompt
 * and hands it back through ResultValue. The caller should read ResultValue only after ShowDialog
 * returns OK. On Cancel, Escape or closing the window, ResultValue still holds the value passed
 * in.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SolreLia
{
    internal class SettingsDialog : Form
    {
        /// <summary>
        /// Starts as the value given to the constructor and changes only when OnOk accepts the
        /// input.
        /// </summary>
        public int ResultValue { get; private set; }

        private Label _label;
        private TextBox _textBox;
        private Button _okButton;
        private Button _cancelButton;

        public SettingsDialog(string prompt, int currentValue)
        {
            ResultValue = currentValue;
            BuildUI(prompt, currentValue);
        }

        private void BuildUI(string prompt, int currentValue)
        {
            this.Text = "SolreLia Settings";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false;
            MaximizeBox = false;
            ClientSize = new Size(300, 110);

            _label = new Label
            {
                Text = prompt,
                Location = new Point(12, 15),
                Size = new Size(276, 20)
            };

            _textBox = new TextBox
            {
                Text = currentValue.ToString(),
                Location = new Point(12, 40),
                Size = new Size(276, 23)
            };

            // The OK button has no DialogResult of its own: OnOk sets OK only for valid input, since
            // Mono closes a modal form as soon as a button's DialogResult is applied.
            _okButton = new Button
            {
                Text = "OK",
                Location = new Point(132, 75),
                Size = new Size(75, 23)
            };
            _okButton.Click += OnOk;

            _cancelButton = new Button
            {
                Text = "Cancel",
                DialogResult = DialogResult.Cancel,
                Location = new Point(213, 75),
                Size = new Size(75, 23)
            };

            // Enter runs OnOk through the OK button. Escape triggers the Cancel button, whose
            // DialogResult of Cancel closes the form.
            AcceptButton = _okButton;
            CancelButton = _cancelButton;

            Controls.AddRange(new Control[] { _label, _textBox, _okButton, _cancelButton });
        }

        /// <summary>
        /// Text is trimmed before parsing, so " 25 " gives 25. "0", "-5", "2.5" and numbers too
        /// large for an int are all rejected, because TryParse fails or the value is not above
        /// zero. Setting DialogResult to OK closes the modal form and makes ShowDialog return OK.
        /// </summary>
        private void OnOk(object sender, EventArgs e)
        {
            if (int.TryParse(_textBox.Text.Trim(), out int val) && val > 0)
            {
                ResultValue = val;
                DialogResult = DialogResult.OK;
            }
            else
            {
                MessageBox.Show("Please enter a positive whole number.",
                    "Invalid Input", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // None leaves the dialog open for another try.
                DialogResult = DialogResult.None;
            }
        }
    }
}
