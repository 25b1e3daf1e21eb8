/*
 * Opens two named memory-mapped buffers, telemetry and scoring, read-only, and copies each whole
 * buffer into a marshalled struct on every read. Reads guard against the game writing during the
 * copy by comparing the buffer's begin and end version counters and retrying up to three times; an
 * exception during a read closes both mappings so that a later TryOpen reopens them. IsConnected
 * is true only while both mappings are open. Two static helpers search vehicle arrays, one for the
 * player's scoring entry and one for a telemetry entry by ID, so callers can match scoring and
 * telemetry for the same car.
 */
using System;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;

namespace SolreLia.Adapters.LMU
{
    /// <summary>
    /// Reads rFactor 2 / Le Mans Ultimate shared memory buffers.
    /// </summary>
    internal class LmuSharedMemory : IDisposable
    {
        private MemoryMappedFile _telemetryMmf;
        private MemoryMappedFile _scoringMmf;
        private MemoryMappedViewAccessor _telemetryView;
        private MemoryMappedViewAccessor _scoringView;
        /// <summary>
        /// Stays set across Close and reopen, so the size line is logged once per instance.
        /// </summary>
        private bool _structSizesLogged;

        public bool IsConnected { get; private set; }

        /// <summary>Attempt to open both shared memory buffers.</summary>
        public bool TryOpen()
        {
            // Already-open mappings are reused.
            if (IsConnected) return true;

            try
            {
                // OpenExisting throws FileNotFoundException when the named buffer does not exist,
                // which is handled quietly below.
                _telemetryMmf = MemoryMappedFile.OpenExisting(
                    Rf2Constants.TelemetryBufferName,
                    MemoryMappedFileRights.Read);
                // Offset 0 with size 0 maps the whole buffer.
                _telemetryView = _telemetryMmf.CreateViewAccessor(
                    0, 0, MemoryMappedFileAccess.Read);

                _scoringMmf = MemoryMappedFile.OpenExisting(
                    Rf2Constants.ScoringBufferName,
                    MemoryMappedFileRights.Read);
                _scoringView = _scoringMmf.CreateViewAccessor(
                    0, 0, MemoryMappedFileAccess.Read);

                // Set only after both mappings are open; if the scoring open fails, Close releases
                // the telemetry mapping opened just before.
                IsConnected = true;

                // One-time size diagnostic — log all four struct sizes once
                // for offline parity checks.
                if (!_structSizesLogged)
                {
                    _structSizesLogged = true;
                    DebugLog.Info(
                        $"LmuSharedMemory: struct sizes — " +
                        $"rF2TelemetryBuffer={Marshal.SizeOf(typeof(rF2TelemetryBuffer))}, " +
                        $"rF2ScoringBuffer={Marshal.SizeOf(typeof(rF2ScoringBuffer))}, " +
                        $"rF2VehicleTelemetry={Marshal.SizeOf(typeof(rF2VehicleTelemetry))}, " +
                        $"rF2VehicleScoring={Marshal.SizeOf(typeof(rF2VehicleScoring))}");
                }

                return true;
            }
            catch (System.IO.FileNotFoundException)
            {
                // A missing buffer is the normal state while the game is not running, so this path
                // does not log.
                Close();
                return false;
            }
            catch (Exception ex)
            {
                DebugLog.Warning($"LmuSharedMemory.TryOpen failed: {ex.Message}");
                Close();
                return false;
            }
        }

        /// <summary>Close all memory-mapped file handles.</summary>
        public void Close()
        {
            // Safe to call repeatedly; each handle is disposed once and set to null.
            IsConnected = false;
            _telemetryView?.Dispose(); _telemetryView = null;
            _telemetryMmf?.Dispose(); _telemetryMmf = null;
            _scoringView?.Dispose(); _scoringView = null;
            _scoringMmf?.Dispose(); _scoringMmf = null;
        }

