// Stand-in for the five sims SolreLia records (Assetto Corsa, the F1 games, Forza, Le Mans
// Ultimate / rFactor 2 and iRacing), which cannot run here: it plays a recorded input file (see
// SimInput.cs and sample-session.json) as one of them, speaking that sim's own telemetry protocol.
//
//   mono SimPlayer.exe ac|f1|forza <input.json>
//   mono SimPlayer.exe lmu|iracing <input.json> <path/to/SolreLia.exe>
//
// ac, f1 and forza talk UDP to a SolreLia running on this machine. Mono keeps a named memory map
// inside the process that made it, so for lmu and iracing this program creates the maps and then
// runs SolreLia.exe's entry point in its own process; it ends when SolreLia does.
using System;
using System.Reflection;
using System.Threading;

namespace SolreLia.SimStandIn
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 2 || (Sims.NeedsApp(args[0]) && args.Length < 3))
            {
                Console.Error.WriteLine("usage: SimPlayer.exe ac|f1|forza <input.json>\n" +
                                        "       SimPlayer.exe lmu|iracing <input.json> <SolreLia.exe>");
                return 2;
            }
            var input = SimInput.Load(args[1]);
            using (var sim = Sims.Create(args[0]))
            {
                Thread app = null;
                if (Sims.NeedsApp(args[0]))
                {
                    // The maps exist before the program starts looking for them.
                    sim.Begin(input.Session);
                    var entry = Assembly.LoadFrom(args[2]).EntryPoint;
                    app = new Thread(() => entry.Invoke(null, entry.GetParameters().Length == 0 ? null : new object[] { new string[0] }));
                    app.SetApartmentState(ApartmentState.STA);
                    app.Start();
                }
                Console.WriteLine($"Playing {input.Frames.Count} frames as {args[0]} ...");
                Player.Play(sim, input);
                Console.WriteLine("Done.");
                app?.Join();
            }
            return 0;
        }
    }
}
