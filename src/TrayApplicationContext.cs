/*
 * Runs the app as a tray icon with no main window. At startup it loads the settings and makes the
 * user sign in when no email is stored. It then pairs each sim adapter with a recording service,
 * builds the context menu and icon, and starts every recorder. Network work waits for the message
 * loop's first idle moment, when the upload queue is set up, stored credentials are checked and
 * update notifications are subscribed to. Menu handlers edit the shared AppConfig, save it and
 * push it to every recorder, and an available update makes the icon flash between a normal and a
 * colour-inverted copy.
 */
using System;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace SolreLia
{
    internal class TrayApplicationContext : ApplicationContext
    {
        private NotifyIcon _trayIcon;
        private ContextMenuStrip _menu;
        private ToolStripMenuItem _accountItem;
        private ToolStripMenuItem _minSpeedItem;
        private ToolStripMenuItem _minLapItem;
        private ToolStripMenuItem _debugItem;
        private ToolStripMenuItem _sendLogItem;
        private ToolStripMenuItem _resendItem;
        private ToolStripMenuItem _updateItem;
        private ToolStripMenuItem _autoUpdateItem;
        private AppConfig _config;
        /// <summary>
        /// One entry per registered adapter, in registration order. The status items, the synth
        /// submenu and both shutdown loops all follow this order.
        /// </summary>
        private readonly System.Collections.Generic.List<SimEntry> _sims = new System.Collections.Generic.List<SimEntry>();
        private DebugWindow _debugWindow;
        private System.Drawing.Icon _normalIcon;
        private System.Drawing.Icon _invertedIcon;
        private System.Windows.Forms.Timer _flashTimer;
        /// <summary>
        /// Which icon the flash timer shows: true means the inverted one.
        /// </summary>
        private bool _flashState;
        /// <summary>
        /// Makes OnFirstIdle run its network work once, even if Idle fires again before the handler
        /// is removed.
        /// </summary>
        private bool _startupValidationDone;

        /// <summary>
        /// Releases the native icon handle made by Bitmap.GetHicon once a managed Icon has been
        /// cloned from it.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern bool DestroyIcon(IntPtr handle);

        public TrayApplicationContext()
        {
            try
            {
                // Crash reports get the stored email before anything else here can fail.
                _config = AppConfig.Load();
                CrashReporter.SetUserEmail(_config.Email);

                if (string.IsNullOrEmpty(_config.Email))
                {
                    // With no stored email the user must sign in or quit; the cancel button reads
                    // "Exit" and cancelling ends startup before any adapter or tray icon is
                    // created. The message loop has not started yet, so it is ended at its first
                    // idle.
                    if (!ShowLoginDialog("", "Exit"))
                    {
                        Application.Idle += (s, e) => ExitThread();
                        // Returning here leaves _sims empty and _menu and _trayIcon null, which
                        // Dispose allows for.
                        return;
                    }
                }

                // Adapters must be registered before BuildTrayMenu, which makes one status item
                // and two synth items per entry in _sims. An adapter added later would get no menu
                // items.
                RegisterAdapter(new Adapters.iRacing.IracingAdapter());
                RegisterAdapter(new Adapters.LMU.LmuAdapter());
                RegisterAdapter(new Adapters.AssettaCorsa.AccAdapter());
                RegisterAdapter(new Adapters.F1.F1Adapter());
                RegisterAdapter(new Adapters.Forza.ForzaAdapter());

                BuildTrayMenu();
                // Must follow BuildTrayMenu because the NotifyIcon takes _menu as its context
                // menu.
                BuildTrayIcon();

                // Recorders start after the menu exists. A connection event that arrives earlier
                // only sets IsConnected, which BuildTrayMenu reads when it creates the items.
                foreach (var sim in _sims)
                    sim.Recorder.Start();

                DebugLog.Info("SolreLia started");

                // Defer network work until after the message loop has started.
                Application.Idle += OnFirstIdle;
            }
            catch (Exception ex)
            {
                // The error is logged and shown, but no exit is requested, so the context stays
                // alive with whatever was built before the exception.
                DebugLog.Exception("TrayApplicationContext", ex);
                MessageBox.Show("Startup error: " + ex.Message, "SolreLia",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Ties an adapter to its recording service and its status menu item. IsConnected is set by
        /// the adapter's events and read whenever the item is built or refreshed.
        /// </summary>
        private class SimEntry
        {
            public Adapters.ISimAdapter Adapter;
            public Recording.SimRecordingService Recorder;
            public ToolStripMenuItem MenuItem;
            public bool IsConnected;
        }

        private void RegisterAdapter(Adapters.ISimAdapter adapter)
        {
            var entry = new SimEntry
            {
                Adapter = adapter,
                Recorder = new Recording.SimRecordingService(adapter, _config),
                IsConnected = false
            };
            // The handlers capture this entry, so each adapter changes only its own flag before
            // all items are refreshed.
            adapter.Connected += () =>
            {
                entry.IsConnected = true;
                UpdateAdapterMenuItems();
            };
            adapter.Disconnected += () =>
            {
                entry.IsConnected = false;
                UpdateAdapterMenuItems();
            };
            _sims.Add(entry);
        }

        /// <summary>
        /// When called from another thread, the refresh is posted to the menu's thread with
        /// BeginInvoke and this call returns. Each status item is enabled and checked exactly when
        /// its sim is connected. Entries without a MenuItem are skipped.
        /// </summary>
        private void UpdateAdapterMenuItems()
        {
            if (_menu != null && _menu.InvokeRequired)
            {
                _menu.BeginInvoke(new System.Action(UpdateAdapterMenuItems));
                return;
            }
            foreach (var sim in _sims)
            {
                if (sim.MenuItem != null)
                {
                    sim.MenuItem.Enabled = sim.IsConnected;
                    sim.MenuItem.Checked = sim.IsConnected;
                }
            }
        }

        /// <summary>
        /// The flag and the unsubscribe both run before the first await, so a second Idle during
        /// validation returns at once. The upload queue gets the telemetry folder before
        /// credentials are checked. Update notifications are subscribed only after validation
        /// finishes, including any login dialog it opens. Exceptions are logged here because an
        /// async void handler has no caller to receive them.
        /// </summary>
        private async void OnFirstIdle(object sender, EventArgs e)
        {
            if (_startupValidationDone) return;
            _startupValidationDone = true;
            Application.Idle -= OnFirstIdle;

            try
            {
                SessionUploadQueue.Initialize(_config.TelemetryDirectory);
                await ValidateStoredCredentialsAsync();

                UpdateChecker.UpdateAvailable += OnUpdateAvailable;
                UpdateChecker.Start();
            }
            catch (Exception ex)
            {
                DebugLog.Exception("OnFirstIdle", ex);
            }
        }

        /// <summary>
        /// Does nothing unless both an email and a password are stored. A login error starting with
        /// "Connection error" counts as the network being down and is only logged. Any other
        /// failure shows a warning balloon, waits, then opens the login dialog with a Skip button.
        /// After a successful sign-in the account item shows the new display name, while Skip logs
        /// a warning and keeps the stored values.
        /// </summary>
        private async Task ValidateStoredCredentialsAsync()
        {
            if (string.IsNullOrEmpty(_config.Email) || string.IsNullOrEmpty(_config.Password))
                return;

            DebugLog.Info("Validating credentials for " + _config.Email + "...");
            var (valid, error, _) = await BelnoRaWebApi.LoginAsync(_config.Email, _config.Password);

            if (valid)
            {
                DebugLog.Info("Startup credential validation successful");
                return;
            }

            if (error.StartsWith("Connection error"))
            {
                DebugLog.Warning("Credential validation skipped (network unavailable): " + error);
                return;
            }

            DebugLog.Warning("Startup credential validation failed: " + error);
            _trayIcon.ShowBalloonTip(4000, "SolreLia",
                "Sign-in failed. Please update your credentials.", ToolTipIcon.Warning);

            // Let the balloon-tip balloon display briefly before showing the dialog
            await Task.Delay(1500);

            if (ShowLoginDialog(_config.Email, "Skip"))
            {
                _accountItem.Text = AccountMenuLabel();
                DebugLog.Info("Credentials updated successfully");
            }
            else
                DebugLog.Warning("Credential update skipped — uploads will fail until signed in");
        }

        private void BuildTrayMenu()
        {
            _menu = new ContextMenuStrip();
            // Resend is re-enabled from the queue each time the menu opens, so it reflects files
            // queued or sent since the last look.
            _menu.Opening += (s, args) =>
            {
                if (_resendItem != null)
                    _resendItem.Enabled = SessionUploadQueue.HasPendingFiles();
            };

            _accountItem = new ToolStripMenuItem(AccountMenuLabel());
            _accountItem.Click += OnAccount;

            var webItem = new ToolStripMenuItem("Goto BelnoRaCloud");
            webItem.Click += OnBelnoRaCloud;

            _minSpeedItem = new ToolStripMenuItem($"Min Speed: {_config.MinSpeedMph} mph");
            _minSpeedItem.Click += OnMinSpeed;

            _minLapItem = new ToolStripMenuItem($"Min Lap: {_config.MinLapNumber}");
            _minLapItem.Click += OnMinLap;

            _debugItem = new ToolStripMenuItem("Show Debug Log");
            _debugItem.Click += OnDebugLog;

            _sendLogItem = new ToolStripMenuItem("Email Debug Log");
            _sendLogItem.Click += OnSendLog;

            _resendItem = new ToolStripMenuItem("Resend Pending Data");
            _resendItem.Enabled = false;
            _resendItem.Click += OnResendPending;

            _autoUpdateItem = new ToolStripMenuItem("Automatic Updates");
            _autoUpdateItem.CheckOnClick = true;
            _autoUpdateItem.Checked = _config.AutoUpdate;
            _autoUpdateItem.Click += OnAutoUpdateToggle;

            _updateItem = new ToolStripMenuItem("Check For Updates");
            _updateItem.Click += OnCheckForUpdates;

            var exitItem = new ToolStripMenuItem("Shutdown SolreLia");
            exitItem.Click += OnExit;

            var versionItem = new ToolStripMenuItem(
                $"SolreLia v{System.Reflection.Assembly.GetExecutingAssembly().GetName().Version}");
            versionItem.Enabled = false;
            _menu.Items.Add(versionItem);
            _menu.Items.Add(new ToolStripSeparator());

            _menu.Items.Add(_accountItem);
            _menu.Items.Add(webItem);
            _menu.Items.Add(new ToolStripSeparator());

            foreach (var sim in _sims)
            {
                // Sim items have no click handler and serve only as status: disabled and unchecked
                // until that sim connects.
                var item = new ToolStripMenuItem(sim.Adapter.SimName);
                item.Checked = sim.IsConnected;
                item.Enabled = sim.IsConnected;
                sim.MenuItem = item;
                _menu.Items.Add(item);
            }
            _menu.Items.Add(new ToolStripSeparator());

            _menu.Items.Add(_minSpeedItem);
            _menu.Items.Add(_minLapItem);
            _menu.Items.Add(new ToolStripSeparator());

            _menu.Items.Add(_debugItem);
            _menu.Items.Add(_sendLogItem);
            _menu.Items.Add(_resendItem);
            _menu.Items.Add(BuildSynthMenu());
            _menu.Items.Add(new ToolStripSeparator());

            _menu.Items.Add(_autoUpdateItem);
            _menu.Items.Add(_updateItem);
            _menu.Items.Add(exitItem);
        }

        /// <summary>
        /// One item per registered sim for each synth generator, in registration order.
        /// </summary>
        private ToolStripMenuItem BuildSynthMenu()
        {
            var synthItem = new ToolStripMenuItem("Generate Synth Session");
            foreach (var sim in _sims)
            {
                var adapter = sim.Adapter;
                // Each handler passes a factory rather than a started task, so the generator runs
                // only when the item is clicked, using _config as it is at that moment. Two sims A
                // and B give four items: A, A (unknown track), B, B (unknown track).
                synthItem.DropDownItems.Add(adapter.SimName, null,
                    (s, e) => OnGenerateSynth(() => adapter.GenerateSynthSessionAsync(_config)));
                synthItem.DropDownItems.Add(adapter.SimName + " (unknown track)", null,
                    (s, e) => OnGenerateSynth(() => adapter.GenerateUnknownSynthSessionAsync(_config)));
            }
            return synthItem;
        }

        private void BuildTrayIcon()
        {
            try
            {
                var asm = Assembly.GetExecutingAssembly();
                using (var stream = asm.GetManifestResourceStream("SolreLia.helmet.png"))
                using (var original = new System.Drawing.Bitmap(stream))
                {
                    // GetHicon creates a native handle. Cloning gives an Icon that does not depend
                    // on that handle, so the handle can be destroyed straight after.
                    var hIcon = original.GetHicon();
                    _normalIcon = (System.Drawing.Icon)System.Drawing.Icon.FromHandle(hIcon).Clone();
                    DestroyIcon(hIcon);

                    // The inverted copy is made from the same bitmap while it is still open, for
                    // the flash timer to use.
                    _invertedIcon = CreateInvertedIcon(original);
                }
                DebugLog.Info("Tray icon loaded from helmet.png");
            }
            catch (Exception ex)
            {
                // On any failure both icons fall back to the system application icon, so flashing
                // then shows no visible change.
                DebugLog.Exception("BuildTrayIcon", ex);
                _normalIcon = System.Drawing.SystemIcons.Application;
                _invertedIcon = System.Drawing.SystemIcons.Application;
            }

            _trayIcon = new NotifyIcon
            {
                Icon = _normalIcon,
                ContextMenuStrip = _menu,
                Text = "SolreLia",
                Visible = true
            };
            // A click on any balloon goes to the update handler, including the sign-in warning
            // balloon. The handler installs a pending update if there is one, or else starts a
            // check.
            _trayIcon.BalloonTipClicked += (s, e) => OnCheckForUpdates(s, e);
        }

        /// <summary>
        /// Each pixel keeps its alpha while red, green and blue become 255 minus their value. For
        /// example, (255, 200, 30, 0) becomes (255, 55, 225, 255), and transparent pixels stay
        /// transparent. The working bitmap and the native handle are released before returning, so
        /// only the cloned Icon remains.
        /// </summary>
        private System.Drawing.Icon CreateInvertedIcon(System.Drawing.Bitmap source)
        {
            var inverted = new System.Drawing.Bitmap(source.Width, source.Height,
                System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            for (int y = 0; y < source.Height; y++)
            for (int x = 0; x < source.Width; x++)
            {
                var px = source.GetPixel(x, y);
                inverted.SetPixel(x, y, System.Drawing.Color.FromArgb(
                    px.A, 255 - px.R, 255 - px.G, 255 - px.B));
            }
            var hIcon = inverted.GetHicon();
            var icon = (System.Drawing.Icon)System.Drawing.Icon.FromHandle(hIcon).Clone();
            DestroyIcon(hIcon);
            inverted.Dispose();
            return icon;
        }

        // ---------------- event handlers ----------------

        private void OnAccount(object sender, EventArgs e)
        {
            // Uses the default Cancel label, so dismissing the dialog leaves the current account
            // as it was.
            if (ShowLoginDialog(_config.Email))
                _accountItem.Text = AccountMenuLabel();
        }

        private void OnBelnoRaCloud(object sender, EventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start("https://telemetry-cloud.example");
            }
            catch (Exception ex)
            {
                DebugLog.Exception("OnBelnoRaCloud", ex);
                MessageBox.Show("Could not open browser: " + ex.Message, "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void OnMinSpeed(object sender, EventArgs e)
        {
            try
            {
                // SettingsDialog returns OK only for a whole number above zero, so the saved
                // minimum speed is at least 1. SaveAndUpdateMenuText then relabels the menu, saves
                // the config and pushes it to every recorder.
                using (var dlg = new SettingsDialog(
                    "Minimum speed to start recording (mph):", _config.MinSpeedMph))
                {
                    if (_normalIcon != null)
                        dlg.Icon = _normalIcon;

                    if (dlg.ShowDialog() == DialogResult.OK)
                    {
                        _config.MinSpeedMph = dlg.ResultValue;
                        SaveAndUpdateMenuText();
                    }
                }
            }
            catch (Exception ex)
            {
                DebugLog.Exception("OnMinSpeed", ex);
            }
        }

        private void OnMinLap(object sender, EventArgs e)
        {
            try
            {
                // Same flow as OnMinSpeed, for the minimum lap number.
                using (var dlg = new SettingsDialog(
                    "Minimum lap number to start recording:", _config.MinLapNumber))
                {
                    if (_normalIcon != null)
                        dlg.Icon = _normalIcon;

                    if (dlg.ShowDialog() == DialogResult.OK)
                    {
                        _config.MinLapNumber = dlg.ResultValue;
                        SaveAndUpdateMenuText();
                    }
                }
            }
            catch (Exception ex)
            {
                DebugLog.Exception("OnMinLap", ex);
            }
        }

        private void OnDebugLog(object sender, EventArgs e)
        {
            // Only one debug window exists at a time. A closed form is disposed, so a new one is
            // created. Otherwise the open window is brought forward.
            if (_debugWindow == null || _debugWindow.IsDisposed)
            {
                _debugWindow = new DebugWindow(_config.TelemetryDirectory, _trayIcon?.Icon);
                _debugWindow.Show();
                DebugLog.Info("Debug window opened");
            }
            else
            {
                _debugWindow.BringToFront();
            }
        }

        private async void OnSendLog(object sender, EventArgs e)
        {
            // The item stays disabled with a "Sending..." label until the finally block, so a
            // second click cannot start another send.
            _sendLogItem.Enabled = false;
            _sendLogItem.Text = "Sending...";
            DebugLog.Info("Sending debug log via email...");
            try
            {
                string jsonPath = null;
                // Attaches the last session file from the first recorder, in registration order,
                // that has one. If none has one, the send gets null.
                foreach (var sim in _sims)
                {
                    if (sim.Recorder?.LastSessionJsonPath != null) { jsonPath = sim.Recorder.LastSessionJsonPath; break; }
                }
                var (success, message) = await LogEmailService.SendLogAsync(jsonPath);
                DebugLog.Info("Send Log: " + message);
                MessageBox.Show(message, "Send Log",
                    MessageBoxButtons.OK,
                    success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                DebugLog.Exception("OnSendLog", ex);
                MessageBox.Show("Failed to send log: " + ex.Message, "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                _sendLogItem.Enabled = true;
                _sendLogItem.Text = "Email Debug Log";
            }
        }

        private async void OnResendPending(object sender, EventArgs e)
        {
            _resendItem.Enabled = false;
            _resendItem.Text = "Resending...";
            DebugLog.Info("User requested resend of pending data");

            try
            {
                // 3 sent and 0 failed shows a success message with the information icon. 3 sent
                // and 1 failed gives "Uploaded 3 session(s), 1 failed.", and 0 of each means
                // nothing was pending. Every outcome except all-sent uses the warning icon.
                var (sent, failed) = await SessionUploadQueue.ResendAllAsync();
                string message;
                if (sent > 0 && failed == 0)
                    message = $"Successfully uploaded {sent} session(s).";
                else if (sent > 0)
                    message = $"Uploaded {sent} session(s), {failed} failed.";
                else if (failed > 0)
                    message = $"All {failed} session(s) failed to upload.";
                else
                    message = "No pending files to resend.";

                MessageBox.Show(message, "Resend Pending Data",
                    MessageBoxButtons.OK, (sent > 0 && failed == 0)
                        ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                DebugLog.Exception("OnResendPending", ex);
                MessageBox.Show("Resend failed: " + ex.Message, "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                _resendItem.Text = "Resend Pending Data";
                // Enabled again only if files are still queued, for example after some uploads
                // failed.
                _resendItem.Enabled = SessionUploadQueue.HasPendingFiles();
            }
        }

        /// <summary>
        /// Takes a factory so the task is created inside the try, and any exception it throws,
        /// synchronous or not, is caught and shown. The re-authentication flag in the result is
        /// ignored.
        /// </summary>
        private async void OnGenerateSynth(Func<Task<(bool Ok, string Msg, bool ReAuth)>> generate)
        {
            DebugLog.Info("User requested a synth session");
            try
            {
                var (ok, msg, _) = await generate();
                MessageBox.Show(msg, "Generate Synth Session", MessageBoxButtons.OK,
                    ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                DebugLog.Exception("OnGenerateSynth", ex);
                MessageBox.Show("Synth session failed: " + ex.Message, "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private async void OnCheckForUpdates(object sender, EventArgs e)
        {
            // If an update is pending, clicking this item applies it.
            // Otherwise it triggers a manual check.
            if (!string.IsNullOrEmpty(UpdateChecker.PendingDownloadUrl))
            {
                // A pending URL means this click installs the update. Flashing stops and the item
                // is disabled during a download that is not silent.
                StopIconFlash();
                _updateItem.Enabled = false;
                _updateItem.Text = "Downloading...";
                try
                {
                    await UpdateChecker.DownloadAndLaunchAsync(
                        UpdateChecker.PendingDownloadUrl, UpdateChecker.PendingVersion, false);
                }
                catch (Exception ex)
                {
                    DebugLog.Exception("OnCheckForUpdates (download)", ex);
                    MessageBox.Show("Update failed: " + ex.Message, "Error",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally
                {
                    // Whether the download and launch returned or threw, the item goes back to
                    // "Update Available" and the icon flashes again.
                    _updateItem.Enabled = true;
                    _updateItem.Text = "Update Available";
                    StartIconFlash();
                }
                return;
            }

            _updateItem.Enabled = false;
            _updateItem.Text = "Checking...";
            try
            {
                await UpdateChecker.CheckNowAsync();
            }
            catch (Exception ex)
            {
                DebugLog.Exception("OnCheckForUpdates", ex);
            }
            finally
            {
                // If the check left a pending download URL, the label and state stay as the update
                // notification set them. Otherwise the item is reset for another check.
                if (string.IsNullOrEmpty(UpdateChecker.PendingDownloadUrl))
                {
                    _updateItem.Enabled = true;
                    _updateItem.Text = "Check For Updates";
                }
            }
        }

        private void OnAutoUpdateToggle(object sender, EventArgs e)
        {
            // CheckOnClick has already flipped Checked when Click runs, so the new state is copied
            // to the config and saved at once.
            _config.AutoUpdate = _autoUpdateItem.Checked;
            _config.Save();
            DebugLog.Info("Automatic updates " + (_config.AutoUpdate ? "enabled" : "disabled"));
        }

        /// <summary>
        /// With automatic updates on, the download starts silently and no balloon is shown.
        /// Afterwards, even after a logged failure, the item offers the update and the icon
        /// flashes. With them off, the item is enabled, the icon flashes and a 10-second balloon
        /// appears, and clicking it leads to OnCheckForUpdates.
        /// </summary>
        private async void OnUpdateAvailable(string version, string downloadUrl)
        {
            DebugLog.Info("Update available: v" + version);

            if (_config.AutoUpdate)
            {
                DebugLog.Info("Automatic update enabled — installing v" + version + " silently");
                _updateItem.Text = "Downloading...";
                _updateItem.Enabled = false;
                try
                {
                    await UpdateChecker.DownloadAndLaunchAsync(downloadUrl, version, true);
                }
                catch (Exception ex)
                {
                    DebugLog.Exception("OnUpdateAvailable (download)", ex);
                }
                _updateItem.Text = "Update Available";
                _updateItem.Enabled = true;
                StartIconFlash();
                return;
            }

            _updateItem.Text = "Update Available";
            _updateItem.Enabled = true;
            StartIconFlash();
            _trayIcon?.ShowBalloonTip(10000,
                "SolreLia Update Available",
                "Version " + version + " is ready to install.\nClick here to update now.",
                ToolTipIcon.Info);
        }

        private void StartIconFlash()
        {
            // Does nothing while a timer already exists, so only one timer runs. At 800 ms per
            // tick, the icon swaps every 0.8 s, giving a full cycle of 1.6 s.
            if (_flashTimer != null) return;
            _flashTimer = new System.Windows.Forms.Timer { Interval = 800 };
            _flashTimer.Tick += OnFlashTick;
            _flashTimer.Start();
        }

        private void StopIconFlash()
        {
            if (_flashTimer != null)
            {
                _flashTimer.Stop();
                _flashTimer.Dispose();
                _flashTimer = null;
            }
            // Resetting the state shows the normal icon now and makes the next flash start with
            // the inverted one.
            _flashState = false;
            if (_trayIcon != null)
                _trayIcon.Icon = _normalIcon;
        }

        private void OnFlashTick(object sender, EventArgs e)
        {
            // Skips the swap once the tray icon has been released.
            if (_trayIcon == null) return;
            _flashState = !_flashState;
            _trayIcon.Icon = _flashState ? _invertedIcon : _normalIcon;
        }

        /// <summary>
        /// Flashing stops while the tray icon still exists, and the update checker is unhooked so
        /// OnUpdateAvailable is no longer called. Each recorder is stopped before it and its
        /// adapter are disposed. Clearing _sims and nulling _trayIcon leave Dispose nothing to
        /// release again. The config is saved before the message loop ends.
        /// </summary>
        private void OnExit(object sender, EventArgs e)
        {
            DebugLog.Info("SolreLia exiting");
            StopIconFlash();
            UpdateChecker.UpdateAvailable -= OnUpdateAvailable;
            UpdateChecker.Stop();
            foreach (var sim in _sims)
            {
                sim.Recorder?.Stop();
                sim.Recorder?.Dispose();
                sim.Adapter?.Dispose();
            }
            _sims.Clear();
            _trayIcon.Visible = false;
            _trayIcon.Dispose();
            _trayIcon = null;
            _config.Save();
            _debugWindow?.Close();
            ExitThread();
        }

        /// <summary>
        /// Returns true only when the dialog returns OK. It then saves the email, password, user id
        /// and display name, gives crash reports the new email and sends every recorder the updated
        /// config. At startup _sims is still empty and no icon is loaded yet, so no recorder is
        /// updated and the dialog keeps its default icon. Cancel, Exit or Skip returns false
        /// without touching the config, and an exception is logged and also returns false.
        /// </summary>
        private bool ShowLoginDialog(string prefilledEmail = "", string cancelText = "Cancel")
        {
            try
            {
                using (var dlg = new LoginDialog(prefilledEmail, cancelText))
                {
                    if (_normalIcon != null)
                        dlg.Icon = _normalIcon;

                    if (dlg.ShowDialog() != DialogResult.OK)
                        return false;

                    _config.Email = dlg.LoginResult.Email;
                    _config.Password = dlg.EnteredPassword;
                    _config.UserUid = dlg.LoginResult.Uid;
                    _config.DisplayName = dlg.LoginResult.DisplayName;
                    _config.Save();
                    CrashReporter.SetUserEmail(_config.Email);
                    foreach (var sim in _sims)
                        sim.Recorder?.ApplyConfig(_config);
                    DebugLog.Info("Credentials updated for " + _config.Email);
                    return true;
                }
            }
            catch (Exception ex)
            {
                DebugLog.Exception("ShowLoginDialog", ex);
                return false;
            }
        }

        // ---------------- helpers ----------------

        private string AccountMenuLabel()
        {
            // Shows "Account..." until a sign-in supplies a display name.
            if (!string.IsNullOrEmpty(_config.DisplayName))
                return "Account: " + _config.DisplayName;
            return "Account...";
        }

        /// <summary>
        /// Both labels are rebuilt whichever setting changed, and the config is saved before the
        /// recorders receive it.
        /// </summary>
        private void SaveAndUpdateMenuText()
        {
            _minSpeedItem.Text = $"Min Speed: {_config.MinSpeedMph} mph";
            _minLapItem.Text = $"Min Lap: {_config.MinLapNumber}";
            _config.Save();
            foreach (var sim in _sims)
                sim.Recorder?.ApplyConfig(_config);
        }

        /// <summary>
        /// Every member is reached through a null check because startup may end before the menu,
        /// icon or adapters exist, and OnExit may already have cleared _sims and released the tray
        /// icon.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                StopIconFlash();
                foreach (var sim in _sims)
                {
                    sim.Recorder?.Stop();
                    sim.Recorder?.Dispose();
                    sim.Adapter?.Dispose();
                }
                _trayIcon?.Dispose();
                _menu?.Dispose();
                _debugWindow?.Dispose();
                _normalIcon?.Dispose();
                _invertedIcon?.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
