/*
 * The capture contract the capture loop in Program.cs drives: one monitor (or all of them combined)
 * of the virtual screen copied as BGRA, the monitor list and output switching, the pointer and
 * caret, and the recovery hooks of the duplication. DxgiScreenCapture and GdiScreenCapture
 * implement it.
 */
namespace GarneVik;

/// <summary>
/// A screen capture the sender's capture loop can drive. All members are called on the loop
/// thread except RequestOutput/RequestCombined and the monitor queries, which come from IPC.
/// </summary>
public interface IScreenCapture : IDisposable
{
    /// <summary>Width in pixels of the captured area.</summary>
    int ScreenWidth { get; }
    /// <summary>Height in pixels of the captured area.</summary>
    int ScreenHeight { get; }
    /// <summary>Left edge of the captured area in virtual-screen coordinates.</summary>
    int MonitorLeft { get; }
    /// <summary>Top edge of the captured area in virtual-screen coordinates.</summary>
    int MonitorTop { get; }
    /// <summary>Index of the captured monitor in <see cref="EnumerateMonitors"/>.</summary>
    int OutputIndex { get; }
    /// <summary>True while all monitors are captured as one frame.</summary>
    bool Combined { get; }
    /// <summary>True when <see cref="RequestCombined"/> can be honoured.</summary>
    bool SupportsCombined { get; }
    /// <summary>Set when the capture saw the input desktop change and the process should relaunch.</summary>
    bool DesktopSwitchRequested { get; }
    /// <summary>True when the last recreate of the duplication failed with E_ACCESSDENIED.</summary>
    bool LastRecreateAccessDenied { get; }
    /// <summary>True when the last CaptureFrame delivered a frame with changed desktop pixels.</summary>
    bool LastCaptureHadDesktopChanges { get; }
    /// <summary>Frames the system accumulated into the last delivered frame (1 for GDI).</summary>
    int LastAccumulatedFrames { get; }
    /// <summary>Size in bytes of the dirty/move metadata of the last delivered frame (0 for GDI).</summary>
    int LastTotalMetadataBufferSize { get; }

    /// <summary>The monitors of the display configuration, in output-index order.</summary>
    List<DxgiScreenCapture.MonitorInfo> EnumerateMonitors();
    /// <summary>Asks for monitor <paramref name="index"/>; applied on the loop thread, a bad index is ignored.</summary>
    void RequestOutput(int index);
    /// <summary>Asks for all monitors combined; ignored when not supported.</summary>
    void RequestCombined();
    /// <summary>Applies a pending output request or mode change; true once when the captured area changed.</summary>
    bool ConsumeOutputChanged();
    /// <summary>
    /// Captures one frame and hands its BGRA pixels and row pitch to <paramref name="onFrame"/>;
    /// returns false when no new frame was available.
    /// </summary>
    bool CaptureFrame(Action<IntPtr, int> onFrame);
    /// <summary>Notices a changed display configuration; the change is reported through ConsumeOutputChanged.</summary>
    void CheckDisplayConfigChanged();
    /// <summary>Drops and recreates the capture source after a stall.</summary>
    void ForceRecreateDuplication();
    /// <summary>Draws the current pointer into a BGRA frame of the captured area.</summary>
    void DrawCursorOnFrame(IntPtr frame, int pitch, int width, int height);
    /// <summary>Gets the latest pointer and caret state; false when none is known yet.</summary>
    bool TryGetCursorState(out DxgiScreenCapture.CursorState state);
}
