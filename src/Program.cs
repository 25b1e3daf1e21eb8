/*
 * Entry point. It sets up crash reporting and a handler for unhandled UI-thread exceptions, then
 * uses a named mutex to allow only one running instance. After that it runs the tray application
 * context until the message loop ends.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace SolreLia
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            string appVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            // When SOLRELIA_UPDATES_URL is set, the crash-report endpoint is built on the same
            // base as update checks.
            CrashReporter.Initialize(
                (Environment.GetEnvironmentVariable("SOLRELIA_UPDATES_URL") ?? "https://updates.example") + "/api/crash-report",
                appVersion, "solrelia");

            Application.ThreadException += (sender, e) =>
            {
                DebugLog.Info($"[UnhandledThreadException] {e.Exception.GetType().Name}: {e.Exception.Message}");
                CrashReporter.Submit(e.Exception, "Application.ThreadException");
                System.Windows.Forms.MessageBox.Show(
                    $"SolreLia encountered an unexpected error:\n\n{e.Exception.Message}",
                    "SolreLia Crash", MessageBoxButtons.OK, MessageBoxIcon.Error);
            };

            // CatchException sends UI-thread exceptions to the handler above instead of ending the
            // process; it must be set before any window is created.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

            using (Mutex mutex = new Mutex(false, "SolreLia"))
            {
                // A zero timeout returns immediately; if another process holds the mutex, this one
                // shows a notice and exits.
                if (!mutex.WaitOne(0, false))
                {
                    System.Windows.Forms.MessageBox.Show("SolreLia is already running.", "Already Running",
                        System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                    return;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Disposed when the loop ends (also after Application.Exit), so the tray icon is
                // removed; under Mono an undisposed tray icon hangs the shutdown.
                using (var context = new TrayApplicationContext())
                    Application.Run(context);
            }
        }
    }
}
