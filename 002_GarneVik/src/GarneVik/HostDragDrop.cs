/*
 * Drags the viewer's staged files onto the host: DRAG_BEGIN starts an OLE drag (DoDragDrop on its own
 * STA thread) of a virtual-file data object at the current pointer, with the viewer's drag image; the
 * IDropSource keeps the drag going until DRAG_END, then answers drop (the target under the pointer
 * receives the files) or cancel. The outcome goes back through the caller's done(effect, error).
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using ComIDataObject = System.Runtime.InteropServices.ComTypes.IDataObject;

namespace GarneVik;

/// <summary>Host-side drags of the viewer's files, keyed by the viewer's request id.</summary>
internal static class HostDragDrop
{
    const int DRAGDROP_S_DROP = 0x00040100, DRAGDROP_S_CANCEL = 0x00040101, DRAGDROP_S_USEDEFAULTCURSORS = 0x00040102;
    static readonly ConcurrentDictionary<string, Source> Drags = new();

    /// <summary>Starts dragging <paramref name="items"/> of <paramref name="stage"/> at the pointer; <paramref name="done"/>
    /// gets the performed drop effect (0 when cancelled) or an error message, once.</summary>
    public static void Begin(string id, string stage, IReadOnlyList<VirtualFileClipboard.Item> items, DragImage.Picture? picture, Action<int, string?> done)
    {
        var src = new Source();
        if (!Drags.TryAdd(id, src)) { done(0, "drag already running"); return; }
        var t = new Thread(() =>
        {
            try
            {
                OleInitialize(0);
                var data = VirtualFileClipboard.Create(stage, items);
                if (picture != null) DragImage.Attach(data, picture);
                FileLog.Info($"[Drag] {id}: dragging {items.Count} item(s) of {stage}");
                int hr = DoDragDrop(data, src, 1 /* DROPEFFECT_COPY */, out int effect);
                Marshal.ThrowExceptionForHR(hr);
                FileLog.Info($"[Drag] {id}: ended hr=0x{hr:X8} effect={effect}");
                done(hr == DRAGDROP_S_DROP ? effect : 0, null);
            }
            catch (Exception ex)
            {
                FileLog.Info($"[Drag] {id}: failed: {ex.Message}");
                done(0, ex.Message);
            }
            finally
            {
                Drags.TryRemove(id, out _);
                OleUninitialize(); // while the thread can still run managed code: the target's references to our objects go now
            }
        }) { IsBackground = true, Name = "HostDrag" };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
    }

    /// <summary>Ends drag <paramref name="id"/>: drop at the pointer when <paramref name="ok"/>, else cancel.</summary>
    public static void End(string id, bool ok)
    {
        if (Drags.TryGetValue(id, out var s)) s.Answer = ok ? DRAGDROP_S_DROP : DRAGDROP_S_CANCEL;
        else FileLog.Info($"[Drag] End for unknown drag {id}");
    }

    /// <summary>Drop source driven by End rather than by the local mouse buttons.</summary>
    [ComVisible(true)]
    sealed class Source : IDropSource
    {
        public volatile int Answer; // S_OK: keep dragging
        public int QueryContinueDrag(int escape, int keys) => Answer;
        public int GiveFeedback(int effect) => DRAGDROP_S_USEDEFAULTCURSORS;
    }

    /// <summary>IDropSource.</summary>
    [ComImport, Guid("00000121-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IDropSource
    {
        [PreserveSig] int QueryContinueDrag(int escape, int keys);
        [PreserveSig] int GiveFeedback(int effect);
    }

    [DllImport("ole32.dll")] static extern int OleInitialize(IntPtr reserved);
    [DllImport("ole32.dll")] static extern void OleUninitialize();
    [DllImport("ole32.dll")] static extern int DoDragDrop(ComIDataObject data, IDropSource source, int okEffects, out int effect);
}
