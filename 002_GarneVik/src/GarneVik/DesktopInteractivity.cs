/*
 * Moves the whole process onto the interactive window station winsta0 and the calling thread onto
 * a named desktop there, logging each failing step and returning instead of throwing.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace GarneVik;

/// <summary>
/// Win32 interop for hopping onto the secure (Ctrl+Alt+Del) desktop so capture and
/// input work while Windows' UAC/lock screen is up.
/// </summary>
internal static class DesktopInteractivity
{
    /// <summary>
    /// Combined full-access rights masks for a window station and for a desktop.
    /// </summary>
    private const uint WINSTA_ALL_ACCESS = 0x37F;
    private const uint DESKTOP_ALL_ACCESS = 0x1FF;

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr OpenWindowStation(string lpszWinSt, bool fInherit, uint dwDesiredAccess);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetProcessWindowStation(IntPtr hWinSta);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr OpenDesktop(string lpszDesktop, uint dwFlags, bool fInherit, uint dwDesiredAccess);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetThreadDesktop(IntPtr hDesktop);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool CloseDesktop(IntPtr hDesktop);

    /// <summary>
    /// Attach the calling thread to the interactive desktop (winsta0 / Default or
    /// winsta0 / Winlogon). Required so SetCursorPos / SendInput actually reach the
    /// secure desktop. Failures are logged, not thrown.
    /// </summary>
    public static void AttachToInteractiveDesktop(string desktopName)
    {
        try
        {
            // The station is switched first because OpenDesktop resolves the desktop name within
            // the process's current window station.
            var station = OpenWindowStation("winsta0", false, WINSTA_ALL_ACCESS);
            if (station == IntPtr.Zero)
            {
                FileLog.Info($"[Desktop] OpenWindowStation(winsta0) failed: {Marshal.GetLastWin32Error()}");
                return;
            }
            if (!SetProcessWindowStation(station))
            {
                FileLog.Info($"[Desktop] SetProcessWindowStation(winsta0) failed: {Marshal.GetLastWin32Error()}");
                return;
            }
            FileLog.Info("[Desktop] Process attached to window station winsta0");

            // If this step or the next fails, the process stays on winsta0 while the thread keeps
            // its previous desktop.
            var desktop = OpenDesktop(desktopName, 0, false, DESKTOP_ALL_ACCESS);
            if (desktop == IntPtr.Zero)
            {
                FileLog.Info($"[Desktop] OpenDesktop({desktopName}) failed: {Marshal.GetLastWin32Error()}");
                return;
            }
            // Only the calling thread changes desktop, so input and capture calls must come from
            // this thread; the switch also fails if the thread already owns windows or hooks on
            // its current desktop.
            if (!SetThreadDesktop(desktop))
            {
                FileLog.Info($"[Desktop] SetThreadDesktop({desktopName}) failed: {Marshal.GetLastWin32Error()}");
                CloseDesktop(desktop);
                return;
            }
            FileLog.Info($"[Desktop] Main thread attached to desktop winsta0\\{desktopName}");
        }
        catch (Exception ex)
        {
            FileLog.Info($"[Desktop] AttachToInteractiveDesktop({desktopName}) error: {ex.Message}");
        }
    }
}
