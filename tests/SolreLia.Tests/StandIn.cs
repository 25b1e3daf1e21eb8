using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace SolreLia.Tests
{
    /// <summary>
    /// The stand-in server that test.sh starts (SOLRELIA_* variables point the program at it), and
    /// ways to run the program's code without it.
    /// </summary>
    internal static class StandIn
    {
        public static string DataDir => Environment.GetEnvironmentVariable("SOLRELIA_STANDIN_DATA")
            ?? throw new InvalidOperationException("run the tests with ./test.sh, which starts the stand-in server");

        public static string[] Sessions => Directory.GetFiles(Path.Combine(DataDir, "sessions"), "*.json");

        /// <summary>Writes a file into the server's data folder that changes its answers until disposed.</summary>
        public static IDisposable Override(string file, string content)
        {
            string path = Path.Combine(DataDir, file);
            File.WriteAllText(path, content);
            return new Undo(() => File.Delete(path));
        }

        /// <summary>Runs body in a fresh AppDomain whose program statics point at a port where nothing listens.</summary>
        public static object WithoutServer(CrossAppDomainDelegate body)
        {
            string api = Environment.GetEnvironmentVariable("SOLRELIA_API_URL");
            Environment.SetEnvironmentVariable("SOLRELIA_API_URL", "http://127.0.0.1:9");
            try { return InNewDomain(body); }
            finally { Environment.SetEnvironmentVariable("SOLRELIA_API_URL", api); }
        }

        /// <summary>
        /// Runs body in a fresh AppDomain, so program statics (and Application.Exit) stay there;
        /// body leaves its result with AppDomain.CurrentDomain.SetData("result", ...).
        /// </summary>
        public static object InNewDomain(CrossAppDomainDelegate body)
        {
            var domain = AppDomain.CreateDomain("solrelia", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                domain.DoCallBack(body);
                return domain.GetData("result");
            }
            finally { AppDomain.Unload(domain); }
        }

        /// <summary>Waits up to ten seconds for done to hold; returns whether it did.</summary>
        public static bool WaitUntil(Func<bool> done)
        {
            for (int i = 0; i < 100 && !done(); i++) System.Threading.Thread.Sleep(100);
            return done();
        }

        /// <summary>A file of the checkout, e.g. "stubs/bin/ffmpeg".</summary>
        public static string RepoFile(string relative)
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "SolreLia.slnx"))) dir = dir.Parent;
            return Path.Combine(dir.FullName, relative);
        }

        private static readonly System.Collections.Concurrent.BlockingCollection<Action> UiWork = StartUiThread();

        private static System.Collections.Concurrent.BlockingCollection<Action> StartUiThread()
        {
            var work = new System.Collections.Concurrent.BlockingCollection<Action>();
            new System.Threading.Thread(() => { foreach (var run in work.GetConsumingEnumerable()) run(); }) { IsBackground = true }.Start();
            return work;
        }

        /// <summary>
        /// Runs body on one thread kept for every test that makes controls, as the program has one
        /// UI thread: Mono's WinForms posts each await's continuation to the thread of the first control.
        /// </summary>
        public static void OnUiThread(Action body)
        {
            Exception error = null;
            using (var done = new System.Threading.ManualResetEventSlim())
            {
                UiWork.Add(() => { try { body(); } catch (Exception e) { error = e; } finally { done.Set(); } });
                done.Wait();
            }
            if (error != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
        }

        /// <summary>Shows a dialog modally and runs each step on its message loop, one every 300 ms.</summary>
        public static DialogResult ShowDialog(Form dialog, params Action[] steps)
        {
            int next = 0;
            var timer = new Timer { Interval = 300 };
            timer.Tick += (s, e) =>
            {
                if (next >= steps.Length) { timer.Stop(); return; }
                steps[next++]();
            };
            timer.Start();
            try { return dialog.ShowDialog(); }
            finally { timer.Dispose(); }
        }

        /// <summary>Closes every open form but the given one (a message box, as the user would).</summary>
        public static int CloseOthers(Form keep)
        {
            var others = Application.OpenForms.Cast<Form>().Where(f => f != keep).ToList();
            others.ForEach(f => f.Close());
            return others.Count;
        }

        private sealed class Undo : IDisposable
        {
            private readonly Action _undo;
            public Undo(Action undo) { _undo = undo; }
            public void Dispose() => _undo();
        }
    }
}