        /// <summary>Read the telemetry buffer. Returns null if torn read persists after retries.
        /// Closes the connection on structural read failure (e.g. game exited).</summary>
        public rF2TelemetryBuffer? ReadTelemetry()
        {
            // Returns null without reading when no mapping is open.
            if (!IsConnected || _telemetryView == null) return null;
            try
            {
                // Equal begin and end counters mean the copy did not overlap a write; after three
                // unequal copies null is returned but the connection stays open.
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    var buffer = Read<rF2TelemetryBuffer>(_telemetryView);
                    if (buffer.mVersionUpdateBegin == buffer.mVersionUpdateEnd)
                        return buffer;
                }
                DebugLog.Warning("LmuSharedMemory: telemetry torn read after 3 retries");
                return null;
            }
            catch (Exception ex)
            {
                // Any exception during the copy is treated as the buffer going away, so the
                // mappings are released.
                DebugLog.Warning($"LmuSharedMemory: telemetry read failed, closing connection: {ex.Message}");
                Close();
                return null;
            }
        }

        /// <summary>Read the scoring buffer. Returns null if torn read persists after retries.
        /// Closes the connection on structural read failure (e.g. game exited).</summary>
        public rF2ScoringBuffer? ReadScoring()
        {
            // Same guard as ReadTelemetry, for the scoring mapping.
            if (!IsConnected || _scoringView == null) return null;
            try
            {
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    // Same begin/end version check and three-attempt limit as the telemetry read.
                    var buffer = Read<rF2ScoringBuffer>(_scoringView);
                    if (buffer.mVersionUpdateBegin == buffer.mVersionUpdateEnd)
                        return buffer;
                }
                DebugLog.Warning("LmuSharedMemory: scoring torn read after 3 retries");
                return null;
            }
            catch (Exception ex)
            {
                // As with telemetry, a failed copy closes both mappings, not only the scoring one.
                DebugLog.Warning($"LmuSharedMemory: scoring read failed, closing connection: {ex.Message}");
                Close();
                return null;
            }
        }

        /// <summary>Find the player's scoring entry via mIsPlayer. Returns index or -1 if not found.</summary>
        public static int FindPlayerIndex(rF2VehicleScoring[] vehicles, int numVehicles)
        {
            if (vehicles == null) return -1;
            // Bounded by the smaller of numVehicles and the array length, so an inflated count
            // can't overrun the array and a count of zero or less returns -1.
            int count = Math.Min(numVehicles, vehicles.Length);
            for (int i = 0; i < count; i++)
            {
                // The first entry whose mIsPlayer is exactly 1 wins.
                if (vehicles[i].mIsPlayer == 1) return i;
            }
            return -1;
        }

        /// <summary>Find a vehicle telemetry entry by mID. Returns index or -1 if not found.</summary>
        public static int FindVehicleById(rF2VehicleTelemetry[] vehicles, int numVehicles, int targetId)
        {
            if (vehicles == null) return -1;
            // Uses the same bound as FindPlayerIndex, so an inflated or negative count is handled
            // the same way.
            int count = Math.Min(numVehicles, vehicles.Length);
            for (int i = 0; i < count; i++)
            {
                // The first entry with a matching mID wins.
                if (vehicles[i].mID == targetId) return i;
            }
            return -1;
        }

        /// <summary>
        /// Copies the struct's marshalled size from offset 0 into a managed array, then pins that
        /// array to unmarshal it; any exception reaches the caller's catch, which closes the
        /// connection.
        /// </summary>
        private T Read<T>(MemoryMappedViewAccessor view) where T : struct
        {
            int size = Marshal.SizeOf(typeof(T));
            var bytes = new byte[size];
            view.ReadArray<byte>(0, bytes, 0, size);
            var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try { return (T)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(T)); }
            finally { handle.Free(); }
        }

        /// <summary>
        /// Same as Close, so disposing releases both mappings.
        /// </summary>
        public void Dispose()
        {
            Close();
        }
    }
}
