/*
 * Stores a ScanModel as a binary stream: a magic number, a version and the node count, then each
 * column as an int32 element count followed by the array's raw bytes, then the name blob and the
 * extension strings. Read expects exactly the same order and rejects a wrong magic or version.
 * When the stream can seek, it bounds each length by the bytes left, and it runs Validate before
 * returning the model. Column bytes are copied in the machine's native byte order through
 * MemoryMarshal rather than element by element.
 */
using System.Buffers;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using SpaceAce.Core.Scanning;

namespace SpaceAce.Core.Model;

public static class ScanModelSerializer
{
    // Magic "SPAC" read as a big-endian uint32.
    private const uint Magic = 0x53504143;
    /// <summary>
    /// Read accepts only this exact value, so any change to the column order or types here needs a
    /// new number.
    /// </summary>
    private const int Version = 2;

    public static void Write(Stream stream, ScanModel m)
    {
        // leaveOpen keeps the caller's stream usable after the writer is disposed.
        using var w = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true);
        w.Write(Magic);
        w.Write(Version);
        // Read takes the count from here and Validate checks every column length against it.
        w.Write(m.Count);

        WriteInts(w, m.Parent);
        WriteInts(w, m.ChildStart);
        WriteInts(w, m.ChildIds);

        WriteLongs(w, m.OwnLogical);
        WriteLongs(w, m.OwnOnDisk);
        WriteLongs(w, m.AggLogical);
        WriteLongs(w, m.AggOnDisk);
        WriteLongs(w, m.FileCount);

        WriteInts(w, m.NameOffset);
        WriteUShorts(w, m.NameLength);
        WriteUShorts(w, m.ExtId);

        WriteBytes(w, m.Flags);
        WriteBytes(w, m.Depth);

        WriteInts(w, m.Mtime);

        // Blob + extension dictionary
        WriteBytes(w, m.Names);
        w.Write(m.Extensions.Length);
        // A null extension is written as an empty string; each string gets BinaryWriter's length
        // prefix.
        foreach (var e in m.Extensions) w.Write(e ?? string.Empty);
    }

    public static ScanModel Read(Stream stream)
    {
        using var r = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);
        if (r.ReadUInt32() != Magic) throw new InvalidDataException("Ungültiges ScanModel-Format.");
        if (r.ReadInt32() != Version) throw new InvalidDataException("Falsche ScanModel-Version.");

        // The count is not checked here; Validate does that once all columns are read.
        int n = r.ReadInt32();

        var parent = ReadInts(r);
        var childStart = ReadInts(r);
        var childIds = ReadInts(r);

        var ownLogical = ReadLongs(r);
        var ownOnDisk = ReadLongs(r);
        var aggLogical = ReadLongs(r);
        var aggOnDisk = ReadLongs(r);
        var fileCount = ReadLongs(r);

        var nameOffset = ReadInts(r);
        var nameLength = ReadUShorts(r);
        var extId = ReadUShorts(r);

        var flags = ReadBytes(r);
        var depth = ReadBytes(r);
        var mtime = ReadInts(r);
        var names = ReadBytes(r);

        // Element size 1 works as a bound because every string takes at least one byte for its
        // length prefix.
        int extCount = ReadLength(r, 1);
        var ext = new string[extCount];
        for (int i = 0; i < extCount; i++) ext[i] = r.ReadString();

        var model = new ScanModel
        {
            Count = n,
            Parent = parent,
            ChildStart = childStart,
            ChildIds = childIds,
            OwnLogical = ownLogical,
            OwnOnDisk = ownOnDisk,
            AggLogical = aggLogical,
            AggOnDisk = aggOnDisk,
            FileCount = fileCount,
            NameOffset = nameOffset,
            NameLength = nameLength,
            ExtId = extId,
            Flags = flags,
            Depth = depth,
            Mtime = mtime,
            Names = names,
            Extensions = ext
        };
        model.Validate(); // The stream content is not trusted.
        return model;
    }

    // --- Raw column IO: block reads/writes straight on the primitive arrays ---

    private static void WriteInts(BinaryWriter w, int[] a)
    {
        w.Write(a.Length);
        // Writes the array's memory as one block instead of one element at a time.
        w.Write(MemoryMarshal.AsBytes(a.AsSpan()));
    }

    private static void WriteLongs(BinaryWriter w, long[] a)
    {
        w.Write(a.Length);
        w.Write(MemoryMarshal.AsBytes(a.AsSpan()));
    }

    private static void WriteUShorts(BinaryWriter w, ushort[] a)
    {
        w.Write(a.Length);
        w.Write(MemoryMarshal.AsBytes(a.AsSpan()));
    }

    private static void WriteBytes(BinaryWriter w, byte[] a)
    {
        w.Write(a.Length);
        w.Write(a);
    }

    private static int[] ReadInts(BinaryReader r)
    {
        var a = new int[ReadLength(r, sizeof(int))];
        // ReadExactly throws instead of returning a partly filled array when the stream ends
        // early.
        r.BaseStream.ReadExactly(MemoryMarshal.AsBytes(a.AsSpan()));
        return a;
    }

    private static long[] ReadLongs(BinaryReader r)
    {
        var a = new long[ReadLength(r, sizeof(long))];
        r.BaseStream.ReadExactly(MemoryMarshal.AsBytes(a.AsSpan()));
        return a;
    }

    private static ushort[] ReadUShorts(BinaryReader r)
    {
        var a = new ushort[ReadLength(r, sizeof(ushort))];
        r.BaseStream.ReadExactly(MemoryMarshal.AsBytes(a.AsSpan()));
        return a;
    }

    private static byte[] ReadBytes(BinaryReader r)
    {
        var a = new byte[ReadLength(r, 1)];
        r.BaseStream.ReadExactly(a);
        return a;
    }

    // A corrupt length mostly fails with an exception; for a hostile one the stream length
    // is the only honest ceiling and turns a premature read error into precise bad-format error.
    private static int ReadLength(BinaryReader r, int elementSize)
    {
        // A negative count is rejected before any array is allocated.
        int length = r.ReadInt32();
        if (length < 0) throw new InvalidDataException("Invalid scan model: negative length.");
        var s = r.BaseStream;
        // The product is computed in long so a huge count cannot overflow; 1,000,000 ints need
        // 4,000,000 bytes. Non-seekable streams skip this check and rely on ReadExactly failing.
        if (s.CanSeek && (long)length * elementSize > s.Length - s.Position)
            throw new InvalidDataException("Invalid scan model: length exceeds the file.");
        return length;
    }
}
