/*
 * Draws the current cursor shape into a GPU copy of each captured desktop frame, so the encoder
 * receives a frame with the pointer in it. The constructor builds every fixed resource once for a
 * given frame size. Composite then copies the desktop into a private texture, uploads the cursor
 * bitmap only when its size or shape version changes, writes the cursor rectangle into a constant
 * buffer and draws one blended quad. All work is issued on the supplied device context, and on any
 * failure the frame is returned without the cursor.
 */
using System.Numerics;
using SharpGen.Runtime;
using Vortice.Direct3D;using Vortice.Direct3D11;using Vortice.DXGI;
using Device = Vortice.Direct3D11.ID3D11Device;
using Context = Vortice.Direct3D11.ID3D11DeviceContext;
using Texture2D = Vortice.Direct3D11.ID3D11Texture2D;

namespace GarneVik;

/// <summary>
/// GPU cursor compositing. After every desktop copy we alpha-blend the software cursor shape
/// onto a private BGRA texture here and hand THAT back to the caller, so the encoded frame
/// carries the cursor.
///
/// Shaders are precompiled DXBC (no HLSL-compiler dependency at runtime).
/// If anything fails to initialise, <see cref="Available"/> is false and callers just encode the
/// raw desktop frame — the cursor is then simply absent rather than wrong.
/// </summary>
internal sealed class CursorCompositor : IDisposable
{
    /// <summary>
    /// True only when every resource in the constructor was created; Dispose sets it back to false,
    /// after which Composite returns its input unchanged.
    /// </summary>
    public bool Available { get; private set; }
    /// <summary>Last frame returned by Composite (BGRA texture), or null before the first one.</summary>
    public Texture2D? LastComposited => _hasComposited ? _composited : null;

    private readonly Device _device;
    private readonly Context _ctx;
    /// <summary>
    /// The frame size is fixed at construction; desktop frames must match it, because CopyResource
    /// copies into _composited as is.
    /// </summary>
    private readonly int _w, _h;

    private Texture2D? _composited;              // target: desktop BGRA + cursor
    private ID3D11RenderTargetView? _rtv;
    private ID3D11VertexShader? _vs;
    private ID3D11PixelShader? _ps;
    private ID3D11Buffer? _cb;
    private ID3D11BlendState? _blend;
    private ID3D11SamplerState? _sampler;
    private Texture2D? _cursorTex;
    private ID3D11ShaderResourceView? _cursorSrv;
    /// <summary>
    /// Size of the currently allocated cursor texture; a cursor of any other size forces the
    /// texture to be recreated.
    /// </summary>
    private int _cursorTexW, _cursorTexH;
    /// <summary>
    /// Sentinel meaning no shape has been uploaded; an upload is skipped only when this matches and
    /// a texture of the right size also exists.
    /// </summary>
    private uint _lastShapeVer = uint.MaxValue;
    /// <summary>
    /// Set by the first desktop copy, even when no cursor is drawn, and never cleared.
    /// </summary>
    private bool _hasComposited;

