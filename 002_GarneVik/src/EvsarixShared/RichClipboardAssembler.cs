/*
 * Puts a rich clipboard bundle back together from the viewer's SET_CLIPBOARD_RICH chunks. The data
 * strings of all chunks of one id, joined in seq order, are the base64 of the bundle; chunks may come
 * in any order. Only one bundle is built at a time: a chunk of a new id drops the unfinished one, since
 * the newer copy supersedes it anyway.
 */
namespace EvsarixShared;

/// <summary>Collects the chunks of one bundle and hands it out once complete.</summary>
public sealed class RichClipboardAssembler
{
    readonly object _gate = new();
    string? _id;
    string?[] _parts = [];
    int _have;

    /// <summary>
    /// Adds chunk <paramref name="seq"/> of <paramref name="count"/> for bundle <paramref name="id"/>.
    /// Returns the decoded bundle once every chunk is in, else null. Throws (and forgets the id) for a
    /// chunk that does not fit: seq outside 0..count-1, a count differing from the id's earlier chunks,
    /// or data that is not base64.
    /// </summary>
    public byte[]? Add(string id, int seq, int count, string data)
    {
        lock (_gate)
        {
            if (id != _id) { _id = id; _parts = new string?[Math.Max(count, 0)]; _have = 0; }
            try
            {
                if (count != _parts.Length) throw new InvalidDataException($"chunk count {count} differs from {_parts.Length}");
                if (seq < 0 || seq >= count) throw new InvalidDataException($"chunk {seq} outside 0..{count - 1}");
                if (_parts[seq] == null) _have++;
                _parts[seq] = data;
                if (_have < count) return null;
                var bundle = Convert.FromBase64String(string.Concat(_parts));
                _id = null;
                return bundle;
            }
            catch { _id = null; throw; }
        }
    }
}
