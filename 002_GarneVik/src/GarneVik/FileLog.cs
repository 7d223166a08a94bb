/*
 * Plain append-only log of the sender. Every line is written with a timestamp and the process id to
 * %ProgramData%\EvsarixServer\GarneVik.log (the current directory when PROGRAMDATA is unset), the
 * folder the pid file and the secret already use. Logging never throws into the caller.
 */
namespace GarneVik;

/// <summary>
/// Appends one line per call to the sender's log file; threads are serialised by a lock.
/// </summary>
public static class FileLog
{
    static readonly object Gate = new();

    /// <summary>Full path of the log file.</summary>
    public static readonly string LogPath = Path.Combine(
        Environment.GetEnvironmentVariable("PROGRAMDATA") ?? ".", "EvsarixServer", "GarneVik.log");

    /// <summary>
    /// Appends <paramref name="message"/> with a timestamp. Failures (a missing folder that cannot be
    /// made, a locked file) are swallowed so logging cannot break capture.
    /// </summary>
    public static void Info(string message)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{Environment.ProcessId}] {message}{Environment.NewLine}");
            }
        }
        catch { }
    }
}
