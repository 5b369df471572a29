using System.Runtime.InteropServices;
using System.Text.Json;

using SpaceAce.Core.Model;

namespace SpaceAce.App.Ipc;

/// <summary>
/// Packs a <see cref="ScanModel"/> as one contiguous native buffer plus a JSON metadata header.
/// <para>
/// Layout (order is the contract): the columns in model order —
/// <c>float64 AggOnDisk, float64 AggLogical, float64 FileCount, int32 ChildStart, int32 ChildIds,
/// int32 Parent, int32 NameOffset, int32 Mtime, uint16 NameLength, uint16 ExtId, byte Flags, byte Depth</c>
/// — then the packed name bytes.
/// </para>
/// </summary>
internal static class ModelTransfer
{
    /// <summary>Byte offset of each column inside one transfer buffer.</summary>
    internal sealed record Layout(
        long AggOnDisk, long AggLogical, long FileCount,
        long ChildStart, long ChildIds, long Parent, long NameOffset, long Mtime,
        long NameLength, long ExtId, long Flags, long Depth, long Names, long Total);

    /// <summary>Computes the transfer layout for <paramref name="m"/>.</summary>
    public static Layout Plan(ScanModel m)
    {
        int count = m.Count;
        // An empty model is refused along with mismatched columns, so the header never describes
        // zero rows. ChildStart holds count+1 entries so that node i's children are
        // ChildIds[ChildStart[i]..ChildStart[i+1]). ChildIds and Names have no fixed length tied
        // to count.
        if (count < 1 || m.ChildStart.Length != count + 1 || m.Parent.Length != count
            || m.NameOffset.Length != count || m.Mtime.Length != count || m.NameLength.Length != count
            || m.ExtId.Length != count || m.Flags.Length != count || m.Depth.Length != count
            || m.AggOnDisk.Length != count || m.AggLogical.Length != count || m.FileCount.Length != count)
        {
            throw new InvalidOperationException("Scan model columns are inconsistent; transfer refused.");
        }

        // Columns are reserved from widest to narrowest element. Each one starts on a multiple of
        // its own element size, counting from the buffer start. For count = 3: the float64 columns
        // sit at 0, 24 and 48, and ChildStart at 72. The byte columns come last, so the packed
        // names need no alignment. Reordering these calls breaks that alignment and the reader's
        // contract.
        long offset = 0;
        long aggOnDisk = Reserve(ref offset, 8L * count);
        long aggLogical = Reserve(ref offset, 8L * count);
        long fileCount = Reserve(ref offset, 8L * count);
        long childStart = Reserve(ref offset, 4L * m.ChildStart.Length);
        long childIds = Reserve(ref offset, 4L * m.ChildIds.Length);
        long parent = Reserve(ref offset, 4L * count);
        long nameOffset = Reserve(ref offset, 4L * count);
        long mtime = Reserve(ref offset, 4L * count);
        long nameLength = Reserve(ref offset, 2L * count);
        long extId = Reserve(ref offset, 2L * count);
        long flags = Reserve(ref offset, 1L * count);
        long depth = Reserve(ref offset, 1L * count);
        long names = Reserve(ref offset, m.Names.Length);
        return new Layout(
            aggOnDisk, aggLogical, fileCount, childStart, childIds, parent, nameOffset, mtime,
            nameLength, extId, flags, depth, names, offset);
    }

    /// <summary>
    /// Fills the allocated native <paramref name="buffer"/> (of <see cref="Layout.Total"/> bytes).
    /// The aggregate columns are written as float64 values.
    /// </summary>
    public static unsafe void Fill(ScanModel m, Layout l, nint buffer)
    {
        // Layout.Total bytes must already be allocated at buffer. Nothing here checks the spans
        // against it.
        int count = m.Count;
        byte* p = (byte*)buffer;

        var aggOnDisk = (double*)(p + l.AggOnDisk);
        var aggLogical = (double*)(p + l.AggLogical);
        var fileCount = (double*)(p + l.FileCount);
        // The assignments convert each aggregate element to double, because the reader expects
        // float64 columns whatever the model's element type.
        for (int i = 0; i < count; i++)
        {
            aggOnDisk[i] = m.AggOnDisk[i];
            aggLogical[i] = m.AggLogical[i];
            fileCount[i] = m.FileCount[i];
        }

        // The fixed-width columns are copied as raw bytes in the process's native byte order.
        CopyBytes(MemoryMarshal.AsBytes(m.ChildStart.AsSpan()), p + l.ChildStart);
        CopyBytes(MemoryMarshal.AsBytes(m.ChildIds.AsSpan()), p + l.ChildIds);
        CopyBytes(MemoryMarshal.AsBytes(m.Parent.AsSpan()), p + l.Parent);
        CopyBytes(MemoryMarshal.AsBytes(m.NameOffset.AsSpan()), p + l.NameOffset);
        CopyBytes(MemoryMarshal.AsBytes(m.Mtime.AsSpan()), p + l.Mtime);
        CopyBytes(MemoryMarshal.AsBytes(m.NameLength.AsSpan()), p + l.NameLength);
        CopyBytes(MemoryMarshal.AsBytes(m.ExtId.AsSpan()), p + l.ExtId);
        CopyBytes(m.Flags, p + l.Flags);
        CopyBytes(m.Depth, p + l.Depth);
        CopyBytes(m.Names, p + l.Names);
    }

    /// <summary>Serializes the JSON metadata header delivered alongside the bytes.</summary>
    public static string Meta(ScanModel m, Layout l)
    {
        // Only childStart, childIds and names carry an element count "e". Every other column has
        // exactly count elements, and fileCount and the aggregates are implied by it.
        var payload = new
        {
            kind = "model",
            count = m.Count,
            rootIndex = m.RootIndex,
            extensions = m.Extensions,
            layout = new
            {
                aggOnDisk = new { o = l.AggOnDisk },
                aggLogical = new { o = l.AggLogical },
                fileCount = new { o = l.FileCount },
                childStart = new { o = l.ChildStart, e = m.ChildStart.Length },
                childIds = new { o = l.ChildIds, e = m.ChildIds.Length },
                parent = new { o = l.Parent },
                nameOffset = new { o = l.NameOffset },
                mtime = new { o = l.Mtime },
                nameLength = new { o = l.NameLength },
                extId = new { o = l.ExtId },
                flags = new { o = l.Flags },
                depth = new { o = l.Depth },
                names = new { o = l.Names, e = m.Names.Length },
            },
        };
        return JsonSerializer.Serialize(payload);
    }

    /// <summary>
    /// Returns the column's start and advances the running offset by its size. After the last call,
    /// the offset equals the total buffer length.
    /// </summary>
    private static long Reserve(ref long off, long size)
    {
        long start = off;
        off += size;
        return start;
    }

    private static unsafe void CopyBytes(ReadOnlySpan<byte> src, byte* dst)
    {
        // The destination span takes the source length, so exactly src.Length bytes are written at
        // dst.
        src.CopyTo(new Span<byte>(dst, src.Length));
    }
}