    public CursorCompositor(Device device, Context ctx, int width, int height)
    {
        _device = device; _ctx = ctx; _w = width; _h = height;
        try
        {
            // Default usage, bound as a render target for the cursor draw and as a shader resource
            // so later stages can read it.
            _composited = device.CreateTexture2D(new Texture2DDescription
            {
                Width = (uint)width, Height = (uint)height, MipLevels = 1, ArraySize = 1,
                Format = Format.B8G8R8A8_UNorm, SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default, BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource,
                CPUAccessFlags = CpuAccessFlags.None
            });
            _rtv = device.CreateRenderTargetView(_composited);
            _vs = device.CreateVertexShader(Convert.FromBase64String(VsB64), null);
            _ps = device.CreatePixelShader(Convert.FromBase64String(PsB64), null);
            // 16 bytes hold exactly one Vector4, the cursor rectangle in clip space; the buffer is
            // dynamic with CPU write so it can be refilled each frame.
            _cb = device.CreateBuffer(new BufferDescription(16, BindFlags.ConstantBuffer, ResourceUsage.Dynamic, CpuAccessFlags.Write));
            var blend = new BlendDescription();
            // Source-over blending: colour = cursor × alpha + desktop × (1 − alpha), so alpha 0
            // leaves the desktop pixel untouched and alpha 1 replaces it.
            blend.RenderTarget[0] = new RenderTargetBlendDescription
            {
                BlendEnable = true,
                SourceBlend = Blend.SourceAlpha, DestinationBlend = Blend.InverseSourceAlpha, BlendOperation = BlendOperation.Add,
                SourceBlendAlpha = Blend.One, DestinationBlendAlpha = Blend.InverseSourceAlpha, BlendOperationAlpha = BlendOperation.Add,
                RenderTargetWriteMask = ColorWriteEnable.All
            };
            _blend = device.CreateBlendState(blend);
            // Point filtering with clamping keeps cursor pixels sharp, since the quad covers
            // exactly as many pixels as the texture has.
            _sampler = device.CreateSamplerState(new SamplerDescription
            {
                Filter = Filter.MinMagMipPoint, AddressU = TextureAddressMode.Clamp, AddressV = TextureAddressMode.Clamp,
                AddressW = TextureAddressMode.Clamp, ComparisonFunc = ComparisonFunction.Never, MinLOD = 0, MaxLOD = float.MaxValue
            });
            Available = true;
            FileLog.Info($"[HwEnc] GPU cursor compositor ready {width}x{height}");
        }
        catch (Exception ex)
        {
            FileLog.Info("[HwEnc] GPU cursor compositor unavailable (" + ex.Message + ") — frames encode without a cursor");
            Available = false;
        }
    }

