using System.IO;
using System.Reflection;

namespace NorsaTec;

/// <summary>
/// The program's log, beside the settings (%LocalAppData%\NorsaTec\log.txt), safe to write from any
/// thread. A marker file stands while the program runs and a clean exit removes it, so a marker
/// found at the next start means the last run ended without one.
/// </summary>
internal static class AppLog
{
    private static readonly object _gate = new();
    private static readonly string LogPath = Path.Combine(AppSettings.FolderPath, "log.txt");
    private static readonly string RunningPath = Path.Combine(AppSettings.FolderPath, "running.marker");
    private static readonly string CrashPath = Path.Combine(AppSettings.FolderPath, "crash.txt");

    /// <summary>What is known of a last run that ended without a clean exit, or null.</summary>
    public static string? UnexpectedCloseDetails { get; private set; }

    public static void Write(string message)
    {
        try
        {
            lock (_gate)
            {
                Directory.CreateDirectory(AppSettings.FolderPath);
                File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
            }
        }
        catch
        {
            // A log that cannot be written must not take the program down with it.
        }
    }

    /// <summary>Called once at start: reads what the last run left behind, then sets the marker.</summary>
    public static void BeginRun()
    {
        try
        {
            lock (_gate)
            {
                Directory.CreateDirectory(AppSettings.FolderPath);
                if (File.Exists(RunningPath))
                {
                    UnexpectedCloseDetails = File.Exists(CrashPath)
                        ? File.ReadAllText(CrashPath)
                        : "The last run started at " + File.ReadAllText(RunningPath) + " and did not exit cleanly. See " + LogPath + ".";
                }
                File.Delete(CrashPath);
                File.WriteAllText(RunningPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            }
        }
        catch (Exception ex)
        {
            Write("The run marker could not be set: " + ex.Message);
        }
    }

    /// <summary>A clean exit: the marker goes, so the next start reports nothing.</summary>
    public static void EndRun()
    {
        try
        {
            lock (_gate) File.Delete(RunningPath);
        }
        catch (Exception ex)
        {
            Write("The run marker could not be removed: " + ex.Message);
        }
    }

    /// <summary>Logs a crash and keeps its details for the next start, in case this one is the last word.</summary>
    public static void Crash(Exception exception)
    {
        Write("Unhandled: " + exception);
        try
        {
            lock (_gate) File.WriteAllText(CrashPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + Environment.NewLine + exception);
        }
        catch
        {
            // Already logged above.
        }
    }
}

internal static class AppInfo
{
    /// <summary>For example "CydaZa Cam 1.0.0".</summary>
    public static string AboutText { get; } =
        NorsaTec.Protocol.ProtocolConstants.ProductName + " " + (Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "");
}
