/*
 * Routes Microsoft.Extensions.Logging messages to daily text files without blocking callers. Each
 * FileLogger formats a line and enqueues it on its provider's unbounded channel. A single
 * background task drains the channel in batches of up to 256 lines and appends them to a dated
 * app_ file in GlobalLogConfig.CurrentLogDirectory, falling back to a temp folder if that write
 * fails. Shutdown, through Dispose or the ProcessExit handler, completes the channel, cancels the
 * loop and waits up to two seconds for the final flush. A second background task deletes daily
 * files not written for 14 days.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using PhotoOrganizerAI.Utilities;

namespace PhotoOrganizerAI.Logging
{
    /// <summary>
    /// Asynchronous file logging provider for the application.
    /// Utilizes an unbounded in-memory queue and background task to write batched log lines
    /// to daily files in the shared log directory (GlobalLogConfig.CurrentLogDirectory)
    /// without blocking the calling threads. Timestamps are written in IST.
    /// </summary>
    public sealed class FileLoggerProvider : ILoggerProvider, IDisposable
    {
        /// <summary>
        /// Many logger threads write to the channel and only ProcessLogQueueAsync reads it,
        /// matching the SingleReader and SingleWriter options set in the constructor.
        /// </summary>
        private readonly Channel<string> _channel;
        private readonly CancellationTokenSource _cts;
        private readonly Task _backgroundWriterTask;
        /// <summary>
        /// Once set, EnqueueLog drops messages; nothing clears it.
        /// </summary>
        private bool _disposed;

        public FileLoggerProvider()
        {
            _channel = Channel.CreateUnbounded<string>(new UnboundedChannelOptions
            {
                SingleReader = true,
                SingleWriter = false
            });

            // The token ends the writer loop. FlushSync cancels it only after completing the
            // channel, so queued lines are still drained after the loop.
            _cts = new CancellationTokenSource();

            // Start the background file writing loop
            _backgroundWriterTask = Task.Run(ProcessLogQueueAsync);

            // Guarantee a synchronous flush to disk on process shutdown via FlushSync
            AppDomain.CurrentDomain.ProcessExit += (_, _) => FlushSync();

            // Prune old rolling logs in background
            Task.Run(PruneOldLogs);
        }

        /// <summary>
        /// Each call returns a new lightweight logger; all of them share this provider's single
        /// queue and output file.
        /// </summary>
        public ILogger CreateLogger(string categoryName)
        {
            return new FileLogger(categoryName, this);
        }

        /// <summary>
        /// TryWrite on an unbounded channel fails only after the writer has been completed, and the
        /// message is then dropped without notice.
        /// </summary>
        internal void EnqueueLog(string message)
        {
            if (_disposed) return;
            _channel.Writer.TryWrite(message);
        }

        private async Task ProcessLogQueueAsync()
        {
            var buffer = new List<string>(64);
            var reader = _channel.Reader;

            // Each pass waits for data, then takes at most 256 lines. A backlog of 300 lines is
            // therefore written as 256 and then 44, with the file opened once per batch.
            while (!_cts.Token.IsCancellationRequested)
            {
                try
                {
                    // Wait for items
                    if (await reader.WaitToReadAsync(_cts.Token).ConfigureAwait(false))
                    {
                        // Read up to 256 items in batches to amortize disk I/O overhead
                        while (buffer.Count < 256 && reader.TryRead(out string? line))
                        {
                            buffer.Add(line);
                        }

                        if (buffer.Count > 0)
                        {
                            WriteBatchToDisk(buffer);
                            buffer.Clear();
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // Normal shutdown
                    break;
                }
                catch (Exception ex)
                {
                    // Other errors are reported and the loop keeps running, so one failed pass
                    // does not stop logging.
                    Console.Error.WriteLine($"[FileLoggerProvider] Log processing error: {ex.Message}");
                }
            }

            // Flush remaining cached logs on shutdown
            while (reader.TryRead(out string? remaining))
            {
                buffer.Add(remaining);
            }
            // Cancellation can end the loop with lines still queued. The drain above collects
            // them, and because the channel was completed first, no new lines can arrive
            // meanwhile.
            if (buffer.Count > 0)
            {
                WriteBatchToDisk(buffer);
                buffer.Clear();
            }
        }

        /// <summary>
        /// Opens, writes and closes the file once per batch, so no handle stays open between
        /// batches.
        /// </summary>
        private static void WriteBatchToDisk(List<string> entries)
        {
            if (entries.Count == 0) return;

            try
            {
                string logDir = GlobalLogConfig.CurrentLogDirectory;
                if (!Directory.Exists(logDir))
                {
                    Directory.CreateDirectory(logDir);
                }

                // The date is read when the batch is written, not when each line was logged, so
                // lines queued just before midnight can land in the next day's file.
                string today = TimeZoneHelper.NowIst.ToString("yyyyMMdd");
                string logFile = Path.Combine(logDir, $"app_{today}.log");

                // Open/Create in Append mode, write all batched text entries
                using var fs = new FileStream(logFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite, 4096, false);
                // The stream shares read and write access, so other handles can read or append to
                // the file while this batch is written.
                using var sw = new StreamWriter(fs, Encoding.UTF8);
                foreach (string entry in entries)
                {
                    sw.WriteLine(entry);
                }
                sw.Flush();
            }
            catch (Exception)
            {
                // Fallback to emergency TEMP queue directory
                try
                {
                    // On any failure the whole batch goes to the same daily file name under the
                    // user's temp folder. If that also fails, only an error message is printed.
                    string tempDir = Path.Combine(Path.GetTempPath(), "PhotoOrganizerAI", "logs");
                    Directory.CreateDirectory(tempDir);
                    string today = TimeZoneHelper.NowIst.ToString("yyyyMMdd");
                    File.AppendAllLines(Path.Combine(tempDir, $"app_{today}.log"), entries, Encoding.UTF8);
                }
                catch (Exception fallbackEx)
                {
                    Console.Error.WriteLine($"[FileLoggerProvider] Failed to write log batch to disk: {fallbackEx.Message}");
                }
            }
        }

        /// <summary>
        /// Order matters: completing the writer stops new lines from being accepted, and
        /// cancellation then ends the wait so the loop drains what remains. Wait returns after two
        /// seconds even if writing has not finished.
        /// </summary>
        private void FlushSync()
        {
            try
            {
                _channel.Writer.TryComplete();
                _cts.Cancel();
                // Wait max 2s for final writes during app closure
                _backgroundWriterTask.Wait(TimeSpan.FromSeconds(2));
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[FileLoggerProvider] FlushSync exception during shutdown: {ex.Message}");
            }
        }

        /// <summary>
        /// Runs once per provider on the thread pool. It checks only the main log directory, not
        /// the temp fallback, and judges age by last write time, so a file last written 15 days ago
        /// is deleted.
        /// </summary>
        private static void PruneOldLogs()
        {
            try
            {
                string logDir = GlobalLogConfig.CurrentLogDirectory;
                if (!Directory.Exists(logDir)) return;

                const int retentionDays = 14;
                var cutoff = DateTime.UtcNow.AddDays(-retentionDays);
                var dir = new DirectoryInfo(logDir);

                foreach (var file in dir.GetFiles("app_*.log"))
                {
                    if (file.LastWriteTimeUtc < cutoff)
                    {
                        try
                        {
                            file.Delete();
                        }
                        catch (Exception ex)
                        {
                            Console.Error.WriteLine($"[FileLoggerProvider] Could not delete old log file '{file.Name}': {ex.Message}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[FileLoggerProvider] Pruning old logs failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Setting _disposed before flushing makes EnqueueLog drop late messages while the final
        /// batch is written.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            FlushSync();
            _cts.Dispose();
        }
    }

    public sealed class FileLogger : ILogger
    {
        private readonly string _categoryName;
        private readonly FileLoggerProvider _provider;

        public FileLogger(string categoryName, FileLoggerProvider provider)
        {
            _categoryName = categoryName;
            _provider = provider;
        }

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull
        {
            // Scopes are ignored, so scope state never reaches the output.
            return null; // Scopes not supported to minimize overhead
        }

        public bool IsEnabled(LogLevel logLevel)
        {
            // Information and above are logged.
            return logLevel >= LogLevel.Information;
        }

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            // Trace and Debug are rejected before the formatter runs, so their message text is
            // never built.
            if (!IsEnabled(logLevel)) return;
            try
            {
                string message = formatter(state, exception);

                // The timestamp is taken on the calling thread at Log time, so each line keeps its
                // call time even though the writer runs later.
                string istTime = TimeZoneHelper.NowIst.ToString("yyyy-MM-dd HH:mm:ss.fff");

                string levelStr = logLevel switch
                {
                    LogLevel.Trace => "TRCE",
                    LogLevel.Debug => "DBUG",
                    LogLevel.Information => "INFO",
                    LogLevel.Warning => "WARN",
                    LogLevel.Error => "FAIL",
                    LogLevel.Critical => "CRIT",
                    _ => "NONE"
                };

                int threadId = Thread.CurrentThread.ManagedThreadId;

                // D2 pads the thread ID to at least two digits: thread 5 prints as TID:05 and
                // thread 123 as TID:123.
                string line = $"[{istTime} IST] [{levelStr}] [TID:{threadId:D2}] [{_categoryName}] {message}";

                if (exception != null)
                {
                    // The exception text follows on separate lines, so one queue entry can span
                    // several lines in the file.
                    line = line + Environment.NewLine + FormatException(exception);
                }

                _provider.EnqueueLog(line);
            }
            catch (Exception ex)
            {
                // Never crash the app due to logger failure
                Console.Error.WriteLine($"[FileLogger] Format error: {ex.Message}");
            }
        }

        /// <summary>
        /// Follows only the InnerException chain, which for an AggregateException reaches just its
        /// first inner exception. TrimEnd drops the final line break so the writer's WriteLine adds
        /// no blank line.
        /// </summary>
        private static string FormatException(Exception ex)
        {
            var sb = new StringBuilder(512);
            sb.AppendLine($"   --> Exception: {ex.GetType().FullName}: {ex.Message} (HResult: 0x{ex.HResult:X8})");
            if (!string.IsNullOrWhiteSpace(ex.StackTrace))
            {
                sb.AppendLine(ex.StackTrace);
            }

            var inner = ex.InnerException;
            while (inner != null)
            {
                sb.AppendLine($"   --> Inner: {inner.GetType().FullName}: {inner.Message} (HResult: 0x{inner.HResult:X8})");
                if (!string.IsNullOrWhiteSpace(inner.StackTrace))
                {
                    sb.AppendLine(inner.StackTrace);
                }
                inner = inner.InnerException;
            }

            return sb.ToString().TrimEnd();
        }
    }

    /// <summary>
    /// Extension helper to register the asynchronous background file logger.
    /// </summary>
    public static class FileLoggerExtensions
    {
        /// <summary>
        /// Registers our async FileLoggerProvider into Microsoft.Extensions.Logging.
        /// Centralizes all operational diagnostic messages into daily log files.
        /// </summary>
        public static ILoggingBuilder AddProfileFileLogger(this ILoggingBuilder builder)
        {
            // Each call constructs a new provider, which immediately starts its writer and pruning
            // tasks and subscribes to ProcessExit.
            builder.AddProvider(new FileLoggerProvider());
            return builder;
        }
    }
}
