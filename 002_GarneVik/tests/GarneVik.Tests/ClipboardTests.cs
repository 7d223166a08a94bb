/*
 * Tests of the clipboard helpers: rich bundle packing and chunk assembly, file list expansion,
 * staging folders and the relative-name check, one rich copy through the real clipboard, and the
 * viewer's text set with no listener running.
 */
using System.Collections.Specialized;
using System.Text;
using System.Windows.Forms;
using EvsarixShared;
using Xunit;

namespace GarneVik.Tests;

/// <summary>Tests of RichClipboard, RichClipboardAssembler, FileGestures and ClipboardSync's text apply.</summary>
public class ClipboardTests
{
    /// <summary>
    /// Four formats shared by the tests below: text and HTML ending in a null character, a few
    /// binary bytes, and one empty format, so that empty data must survive packing too.
    /// </summary>
    static readonly List<RichClipboard.Format> Copy =
    [
        new("CF_UNICODETEXT", Encoding.Unicode.GetBytes("plain\0")),
        new("HTML Format", Encoding.UTF8.GetBytes("Version:0.9\r\n<b>bold</b>\0")),
        new("PNG", [0x89, 0x50, 0, 0, 0xFF]),
        new("Rich Text Format", []),
    ];

    [Fact]
    public void PackUnpack_RoundTripsEveryFormat_AndRejectsTruncatedBundle()
    {
        var packed = RichClipboard.Pack(Copy);
        var back = RichClipboard.Unpack(packed);
        Assert.Equal(Copy.Select(f => f.Name), back.Select(f => f.Name));
        Assert.All(Copy.Zip(back), p => Assert.Equal(p.First.Data, p.Second.Data));
        // The key of the unpacked list must equal the key of the original list.
        Assert.Equal(RichClipboard.Key(Copy), RichClipboard.Key(back));
        // Dropping only the last byte of the bundle must make Unpack throw EndOfStreamException
        // rather than return a shorter list.
        Assert.Throws<EndOfStreamException>(() => RichClipboard.Unpack(packed[..^1]));
    }

    [Fact]
    public void Assembler_JoinsChunksArrivingOutOfOrder()
    {
        var bundle = RichClipboard.Pack(Copy);
        var b64 = Convert.ToBase64String(bundle);
        // The third part takes any remainder; a 100-character string, for example, splits into 33,
        // 33 and 34 characters.
        int n = b64.Length / 3;
        string[] parts = [b64[..n], b64[n..(2 * n)], b64[(2 * n)..]];
        var asm = new RichClipboardAssembler();
        // Add returns null while chunks of "r1" are missing, whatever their order, and returns the
        // joined, decoded bundle once the third one arrives.
        Assert.Null(asm.Add("r1", 2, 3, parts[2]));
        Assert.Null(asm.Add("r1", 0, 3, parts[0]));
        Assert.Equal(bundle, asm.Add("r1", 1, 3, parts[1]));
    }

    [Fact]
    public void Assembler_ThrowsForChunkThatDoesNotFit()
    {
        var asm = new RichClipboardAssembler();
        // Index 3 is out of range when the count is 3.
        Assert.ThrowsAny<Exception>(() => asm.Add("a", 3, 3, "AAAA"));
        // "AAAA" is valid base64, so a first chunk of "b" is accepted.
        Assert.Null(asm.Add("b", 0, 3, "AAAA"));
        // A later chunk of the same id that gives a different count must throw.
        Assert.ThrowsAny<Exception>(() => asm.Add("b", 1, 4, "AAAA"));
    }

    [Fact]
    public void ExpandDropList_ListsFolderTreeWithRelativeNames_AndTruncatesPastCap()
    {
        var root = Directory.CreateTempSubdirectory("gvclip").FullName;
        try
        {
            Directory.CreateDirectory(Path.Combine(root, "Docs", "sub"));
            File.WriteAllBytes(Path.Combine(root, "Docs", "a.txt"), new byte[5]);
            File.WriteAllBytes(Path.Combine(root, "Docs", "sub", "b.bin"), new byte[10]);
            File.WriteAllBytes(Path.Combine(root, "top.txt"), new byte[1]);
            var (entries, total, truncated) = FileGestures.ExpandDropList(
                new StringCollection { Path.Combine(root, "Docs") + "\\", Path.Combine(root, "top.txt") });
            // The entries are sorted before the comparison, so the order ExpandDropList uses does
            // not matter; the trailing backslash on Docs must not change the relative names.
            Assert.Equal(["Docs\\a.txt:5", "Docs\\sub\\b.bin:10", "top.txt:1"], entries.Select(e => $"{e.Rel}:{e.Size}").Order());
            // 5 + 10 + 1 bytes gives a total of 16.
            Assert.Equal((16L, false), (total, truncated));

            // MaxEntries is static, so the finally block restores it for other tests. With a cap
            // of 2, only the two Docs files are kept, and the total is 5 + 10 = 15.
            FileGestures.MaxEntries = 2;
            (entries, total, truncated) = FileGestures.ExpandDropList(new StringCollection { Path.Combine(root, "Docs"), Path.Combine(root, "top.txt") });
            Assert.Equal((2, true), (entries.Count, truncated));
            Assert.Equal(15L, total);
        }
        finally { FileGestures.MaxEntries = 5000; Directory.Delete(root, true); }
    }

