// Stand-in for the SolreLia installer that the update feed serves (there is no installer to run
// here). It is a .NET program because Mono starts a downloaded .exe only when it is one. It reports
// the version (from its file name, SolreLia_Setup_<version>.exe, as UpdateChecker names it) and the
// switches it was run with, on its output and in installer-runs.txt beside itself, and ends.
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

namespace SolreLia.InstallerStandIn
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string exe = Assembly.GetExecutingAssembly().Location;
            var version = Regex.Match(Path.GetFileNameWithoutExtension(exe), @"_(\d+(\.\d+)*)$");
            string report = $"{DateTime.Now:O} SolreLia installer stand-in: version " +
                            $"{(version.Success ? version.Groups[1].Value : "unknown")}, switches: " +
                            (args.Length == 0 ? "(none)" : string.Join(" ", args));
            Console.WriteLine(report);
            File.AppendAllText(Path.Combine(Path.GetDirectoryName(exe), "installer-runs.txt"), report + Environment.NewLine);
            return 0;
        }
    }
}
