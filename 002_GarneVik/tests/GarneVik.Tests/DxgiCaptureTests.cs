/*
 * Tests of the DXGI desktop-duplication capture: the pointer-shape conversion to BGRA on made-up
 * shapes, and that the constructor fails under Wine (no desktop duplication) so the capture loop
 * falls back to GDI.
 */
using System.Runtime.InteropServices;
using Xunit;

namespace GarneVik.Tests;

/// <summary>Pointer shapes and the Wine fall-back of <see cref="DxgiScreenCapture"/>.</summary>
public class DxgiCaptureTests
{
    static uint Px(byte[] bgra, int i) => BitConverter.ToUInt32(bgra, i * 4);

    /// <summary>Monochrome: AND/XOR bits 00 black, 01 white, 10 transparent, 11 (invert) opaque black;
    /// the XOR rows follow the AND rows, so the pointer is half as high as the mask.</summary>
    [Fact]
    public void MonochromeMaskMapsAndXorPairs()
    {
        // One pointer row of 8 pixels, pitch 1: AND 0011 0000, XOR 0101 0000.
        var bgra = DxgiScreenCapture.PointerShapeToBgra(1, 8, 2, 1, new byte[] { 0x30, 0x50 });
        Assert.Equal(8 * 4, bgra.Length);
        Assert.Equal(new uint[] { 0xFF000000, 0xFFFFFFFF, 0, 0xFF000000, 0xFF000000 },
            Enumerable.Range(0, 5).Select(i => Px(bgra, i)).ToArray());
    }

    /// <summary>Colour rows are copied without the pitch padding; masked colour turns alpha 0 into an
    /// opaque colour and XOR pixels into transparent (black XOR) or opaque black.</summary>
    [Fact]
    public void ColourAndMaskedColourBecomeStraightAlpha()
    {
        byte[] Rows(params uint[] px)
        {
            var b = new byte[px.Length * 8]; // one pixel per row, pitch 8
            for (int i = 0; i < px.Length; i++) BitConverter.GetBytes(px[i]).CopyTo(b, i * 8);
            return b;
        }
        var colour = DxgiScreenCapture.PointerShapeToBgra(2, 1, 2, 8, Rows(0x80112233, 0x00445566));
        Assert.Equal(new uint[] { 0x80112233, 0x00445566 }, new[] { Px(colour, 0), Px(colour, 1) });

        var masked = DxgiScreenCapture.PointerShapeToBgra(4, 1, 3, 8, Rows(0x00112233, 0xFF000000, 0xFFFFFFFF));
        Assert.Equal(new uint[] { 0xFF112233, 0, 0xFF000000 }, new[] { Px(masked, 0), Px(masked, 1), Px(masked, 2) });
    }

    /// <summary>Wine has no desktop duplication: the constructor throws, which sends RunCaptureLoop to GDI.</summary>
    [Fact]
    public void ConstructorThrowsUnderWine()
    {
        bool wine = NativeLibrary.TryLoad("ntdll.dll", out var ntdll) && NativeLibrary.TryGetExport(ntdll, "wine_get_version", out _);
        Assert.SkipUnless(wine, "only meaningful under Wine");
        Assert.ThrowsAny<Exception>(() => new DxgiScreenCapture(null, 0, false).Dispose());
    }
}
