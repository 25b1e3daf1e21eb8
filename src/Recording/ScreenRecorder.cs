using System;
using System.Diagnostics;
using System.IO;

namespace SolreLia.Recording
{
    /// <summary>
    /// Captures screen video via FFmpeg gdigrab during local recording sessions.
    /// Enforces single-instance globally. Gracefully degrades if FFmpeg is unavailable.
    /// </summary>
    internal class ScreenRecorder : IDisposable
    {
        // Single instance guard
        private static ScreenRecorder _activeInstance;
        private static readonly object _globalLock = new object();

        private Process _ffmpegProcess;
        private readonly object _instanceLock = new object();
        private readonly string _ffmpegPath;
        private readonly int _framerate;
        private readonly int _crf;
        private string _outputPath;
        /// <summary>
        /// Written from both Stop and the Exited handler, which runs on a thread-pool thread.
        /// </summary>
        private bool _isRecording;
        private bool _disposed;

        public bool IsRecording => _isRecording;
        public string OutputPath => _outputPath;

        /// <summary>
        /// Create a screen recorder.
        /// </summary>
        /// <param name="ffmpegPath">Full path to ffmpeg.exe.</param>
        /// <param name="framerate">Capture framerate (default 30).</param>
        /// <param name="crf">Constant Rate Factor — lower is higher quality (default 23).</param>
        public ScreenRecorder(string ffmpegPath, int framerate = 30, int crf = 23)
        {
            _ffmpegPath = ffmpegPath;
            _framerate = framerate;
            _crf = crf;
        }

        /// <summary>
        /// Start recording the primary display to the specified file.
        /// Returns false if FFmpeg cannot start (logs warning, no exception).
        /// </summary>
        public bool Start(string outputFilePath)
        {
            lock (_globalLock)
            {
                // The slot is process-wide, so this also rejects a second Start on the same
                // instance while it is still recording.
                if (_activeInstance != null)
                {
                    DebugLog.Warning("ScreenRecorder: another recording is already active");
                    return false;
                }

                try
                {
                    _outputPath = outputFilePath;

                    // GetDirectoryName returns empty for a bare file name, so the directory is
                    // only created when the path has one.
                    var dir = Path.GetDirectoryName(outputFilePath);
                    if (!string.IsNullOrEmpty(dir))
                        Directory.CreateDirectory(dir);

                    var startInfo = new ProcessStartInfo
                    {
                        FileName = _ffmpegPath,
                        Arguments = $"-f gdigrab -framerate {_framerate} -i desktop " +
                                    $"-c:v libx264 -crf {_crf} -preset ultrafast -pix_fmt yuv420p " +
                                    $"-y \"{outputFilePath}\"",
                        RedirectStandardInput = true,
                        RedirectStandardError = true,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden
                    };

                    // EnableRaisingEvents is needed or Exited never fires, leaving the global slot
                    // held after FFmpeg exits on its own.
                    _ffmpegProcess = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
                    _ffmpegProcess.Exited += OnFfmpegExited;
                    _ffmpegProcess.Start();
                    _ffmpegProcess.BeginErrorReadLine(); // Drain stderr to prevent buffer full deadlock

                    _isRecording = true;
                    // Claimed only after the process starts; any failure above leaves the slot
                    // free.
                    _activeInstance = this;

                    DebugLog.Info($"ScreenRecorder: started recording to {Path.GetFileName(outputFilePath)}");
                    return true;
                }
                catch (Exception ex)
                {
                    DebugLog.Exception("ScreenRecorder.Start", ex);
                    // Any exception disposes a half-built process, and Start returns false rather
                    // than throwing.
                    CleanupProcess();
                    return false;
                }
            }
        }

