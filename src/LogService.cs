/*
 * Appends timestamped lines to one log file per local calendar day under the app data root,
 * swallowing I/O failures so logging does not throw to callers.
 */
using System.IO;
using System.Runtime.CompilerServices;

namespace LightSnap;

/// <summary>
/// File-based logging.
/// Logs stored in %AppData%/LightSnap/logs/LightSnap_YYYYMMDD.log
/// When LIGHTSNAP_TEST_DATA_ROOT is set, logs go to that directory.
/// </summary>
public static class LogService
{
    private static readonly string LogDir;
    private static readonly object _lock = new();

    static LogService()
    {
        LogDir = Path.Combine(AppDataPaths.Root, "logs");
        // A creation failure is ignored here; later writes then fail inside Write's catch and are
        // dropped.
        try { Directory.CreateDirectory(LogDir); } catch { }
    }

    /// <summary>General info log.</summary>
    public static void Info(string message) => Write("INFO", message);

    /// <summary>Error log with optional exception.</summary>
    public static void Error(string message, Exception? ex = null, [CallerMemberName] string caller = "")
    {
        // Example: Error("Save failed", ex) called from Save logs "[Save] Save failed | Exception:
        // IOException: <message>" with the stack trace on the following line.
        var msg = ex == null ? message : $"{message} | Exception: {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}";
        Write("ERROR", $"[{caller}] {msg}");
    }

    private static void Write(string level, string message)
    {
        try
        {
            // The name is recomputed on every call, so a process running past midnight starts
            // writing the next day's file.
            var file = Path.Combine(LogDir, $"LightSnap_{DateTime.Now:yyyyMMdd}.log");
            // The lock serializes appends only between threads of this process.
            lock (_lock)
            {
                File.AppendAllText(file, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}");
            }
        }
        catch { }
    }
}
