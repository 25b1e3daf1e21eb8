/*
 * Packs the current debug log, plus a session JSON file when one exists, into a temporary zip and
 * sends it as an email attachment over SMTP with SSL. SendLogAsync builds the zip with BuildZip
 * and the text with BuildBody, then sends the message. It reports the outcome as a success flag
 * and a user-facing message instead of throwing. Deleting the zip is attempted whether or not the
 * send succeeds. BuildZip and BuildBody apply the same test to the session path, so the body names
 * only what was packed.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Mail;
using System.Threading.Tasks;

namespace SolreLia
{
    /// <summary>
    /// Sends the debug log (plus optional session JSON) as a zip attachment via Gmail SMTP.
    /// </summary>
    internal static class LogEmailService
    {
        // ── Gmail configuration ─────────────────────────────────────────────
        private const string SmtpServer     = "smtp.gmail.com";
        private const int    SmtpPort       = 587;
        private const string SenderEmail    = "diagnostics.mailbox@example.com";
        private const string SenderPassword = "SMTP_APP_PASSWORD";
        private const string RecipientEmail = "diagnostics.mailbox@example.com";
        // ───────────────────────────────────────────────────────────────────

        /// <summary>
        /// Builds a zip from the in-memory log and the completed session JSON, then
        /// emails it to the configured recipient.
        /// Returns (success, message).
        /// </summary>
        public static async Task<(bool Success, string Message)> SendLogAsync(string sessionJsonPath)
        {
            // The name carries the local time to the second, so sends in different seconds use
            // different files; a second send within the same second reuses the name, and
            // File.Create overwrites it.
            string tempZip = Path.Combine(Path.GetTempPath(), $"SolreLia_{DateTime.Now:yyyyMMdd_HHmmss}.zip");
            try
            {
                BuildZip(tempZip, sessionJsonPath);

                using (var mail = new MailMessage())
                using (var smtp = new SmtpClient(
                    Environment.GetEnvironmentVariable("SOLRELIA_SMTP_HOST") ?? SmtpServer,
                    int.TryParse(Environment.GetEnvironmentVariable("SOLRELIA_SMTP_PORT"), out int port) ? port : SmtpPort))
                {
                    mail.From    = new MailAddress(SenderEmail);
                    mail.Subject = $"@@@ SolreLia - Debug Log";
                    mail.Body    = BuildBody(sessionJsonPath);
                    mail.IsBodyHtml = false;
                    mail.To.Add(RecipientEmail);
                    // The attachment holds the zip open until the message is disposed at the end
                    // of this using block, which has to happen before the finally block can delete
                    // the file.
                    mail.Attachments.Add(new Attachment(tempZip));

                    smtp.EnableSsl    = true;
                    smtp.Credentials  = new NetworkCredential(SenderEmail, SenderPassword);
                    smtp.Timeout      = 30_000; // 30 seconds

                    await smtp.SendMailAsync(mail);
                }

                DebugLog.Info("Debug log emailed successfully");
                return (true, "Debug log sent successfully.");
            }
            catch (SmtpException smtpEx)
            {
                DebugLog.Exception("LogEmailService SMTP", smtpEx);
                return (false, $"SMTP error: {smtpEx.Message}");
            }
            catch (Exception ex)
            {
                DebugLog.Exception("LogEmailService", ex);
                return (false, $"Failed to send log: {ex.Message}");
            }
            finally
            {
                // Errors during deletion are ignored so cleanup cannot replace the result being
                // returned.
                try { if (File.Exists(tempZip)) File.Delete(tempZip); } catch { }
            }
        }

        private static void BuildZip(string zipPath, string sessionJsonPath)
        {
            // Disposing the archive writes the zip's central directory and closes the file, so the
            // zip is complete before SendLogAsync attaches it.
            using (var stream  = File.Create(zipPath))
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                // Debug log text
                var logEntry = archive.CreateEntry("debug_log.txt", CompressionLevel.Fastest);
                using (var writer = new StreamWriter(logEntry.Open()))
                {
                    foreach (string line in DebugLog.GetEntries())
                        writer.WriteLine(line);
                }

                // Completed session JSON (optional)
                if (!string.IsNullOrEmpty(sessionJsonPath) && File.Exists(sessionJsonPath))
                {
                    string entryName = Path.GetFileName(sessionJsonPath);
                    var    jsonEntry = archive.CreateEntry(entryName, CompressionLevel.Fastest);
                    using (var src = File.OpenRead(sessionJsonPath))
                    using (var dst = jsonEntry.Open())
                        src.CopyTo(dst);
                }
            }
        }

        private static string BuildBody(string sessionJsonPath)
        {
            // Uses the same test as BuildZip, so the body names the JSON file only when it was
            // packed.
            string sessionNote = (!string.IsNullOrEmpty(sessionJsonPath) && File.Exists(sessionJsonPath))
                ? $"Session JSON: {Path.GetFileName(sessionJsonPath)}"
                : "Session JSON: none (no completed session this run)";

            return $"SolreLia - Debug Log\n" +
                   $"========================\n\n" +
                   $"Date: {DateTime.Now:yyyy-MM-dd}\n" +
                   $"Time: {DateTime.Now:HH:mm:ss}\n\n" +
                   $"Zip contents:\n" +
                   $"  debug_log.txt  — last {DebugLog.MaxEntries} log entries\n" +
                   $"  {sessionNote}\n\n" +
                   $"---\n" +
                   $"Sent from SolreLia";
        }
    }
}
