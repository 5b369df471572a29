/*
 * Builds a small scan model by hand and checks what ScanModel.Builder derives from it, what
 * Validate refuses, the binary serializer, merging several drives under one root and the layout
 * ModelTransfer gives the columns in one unmanaged buffer. Sample is shared with AppTests, and
 * Copy swaps single columns of a built model to make a broken one. The assembly-wide
 * CollectionBehavior turns off parallel test runs, so tests that change the static Loc locale
 * never overlap with others.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using SpaceAce.App.Ipc;
using SpaceAce.Core.Model;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SpaceAce.Core.Tests;

public class ModelTests
{
    /// <summary>root/docs/{a.JPG, b.jpg, link.jpg (retired hard link)}, root/.gitignore</summary>
    internal static ScanModel Sample()
    {
        // AddNode takes parent, name, logical size, on-disk size, flags, depth and mtime and
        // returns the new index: 0 root, 1 docs, 2 a.JPG, 3 b.jpg, 4 link.jpg, 5 .gitignore.
        var b = new ScanModel.Builder();
        int root = b.AddNode(-1, "C:\\", 0, 0, NodeFlags.Directory, 0, ScanModel.UnknownMtime);
        int docs = b.AddNode(root, "docs", 0, 0, NodeFlags.Directory, 1, 100);
        b.AddNode(docs, "a.JPG", 10, 4096, 0, 2, 101);
        b.AddNode(docs, "b.jpg", 20, 4096, 0, 2, 102);
        int link = b.AddNode(docs, "link.jpg", 10, 4096, 0, 2, 101);
        b.AddNode(root, ".gitignore", 5, 4096, 0, 1, 103);
        // Marking link.jpg as an additional link keeps its 10 bytes out of the totals, so the root
        // sums 10 + 20 + 5 = 35, not 45, over three files.
        b.MarkAdditionalLink(link);
        return b.Build();
    }

    [Fact]
    public void Build_AggregatesSizesCountsChildrenAndExtensions()
    {
        var m = Sample();

        Assert.Equal(6, m.Count);
        Assert.Equal(35, m.AggLogical[0]);
        Assert.Equal(3 * 4096, m.AggOnDisk[0]);
        Assert.Equal(3, m.FileCount[0]);
        // docs counts a.JPG and b.jpg only; the link node itself counts 0 files, as index 4 shows.
        Assert.Equal(2, m.FileCount[1]);
        Assert.Equal(0, m.FileCount[4]);
        Assert.Equal([2, 3, 4], m.ChildrenOf(1).ToArray());
        Assert.Equal([1, 5], m.ChildrenOf(0).ToArray());
        // Extensions are lower-cased, so a.JPG and b.jpg share id 1 while GetName keeps the
        // original case; .gitignore gets id 0, the empty extension.
        Assert.Equal(["", ".jpg"], m.Extensions);
        Assert.Equal(1, m.ExtId[2]);
        Assert.Equal(1, m.ExtId[3]);
        Assert.Equal(0, m.ExtId[5]);
        Assert.Equal("a.JPG", m.GetName(2));
        Assert.True(m.IsDirectory(1));
        Assert.False(m.IsDirectory(2));
        m.Validate();
    }

    [Fact]
    public void Validate_RefusesBrokenModels()
    {
        var m = Sample();
        // Each entry alters one thing: an empty model, a Parent column one short, the root moved
        // to index 1, node 2 parented by the file b.jpg, ChildIds with 2 twice and 3 missing, no
        // extension table, ExtId 9 past the table, a name offset far past Names, and a negative
        // logical size.
        ScanModel[] broken =
        [
            new ScanModel
            {
                Count = 0, Parent = [], ChildStart = [0], ChildIds = [], OwnLogical = [], OwnOnDisk = [],
                AggLogical = [], AggOnDisk = [], FileCount = [], NameOffset = [], NameLength = [], ExtId = [],
                Flags = [], Depth = [], Mtime = [], Names = [], Extensions = [""],
            },
            Copy(m, parent: [-1, 0, 1, 1, 1]),
            Copy(m, parent: [0, -1, 1, 1, 1, 0]),
            Copy(m, parent: [-1, 0, 3, 1, 1, 0]),
            Copy(m, childIds: [1, 5, 2, 2, 4]),
            Copy(m, extensions: []),
            Copy(m, extId: [0, 0, 9, 1, 1, 0]),
            Copy(m, nameOffset: [0, 0, 0, 0, 0, int.MaxValue]),
            Copy(m, ownLogical: [0, 0, -1, 20, 0, 5]),
        ];
        foreach (var b in broken) Assert.Throws<InvalidDataException>(b.Validate);
    }

    /// <summary>
    /// Columns not passed are the same array instances as in m, not copies, and Count stays
    /// m.Count, so a replacement column of another length disagrees with it.
    /// </summary>
    internal static ScanModel Copy(ScanModel m, int[]? parent = null, int[]? childIds = null,
        string[]? extensions = null, ushort[]? extId = null, int[]? nameOffset = null, long[]? ownLogical = null,
        int[]? childStart = null) => new()
    {
        Count = m.Count, Parent = parent ?? m.Parent, ChildStart = childStart ?? m.ChildStart,
        ChildIds = childIds ?? m.ChildIds, OwnLogical = ownLogical ?? m.OwnLogical, OwnOnDisk = m.OwnOnDisk,
        AggLogical = m.AggLogical, AggOnDisk = m.AggOnDisk, FileCount = m.FileCount,
        NameOffset = nameOffset ?? m.NameOffset, NameLength = m.NameLength, ExtId = extId ?? m.ExtId,
        Flags = m.Flags, Depth = m.Depth, Mtime = m.Mtime, Names = m.Names, Extensions = extensions ?? m.Extensions,
    };

    [Fact]
    public void Serializer_RoundTripsAModel()
    {
        var m = Sample();
        var ms = new MemoryStream();
        ScanModelSerializer.Write(ms, m);
        ms.Position = 0;

        var back = ScanModelSerializer.Read(ms);

        Assert.Equal(m.Parent, back.Parent);
        Assert.Equal(m.AggOnDisk, back.AggOnDisk);
        Assert.Equal(m.Extensions, back.Extensions);
        Assert.Equal("link.jpg", back.GetName(4));
        Assert.Equal(ms.Length, ms.Position);
    }

    [Fact]
    public void Serializer_RefusesBadMagicVersionAndLengths()
    {
        var ms = new MemoryStream();
        ScanModelSerializer.Write(ms, Sample());
        byte[] good = ms.ToArray();

        // Each patch works on a fresh clone of good, so every case carries just one fault.
        byte[] Patch(int at, int value)
        {
            var b = (byte[])good.Clone();
            BitConverter.GetBytes(value).CopyTo(b, at);
            return b;
        }

        var magic = Assert.Throws<InvalidDataException>(() => ScanModelSerializer.Read(new MemoryStream(Patch(0, 1))));
        Assert.Contains("Format", magic.Message);
        var version = Assert.Throws<InvalidDataException>(() => ScanModelSerializer.Read(new MemoryStream(Patch(4, 1))));
        Assert.Contains("Version", version.Message);
        // Offset 12 holds the length of the Parent column.
        var negative = Assert.Throws<InvalidDataException>(() => ScanModelSerializer.Read(new MemoryStream(Patch(12, -1))));
        Assert.Contains("negative length", negative.Message);
        // 1 << 28 is 268,435,456 elements, far more than the bytes left in the file.
        var tooLong = Assert.Throws<InvalidDataException>(() => ScanModelSerializer.Read(new MemoryStream(Patch(12, 1 << 28))));
        Assert.Contains("exceeds the file", tooLong.Message);
        // Plain truncation surfaces as a bare EndOfStreamException from the serializer;
        // SnapshotFile.Load in AppTests wraps it.
        Assert.Throws<EndOfStreamException>(() => ScanModelSerializer.Read(new MemoryStream(good[..^3])));
    }

    [Fact]
    public void Merge_PutsEachDriveUnderOneRoot()
    {
        var merged = ScanModelMerge.Merge([Sample(), Sample()], ScanModelMerge.SyntheticRootName);

        // 13 is one synthetic root plus six nodes per drive; the first copy fills indices 1 to 6
        // and the second starts at 7, and depths grow by one, so a.JPG at depth 2 sits at index 3
        // with depth 3; totals double to 70 and 6.
        Assert.Equal(13, merged.Count);
        Assert.Equal("Dieser PC", merged.GetName(0));
        Assert.Equal([1, 7], merged.ChildrenOf(0).ToArray());
        Assert.Equal("C:\\", merged.GetName(7));
        Assert.Equal(3, merged.Depth[3]);
        Assert.Equal(70, merged.AggLogical[0]);
        Assert.Equal(6, merged.FileCount[0]);
        merged.Validate();
    }

    [Fact]
    public unsafe void Transfer_PlansFillsAndDescribesTheBuffer()
    {
        var m = Sample();
        var l = ModelTransfer.Plan(m);

        Assert.Equal(0, l.AggOnDisk);
        Assert.Equal(48, l.AggLogical);
        // Each eight-byte column of six nodes takes 48 bytes, so AggOnDisk sits at 0, AggLogical
        // at 48 and ChildStart after three such columns at 144; the name bytes come last and end
        // at Total.
        Assert.Equal(144, l.ChildStart);
        Assert.Equal(l.Names + m.Names.Length, l.Total);

        nint buffer = Marshal.AllocHGlobal((nint)l.Total);
        try
        {
            ModelTransfer.Fill(m, l, buffer);
            byte* p = (byte*)buffer;
            Assert.Equal(35.0, ((double*)(p + l.AggLogical))[0]);
            Assert.Equal(3.0, ((double*)(p + l.FileCount))[0]);
            // ChildIds begins with the root's children, 1 and 5.
            Assert.Equal(5, ((int*)(p + l.ChildIds))[1]);
            Assert.Equal(m.Names, new ReadOnlySpan<byte>(p + l.Names, m.Names.Length).ToArray());
        }
        finally { Marshal.FreeHGlobal(buffer); }

        // The meta JSON gives each column's place in the buffer; childIds reports 5 under e, one
        // entry per node but the root.
        using var meta = JsonDocument.Parse(ModelTransfer.Meta(m, l));
        Assert.Equal(6, meta.RootElement.GetProperty("count").GetInt32());
        Assert.Equal(l.Names, meta.RootElement.GetProperty("layout").GetProperty("names").GetProperty("o").GetInt64());
        Assert.Equal(5, meta.RootElement.GetProperty("layout").GetProperty("childIds").GetProperty("e").GetInt32());
    }

    [Fact]
    public void Transfer_RefusesInconsistentColumns()
    {
        var broken = Copy(Sample(), childStart: [0, 2, 5]);
        // A ChildStart of three entries cannot describe six nodes, so Plan throws before any
        // buffer is laid out.
        Assert.Throws<InvalidOperationException>(() => ModelTransfer.Plan(broken));
    }
}
