/*
 * File side of copy, paste and drag between host and viewer: expands a copied file list into
 * files with relative names and sizes, makes the staging folders that viewer files are downloaded
 * into (%ProgramData%\EvsarixServer\Stage\<guid>), and checks folders and names that come off the wire.
 */
using System.Collections.Specialized;
using System.IO.Enumeration;

namespace EvsarixShared;

/// <summary>File list expansion, staging folders and path checks for file gestures.</summary>
public static class FileGestures
{
    /// <summary>A copied file: full path, name relative to the copied item's parent folder, size in bytes.</summary>
    public sealed record Entry(string Path, string Rel, long Size);

    /// <summary>At most this many files are listed; the rest only set the truncated flag (tests lower it).</summary>
    public static int MaxEntries = 5000;

    /// <summary>Parent of all staging folders.</summary>
    public static readonly string StageRoot = System.IO.Path.Combine(
        Environment.GetEnvironmentVariable("PROGRAMDATA") ?? System.IO.Path.GetTempPath(), "EvsarixServer", "Stage");

    /// <summary>Full paths of the staging folders made by this process.</summary>
    static readonly HashSet<string> Made = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Expands copied files and folders (recursively, hidden files included, without following
    /// junctions) into entries; a folder C:\x\Docs yields names like Docs\sub\a.txt. Stops after
    /// <see cref="MaxEntries"/> files with truncated set; totalBytes sums the listed files.
    /// </summary>
    public static (List<Entry> entries, long totalBytes, bool truncated) ExpandDropList(StringCollection list)
    {
        var entries = new List<Entry>();
        long total = 0;
        var opts = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 };
        foreach (var item in list)
        {
            if (string.IsNullOrEmpty(item)) continue;
            var top = System.IO.Path.TrimEndingDirectorySeparator(item);
            var parent = System.IO.Path.GetDirectoryName(top) ?? top;
            IEnumerable<(string, long)> files = Directory.Exists(top)
                ? new FileSystemEnumerable<(string, long)>(top, (ref FileSystemEntry e) => (e.ToFullPath(), e.Length), opts)
                    { ShouldIncludePredicate = (ref FileSystemEntry e) => !e.IsDirectory }
                : File.Exists(top) ? [(top, new FileInfo(top).Length)] : [];
            foreach (var (path, size) in files)
            {
                if (entries.Count == MaxEntries) return (entries, total, true);
                entries.Add(new Entry(path, System.IO.Path.GetRelativePath(parent, path), size));
                total += size;
            }
        }
        return (entries, total, false);
    }

    /// <summary>Makes a new, empty staging folder and returns its full path.</summary>
    public static string NewStageDir()
    {
        var dir = System.IO.Path.Combine(StageRoot, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        lock (Made) Made.Add(dir);
        return dir;
    }

    /// <summary>True only for a folder that <see cref="NewStageDir"/> made in this process.</summary>
    public static bool IsStageDir(string path)
    {
        try
        {
            var full = System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(path));
            lock (Made) return Made.Contains(full);
        }
        catch { return false; }
    }

    /// <summary>
    /// True for a plain relative path (segments split by \ or /) that stays inside its folder: no root,
    /// drive or UNC prefix, no empty, "." or ".." segment, no segment ending in a dot or space, no
    /// colon (drive or alternate stream), wildcard or control character, no device name like CON.
    /// </summary>
    public static bool IsSafeRelative(string rel)
    {
        if (string.IsNullOrEmpty(rel)) return false;
        foreach (var seg in rel.Split('\\', '/'))
        {
            if (seg.Length == 0 || seg[^1] is '.' or ' ' || seg.Any(c => c < 32 || "\"<>|:*?".Contains(c))) return false;
            var stem = seg.Split('.')[0].TrimEnd().ToUpperInvariant();
            if (stem is "CON" or "PRN" or "AUX" or "NUL" || (stem.Length == 4 && stem[..3] is "COM" or "LPT" && char.IsDigit(stem[3])))
                return false;
        }
        return true;
    }
}
