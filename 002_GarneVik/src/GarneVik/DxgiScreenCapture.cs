/*
 * Desktop Duplication capture (DXGI 1.2, Windows 8 and later): duplicates one output of the first
 * adapter that drives a desktop, or all of its outputs composed into one picture in combined mode.
 * Each new frame is copied on the GPU into a private BGRA texture (handed to the GPU encoder) and
 * through a staging texture to the CPU callback. The pointer shape and position come from the
 * duplication's frame info, the caret from GetGUIThreadInfo. A lost duplication is recreated; a
 * loss caused by a switch to or from the secure desktop is reported instead. Output requests and
 * display-mode changes are applied on the capture thread and reported through ConsumeOutputChanged.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace GarneVik;

/// <summary>
/// Screen capture through IDXGIOutputDuplication on one D3D11 device, whose <see cref="Device"/> and
/// <see cref="Context"/> the GPU encoder shares. The constructor throws where duplication is not
/// available (Windows 7, Wine), so the capture loop falls back to GDI.
/// </summary>
public sealed partial class DxgiScreenCapture : IScreenCapture, IDisposable
{
    readonly Action? _onDesktopSwitch;
    /// <summary>True when this thread runs on a secure desktop (Winlogon sender).</summary>
    readonly bool _threadSecure;
    /// <summary>Adapter whose outputs are captured; all duplications share its device.</summary>
    readonly Vortice.Luid _luid;
    readonly List<IDXGIOutput1> _outputs = new();
    readonly List<(int Index, IDXGIOutputDuplication Dup)> _dups = new();
    OutputDescription[] _descs = Array.Empty<OutputDescription>();
    List<MonitorInfo> _monitors = new();
    string _layout = "";
    ID3D11Texture2D? _frame, _staging;
    int _index, _pending = -1;
    bool _combined, _outputChanged, _dupSecure, _disposed;
    // Pointer: top-left of the shape in virtual-screen pixels, the output that last showed it.
    bool _hasPointer, _ptrVisible, _caretVisible;
    int _ptrLeft, _ptrTop, _ptrOwner = -1, _hotX, _hotY, _shapeW, _shapeH, _caretX, _caretY;
    uint _shapeVersion;
    byte[]? _shape;

    /// <summary>The D3D11 device the duplications and frame textures live on.</summary>
    public ID3D11Device Device { get; }
    /// <summary>Immediate context of <see cref="Device"/>; used on the capture thread only.</summary>
    public ID3D11DeviceContext Context { get; }
    /// <inheritdoc/>
    public int ScreenWidth { get; private set; }
    /// <inheritdoc/>
    public int ScreenHeight { get; private set; }
    /// <inheritdoc/>
    public int MonitorLeft { get; private set; }
    /// <inheritdoc/>
    public int MonitorTop { get; private set; }
    /// <summary>Index of the captured output, or 255 (the select-combined value) in combined mode.</summary>
    public int OutputIndex => _combined ? 255 : _index;
    /// <inheritdoc/>
    public bool Combined => _combined;
    /// <summary>Combined capture needs at least two outputs on the adapter.</summary>
    public bool SupportsCombined => _monitors.Count > 1;
    /// <inheritdoc/>
    public bool DesktopSwitchRequested { get; private set; }
    /// <inheritdoc/>
    public bool LastRecreateAccessDenied { get; private set; }
    /// <inheritdoc/>
    public bool LastCaptureHadDesktopChanges { get; private set; }
    /// <inheritdoc/>
    public int LastAccumulatedFrames { get; private set; }
    /// <inheritdoc/>
    public int LastTotalMetadataBufferSize { get; private set; }

    /// <summary>
    /// Creates the device on the first adapter with a desktop output and duplicates output
    /// <paramref name="screenIndex"/> (or all outputs when <paramref name="combined"/>).
    /// <paramref name="onDesktopSwitch"/> runs once when the input desktop moves away from the
    /// desktop this thread is on. Throws when any step fails.
    /// </summary>
    public DxgiScreenCapture(Action? onDesktopSwitch, int screenIndex, bool combined)
    {
        _onDesktopSwitch = onDesktopSwitch;
        _index = Math.Max(0, screenIndex);
        _combined = combined;
        _threadSecure = !string.Equals(ThreadDesktopName(), "Default", StringComparison.OrdinalIgnoreCase);
        using (var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>())
        {
            for (uint a = 0; Device == null && factory.EnumAdapters1(a, out var adapter).Success; a++)
                using (adapter)
                {
                    if (adapter.EnumOutputs(0, out var first).Failure) continue;
                    first.Dispose();
                    _luid = adapter.Description1.Luid;
                    D3D11.D3D11CreateDevice(adapter, DriverType.Unknown, DeviceCreationFlags.BgraSupport | DeviceCreationFlags.VideoSupport,
                        new[] { FeatureLevel.Level_11_0, FeatureLevel.Level_10_1, FeatureLevel.Level_10_0 },
                        out ID3D11Device? dev, out ID3D11DeviceContext? ctx).CheckError();
                    Device = dev!; Context = ctx!;
                }
        }
        if (Device == null) throw new InvalidOperationException("no adapter with a desktop output");
        try { Open(); }
        catch { Dispose(); throw; }
        FileLog.Info($"[DXGI] Duplication ready: {ScreenWidth}x{ScreenHeight} @ {MonitorLeft},{MonitorTop}, output={OutputIndex}, {_monitors.Count} outputs, desktop={(_threadSecure ? "secure" : "Default")}");
    }

    /// <inheritdoc/>
    public List<MonitorInfo> EnumerateMonitors() => new(_monitors);

    /// <inheritdoc/>
    public void RequestOutput(int index)
    {
        if (index < 0 || index >= _monitors.Count) { FileLog.Info($"[DXGI] Ignoring request for output {index}"); return; }
        _pending = index;
    }

    /// <inheritdoc/>
    public void RequestCombined()
    {
        if (SupportsCombined) _pending = 255;
    }

    /// <inheritdoc/>
    public bool ConsumeOutputChanged()
    {
        int req = Interlocked.Exchange(ref _pending, -1);
        if (req >= 0 && (req == 255 ? !_combined : _combined || req != _index))
        {
            _combined = req == 255;
            if (!_combined) _index = req;
            Recreate(_combined ? "combined requested" : $"output {req} requested");
        }
        bool changed = _outputChanged;
        _outputChanged = false;
        return changed;
    }

    /// <inheritdoc/>
    public bool CaptureFrame(Action<IntPtr, int> onFrame) => CaptureFrame(onFrame, null);

    /// <summary>
    /// Takes the new frame of every duplicated output (no waiting), composes them into the frame
    /// texture, then calls <paramref name="onGpuFrame"/> with that BGRA texture (when given) and
    /// <paramref name="onCpuFrame"/> with the mapped pixels and row pitch. Returns false when no
    /// output had a new frame or pointer update, while an output change is waiting to be consumed,
    /// or when the duplication was lost.
    /// </summary>
    public unsafe bool CaptureFrame(Action<IntPtr, int> onCpuFrame, Action<ID3D11Texture2D>? onGpuFrame)
    {
        _caretVisible = TryReadCaret(out _caretX, out _caretY);
        LastCaptureHadDesktopChanges = false; LastAccumulatedFrames = LastTotalMetadataBufferSize = 0; // of this call, frame or not
        if (_outputChanged || _dups.Count == 0 || DesktopSwitchRequested) return false;
        bool got = false, changed = false;
        int accumulated = 0, metadata = 0;
        for (int i = 0; i < _dups.Count; i++)
        {
            var (index, dup) = _dups[i];
            var hr = dup.AcquireNextFrame(0, out var info, out var resource);
            if (hr == Vortice.DXGI.ResultCode.WaitTimeout) continue;
            if (hr == Vortice.DXGI.ResultCode.AccessLost) { OnAccessLost(); return false; }
            hr.CheckError();
            try
            {
                got = true;
                accumulated += (int)info.AccumulatedFrames;
                metadata += (int)info.TotalMetadataBufferSize;
                if (info.LastPresentTime != 0)
                {
                    changed = true;
                    using var tex = resource!.QueryInterface<ID3D11Texture2D>();
                    var td = tex.Description;
                    var r = _descs[index].DesktopCoordinates;
                    int dx = r.Left - MonitorLeft, dy = r.Top - MonitorTop;
                    int w = Math.Min((int)td.Width, ScreenWidth - dx), h = Math.Min((int)td.Height, ScreenHeight - dy);
                    if (w > 0 && h > 0)
                        Context.CopySubresourceRegion(_frame!, 0, (uint)dx, (uint)dy, 0, tex, 0, new Vortice.Mathematics.Box(0, 0, 0, w, h, 1));
                }
                if (info.LastMouseUpdateTime != 0) UpdatePointer(index, dup, info);
            }
            finally
            {
                resource?.Dispose();
                dup.ReleaseFrame();
            }
        }
        if (!got) return false;
        LastCaptureHadDesktopChanges = changed;
        LastAccumulatedFrames = accumulated;
        LastTotalMetadataBufferSize = metadata;
        Context.CopyResource(_staging!, _frame!);
        onGpuFrame?.Invoke(_frame!);
        var map = Context.Map(_staging!, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
        try { onCpuFrame(map.DataPointer, (int)map.RowPitch); }
        finally { Context.Unmap(_staging!, 0); }
        return true;
    }

    /// <summary>Re-reads the output layout of the adapter and reopens when it differs.</summary>
    public void CheckDisplayConfigChanged()
    {
        var (outs, descs) = EnumerateOutputs();
        foreach (var o in outs) o.Dispose();
        if (Layout(descs) != _layout) Recreate("display configuration changed");
    }

    /// <inheritdoc/>
    public void ForceRecreateDuplication() => Recreate("recreate requested");

    /// <summary>Blends the pointer into a BGRA frame of the captured area (CPU path).</summary>
    public void DrawCursorOnFrame(IntPtr frame, int pitch, int width, int height)
    {
        if (TryGetCursorState(out var c)) DrawCursorBgra(frame, pitch, width, height, c);
    }

    /// <summary>Latest pointer hot spot and caret, relative to the captured area; false before any pointer update.</summary>
    public bool TryGetCursorState(out CursorState state)
    {
        state = new CursorState(_ptrVisible && _shape != null, _ptrLeft + _hotX - MonitorLeft, _ptrTop + _hotY - MonitorTop, _hotX, _hotY, _shapeW, _shapeH,
            _shapeVersion, _shape, _caretVisible, _caretX - MonitorLeft, _caretY - MonitorTop);
        return _hasPointer;
    }

    /// <summary>
    /// Converts a DXGI pointer shape to tightly packed straight-alpha BGRA. <paramref name="type"/>
    /// is 1 (monochrome: AND mask rows then XOR mask rows, so <paramref name="height"/> is twice the
    /// pointer height), 2 (colour BGRA) or 4 (masked colour: alpha 0 = opaque colour, 0xFF = XOR).
    /// Screen-inverting pixels become opaque black. The result has Width x (pointer height) pixels.
    /// </summary>
    internal static byte[] PointerShapeToBgra(uint type, int width, int height, int pitch, ReadOnlySpan<byte> shape)
    {
        int rows = type == 1 ? height / 2 : height;
        var bgra = new byte[width * rows * 4];
        for (int y = 0; y < rows; y++)
            for (int x = 0; x < width; x++)
            {
                uint px;
                if (type == 1)
                {
                    int bit = 0x80 >> (x & 7);
                    bool and = (shape[y * pitch + x / 8] & bit) != 0, xor = (shape[(y + rows) * pitch + x / 8] & bit) != 0;
                    px = and ? (xor ? 0xFF000000u : 0u) : (xor ? 0xFFFFFFFFu : 0xFF000000u);
                }
                else
                {
                    px = BinaryPrimitives.ReadUInt32LittleEndian(shape.Slice(y * pitch + x * 4));
                    if (type == 4) px = (px >> 24) == 0 ? px | 0xFF000000u : (px & 0xFFFFFFu) == 0 ? 0u : 0xFF000000u;
                }
                BinaryPrimitives.WriteUInt32LittleEndian(bgra.AsSpan((y * width + x) * 4), px);
            }
        return bgra;
    }

    /// <summary>Releases the duplications, textures, context and device.</summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        CloseOutputs();
        _staging?.Dispose(); _frame?.Dispose();
        Context?.Dispose(); Device?.Dispose();
    }

    /// <summary>
    /// (Re)opens the duplications on the current output selection. Updates the captured area and
    /// the frame textures; a changed area is flagged for ConsumeOutputChanged. Throws on failure.
    /// </summary>
    void Open()
    {
        CloseOutputs();
        var (outs, descs) = EnumerateOutputs();
        _outputs.AddRange(outs);
        _descs = descs;
        _layout = Layout(descs);
        _monitors = descs.Select((d, i) => new MonitorInfo(i, d.DeviceName, d.DesktopCoordinates.Left, d.DesktopCoordinates.Top,
            d.DesktopCoordinates.Right - d.DesktopCoordinates.Left, d.DesktopCoordinates.Bottom - d.DesktopCoordinates.Top,
            d.DesktopCoordinates.Left == 0 && d.DesktopCoordinates.Top == 0)).ToList();
        if (descs.Length == 0) throw new InvalidOperationException("adapter has no desktop output");
        if (_index >= descs.Length) _index = 0;
        if (descs.Length < 2) _combined = false;
        var sel = _combined ? Enumerable.Range(0, descs.Length).ToArray() : new[] { _index };
        int l = sel.Min(i => descs[i].DesktopCoordinates.Left), t = sel.Min(i => descs[i].DesktopCoordinates.Top);
        int w = sel.Max(i => descs[i].DesktopCoordinates.Right) - l, h = sel.Max(i => descs[i].DesktopCoordinates.Bottom) - t;
        if (_frame == null || w != ScreenWidth || h != ScreenHeight)
        {
            _staging?.Dispose(); _frame?.Dispose();
            var td = new Texture2DDescription
            {
                Width = (uint)w, Height = (uint)h, MipLevels = 1, ArraySize = 1, Format = Format.B8G8R8A8_UNorm,
                SampleDescription = new SampleDescription(1, 0), Usage = ResourceUsage.Default,
                BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource,
            };
            _frame = Device.CreateTexture2D(td);
            td.Usage = ResourceUsage.Staging; td.BindFlags = BindFlags.None; td.CPUAccessFlags = CpuAccessFlags.Read;
            _staging = Device.CreateTexture2D(td);
        }
        if (ScreenWidth != 0 && (l != MonitorLeft || t != MonitorTop || w != ScreenWidth || h != ScreenHeight)) _outputChanged = true;
        (MonitorLeft, MonitorTop, ScreenWidth, ScreenHeight) = (l, t, w, h);
        foreach (int i in sel) _dups.Add((i, _outputs[i].DuplicateOutput(Device)));
        _dupSecure = NativeInput.IsInputDesktopSecure();
        LastRecreateAccessDenied = false;
    }

    /// <summary>Reopens and records whether the duplication was refused with access denied.</summary>
    void Recreate(string reason)
    {
        try
        {
            Open();
            FileLog.Info($"[DXGI] Duplication recreated ({reason}): {ScreenWidth}x{ScreenHeight} @ {MonitorLeft},{MonitorTop}");
        }
        catch (Exception ex)
        {
            CloseDuplications();
            LastRecreateAccessDenied = ex.HResult is unchecked((int)0x80070005) or unchecked((int)0x887A002B);
            FileLog.Info($"[DXGI] Recreate failed ({reason}): {ex.Message}");
        }
    }

    /// <summary>
    /// A lost duplication while the input desktop left this thread's desktop (lock screen, UAC, or
    /// back from them) is a desktop switch: the callback runs once and the loop relaunches the
    /// sender. Any other loss (mode change, full-screen app) recreates the duplication.
    /// </summary>
    void OnAccessLost()
    {
        bool inputSecure = NativeInput.IsInputDesktopSecure();
        if (inputSecure != _threadSecure && _dupSecure == _threadSecure)
        {
            FileLog.Info($"[DXGI] Access lost: input desktop is now {(inputSecure ? "secure" : "Default")} — desktop switch");
            CloseDuplications();
            DesktopSwitchRequested = true;
            _onDesktopSwitch?.Invoke();
            return;
        }
        Recreate("access lost");
    }

    /// <summary>Keeps the pointer position from a frame and converts a new shape.</summary>
    unsafe void UpdatePointer(int index, IDXGIOutputDuplication dup, in OutduplFrameInfo info)
    {
        _hasPointer = true;
        var r = _descs[index].DesktopCoordinates;
        if (info.PointerPosition.Visible)
        {
            _ptrOwner = index; _ptrVisible = true;
            _ptrLeft = r.Left + info.PointerPosition.Position.X; _ptrTop = r.Top + info.PointerPosition.Position.Y;
        }
        else if (_ptrOwner == index) _ptrVisible = false;
        if (info.PointerShapeBufferSize == 0) return;
        var buf = new byte[info.PointerShapeBufferSize];
        OutduplPointerShapeInfo si;
        fixed (byte* p = buf) dup.GetFramePointerShape((uint)buf.Length, (IntPtr)p, out _, out si).CheckError();
        _shape = PointerShapeToBgra(si.Type, (int)si.Width, (int)si.Height, (int)si.Pitch, buf);
        _shapeW = (int)si.Width; _shapeH = _shape.Length / Math.Max(1, _shapeW * 4);
        _hotX = si.HotSpot.X; _hotY = si.HotSpot.Y;
        _shapeVersion++;
    }

    /// <summary>The desktop outputs of the capture adapter, from a fresh factory.</summary>
    (List<IDXGIOutput1>, OutputDescription[]) EnumerateOutputs()
    {
        var outs = new List<IDXGIOutput1>();
        using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
        for (uint a = 0; factory.EnumAdapters1(a, out var adapter).Success; a++)
            using (adapter)
            {
                if (!adapter.Description1.Luid.Equals(_luid)) continue;
                for (uint i = 0; adapter.EnumOutputs(i, out var o).Success; i++)
                    using (o)
                        if (o.Description.AttachedToDesktop) outs.Add(o.QueryInterface<IDXGIOutput1>());
            }
        return (outs, outs.Select(o => o.Description).ToArray());
    }

    /// <summary>Signature of an output layout: names, desktop rectangles and rotations.</summary>
    static string Layout(OutputDescription[] descs) =>
        string.Join(";", descs.Select(d =>
            $"{d.DeviceName}:{d.DesktopCoordinates.Left},{d.DesktopCoordinates.Top},{d.DesktopCoordinates.Right},{d.DesktopCoordinates.Bottom}:{d.Rotation}"));

    /// <summary>Releases the duplications but keeps the outputs.</summary>
    void CloseDuplications()
    {
        foreach (var (_, dup) in _dups) dup.Dispose();
        _dups.Clear();
    }

    /// <summary>Releases the duplications and the outputs.</summary>
    void CloseOutputs()
    {
        CloseDuplications();
        foreach (var o in _outputs) o.Dispose();
        _outputs.Clear();
    }

    /// <summary>Name of the calling thread's desktop ("Default", "Winlogon"), or "" when unreadable.</summary>
    static string ThreadDesktopName() => NativeInput.DesktopName(GetThreadDesktop(GetCurrentThreadId()));

    [DllImport("user32.dll")] static extern IntPtr GetThreadDesktop(uint threadId);
    [DllImport("kernel32.dll")] static extern uint GetCurrentThreadId();
}
