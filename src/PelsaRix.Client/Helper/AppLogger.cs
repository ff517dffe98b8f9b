/*
 * Appends log entries to one text file per UTC day under the roaming application-data folder,
 * serialized by a single lock. Each entry passes through deduplication, which drops an identical
 * level, context and message seen within two seconds. Size-based rotation then keeps up to three
 * archives, and a write with retries falls back to a separate file when the daily file cannot be
 * written. Exceptions are rendered with their inner chain and indented stack traces. Every failure
 * inside logging is swallowed, so callers never see an exception from these methods.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Collections.Generic;

namespace PelsaRix.Client.Helper
{
    public static class AppLogger
    {
        /// <summary>
        /// With 3 attempts and a 20 ms base, a failing write sleeps 20 ms after the first attempt
        /// and 40 ms after the second, and does not sleep after the last.
        /// </summary>
        private const int MaxRetryAttempts = 3;
        private const int RetryDelayMs = 20;
        /// <summary>
        /// Resolved once when the class is initialized; LogStartup reports the parent of this
        /// folder as the cache folder.
        /// </summary>
        private static readonly string LogFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Pelsarix",
            "logs");

        // Lock για thread-safety σε όλο το app.
        private static readonly object _lock = new object();
        /// <summary>
        /// Maps "level|context|message" to the UTC time the entry was last written, and is read and
        /// changed only inside WriteLog's lock.
        /// </summary>
        private static readonly Dictionary<string, DateTime> _recentLogSignatures = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        private static readonly TimeSpan DuplicateLogWindow = TimeSpan.FromSeconds(2);
        /// <summary>
        /// When the cache grows past this count, CleanupDedupCache prunes it on every call instead
        /// of on every 128th call.
        /// </summary>
        private const int MaxDedupCacheEntries = 512;
        private static int _dedupCleanupCounter;

        /// <summary>
        /// Accepts either "Context | text" or "Context: text" and splits off the context; without a
        /// usable prefix the whole string is kept and the context becomes "General".
        /// </summary>
        public static void Log(string message)
        {
            TryExtractContextAndMessage(message, out var context, out var cleanMessage);
            WriteLog(LogLevel.INFO, context, cleanMessage, null);
        }

        internal static void Log(string context, string message)
        {
            WriteLog(LogLevel.INFO, context, message, null);
        }

        internal static void LogWarning(string context, string message)
        {
            WriteLog(LogLevel.WARNING, context, message, null);
        }

        /// <summary>
        /// Passes no message, so the entry holds only the exception details; with a null exception
        /// the message part of the entry is empty.
        /// </summary>
        public static void LogError(string context, Exception ex)
        {
            WriteLog(LogLevel.ERROR, context, null, ex);
        }

        public static void LogStartup()
        {
            WriteLog(LogLevel.INFO, "Startup", "========================================", null);
            WriteLog(LogLevel.INFO, "Startup", "APP STARTUP", null);
            WriteLog(LogLevel.INFO, "Startup", "OS: " + Environment.OSVersion.ToString(), null);
            WriteLog(LogLevel.INFO, "Startup", "64-bit OS: " + Environment.Is64BitOperatingSystem.ToString(), null);
            WriteLog(LogLevel.INFO, "Startup", "64-bit Process: " + Environment.Is64BitProcess.ToString(), null);
            WriteLog(LogLevel.INFO, "Startup", "CLR: " + Environment.Version.ToString(), null);
            WriteLog(LogLevel.INFO, "Startup", "Cache folder: " + Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Pelsarix"), null);
            WriteLog(LogLevel.INFO, "Startup", "========================================", null);
        }

        /// <summary>
        /// Steps run in order: make sure the folder exists, build the text, pick the daily file,
        /// drop duplicates, rotate an oversized file, then write with retries and fall back to
        /// app_fallback.log. All of it runs inside the lock, so entries from different threads
        /// never interleave.
        /// </summary>
        private static void WriteLog(LogLevel level, string context, string message, Exception exception)
        {
            try
            {
                lock (_lock)
                {
                    // Checked on every call, so the folder is recreated if it is deleted while the
                    // app runs.
                    if (!Directory.Exists(LogFolder))
                    {
                        Directory.CreateDirectory(LogFolder);
                    }

                    var normalizedContext = string.IsNullOrWhiteSpace(context) ? "General" : context;
                    var formattedMessage = BuildMessage(message, exception);
                    var nowUtc = DateTime.UtcNow;
                    // The file is chosen by the UTC date, so entries made near local midnight can
                    // land in the neighbouring day's file.
                    var logFilePath = GetDailyLogFilePath(nowUtc);

                    // Deduplication happens before rotation and writing, so a suppressed entry
                    // touches no file. The comparison uses the formatted text, which includes the
                    // exception details.
                    if (ShouldSkipDuplicate(level, normalizedContext, formattedMessage, nowUtc))
                    {
                        return;
                    }

                    // Each entry is one line of round-trip UTC timestamp, level, context and
                    // message separated by " | ", although exception details add further lines.
                    var logEntry =
                        nowUtc.ToString("o") + " | " +
                        level + " | " +
                        normalizedContext + " | " +
                        formattedMessage + Environment.NewLine;

                    // Rotation πριν το write (best effort).
                    try
                    {
                        // Above 10 MiB, .2 moves to .3, .1 to .2 and the live file to .1, after
                        // the oldest .3 is deleted; the write below then starts a fresh file, so
                        // each day keeps at most the live file plus three archives.
                        if (File.Exists(logFilePath) && new FileInfo(logFilePath).Length > 10 * 1024 * 1024)
                        {
                            var archive1 = logFilePath + ".1";
                            var archive2 = logFilePath + ".2";
                            var archive3 = logFilePath + ".3";

                            if (File.Exists(archive3))
                            {
                                File.Delete(archive3);
                            }

                            if (File.Exists(archive2))
                            {
                                if (File.Exists(archive3))
                                {
                                    File.Delete(archive3);
                                }
                                File.Move(archive2, archive3);
                            }

                            if (File.Exists(archive1))
                            {
                                if (File.Exists(archive2))
                                {
                                    File.Delete(archive2);
                                }
                                File.Move(archive1, archive2);
                            }

                            if (File.Exists(logFilePath))
                            {
                                if (File.Exists(archive1))
                                {
                                    File.Delete(archive1);
                                }
                                File.Move(logFilePath, archive1);
                            }
                        }
                    }
                    catch
                    {
                    }

                // Still inside the lock, which closes after the fallback loop, so retries and
                // their sleeps hold up other logging threads.
                var wrote = false;
                for (int attempt = 1; attempt <= MaxRetryAttempts; attempt++)
                {
                    try
                    {
                        File.AppendAllText(logFilePath, logEntry);
                        wrote = true;
                        break;
                    }
                    catch
                    {
                        if (attempt < MaxRetryAttempts)
                        {
                            try { Thread.Sleep(RetryDelayMs * attempt); } catch { }
                        }
                    }
                }

                if (wrote)
                {
                    return;
                }

                // Used only after all three attempts on the daily file have failed; if this file
                // also fails three times, the entry is lost without notice.
                var fallbackPath = Path.Combine(LogFolder, "app_fallback.log");
                for (int attempt = 1; attempt <= MaxRetryAttempts; attempt++)
                {
                    try
                    {
                        File.AppendAllText(fallbackPath, logEntry);
                        break;
                    }
                    catch
                    {
                        if (attempt < MaxRetryAttempts)
                        {
                            try { Thread.Sleep(RetryDelayMs * attempt); } catch { }
                        }
                    }
                }
                }
            }
            catch
            {
                // Logging failures should never break the app.
            }
        }

        /// <summary>
        /// Yields names of the form app-yyyy-MM-dd.log in LogFolder; the digits come from the UTC
        /// date passed in.
        /// </summary>
        private static string GetDailyLogFilePath(DateTime nowUtc)
        {
            var fileName = "app-" + nowUtc.ToString("yyyy-MM-dd") + ".log";
            return Path.Combine(LogFolder, fileName);
        }

        /// <summary>
        /// A duplicate returns before its time is recorded, so the window is measured from the last
        /// written copy. A message repeated every second is written at 0 s, skipped at 1 s and 2 s
        /// (2 s is still within the window), and written again at 3 s.
        /// </summary>
        private static bool ShouldSkipDuplicate(LogLevel level, string context, string message, DateTime nowUtc)
        {
            var signature = level.ToString() + "|" + context + "|" + (message ?? string.Empty);
            DateTime lastSeen;
            if (_recentLogSignatures.TryGetValue(signature, out lastSeen) && (nowUtc - lastSeen) <= DuplicateLogWindow)
            {
                return true;
            }

            _recentLogSignatures[signature] = nowUtc;
            CleanupDedupCache(nowUtc);
            return false;
        }

        /// <summary>
        /// Does work only when the cache holds more than 512 entries or on every 128th call. It
        /// first removes entries older than two seconds; if more than 512 remain, it clears the
        /// whole cache, and duplicates seen just before are then written again.
        /// </summary>
        private static void CleanupDedupCache(DateTime nowUtc)
        {
            _dedupCleanupCounter++;

            if (_recentLogSignatures.Count <= MaxDedupCacheEntries && (_dedupCleanupCounter % 128) != 0)
            {
                return;
            }

            var expirationThreshold = nowUtc - DuplicateLogWindow;
            var staleKeys = new List<string>();

            foreach (var pair in _recentLogSignatures)
            {
                if (pair.Value < expirationThreshold)
                {
                    staleKeys.Add(pair.Key);
                }
            }

            for (int i = 0; i < staleKeys.Count; i++)
            {
                _recentLogSignatures.Remove(staleKeys[i]);
            }

            if (_recentLogSignatures.Count > MaxDedupCacheEntries)
            {
                _recentLogSignatures.Clear();
            }
        }

        /// <summary>
        /// Joins the trimmed message and the exception rendering with " | ", so a call with only an
        /// exception starts directly with "EXCEPTION DETAILS:".
        /// </summary>
        private static string BuildMessage(string message, Exception exception)
        {
            var sb = new StringBuilder();

            if (!string.IsNullOrWhiteSpace(message))
            {
                sb.Append(message.Trim());
            }

            if (exception != null)
            {
                if (sb.Length > 0)
                {
                    sb.Append(" | ");
                }

                sb.Append("EXCEPTION DETAILS:");
                sb.Append(Environment.NewLine);
                AppendExceptionDetails(sb, exception, 0);
            }

            return sb.ToString();
        }

        /// <summary>
        /// " | " is tried before ": ". For "Sync | started: now", the context is "Sync" and the
        /// message is "started: now". A rejected prefix leaves context null and the message
        /// unchanged.
        /// </summary>
        private static void TryExtractContextAndMessage(string rawMessage, out string context, out string message)
        {
            context = null;
            message = rawMessage;

            if (string.IsNullOrWhiteSpace(rawMessage))
            {
                return;
            }

            var separatorIndex = rawMessage.IndexOf(" | ", StringComparison.Ordinal);
            if (separatorIndex > 0)
            {
                var candidate = rawMessage.Substring(0, separatorIndex).Trim();
                var candidateMessage = rawMessage.Substring(separatorIndex + " | ".Length).TrimStart();
                if (IsContextCandidate(candidate) && !string.IsNullOrWhiteSpace(candidateMessage))
                {
                    context = candidate;
                    message = candidateMessage;
                    return;
                }
            }

            // For "Failed to open: x", the candidate contains spaces, so it is rejected and the
            // whole text stays as the message.
            var colonIndex = rawMessage.IndexOf(": ", StringComparison.Ordinal);
            if (colonIndex > 0)
            {
                var candidate = rawMessage.Substring(0, colonIndex).Trim();
                var candidateMessage = rawMessage.Substring(colonIndex + ": ".Length).TrimStart();
                if (IsContextCandidate(candidate) && !string.IsNullOrWhiteSpace(candidateMessage))
                {
                    context = candidate;
                    message = candidateMessage;
                }
            }
        }

        /// <summary>
        /// A context is accepted only with 1 to 80 characters, each a letter, a digit, or one of .
        /// _ - [ ]; any space or other punctuation rejects it.
        /// </summary>
        private static bool IsContextCandidate(string candidate)
        {
            if (string.IsNullOrWhiteSpace(candidate))
            {
                return false;
            }

            var value = candidate.Trim();
            if (value.Length == 0 || value.Length > 80)
            {
                return false;
            }

            for (int i = 0; i < value.Length; i++)
            {
                var ch = value[i];
                if (char.IsLetterOrDigit(ch) || ch == '.' || ch == '_' || ch == '-' || ch == '[' || ch == ']')
                {
                    continue;
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes the type name, message and stack trace, then recurses into InnerException,
        /// indenting each deeper level by two more spaces.
        /// </summary>
        private static void AppendExceptionDetails(StringBuilder builder, Exception exception, int depth)
        {
            if (builder == null || exception == null)
            {
                return;
            }

            // Puts the "INNER:" header at the parent's indent so it lines up above the nested
            // exception it introduces.
            if (depth > 0)
            {
                builder.Append(GetIndent(depth - 1));
                builder.Append("INNER:");
                builder.Append(Environment.NewLine);
            }

            var indent = GetIndent(depth);
            builder.Append(indent);
            builder.Append(SafeGetExceptionTypeName(exception));
            builder.Append(": ");
            builder.Append(SafeGetExceptionMessage(exception));
            builder.Append(Environment.NewLine);

            builder.Append(indent);
            builder.Append("STACK:");
            builder.Append(Environment.NewLine);

            var stack = SafeGetStackTrace(exception);
            if (string.IsNullOrWhiteSpace(stack))
            {
                builder.Append(indent);
                builder.Append("  <no stack trace>");
                builder.Append(Environment.NewLine);
            }
            else
            {
                AppendIndentedBlock(builder, stack, indent + "  ");
            }

            if (exception.InnerException != null)
            {
                AppendExceptionDetails(builder, exception.InnerException, depth + 1);
            }
        }

        /// <summary>
        /// Normalizes CRLF and lone CR to LF before splitting, so stack traces from any source
        /// produce one indented line each.
        /// </summary>
        private static void AppendIndentedBlock(StringBuilder builder, string content, string indent)
        {
            if (builder == null)
            {
                return;
            }

            var normalized = (content ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n');
            var lines = normalized.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                // A trailing newline in the content would produce a final empty entry after Split;
                // skipping it avoids writing a blank indented line.
                if (i == lines.Length - 1 && lines[i].Length == 0)
                {
                    continue;
                }

                builder.Append(indent ?? string.Empty);
                builder.Append(lines[i]);
                builder.Append(Environment.NewLine);
            }
        }

        /// <summary>
        /// Two spaces per level; negative depths are clamped to zero.
        /// </summary>
        private static string GetIndent(int depth)
        {
            var count = depth < 0 ? 0 : depth;
            return new string(' ', count * 2);
        }

        /// <summary>
        /// These helpers guard property reads that an exception type may override, so a throwing
        /// override cannot stop the entry from being written.
        /// </summary>
        private static string SafeGetExceptionTypeName(Exception exception)
        {
            try
            {
                return exception.GetType().Name;
            }
            catch
            {
                return "UnknownExceptionType";
            }
        }

        private static string SafeGetExceptionMessage(Exception exception)
        {
            try
            {
                return exception.Message ?? "<no message>";
            }
            catch
            {
                return "<message unavailable>";
            }
        }

        private static string SafeGetStackTrace(Exception exception)
        {
            try
            {
                return exception.StackTrace;
            }
            catch
            {
                return "<stack trace unavailable>";
            }
        }

        /// <summary>
        /// Written by its name through ToString, both in each entry and in the deduplication
        /// signature.
        /// </summary>
        private enum LogLevel
        {
            INFO,
            WARNING,
            ERROR
        }
    }
}
