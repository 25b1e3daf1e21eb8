/*
 * Keeps the last 1000 formatted log lines in memory under a lock, raises an event for each new
 * line, and passes ERROR and EXCEPTION lines to CrashReporter.SubmitSoftError. CrashReporter in
 * turn reads a size-limited tail of these lines through GetRecentLogContext and puts it in each
 * crash report.
 */
namespace SolreLia
{
    internal static class DebugLog
    {
        private static readonly object _lock = new object();
        private static readonly System.Collections.Generic.List<string> _entries = new System.Collections.Generic.List<string>();
        /// <summary>
        /// When a write pushes the count past this limit, the oldest line is removed, so the list
        /// never holds more than 1000 lines.
        /// </summary>
        public const int MaxEntries = 1000;

        /// <summary>
        /// Raised after the lock is released, on the writer's thread, with a null sender.
        /// </summary>
        public static event System.EventHandler<string> MessageLogged;

        public static void Info(string message)
        {
            Write("INFO", message);
        }

        public static void Warning(string message)
        {
            Write("WARNING", message);
        }

        public static void Error(string message)
        {
            Write("ERROR", message);
        }

        public static void Exception(string context, System.Exception ex)
        {
            Write("EXCEPTION", "[" + context + "] " + ex.GetType().Name + ": " + ex.Message);
        }

        private static void Write(string level, string message)
        {
            // Uses local time of day with the level left-aligned to 9 characters, for example
            // "[14:03:07.125] [INFO     ] started".
            string entry = string.Format("[{0:HH:mm:ss.fff}] [{1,-9}] {2}", System.DateTime.Now, level, message);
            lock (_lock)
            {
                _entries.Add(entry);
                if (_entries.Count > MaxEntries)
                    _entries.RemoveAt(0);
            }
            // Handlers run outside the lock, so a slow subscriber does not hold up other writers.
            MessageLogged?.Invoke(null, entry);

            // CrashReporter drops these lines until it has been initialized. It logs only at INFO
            // level itself, so its own messages never come back here.
            if (level == "ERROR" || level == "EXCEPTION")
                CrashReporter.SubmitSoftError(entry);
        }

        public static System.Collections.Generic.List<string> GetEntries()
        {
            // Returns a copy, so callers can enumerate it while other threads keep writing.
            lock (_lock)
                return new System.Collections.Generic.List<string>(_entries);
        }

        /// <summary>Returns recent log entries (newest first, up to maxBytes) for crash report context.</summary>
        public static string GetRecentLogContext(int maxBytes = 10 * 1024)
        {
            System.Collections.Generic.List<string> snapshot;
            lock (_lock)
                snapshot = new System.Collections.Generic.List<string>(_entries);

            var result = new System.Collections.Generic.List<string>();
            int totalBytes = 0;
            for (int i = snapshot.Count - 1; i >= 0; i--)
            {
                int entrySize = System.Text.Encoding.UTF8.GetByteCount(snapshot[i]) + 1; // +1 for newline
                // Walks from the newest line back and stops at the first line that would pass
                // maxBytes, but always keeps at least one line. With maxBytes 10240 and lines of
                // 6000 then 5000 bytes, the first takes 6001 bytes and the second would reach
                // 11002, so only one is kept.
                if (totalBytes + entrySize > maxBytes && result.Count > 0)
                    break;
                result.Add(snapshot[i]);
                totalBytes += entrySize;
            }
            // Reversing puts the lines in time order, so the text returned starts with the oldest
            // line kept.
            result.Reverse();
            return string.Join("\n", result);
        }
    }
}