    /// <summary>Returns the texture that should be encoded: the composited one, or the raw desktop frame if
    /// the compositor is unavailable.</summary>
    public unsafe Texture2D Composite(Texture2D desktopBgra, in DxgiScreenCapture.CursorState cur)
    {
        if (!Available) return desktopBgra;
        try
        {
            // 1. Desktop into the private target (full GPU copy, no CPU involvement).
            _ctx.CopyResource(_composited!, desktopBgra);
            _hasComposited = true;
            var shape = cur.ShapeBgra;
            // A hidden cursor or missing shape still returns the fresh desktop copy.
            if (!cur.Visible || shape == null || cur.Width <= 0 || cur.Height <= 0)
                return _composited!;

            // 2. (Re)upload the cursor shape when its version bumped.
            EnsureCursorTexture(cur.Width, cur.Height, shape, cur.ShapeVersion);
            if (_cursorSrv == null) return _composited!;

            // 3. Position quad in NDC.
            int x0 = cur.X - cur.HotX, y0 = cur.Y - cur.HotY;
            float nx0 = x0 / (float)_w * 2f - 1f;
            float nx1 = (x0 + cur.Width) / (float)_w * 2f - 1f;
            float ny0 = 1f - y0 / (float)_h * 2f;
            float ny1 = 1f - (y0 + cur.Height) / (float)_h * 2f;
            var quad = new Vector4(nx0, ny0, nx1, ny1);
            // WriteDiscard hands back fresh memory each frame instead of waiting for the GPU to
            // finish reading the previous rectangle.
            var mapped = _ctx.Map(_cb!, 0, MapMode.WriteDiscard, Vortice.Direct3D11.MapFlags.None);
            *(Vector4*)mapped.DataPointer = quad;
            _ctx.Unmap(_cb!, 0);

            // 4. Draw the cursor triangle-strip onto the composited target.
            _ctx.OMSetRenderTargets(_rtv!, null);
            _ctx.RSSetViewport(0, 0, _w, _h);
            _ctx.VSSetShader(_vs!);
            _ctx.PSSetShader(_ps!);
            _ctx.VSSetConstantBuffer(0, _cb);
            _ctx.PSSetShaderResource(0, _cursorSrv);
            _ctx.PSSetSampler(0, _sampler);
            _ctx.OMSetBlendState(_blend);
            _ctx.IASetInputLayout(null);
            _ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleStrip);
            // Four vertices with no vertex buffer or input layout form the two triangles of the
            // quad.
            _ctx.Draw(4, 0);

            // Unbind the render target again.
            _ctx.OMSetRenderTargets((ID3D11RenderTargetView?)null, null);
            return _composited!;
        }
        catch (Exception ex)
        {
            FileLog.Info("[HwEnc] cursor composite error: " + ex.Message);
            // After a failure, the caller still gets the private texture, which holds whatever was
            // written before the error.
            return _composited!;
        }
    }

    /// <summary>
    /// Requires bgra to hold at least w × h × 4 bytes of tightly packed rows, since that many bytes
    /// are read.
    /// </summary>
    private unsafe void EnsureCursorTexture(int w, int h, byte[] bgra, uint shapeVer)
    {
        // Nothing to do when the texture already has this size and holds this shape version.
        if (_cursorTex != null && _cursorTexW == w && _cursorTexH == h && shapeVer == _lastShapeVer) return;
        if (_cursorTex == null || _cursorTexW != w || _cursorTexH != h)
        {
            // The view is released before the texture it references; a shape change at the same
            // size reuses the existing texture and only re-uploads.
            _cursorSrv?.Dispose(); _cursorTex?.Dispose();
            _cursorTex = _device.CreateTexture2D(new Texture2DDescription
            {
                Width = (uint)w, Height = (uint)h, MipLevels = 1, ArraySize = 1,
                Format = Format.B8G8R8A8_UNorm, SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Dynamic, BindFlags = BindFlags.ShaderResource,
                CPUAccessFlags = CpuAccessFlags.Write
            });
            _cursorSrv = _device.CreateShaderResourceView(_cursorTex);
            _cursorTexW = w; _cursorTexH = h;
        }
        var map = _ctx.Map(_cursorTex!, 0, MapMode.WriteDiscard, Vortice.Direct3D11.MapFlags.None);
        // Source rows are packed at 4 bytes per pixel, but the mapped RowPitch may be wider, so
        // each row is copied to its own offset: a 32-pixel row is 128 bytes and lands at y ×
        // RowPitch.
        int rowBytes = w * 4;
        var dst = (byte*)map.DataPointer;
        fixed (byte* src = bgra)
        {
            for (int y = 0; y < h; y++)
                System.Buffer.MemoryCopy(src + y * rowBytes, dst + (long)y * map.RowPitch, rowBytes, rowBytes);
        }
        _ctx.Unmap(_cursorTex!, 0);
        // The version is recorded only after a completed upload, so a failed map is retried on the
        // next frame.
        _lastShapeVer = shapeVer;
    }

    public void Dispose()
    {
        // Each release is guarded separately so one failure does not stop the rest; views are
        // released before the resources they reference.
        try { _cursorSrv?.Dispose(); } catch { }
        try { _cursorTex?.Dispose(); } catch { }
        try { _sampler?.Dispose(); } catch { }
        try { _blend?.Dispose(); } catch { }
        try { _cb?.Dispose(); } catch { }
        try { _ps?.Dispose(); } catch { }
        try { _vs?.Dispose(); } catch { }
        try { _rtv?.Dispose(); } catch { }
        try { _composited?.Dispose(); } catch { }
        Available = false;
    }

    // ---- Embedded DXBC blobs ----------------------------------------------------------------
    // Precompiled vs_4_0 / ps_4_0 programs: the vertex shader expands the "rect" constant into a
    // quad from SV_VertexID, the pixel shader samples the cursor texture at TEXCOORD.
    private const string VsB64 = "RFhCQ2ncf+VYWU7aiPYn5xE6QaABAAAATAMAAAUAAAA0AAAA7AAAACABAAB4AQAA0AIAAFJERUawAAAAAQAAAEAAAAABAAAAHAAAAAAE/v8AgQAAiAAAADwAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAEAAAABAAAAQ0IAqzwAAAABAAAAWAAAABAAAAAAAAAAAAAAAHAAAAAAAAAAEAAAAAIAAAB4AAAAAAAAAHJlY3QAq6urAQADAAEABAAAAAAAAAAAAE1pY3Jvc29mdCAoUikgSExTTCBTaGFkZXIgQ29tcGlsZXIgMTAuMQBJU0dOLAAAAAEAAAAIAAAAIAAAAAAAAAAGAAAAAQAAAAAAAAABAQAAU1ZfVmVydGV4SUQAT1NHTlAAAAACAAAACAAAADgAAAAAAAAAAQAAAAMAAAAAAAAADwAAAEQAAAAAAAAAAAAAAAMAAAABAAAAAwwAAFNWX1Bvc2l0aW9uAFRFWENPT1JEAKurq1NIRFJQAQAAQAABAFQAAABZAAAERo4gAAAAAAABAAAAYAAABBIQEAAAAAAABgAAAGcAAATyIBAAAAAAAAEAAABlAAADMiAQAAEAAABoAAACAgAAAFUAAAcSABAAAAAAAAoQEAAAAAAAAUAAAAEAAAABAAAHEgAQAAAAAAAKABAAAAAAAAFAAAABAAAAVgAABSIAEAAAAAAACgAQAAAAAAAAAAAKwgAQAAAAAAAGhCCAQQAAAAAAAAAAAAApo4gAAAAAAAAAAAAAQAABxIAEAABAAAAChAQAAAAAAABQAAAAQAAAFYAAAUSABAAAAAAAAoAEAABAAAAMgAACjIgEAAAAAAARgAQAAAAAADmChAAAAAAAEaAIAAAAAAAAAAAADYAAAUyIBAAAQAAAEYAEAAAAAAANgAACMIgEAAAAAAAAkAAAAAAAAAAAAAAAAAAAAAAgD8+AAABU1RBVHQAAAAKAAAAAgAAAAAAAAADAAAAAgAAAAAAAAADAAAAAQAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAgAAAAAAAAACAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA==";
    private const string PsB64 = "RFhCQ7gb6zpBTmuj6CEK3eNuYtUBAAAAPAIAAAUAAAA0AAAAyAAAACABAABUAQAAwAEAAFJERUaMAAAAAAAAAAAAAAACAAAAHAAAAAAE//8AgQAAZAAAAFwAAAADAAAAAAAAAAAAAAAAAAAAAAAAAAEAAAABAAAAYAAAAAIAAAAFAAAABAAAAP////8AAAAAAQAAAA0AAABzbXAAdGV4AE1pY3Jvc29mdCAoUikgSExTTCBTaGFkZXIgQ29tcGlsZXIgMTAuMQBJU0dOUAAAAAIAAAAIAAAAOAAAAAAAAAABAAAAAwAAAAAAAAAPAAAARAAAAAAAAAAAAAAAAwAAAAEAAAADAwAAU1ZfUG9zaXRpb24AVEVYQ09PUkQAq6urT1NHTiwAAAABAAAACAAAACAAAAAAAAAAAAAAAAMAAAAAAAAADwAAAFNWX1RhcmdldACrq1NIRFJkAAAAQAAAABkAAABaAAADAGAQAAAAAABYGAAEAHAQAAAAAABVVQAAYhAAAzIQEAABAAAAZQAAA/IgEAAAAAAARQAACfIgEAAAAAAARhAQAAEAAABGfhAAAAAAAABgEAAAAAAAPgAAAVNUQVR0AAAAAgAAAAAAAAAAAAAAAgAAAAAAAAAAAAAAAAAAAAEAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAABAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=";
}
