/*
 * Writes crash reports synchronously. Write and WriteFatal each build a multi-section text report
 * through BuildReport, save it to its own timestamped file in GlobalLogConfig.CurrentLogDirectory,
 * then add one line to crash_summary.log through AppendSummary. BuildReport gathers environment,
 * process, memory and thread data and hands the exception to AppendExceptionChain, which recurses
 * through inner and aggregated exceptions. Each public path catches its own failures and reports
 * them on standard error instead of passing them to the caller. The summary file is the one
 * resource written by every crash, and a static lock guards it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using PhotoOrganizerAI.Utilities;

namespace PhotoOrganizerAI.Logging
{
    /// <summary>
    /// Synchronous crash logger.
    /// Writes timestamped crash reports to the shared application log directory
    /// (GlobalLogConfig.CurrentLogDirectory) and appends a one-line entry to crash_summary.log.
    /// </summary>
    public static class CrashLogger
    {
        /// <summary>
        /// Serializes appends to crash_summary.log across threads; the per-crash report files are
        /// written without it.
        /// </summary>
        private static readonly object _summaryLock = new object();
        /// <summary>
        /// Reference point for the Uptime line. As a static initializer it is captured when the
        /// class's statics are initialized, not when the process started.
        /// </summary>
        private static readonly long _startTickCount = Environment.TickCount64;


        /// <summary>
        /// Synchronously logs a crash or application exception to a dedicated timestamped crash file
        /// in the shared CurrentLogDirectory and appends a concise, synchronous entry to
        /// crash_summary.log. Failures are reported to standard error instead of being thrown.
        /// </summary>
        public static void Write(Exception ex, string context = null)
        {
            // Failures from directory creation, report building or the file write all land in the
            // catch below rather than reaching a caller that is already handling a crash.
            try
            {
                string logDir = GlobalLogConfig.CurrentLogDirectory;
                // CreateDirectory does nothing if the folder already exists, so calling it on
                // every crash also covers a directory removed while the app runs.
                Directory.CreateDirectory(logDir);

                // One UTC instant feeds the file name, the report header and the summary line, so
                // all three show the same moment.
                DateTime utcNow = DateTime.UtcNow;
                DateTime istNow = TimeZoneHelper.ToIst(utcNow);
                Thread currentThread = Thread.CurrentThread;

                // The name lays the converted time out from year down to milliseconds, so crash
                // files sort chronologically by name.
                string fileName = $"crash_{istNow:yyyyMMdd_HHmmss_fff}.log";
                string filePath = Path.Combine(logDir, fileName);

                StringBuilder sb = BuildReport(ex, context, utcNow, currentThread, isFatal: false);

                // Synchronous write to disk
                File.WriteAllText(filePath, sb.ToString(), Encoding.UTF8);

                // Append to summary log synchronously
                AppendSummary(logDir, utcNow, context, ex, isFatal: false);
            }
            catch (Exception failEx)
            {
                // Absolute bedrock fallback: write directly to stderr (standard error buffer is resilient)
                Console.Error.WriteLine($"[CrashLogger.Write] Failed to write crash log: {failEx.Message}");
            }
        }

        /// <summary>
        /// FATAL level crash write used for unrecoverable exceptions / termination events.
        /// Synchronous write-through to a dedicated FATAL_*.log file in the same log directory
        /// as normal crashes.
        /// </summary>
        public static void WriteFatal(Exception? ex, string? context = null, bool isTerminating = true)
        {
            // Same steps as Write, except for the FATAL_ prefix and a stricter disk write that
            // bypasses the OS write cache.
            try
            {
                string logDir = GlobalLogConfig.CurrentLogDirectory;
                Directory.CreateDirectory(logDir);

                DateTime utcNow = DateTime.UtcNow;
                DateTime istNow = TimeZoneHelper.ToIst(utcNow);
                Thread currentThread = Thread.CurrentThread;

                string fileName = $"FATAL_{istNow:yyyyMMdd_HHmmss_fff}.log";
                string filePath = Path.Combine(logDir, fileName);

                // isTerminating is only printed in the report header; it changes nothing else
                // here.
                StringBuilder sb = BuildReport(ex, context, utcNow, currentThread, isFatal: true, isTerminating: isTerminating);

                // Synchronous write-through to disk.
                using (var fs = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(sb.ToString());
                    // The whole report is encoded up front and written in one call, while the
                    // stream's FileShare.None keeps any other handle from opening the file.
                    fs.Write(bytes, 0, bytes.Length);
                    // Flush(true) also flushes the operating system's buffers to the device, so
                    // the report is on disk before the summary line is appended.
                    fs.Flush(true);

                    // Always append to summary log synchronously with FATAL severity.
                    AppendSummary(logDir, utcNow, context, ex, isFatal: true);
                }
            }
            catch (Exception failEx)
            {
                // Absolute bedrock fallback: write directly to stderr.
                Console.Error.WriteLine($"[CrashLogger.WriteFatal] Failed to write fatal log: {failEx.Message}");
            }
        }

        /// <summary>
        /// now is the caller's UtcNow value; it is printed in O format as TimeUtc and converted
        /// with ToLocalTime for TimeLocal.
        /// </summary>
        private static StringBuilder BuildReport(Exception? ex, string? context, DateTime now, Thread thread, bool isFatal, bool isTerminating = false)
        {
            var sb = new StringBuilder(4096);
            DateTime istNow = TimeZoneHelper.ToIst(now);

            sb.AppendLine("=======================================================");
            if (isFatal)
            {
                sb.AppendLine("*** FATAL PROCESS TERMINATION CRASH REPORT ***");
            }
            else
            {
                sb.AppendLine("*** APPLICATION EXCEPTION REPORT ***");
            }
            sb.AppendLine("=======================================================");
            sb.AppendLine($"TimeIST      : {istNow:yyyy-MM-dd HH:mm:ss.fff} IST");
            sb.AppendLine($"TimeUtc      : {now:O}");
            sb.AppendLine($"TimeLocal    : {now.ToLocalTime():yyyy-MM-dd HH:mm:ss.fff}");
            sb.AppendLine($"Context      : {context ?? "(none)"}");
            sb.AppendLine($"Severity     : {(isFatal ? "FATAL / CRITICAL" : "ERROR")}");
            if (isFatal)
            {
                sb.AppendLine($"IsTerminating: {isTerminating}");
            }
            sb.AppendLine();

            sb.AppendLine("--- Environment ---");
            sb.AppendLine($"OS Version   : {Environment.OSVersion} ({RuntimeInformation.OSDescription})");
            sb.AppendLine($"Framework    : {RuntimeInformation.FrameworkDescription}");
            sb.AppendLine($"Process Arch : {RuntimeInformation.ProcessArchitecture}");
            sb.AppendLine($"OS Arch      : {RuntimeInformation.OSArchitecture}");
            sb.AppendLine($"Processors   : {Environment.ProcessorCount}");
            sb.AppendLine($"System 64bit : {Environment.Is64BitOperatingSystem}");
            sb.AppendLine($"Process 64bit: {Environment.Is64BitProcess}");
            sb.AppendLine();

            sb.AppendLine("--- Process & Memory ---");
            // Process queries are wrapped so that a failure costs only this section, not the whole
            // report.
            try
            {
                TimeSpan uptime = TimeSpan.FromMilliseconds(Environment.TickCount64 - _startTickCount);
                long workingSet = Environment.WorkingSet;
                // Passing false reads the current heap estimate without forcing a garbage
                // collection first.
                long gcMemory = GC.GetTotalMemory(false);

                sb.AppendLine($"Process Path : {Environment.ProcessPath ?? "Unknown"}");
                sb.AppendLine($"PID          : {Environment.ProcessId}");
                // The c format prints the constant form: for example, 90,061,000 ms prints as
                // 1.01:01:01.
                sb.AppendLine($"Uptime       : {uptime:c}");
                // Integer division truncates to whole mebibytes: 52,428,800 bytes gives 50 MB, and
                // 1,048,575 bytes gives 0 MB.
                sb.AppendLine($"Working Set  : {workingSet / (1024 * 1024)} MB");
                sb.AppendLine($"GC Total Mem : {gcMemory / (1024 * 1024)} MB");
                sb.AppendLine($"GC Gen 0/1/2 : {GC.CollectionCount(0)} / {GC.CollectionCount(1)} / {GC.CollectionCount(2)}");
            }
            catch (Exception diagEx)
            {
                sb.AppendLine($"(Process diagnostics unavailable: {diagEx.Message})");
            }
            sb.AppendLine();

            sb.AppendLine("--- Thread ---");
            sb.AppendLine($"Thread ID    : {thread.ManagedThreadId}");
            sb.AppendLine($"Thread Name  : {(string.IsNullOrEmpty(thread.Name) ? "(unnamed)" : thread.Name)}");
            sb.AppendLine($"ThreadPool   : {thread.IsThreadPoolThread}");
            sb.AppendLine($"Background   : {thread.IsBackground}");
            sb.AppendLine();

            sb.AppendLine("--- Exception Details ---");
            // WriteFatal accepts a null exception for termination events that have none; the
            // report then says so instead of failing.
            if (ex == null)
            {
                sb.AppendLine("(no exception object provided)");
            }
            else
            {
                AppendExceptionChain(sb, ex, 0);
            }

            sb.AppendLine("=======================================================");
            return sb;
        }

        private static void AppendExceptionChain(StringBuilder sb, Exception ex, int depth)
        {
            // Inner entries are indented two spaces per level and tagged. Depth 0 has no prefix;
            // depth 2 gets four spaces plus [InnerException].
            string indent = depth == 0 ? "" : new string(' ', depth * 2) + "[InnerException] ";

            sb.AppendLine($"{indent}Type      : {ex.GetType().FullName}");
            sb.AppendLine($"{indent}Message   : {ex.Message}");
            // X8 prints the raw 32-bit pattern, so a negative HResult such as -1 shows as
            // 0xFFFFFFFF.
            sb.AppendLine($"{indent}HResult   : 0x{ex.HResult:X8}");
            sb.AppendLine($"{indent}Source    : {ex.Source ?? "(unknown)"}");
            sb.AppendLine($"{indent}TargetSite: {ex.TargetSite}");

            if (!string.IsNullOrWhiteSpace(ex.StackTrace))
            {
                sb.AppendLine($"{indent}StackTrace:");
                // Splitting on the line feed and trimming each piece also removes the carriage
                // return of CRLF line endings.
                string[] lines = ex.StackTrace.Split('\n');
                foreach (string line in lines)
                {
                    sb.AppendLine($"  {indent}{line.TrimEnd()}");
                }
            }

            // An AggregateException's InnerException is the first entry of InnerExceptions, so
            // walking the list and skipping the else branch prints each inner exception once.
            // Recursion has no depth limit.
            if (ex is AggregateException aggEx)
            {
                sb.AppendLine($"{indent}--- AggregateException has {aggEx.InnerExceptions.Count} inner exception(s) ---");
                foreach (var inner in aggEx.InnerExceptions)
                {
                    AppendExceptionChain(sb, inner, depth + 1);
                }
            }
            else if (ex.InnerException != null)
            {
                AppendExceptionChain(sb, ex.InnerException, depth + 1);
            }
        }

        /// <summary>
        /// Has its own catch, so a summary failure is only reported on standard error after the
        /// report file has already been written.
        /// </summary>
        private static void AppendSummary(string dir, DateTime now, string? context, Exception? ex, bool isFatal)
        {
            try
            {
                string summaryPath = Path.Combine(dir, "crash_summary.log");
                string severity = isFatal ? "FATAL" : "ERROR";
                string exType = ex?.GetType().Name ?? "UnknownException";
                // Line breaks in the message become spaces so each entry stays on one line of the
                // summary file; a CRLF pair becomes two spaces.
                string? msg = ex?.Message?.Replace('\n', ' ').Replace('\r', ' ') ?? "(none)";
                DateTime istSummary = TimeZoneHelper.ToIst(now);
                // A null context shows as General here but as (none) in the full report.
                string entry = $"[{istSummary:yyyy-MM-dd HH:mm:ss.fff IST}] [{severity}] [{context ?? "General"}] {exType}: {msg}";

                // Lock protects summary file writes against simultaneous app threads
                lock (_summaryLock)
                {
                    File.AppendAllText(summaryPath, entry + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch (Exception summaryEx)
            {
                Console.Error.WriteLine($"[CrashLogger.AppendSummary] Failed to append summary: {summaryEx.Message}");
            }
        }
    }
}
