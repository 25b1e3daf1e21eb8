/*
 * Moves telemetry session files between pending, uploaded and failed subfolders of a given
 * directory, carrying each file's .sessionmeta sidecar with it. Initialize creates the folders,
 * moves leftover session files from the root and everything in pending into failed, and only then
 * sets _initialized. Callers report each upload's outcome through the Mark methods, and
 * ResendAllAsync uploads every pending and failed .json file again through
 * BelnoRaWebApi.UploadSessionAsync, then deletes old uploaded files. All public methods do
 * nothing, or return empty results, until Initialize has succeeded.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using SolreLia.Recording;

namespace SolreLia
{
    internal static class SessionUploadQueue
    {
        /// <summary>
        /// After each resend, uploaded .json files created more than this many days ago are
        /// deleted.
        /// </summary>
        private const int PurgeDays = 7;

        private static string _baseDir;
        private static string _pendingDir;
        private static string _uploadedDir;
        private static string _failedDir;
        /// <summary>
        /// Stays false if the folders could not be created, and every public method checks it.
        /// </summary>
        private static bool _initialized;

        public static void Initialize(string telemetryDirectory)
        {
            _baseDir = telemetryDirectory;
            _pendingDir = Path.Combine(telemetryDirectory, "pending");
            _uploadedDir = Path.Combine(telemetryDirectory, "uploaded");
            _failedDir = Path.Combine(telemetryDirectory, "failed");

            try
            {
                Directory.CreateDirectory(_pendingDir);
                Directory.CreateDirectory(_uploadedDir);
                Directory.CreateDirectory(_failedDir);
            }
            catch (Exception ex)
            {
                DebugLog.Warning("SessionUploadQueue: could not create directories: " + ex.Message);
                // Returns early, leaving the queue uninitialized.
                return;
            }

            try
            {
                // Every root .json file is moved, but a root .jsonl file only if it has a sidecar.
                foreach (string file in Directory.GetFiles(telemetryDirectory, "*.json"))
                    MoveRootArtifactToFailed(file);

                foreach (string file in Directory.GetFiles(telemetryDirectory, "*.jsonl"))
                    if (File.Exists(SessionMetaPath(file)))
                        MoveRootArtifactToFailed(file);
            }
            catch (Exception ex)
            {
                DebugLog.Warning("SessionUploadQueue: migration scan failed: " + ex.Message);
            }

            try
            {
                // No pattern is used, so sidecars are listed too. One that has already moved with
                // its data file is then found missing, logged and skipped.
                foreach (string file in Directory.GetFiles(_pendingDir))
                    MoveToFailed(file);
            }
            catch (Exception ex)
            {
                DebugLog.Warning("SessionUploadQueue: pending drain failed: " + ex.Message);
            }

            _initialized = true;
            DebugLog.Info("SessionUploadQueue initialized");
        }

        /// <summary>Returns where the file now is.</summary>
        public static string MarkUploaded(string jsonFilePath)
        {
            // Before Initialize the input path comes back unchanged and nothing is moved.
            if (!_initialized) return jsonFilePath;
            MoveToUploaded(jsonFilePath);
            // The returned path is built from the file name alone; it does not depend on whether
            // the move worked.
            return Path.Combine(_uploadedDir, Path.GetFileName(jsonFilePath));
        }

        /// <summary>Returns where the file now is.</summary>
        public static string MarkFailed(string jsonFilePath)
        {
            if (!_initialized) return jsonFilePath;
            MoveToFailed(jsonFilePath);
            return Path.Combine(_failedDir, Path.GetFileName(jsonFilePath));
        }

        /// <summary>
        /// Writes the sidecar only if none exists yet, keeping any earlier one. A failed write is
        /// ignored and the file is still moved.
        /// </summary>
        public static void MarkFailedRaw(string jsonlFilePath, TelemetryJsonBuilder.SessionMeta meta)
        {
            if (!_initialized) return;
            try
            {
                if (!File.Exists(SessionMetaPath(jsonlFilePath)))
                    WriteSessionMeta(jsonlFilePath, meta);
            }
            catch { }

            MoveToFailed(jsonlFilePath);
        }

        /// <summary>
        /// Only .json files count, so .jsonl files in failed do not show up here.
        /// </summary>
        public static bool HasPendingFiles()
        {
            if (!_initialized) return false;
            try
            {
                if (Directory.GetFiles(_pendingDir, "*.json").Length > 0) return true;
                if (Directory.GetFiles(_failedDir, "*.json").Length > 0) return true;
            }
            catch { }
            return false;
        }

        /// <summary>Returns (sent, failed) counts after attempting to re-upload all pending and failed files.</summary>
        public static async Task<(int sent, int failed)> ResendAllAsync()
        {
            if (!_initialized) return (0, 0);
            int sent = 0, failed = 0;

            string[] files;
            try
            {
                // Sorted by full path, so for sibling folders the files in "failed" come before
                // those in "pending".
                files = Directory.GetFiles(_pendingDir, "*.json")
                    .Concat(Directory.GetFiles(_failedDir, "*.json"))
                    .OrderBy(f => f)
                    .ToArray();
            }
            catch (Exception ex)
            {
                DebugLog.Warning("SessionUploadQueue: could not list files for resend: " + ex.Message);
                return (0, 0);
            }

            if (files.Length == 0) return (0, 0);

            DebugLog.Info($"SessionUploadQueue: resending {files.Length} file(s)");

            foreach (string file in files)
            {
                try
                {
                    // Only the success flag and error text are used; the other two returned values
                    // are discarded.
                    var (ok, err, _, _) = await BelnoRaWebApi.UploadSessionAsync(file);
                    if (ok)
                    {
                        MoveToUploaded(file);
                        sent++;
                    }
                    else
                    {
                        DebugLog.Warning($"SessionUploadQueue: resend failed for {Path.GetFileName(file)}: {err}");
                        // A file already in failed stays where it is, and a pending file is moved
                        // there.
                        if (!file.StartsWith(_failedDir, StringComparison.OrdinalIgnoreCase))
                            MoveToFailed(file);
                        failed++;
                    }
                }
                catch (Exception ex)
                {
                    DebugLog.Warning($"SessionUploadQueue: resend error for {Path.GetFileName(file)}: {ex.Message}");
                    if (!file.StartsWith(_failedDir, StringComparison.OrdinalIgnoreCase))
                        MoveToFailed(file);
                    failed++;
                }
            }

            DebugLog.Info($"SessionUploadQueue: resend complete — {sent} uploaded, {failed} failed");

            // Deletes uploaded files older than PurgeDays, whatever the counts.
            PurgeOldUploaded();
            return (sent, failed);
        }

        private static void MoveToUploaded(string file)
        {
            try
            {
                // If the file has already gone, an orphaned sidecar is deleted and the move is
                // skipped.
                if (!File.Exists(file))
                {
                    DeleteSessionMeta(file);
                    DebugLog.Warning("SessionUploadQueue: file missing before move to uploaded: " + Path.GetFileName(file));
                    return;
                }

                string dest = Path.Combine(_uploadedDir, Path.GetFileName(file));
                // An uploaded file with the same name is replaced.
                if (File.Exists(dest)) File.Delete(dest);
                File.Move(file, dest);
                // The sidecar goes next to the moved file, for example
                // "uploaded/a.json.sessionmeta".
                MoveSidecar(file, dest, SessionMetaPath(file));
                DebugLog.Info("SessionUploadQueue: uploaded: " + Path.GetFileName(file));
            }
            catch (Exception ex)
            {
                DebugLog.Warning("SessionUploadQueue: move to uploaded failed: " + ex.Message);
                // If the move fails, the file and its sidecar are deleted instead, so that file
                // cannot be resent.
                try
                {
                    File.Delete(file);
                    DeleteSessionMeta(file);
                }
                catch { }
            }
        }

        private static void MoveToFailed(string file)
        {
            try
            {
                if (!File.Exists(file))
                {
                    DeleteSessionMeta(file);
                    DebugLog.Warning("SessionUploadQueue: file missing before move to failed: " + Path.GetFileName(file));
                    return;
                }

                string dest = Path.Combine(_failedDir, Path.GetFileName(file));
                if (File.Exists(dest)) File.Delete(dest);
                File.Move(file, dest);
                MoveSidecar(file, dest, SessionMetaPath(file));
                DebugLog.Info("SessionUploadQueue: failed: " + Path.GetFileName(file));
            }
            catch (Exception ex)
            {
                // If this move fails, the file stays where it was.
                DebugLog.Warning("SessionUploadQueue: move to failed failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Never replaces an existing file in failed; the source then stays in the root, but its
        /// sidecar is still moved and replaces the one already there. Only IOException is caught
        /// here.
        /// </summary>
        private static void MoveRootArtifactToFailed(string sourcePath)
        {
            try
            {
                string dest = Path.Combine(_failedDir, Path.GetFileName(sourcePath));
                if (!File.Exists(dest))
                    File.Move(sourcePath, dest);
                MoveSidecar(sourcePath, dest, SessionMetaPath(sourcePath));
            }
            catch (IOException) { }
        }

        // Move the sidecar file next to the moved file, replacing any existing one.
        private static void MoveSidecar(string originalFile, string movedFile, string sidecarPath)
        {
            try
            {
                if (!File.Exists(sidecarPath)) return;
                // GetExtension of "a.json.sessionmeta" is ".sessionmeta", so the sidecar becomes
                // the moved path with ".sessionmeta" added.
                string dest = BuildSiblingPath(movedFile, Path.GetExtension(sidecarPath));
                if (File.Exists(dest)) File.Delete(dest);
                File.Move(sidecarPath, dest);
            }
            catch { }
        }

        private static string SessionMetaPath(string filePath) => filePath + ".sessionmeta";

        private static string BuildSiblingPath(string targetFilePath, string sidecarExtension)
            => targetFilePath + sidecarExtension;

        private static void DeleteSessionMeta(string filePath)
        {
            try
            {
                string metaPath = SessionMetaPath(filePath);
                if (File.Exists(metaPath)) File.Delete(metaPath);
            }
            catch { }
        }

        /// <summary>
        /// Replaces any sidecar that is already there.
        /// </summary>
        private static void WriteSessionMeta(string filePath, TelemetryJsonBuilder.SessionMeta meta)
        {
            File.WriteAllText(
                SessionMetaPath(filePath),
                JsonConvert.SerializeObject(meta, Formatting.Indented));
        }

        private static void PurgeOldUploaded()
        {
            try
            {
                foreach (string file in Directory.GetFiles(_uploadedDir, "*.json"))
                {
                    // With PurgeDays 7, a file created 8 days ago is deleted and one created 6
                    // days ago is kept.
                    if (File.GetCreationTimeUtc(file) < DateTime.UtcNow.AddDays(-PurgeDays))
                    {
                        // Each file is tried on its own, so one that fails to delete does not stop
                        // the rest.
                        try { File.Delete(file); DeleteSessionMeta(file); } catch { }
                    }
                }
            }
            catch { }
        }
    }
}
