using System;
using System.Diagnostics;
using System.Threading;

namespace SolreLia.SimStandIn
{
    /// <summary>One sim's telemetry protocol: the stand-in game's side.</summary>
    public interface ISim : IDisposable
    {
        /// <summary>Opens the sim's channel (socket or memory maps); a second call does nothing.</summary>
        void Begin(SimSession session);
        /// <summary>Waits until the program is listening, where the protocol can tell.</summary>
        bool WaitReady(TimeSpan timeout);
        void Write(SimFrame frame, string sessionType);
        /// <summary>The sim stops (the game quits its session).</summary>
        void End();
    }

    public static class Player
    {
        /// <summary>Plays the frames in real time, each at its "t".</summary>
        public static void Play(ISim sim, SimInput input, CancellationToken cancel = default(CancellationToken))
        {
            sim.Begin(input.Session);
            sim.WaitReady(TimeSpan.FromSeconds(10));
            string sessionType = input.Session.Type;
            var clock = Stopwatch.StartNew();
            foreach (var frame in input.Frames)
            {
                int wait = (int)(frame.T * 1000 - clock.ElapsedMilliseconds);
                if (wait > 0 && cancel.WaitHandle.WaitOne(wait)) break;
                if (cancel.IsCancellationRequested) break;
                sessionType = frame.SessionType ?? sessionType;
                sim.Write(frame, sessionType);
            }
            sim.End();
        }
    }

    public static class Sims
    {
        public static bool NeedsApp(string name) => name == "lmu" || name == "iracing";

        public static ISim Create(string name)
        {
            switch (name)
            {
                case "ac": return new AcSim();
                case "f1": return new F1Sim();
                case "forza": return new ForzaSim();
                case "lmu": return new LmuSim();
                case "iracing": return new IracingSim();
                default: throw new ArgumentException("unknown sim: " + name);
            }
        }
    }
}