        /// <summary>
        /// Stop recording. Sends 'q' to FFmpeg for graceful finalization.
        /// Kills the process if it doesn't exit within the timeout.
        /// </summary>
        public void Stop()
        {
            // Stop takes _instanceLock while Start takes _globalLock, so the two do not exclude
            // each other.
            lock (_instanceLock)
            {
                if (!_isRecording || _ffmpegProcess == null)
                    return;
                // Cleared first so the Exited handler, which checks this flag, treats the exit as
                // expected.
                _isRecording = false; // Prevent OnFfmpegExited from firing the warning
            }

            try
            {
                // Send 'q' to FFmpeg stdin for graceful shutdown
                try
                {
                    if (!_ffmpegProcess.HasExited)
                    {
                        // FFmpeg reads "q" on stdin as a request to stop and finish the file;
                        // killing it instead can leave the video unplayable.
                        _ffmpegProcess.StandardInput.Write("q");
                        _ffmpegProcess.StandardInput.Flush();
                    }
                }
                catch (Exception ex)
                {
                    DebugLog.Warning($"ScreenRecorder: failed to send quit command: {ex.Message}");
                }

                // Wait up to 5 seconds for graceful exit
                if (!_ffmpegProcess.WaitForExit(5000))
                {
                    DebugLog.Warning("ScreenRecorder: FFmpeg did not exit gracefully, killing process");
                    try
                    {
                        _ffmpegProcess.Kill();
                        _ffmpegProcess.WaitForExit(2000);
                    }
                    catch (Exception ex)
                    {
                        DebugLog.Warning($"ScreenRecorder: failed to kill FFmpeg: {ex.Message}");
                    }
                }

                DebugLog.Info($"ScreenRecorder: stopped recording ({Path.GetFileName(_outputPath)})");
            }
            catch (Exception ex)
            {
                DebugLog.Exception("ScreenRecorder.Stop", ex);
            }
            finally
            {
                CleanupProcess();
                // Runs even when the stop fails, so a failed stop never keeps other recorders from
                // starting.
                ReleaseGlobalSlot();
            }
        }

        private void OnFfmpegExited(object sender, EventArgs e)
        {
            int exitCode = -1;
            // ExitCode throws once the process is disposed, so -1 stands for any unknown code.
            try { exitCode = _ffmpegProcess?.ExitCode ?? -1; }
            catch { /* process may already be disposed */ }

            // Stop clears the flag before waiting, so this branch runs only when FFmpeg exits
            // without Stop.
            if (_isRecording)
            {
                DebugLog.Warning($"ScreenRecorder: FFmpeg exited unexpectedly (code {exitCode})");
                _isRecording = false;
                ReleaseGlobalSlot();
            }
        }

        private void CleanupProcess()
        {
            try { _ffmpegProcess?.Dispose(); }
            catch { /* already disposed */ }
            _ffmpegProcess = null;
        }

        private void ReleaseGlobalSlot()
        {
            lock (_globalLock)
            {
                // Only the owner clears the slot, so a late call from an old instance cannot free
                // another recorder's claim.
                if (ReferenceEquals(_activeInstance, this))
                    _activeInstance = null;
            }
        }

        public void Dispose()
        {
            // Repeat calls return at once; Stop itself already returns when nothing is recording.
            if (_disposed) return;
            _disposed = true;
            try { Stop(); } catch (Exception ex) { DebugLog.Exception("ScreenRecorder.Dispose", ex); }
        }

        /// <summary>
        /// Resolve FFmpeg path: use config if set, otherwise search PATH via 'where' command.
        /// Returns null if not found.
        /// </summary>
        public static string ResolveFfmpegPath(string configuredPath)
        {
            if (!string.IsNullOrWhiteSpace(configuredPath))
            {
                // A configured path that does not exist returns null instead of falling back to
                // PATH.
                if (File.Exists(configuredPath))
                    return configuredPath;
                return null; // configured but doesn't exist
            }

            // Search PATH using 'where' command
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = "where",
                    Arguments = "ffmpeg",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using (var p = Process.Start(psi))
                {
                    // "where" prints one match per line; only the first is used.
                    string line = p.StandardOutput.ReadLine();
                    // Bounded at 3 seconds; a timeout is not checked, and the line already read is
                    // still used.
                    p.WaitForExit(3000);
                    if (!string.IsNullOrEmpty(line) && File.Exists(line.Trim()))
                        return line.Trim();
                }
            }
            catch { /* where not found or FFmpeg not in PATH */ }

            return null;
        }
    }
}
