/*
 * Shows the in-memory debug log in a dark, read-only window and keeps it live. The constructor
 * builds the text box, a copy menu and a bottom toolbar, fills the box with the entries DebugLog
 * already holds, and then subscribes to DebugLog.MessageLogged so later messages are appended.
 * That event can fire on other threads, so each message is passed to the UI thread before it
 * touches the text box, and the subscription is removed when the form closes.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace SolreLia
{
    /// <summary>Displays the live debug log in a scrollable text box.</summary>
    internal class DebugWindow : Form
    {
        private readonly RichTextBox _textBox;
        /// <summary>
        /// Folder opened by the toolbar button; it is also shown in the title bar.
        /// </summary>
        private readonly string _telemetryDirectory;

        public DebugWindow(string telemetryDirectory, Icon windowIcon = null)
        {
            _telemetryDirectory = telemetryDirectory;
            if (windowIcon != null) this.Icon = windowIcon;
            Text            = "SolreLia Debug Log  |  Data: " + telemetryDirectory;
            Width           = 1000;
            Height          = 520;
            MinimumSize     = new Size(600, 300);
            StartPosition   = FormStartPosition.CenterScreen;
            BackColor       = Color.FromArgb(20, 20, 20);

            _textBox = new RichTextBox
            {
                Dock          = DockStyle.Fill,
                ReadOnly      = true,
                Font          = new Font("Consolas", 9f),
                BackColor     = Color.FromArgb(20, 20, 20),
                ForeColor     = Color.LimeGreen,
                ScrollBars    = RichTextBoxScrollBars.Vertical,
                WordWrap      = false,
                BorderStyle   = BorderStyle.None
            };

            // Copy context menu
            var copySelectedItem = new ToolStripMenuItem("Copy Selected");
            var copyAllItem      = new ToolStripMenuItem("Copy All");
            // Both copy handlers check for empty text because Clipboard.SetText throws on a null
            // or empty string.
            copySelectedItem.Click += (s, e) => { if (_textBox.SelectionLength > 0) Clipboard.SetText(_textBox.SelectedText); };
            copyAllItem.Click      += (s, e) => { if (!string.IsNullOrEmpty(_textBox.Text)) Clipboard.SetText(_textBox.Text); };
            var menu = new ContextMenuStrip();
            // Copy Selected is greyed out when the menu opens with nothing selected.
            menu.Opening += (s, e) => { copySelectedItem.Enabled = _textBox.SelectionLength > 0; };
            menu.Items.Add(copySelectedItem);
            menu.Items.Add(copyAllItem);
            _textBox.ContextMenuStrip = menu;

            // Toolbar
            var toolbar = new Panel
            {
                Dock      = DockStyle.Bottom,
                Height    = 38,
                BackColor = Color.FromArgb(35, 35, 35),
                Padding   = new Padding(4)
            };

            var clearButton = MakeButton("Clear", 80);
            clearButton.Click += (s, e) => _textBox.Clear();

            var openFolderButton = MakeButton("Open Telemetry Folder", 160);
            // Every button from MakeButton starts at Left 4, so this one is moved: Clear is 80
            // wide, its Right is 84, and this button starts at 92.
            openFolderButton.Left = clearButton.Right + 8;
            openFolderButton.Click += OnOpenFolder;

            toolbar.Controls.Add(clearButton);
            toolbar.Controls.Add(openFolderButton);

            Controls.Add(toolbar);
            Controls.Add(_textBox);

            // Populate with existing log entries
            foreach (string line in DebugLog.GetEntries())
                _textBox.AppendText(line + Environment.NewLine);
            // Scrolls to the end so the newest entry is visible after the initial fill.
            _textBox.ScrollToCaret();

            // MessageLogged is static, so it keeps a reference to this form until OnFormClosing
            // removes the handler.
            DebugLog.MessageLogged += OnMessageLogged;
        }

        private static Button MakeButton(string text, int width)
        {
            return new Button
            {
                Text      = text,
                Width     = width,
                Height    = 26,
                Top       = 4,
                Left      = 4,
                BackColor = Color.FromArgb(60, 60, 60),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderColor = Color.FromArgb(90, 90, 90) }
            };
        }

        private void OnOpenFolder(object sender, EventArgs e)
        {
            try
            {
                // Creating the folder first does nothing if it already exists and gives Explorer a
                // real path; any failure is logged, not shown to the user.
                Directory.CreateDirectory(_telemetryDirectory);
                Process.Start("explorer.exe", _telemetryDirectory);
            }
            catch (Exception ex)
            {
                DebugLog.Exception("DebugWindow.OpenFolder", ex);
            }
        }

        private void OnMessageLogged(object sender, string message)
        {
            // Called from background threads; marshal to UI thread
            if (this.InvokeRequired)
            {
                // BeginInvoke queues the append and returns at once, so the logging thread does
                // not wait for the UI.
                this.BeginInvoke(new Action<string>(AppendLine), message);
            }
            else
            {
                AppendLine(message);
            }
        }

        private void AppendLine(string text)
        {
            _textBox.AppendText(text + Environment.NewLine);
            _textBox.ScrollToCaret();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Unsubscribing here keeps later log messages from reaching the text box of a closed
            // form.
            DebugLog.MessageLogged -= OnMessageLogged;
            base.OnFormClosing(e);
        }
    }
}
