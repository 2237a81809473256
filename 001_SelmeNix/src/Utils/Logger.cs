/*
 * Lets any thread log without blocking on file I/O: each message is stamped and queued, and one
 * background task writes the queue out. The static constructor creates Logs/Common under the app
 * base directory, starts that writer, and runs a one-time purge of old logs. StopLogging clears
 * the running flag and wakes the writer so it drains the queue and leaves its loop.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SelmeNix.Utils;

public static class Logger
{
    private static readonly ConcurrentQueue<string> LogQueue = new ConcurrentQueue<string>();
    private static readonly AutoResetEvent LogEvent = new AutoResetEvent(false);
    private static readonly string LogDirectory;

    private static bool _isRunning;

    static Logger()
    {   
        _isRunning = true;
        LogDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs/Common");

        if (!Directory.Exists(LogDirectory))
        {
            Directory.CreateDirectory(LogDirectory);
        }
        Task.Run(() => ProcessLogQueue());
        Task.Run(() => CleanupOldLogs());
    }

    public static void Log(string message)
    {
        // The timestamp is taken at call time, not at write time.
        var logMessage = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} - {message}";
        LogQueue.Enqueue(logMessage);
        LogEvent.Set();
    }

    private static void ProcessLogQueue()
    {
        while (_isRunning || !LogQueue.IsEmpty)
        {
            // AutoResetEvent wakes this loop once per signal. The inner loop then empties
            // everything queued, which covers several Log calls that were merged into a single
            // signal.
            LogEvent.WaitOne();
            while (LogQueue.TryDequeue(out var message))
            {
                try
                {
                    File.AppendAllText(GetLogFilePath(), message + Environment.NewLine, Encoding.UTF8);
                }
                catch (Exception ex)
                {
                    // A failed write is reported on the console and that message is dropped.
                    Console.WriteLine($"Failed to write log: {ex.Message}");
                }
            }
        }
    }

    private static string GetLogFilePath()
    {
        // The name comes from the write date, so a message queued just before midnight can land in
        // the next day's file.
        var logFileName = $"log_{DateTime.Now:yyyy-MM-dd}.log";
        return Path.Combine(LogDirectory, logFileName);
    }

    private static void CleanupOldLogs()
    {
        try
        {
            var logFiles = Directory.GetFiles(LogDirectory, "log_*.log");
            var cutoffDate = DateTime.Now.AddDays(-30);

            foreach (var logFile in logFiles)
            {
                var fileInfo = new FileInfo(logFile);
                // Age is judged by the file's creation time, not the date in its name, and the
                // check runs only once at startup.
                if (fileInfo.CreationTime < cutoffDate)
                {
                    File.Delete(logFile);
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Failed to clean up old logs: {ex.Message}");
        }
    }

    public static void StopLogging()
    {
        // The Set is needed because the writer may be blocked in WaitOne and would otherwise never
        // re-check the flag.
        _isRunning = false;
        LogEvent.Set();
    }
}