    [Fact]
    public void IsStageDir_TrueOnlyForFoldersThisProcessMade()
    {
        var stage = FileGestures.NewStageDir();
        var foreign = Directory.CreateDirectory(Path.Combine(FileGestures.StageRoot, "foreign")).FullName;
        try
        {
            Assert.True(Directory.Exists(stage));
            // A trailing backslash on a folder this process made still counts as a stage folder.
            Assert.True(FileGestures.IsStageDir(stage + "\\"));
            // A folder under the same StageRoot that NewStageDir did not create is rejected.
            Assert.False(FileGestures.IsStageDir(foreign));
            Assert.False(FileGestures.IsStageDir(Path.GetTempPath()));
            Assert.False(FileGestures.IsStageDir(""));
        }
        finally { Directory.Delete(stage); Directory.Delete(foreign); }
    }

    /// <summary>
    /// Rejected cases include a parent step, a drive, a rooted path, a UNC path, a colon, an empty
    /// segment, a trailing dot or space, a reserved device name, and an empty string.
    /// </summary>
    [Theory]
    [InlineData("a.txt", true)]
    [InlineData("Docs\\sub\\b.bin", true)]
    [InlineData("Docs/sub/b.bin", true)]
    [InlineData("..\\x", false)]
    [InlineData("a/../../x", false)]
    [InlineData("C:\\x", false)]
    [InlineData("\\x", false)]
    [InlineData("\\\\srv\\share\\x", false)]
    [InlineData("a.txt:evil", false)]
    [InlineData("a//b", false)]
    [InlineData("x. ", false)]
    [InlineData("dir\\nul.txt", false)]
    [InlineData("", false)]
    public void IsSafeRelative_AcceptsOnlyPlainRelativeNames(string rel, bool safe)
        => Assert.Equal(safe, FileGestures.IsSafeRelative(rel));

    [Fact]
    public void RichCopy_AppliedToTheRealClipboard_IsCapturedBack() => VirtualFilesTests.OnSta(() =>
    {
        using var owner = new Form();
        var html = Copy[1];
        // Apply returns the CF_UNICODETEXT entry without its null terminator.
        Assert.Equal("plain", RichClipboard.Apply(owner.Handle, [Copy[0], html]));
        Assert.Equal("plain", Clipboard.GetText());
        var got = RichClipboard.Capture();
        Assert.NotNull(got);
        // Only the first html.Data.Length bytes are compared, so trailing bytes the clipboard adds
        // do not fail the test.
        Assert.Equal(html.Data, got.Single(f => f.Name == "HTML Format").Data.Take(html.Data.Length));

        Clipboard.SetText("text only");
        // With only text on the clipboard, Capture returns null.
        Assert.Null(RichClipboard.Capture());
        return 0;
    });

    [Fact]
    public void RemoteText_WithNoListener_ReachesTheClipboard_AndLeavesItToLaterOffers()
    {
        ClipboardSync.ApplyRemoteText("viewer text"); // no listener runs here: a thread of its own sets it
        string? got = null;
        // The test polls up to 50 times at 100 ms, about 5 s, because the text is set on another
        // thread.
        for (int i = 0; i < 50 && got != "viewer text"; i++) { Thread.Sleep(100); got = VirtualFilesTests.OnSta(Clipboard.GetText); }
        Assert.Equal("viewer text", got);
        Thread.Sleep(500); // that thread has ended; had it kept the clipboard, the offer fails (CLIPBRD_E_CANT_OPEN)
        // This offer must succeed, which shows that the thread that set the text let go of the
        // clipboard.
        VirtualFileClipboard.SetOnClipboard(Directory.CreateTempSubdirectory("gvclip").FullName, [new("a.txt", 1, false)]);
    }
}
