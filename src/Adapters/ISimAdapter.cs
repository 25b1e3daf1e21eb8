using System;
using System.Threading.Tasks;
using SolreLia.Recording;

namespace SolreLia.Adapters
{
    /// <summary>
    /// Adapters raise events from their own capture threads or callbacks; Start and Stop may be
    /// called while no sim is running.
    /// </summary>
    internal interface ISimAdapter : IDisposable
    {
        /// <summary>Sim name for logging and UI (e.g. "AC", "LMU", "F1 2025").</summary>
        string SimName { get; }

        /// <summary>deviceType value sent to the API for this sim.</summary>
        string DeviceType { get; }

        /// <summary>Synthesized session parameters — each sim has its own track.</summary>
        string SynthTrackName { get; }
        /// <summary>
        /// Null means the sim has no fixed synth location; callers substitute 0.
        /// </summary>
        double? SynthTrackLat { get; }
        double? SynthTrackLon { get; }

        /// <summary>Start listening (connect to sim shared-memory or UDP).</summary>
        void Start();

        /// <summary>Stop listening and release resources.</summary>
        void Stop();

        /// <summary>Generate a synthesized session as if driving this sim's synth track.</summary>
        Task<(bool Ok, string Msg, bool ReAuth)> GenerateSynthSessionAsync(AppConfig config);

        /// <summary>Generate a UNKNOWN synth session (scrambled track name + 99.9999 coords).</summary>
        Task<(bool Ok, string Msg, bool ReAuth)> GenerateUnknownSynthSessionAsync(AppConfig config);

        /// <summary>Fired for each telemetry frame captured from the sim.</summary>
        event Action<TelemetrySnapshot> TelemetryReceived;

        /// <summary>Fired when track/car/session metadata is detected or changes.</summary>
        event Action<SessionContext> SessionChanged;

        /// <summary>Fired when the sim adapter has established a connection.</summary>
        event Action Connected;

        /// <summary>Fired when the sim adapter loses connection.</summary>
        event Action Disconnected;
    }
}
