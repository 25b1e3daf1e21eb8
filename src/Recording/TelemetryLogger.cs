using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace SolreLia.Recording
{
    /// <summary>
    /// Per-session JSONL file writer.
    /// Writes one serialized TelemetrySnapshot per line.
    /// Lifecycle: Open() → Write() calls → Close()  (or using-block for guaranteed disposal).
    /// </summary>
    internal class TelemetryLogger : IDisposable
    {
        /// <summary>
        /// Applies to every Write; together with the Ignore on each nullable property, null fields
        /// never appear on a line.
        /// </summary>
        private static readonly JsonSerializerSettings _jsonSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore
        };

        private readonly string _directory;
        private readonly string _filename;
        private StreamWriter _writer;

        /// <summary>Full path to the log file.</summary>
        public string FilePath => Path.Combine(_directory, _filename);

        /// <param name="directory">Directory where the .jsonl file will be created.</param>
        /// <param name="filename">File name including the .jsonl extension.</param>
        public TelemetryLogger(string directory, string filename)
        {
            _directory = directory;
            _filename  = filename;
        }

        // ----------------------------------------------------------------
        // Public API
        // ----------------------------------------------------------------

        /// <summary>
        /// Create the directory (if needed) and open the log file for writing.
        /// Uses UTF-8 without BOM.
        /// </summary>
        public void Open()
        {
            try
            {
                Directory.CreateDirectory(_directory);
                string fullPath = Path.Combine(_directory, _filename);

                // false truncates any existing file of the same name instead of appending.
                _writer = new StreamWriter(fullPath, false, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
                DebugLog.Info($"Recording opened: {fullPath}");
            }
            catch (Exception ex)
            {
                // Release the file handle if the writer was already stored.
                if (_writer != null)
                {
                    try { _writer.Dispose(); } catch { }
                    _writer = null;
                }
                DebugLog.Exception("TelemetryLogger.Open", ex);
            }
        }

        /// <summary>
        /// Serialize a telemetry snapshot to a JSON line and append it to the log file.
        /// No-op if the file was not opened successfully.
        /// </summary>
        public void Write(TelemetrySnapshot snapshot)
        {
            // After a failed Open or after Close every Write quietly does nothing, and frames are
            // dropped without an error.
            if (_writer == null) return;
            try
            {
                string json = JsonConvert.SerializeObject(snapshot, Formatting.None, _jsonSettings);
                // One compact object per line; ReadSnapshots relies on this layout.
                _writer.WriteLine(json);
            }
            catch (Exception ex)
            {
                DebugLog.Exception("TelemetryLogger.Write", ex);
            }
        }

        /// <summary>
        /// Flush any buffered data, close the file, and release the handle.
        /// Safe to call multiple times.
        /// </summary>
        public void Close()
        {
            if (_writer == null) return;
            try
            {
                // Close also flushes; the explicit Flush makes a flush failure show up in the log.
                _writer.Flush();
                _writer.Close();
                DebugLog.Info($"Recording closed: {_filename}");
            }
            catch (Exception ex)
            {
                DebugLog.Exception("TelemetryLogger.Close", ex);
            }
            finally
            {
                // Cleared even when closing throws, so a second Close returns at once.
                _writer = null;
            }
        }

        // ----------------------------------------------------------------
        // IDisposable
        // ----------------------------------------------------------------

        public void Dispose() => Close();
    }
}
