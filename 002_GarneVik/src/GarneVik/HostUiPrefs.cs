/*
 * The tray settings program's choice whether the stop-sharing bar is shown. It writes the plain text
 * file %ProgramData%\EvsarixServer\host_ui.conf with lines "key=value"; the key read here is
 * show_stop_bar with true/false (or 1/0, any case). A missing file, a missing key or another value
 * means true (bar shown). The file is polled twice a second and Changed is raised when the value
 * flips; a file that cannot be read at the moment (being rewritten) keeps the last value.
 */
namespace GarneVik;

/// <summary>Host-side UI preferences written by the tray settings program.</summary>
public static class HostUiPrefs
{
    /// <summary>Settings file; tests point it elsewhere.</summary>
    internal static string FilePath = Path.Combine(
        Environment.GetEnvironmentVariable("PROGRAMDATA") ?? ".", "EvsarixServer", "host_ui.conf");

    static volatile bool _last = true;
    static System.Threading.Timer? _timer;

    /// <summary>Raised on a timer thread when <see cref="ShowStopBar"/> changes.</summary>
    public static event Action? Changed;

    /// <summary>Whether the stop-sharing bar is shown during capture; read from the file on each call.</summary>
    public static bool ShowStopBar
    {
        get
        {
            try
            {
                if (!File.Exists(FilePath)) return true;
                foreach (var line in File.ReadAllLines(FilePath))
                {
                    var kv = line.Split('=', 2, StringSplitOptions.TrimEntries);
                    if (kv.Length == 2 && kv[0].Equals("show_stop_bar", StringComparison.OrdinalIgnoreCase))
                        return !(kv[1].Equals("false", StringComparison.OrdinalIgnoreCase) || kv[1] == "0");
                }
                return true;
            }
            catch (IOException) { return _last; }
            catch (UnauthorizedAccessException) { return _last; }
        }
    }

    /// <summary>Starts polling the file for changes; later calls do nothing.</summary>
    public static void StartWatching()
    {
        if (_timer != null) return;
        _last = ShowStopBar;
        _timer = new System.Threading.Timer(_ =>
        {
            bool now = ShowStopBar;
            if (now == _last) return;
            _last = now;
            FileLog.Info("[Prefs] show_stop_bar=" + now);
            Changed?.Invoke();
        }, null, 500, 500);
    }
}
