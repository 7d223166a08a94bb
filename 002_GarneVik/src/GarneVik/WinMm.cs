/*
 * winmm.dll timer-resolution calls. Program raises the system timer resolution to 1 ms while it
 * runs so the 30 fps pacing sleeps are accurate, and restores it on exit.
 */
using System.Runtime.InteropServices;

namespace GarneVik;

/// <summary>
/// P/Invoke declarations for the multimedia timer resolution.
/// </summary>
internal static class WinMm
{
    /// <summary>Requests a minimum timer resolution in milliseconds; 0 (TIMERR_NOERROR) on success.</summary>
    [DllImport("winmm.dll")]
    public static extern uint timeBeginPeriod(uint uPeriod);

    /// <summary>Ends a request made by <see cref="timeBeginPeriod"/> with the same period.</summary>
    [DllImport("winmm.dll")]
    public static extern uint timeEndPeriod(uint uPeriod);
}
