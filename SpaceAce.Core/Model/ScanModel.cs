/*
 * Holds a scanned directory tree as parallel column arrays indexed by node number, with node 0 as
 * the root and every parent index lower than its child's index. Builder takes nodes one at a time
 * under a lock and interns file extensions. Build then turns its lists into arrays, sums sizes and
 * file counts upward in one reverse pass and lays out each node's children through a prefix-sum
 * index. Validate rechecks those same invariants for models that were not produced by Build. The
 * static helpers clamp sums and turn timestamps into whole days since the Unix epoch.
 */
using System.IO;
using System.Text;
using SpaceAce.Core.Scanning;

namespace SpaceAce.Core.Model;

public sealed class ScanModel
{
    /// <summary>
    /// Marks an unknown modification time; EpochDays stops its range at -int.MaxValue, so a real
    /// date never maps onto this value.
    /// </summary>
    public const int UnknownMtime = int.MinValue;

    public required int Count { get; init; }
    public int RootIndex => 0;

    // --- Columns (length = Count) ---
    public required int[] Parent { get; init; }
    /// <summary>
    /// ChildStart has Count+1 entries and the children of node i are
    /// ChildIds[ChildStart[i]..ChildStart[i+1]); ChildIds holds Count-1 entries because every node
    /// except the root is listed once under its parent.
    /// </summary>
    public required int[] ChildStart { get; init; }
    public required int[] ChildIds { get; init; }

    public required long[] OwnLogical { get; init; }
    public required long[] OwnOnDisk { get; init; }
    /// <summary>
    /// Own sizes belong to the node alone; Build fills the Agg columns with the node's own size
    /// plus that of all its descendants.
    /// </summary>
    public required long[] AggLogical { get; init; }
    public required long[] AggOnDisk { get; init; }
    /// <summary>
    /// Build counts each node that is neither a directory nor a hard link as one file, summed over
    /// its subtree.
    /// </summary>
    public required long[] FileCount { get; init; }

    /// <summary>
    /// Offset and length are in UTF-8 bytes within Names, not in characters.
    /// </summary>
    public required int[] NameOffset { get; init; }
    public required ushort[] NameLength { get; init; }
    /// <summary>
    /// Index into Extensions; entry 0 is the empty slot for folders and names without an extension.
    /// </summary>
    public required ushort[] ExtId { get; init; }
    public required byte[] Flags { get; init; }
    public required byte[] Depth { get; init; }

    /// <summary>Last-modified time as days since 1970-01-01 UTC - or <see cref="UnknownMtime"/>.</summary>
    public required int[] Mtime { get; init; }

    // --- Strings ---
    public required byte[] Names { get; init; }
    public required string[] Extensions { get; init; }
    /// <summary>
    /// Decodes the bytes on every call, so each call allocates a new string.
    /// </summary>
    public string GetName(int i) => Encoding.UTF8.GetString(Names, NameOffset[i], NameLength[i]);
    /// <summary>
    /// Example: ChildStart = [0,2,2,3] gives node 0 the entries ChildIds[0..2), node 1 none and
    /// node 2 ChildIds[2..3).
    /// </summary>
    public ReadOnlySpan<int> ChildrenOf(int i) => ChildIds.AsSpan(ChildStart[i], ChildStart[i + 1] - ChildStart[i]);
    public bool IsDirectory(int i) => (Flags[i] & (byte)NodeFlags.Directory) != 0;

    /// <summary>Verifies the ordering invariant and column lengths of a model whose provenance
    /// is not trusted: files read from the cache directory or models merged in-process.</summary>
    public void Validate()
    {
        int n = Count;
        if (n < 1) Fail("no root node");
        RequireLength(Parent.Length, n, "Parent");
        RequireLength(OwnLogical.Length, n, "OwnLogical");
        RequireLength(OwnOnDisk.Length, n, "OwnOnDisk");
        RequireLength(AggLogical.Length, n, "AggLogical");
        RequireLength(AggOnDisk.Length, n, "AggOnDisk");
        RequireLength(FileCount.Length, n, "FileCount");
        RequireLength(NameOffset.Length, n, "NameOffset");
        RequireLength(NameLength.Length, n, "NameLength");
        RequireLength(ExtId.Length, n, "ExtId");
        RequireLength(Flags.Length, n, "Flags");
        RequireLength(Depth.Length, n, "Depth");
        RequireLength(Mtime.Length, n, "Mtime");
        // The extra ChildStart entry closes the last node's range; ChildIds has n-1 entries
        // because only the root has no parent.
        RequireLength(ChildStart.Length, n + 1, "ChildStart");
        RequireLength(ChildIds.Length, n - 1, "ChildIds");
        if (Extensions.Length < 1) Fail("extension table is empty");
        // A root without a parent and every other parent pointing to an earlier node together rule
        // out cycles and make every node reachable from node 0.
        if (Parent[0] != -1) Fail("root node has a parent");
        for (int i = 1; i < n; i++)
        {
            int p = Parent[i];
            if (p < 0 || p >= i) Fail($"node {i} has parent {p} (must be an earlier node)");
        }

        if (ChildStart[0] != 0 || ChildStart[n] != ChildIds.Length) Fail("child index bounds");
        // With ChildIds at n-1 entries, the seen check and the Parent match together ensure each
        // non-root node is listed exactly once, under its own parent.
        var seen = new bool[n];
        for (int i = 0; i < n; i++)
        {
            int from = ChildStart[i], to = ChildStart[i + 1];
            // A reversed range would make the inner loop silently skip the node and break
            // ChildrenOf, so it is rejected outright.
            if (to < from) Fail($"child index of node {i} is reversed");
            for (int k = from; k < to; k++)
            {
                int child = ChildIds[k];
                if (child <= 0 || child >= n || Parent[child] != i || seen[child])
                    Fail($"child index entry {k} ({child}) under node {i}");
                seen[child] = true;
            }
        }

        for (int i = 0; i < n; i++)
        {
            // The long cast keeps offset plus length from overflowing int before it is compared
            // with the blob size.
            if (NameOffset[i] < 0 || NameOffset[i] + (long)NameLength[i] > Names.Length)
                Fail($"name of node {i} out of range");
            if (ExtId[i] >= Extensions.Length) Fail($"extension of node {i} out of range");
            if (OwnLogical[i] < 0 || OwnOnDisk[i] < 0 || AggLogical[i] < 0 || AggOnDisk[i] < 0
                || FileCount[i] < 0) Fail($"negative size at node {i}");
        }

        void RequireLength(int actual, int expected, string column)
        {
            if (actual != expected) Fail($"column {column} has {actual} entries, expected {expected}");
        }

        // Every failure surfaces as InvalidDataException, the same type the serializer throws for
        // a bad header.
        void Fail(string what) => throw new InvalidDataException($"Invalid scan model: {what}.");
    }

    /// <summary>Adds two sizes and caps the sum at <see cref="long.MaxValue"/> instead of overflowing.</summary>
    public static long SaturatingAdd(long a, long b)
    {
        long sum = a + b;
        // For the non-negative sizes this is used with, an overflow wraps to a negative number
        // below a; for example long.MaxValue + 1 wraps to long.MinValue, so long.MaxValue is
        // returned.
        return sum >= a ? sum : long.MaxValue;
    }

    /// <summary>Days since 1970-01-01 UTC - or <see cref="UnknownMtime"/> if out of range.</summary>
    public static int EpochDays(DateTime utc)
    {
        // Integer division truncates toward zero; 36 hours after the epoch gives 1, and 12 hours
        // before it gives 0.
        long days = (utc.Ticks - DateTime.UnixEpoch.Ticks) / TimeSpan.TicksPerDay;
        return days >= -int.MaxValue && days <= int.MaxValue ? (int)days : UnknownMtime;
    }

    public static int EpochDaysFromFileTime(long fileTime)
    {
        // FromFileTimeUtc throws for values beyond DateTime's range, so those become UnknownMtime
        // as well.
        if (fileTime <= 0) return UnknownMtime;
        try
        {
            return EpochDays(DateTime.FromFileTimeUtc(fileTime));
        }
        catch
        {
            return UnknownMtime;
        }
    }

    /// <summary>
    /// Collects nodes in insertion order; a node's parent must already have been added so that its
    /// index is lower, which Build relies on.
    /// </summary>
    public sealed class Builder
    {
        private readonly List<int> _parent = [];
        private readonly List<byte> _flags = [];
        private readonly List<int> _nameOffset = [];
        private readonly List<ushort> _nameLength = [];
        private readonly List<ushort> _extId = [];
        private readonly List<long> _ownLogical = [];
        private readonly List<long> _ownOnDisk = [];
        private readonly List<byte> _depth = [];
        private readonly List<int> _mtime = [];
        private readonly List<byte> _names = [];

        private readonly List<string> _extList = [""]; // Slot 0 = folder / no extension

        // Case-insensitive; the span lookup lets the hot path resolve an extension
        // without allocating a string.
        private readonly Dictionary<string, ushort> _extLookup = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The span lookup shares the dictionary's OrdinalIgnoreCase comparer, so span keys match
        /// without regard to case.
        /// </summary>
        private readonly Dictionary<string, ushort>.AlternateLookup<ReadOnlySpan<char>> _extBySpan;

        // Mutated by the scanner threads while the progress timer reads Count and GetName.
        private readonly object _gate = new();

        public Builder(int capacity = 0)
        {
            _extBySpan = _extLookup.GetAlternateLookup<ReadOnlySpan<char>>();
            if (capacity <= 0) return;
            // Pre-Reservierung spart bei Millionen Knoten mehrere Gigabyte Wachstumsoverhead.
            _parent.Capacity = _ownLogical.Capacity = _ownOnDisk.Capacity =
                _nameOffset.Capacity = _mtime.Capacity = capacity;
            _nameLength.Capacity = _extId.Capacity = capacity;
            _flags.Capacity = _depth.Capacity = capacity;
            // Reserves 24 name bytes per node, capped so the request stays a legal array size.
            _names.Capacity = (int)Math.Min((long)capacity * 24, Array.MaxLength);
        }

        public int Count { get { lock (_gate) return _parent.Count; } }

        /// <summary>
        /// Copies the bytes out under the lock because a concurrent AddNode may reallocate the
        /// list.
        /// </summary>
        internal string GetName(int idx)
        {
            lock (_gate)
            {
                int off = _nameOffset[idx];
                int len = _nameLength[idx];
                byte[] b = new byte[len];
                _names.CopyTo(off, b, 0, len);
                return Encoding.UTF8.GetString(b);
            }
        }

        /// <summary>Retires a node as an additional hard link - without changing the index layout.
        /// Its entries stay in place and are merely no longer counted, since only one
        /// hard link may show a sizes.</summary>
        internal void MarkAdditionalLink(int idx)
        {
            // With both own sizes at 0 and the Hardlink flag set, Build counts the node as no file
            // and adds nothing to its ancestors.
            lock (_gate)
            {
                _ownLogical[idx] = 0;
                _ownOnDisk[idx] = 0;
                _flags[idx] |= (byte)NodeFlags.Hardlink;
            }
        }

        /// <summary>Appends one node to every column and returns its index.</summary>
        public int AddNode(int parent, string name, long ownLogical, long ownOnDisk, NodeFlags flags,
            byte depth, int mtime)
        {
            // The extension and UTF-8 bytes are computed before taking _gate, so only the appends
            // hold it; ResolveExtId uses its own lock on _extLookup.
            ushort extId = ResolveExtId(name, flags);
            byte[] nameBytes = Encoding.UTF8.GetBytes(name);
            lock (_gate)
            {
                // All columns are appended inside one locked block, so they stay the same length
                // and the new index is the old count.
                int idx = _parent.Count;
                _parent.Add(parent);
                _flags.Add((byte)flags);
                _nameOffset.Add(_names.Count);
                _nameLength.Add((ushort)nameBytes.Length);
                _names.AddRange(nameBytes);
                _extId.Add(extId);
                _ownLogical.Add(ownLogical);
                _ownOnDisk.Add(ownOnDisk);
                _depth.Add(depth);
                _mtime.Add(mtime);
                return idx;
            }
        }

        private ushort ResolveExtId(string name, NodeFlags flags)
        {
            // Directories, names without a dot, names whose only dot leads (".gitignore") and
            // names ending in a dot all get slot 0; "archive.tar.gz" resolves to ".gz".
            if ((flags & NodeFlags.Directory) != 0) return 0;
            int dot = name.LastIndexOf('.');
            if (dot <= 0 || dot == name.Length - 1) return 0;
            var ext = name.AsSpan(dot);

            lock (_extLookup)
            {
                if (_extBySpan.TryGetValue(ext, out var found)) return found;
                // Once the table reaches ushort.MaxValue entries, new extensions fall back to slot
                // 0 instead of overflowing the id.
                if (_extList.Count >= ushort.MaxValue) return 0;

                // Stored lower-case and matched case-insensitively, so ".JPG" and ".jpg" share one
                // id.
                var key = ext.ToString().ToLowerInvariant();
                var id = (ushort)_extList.Count;
                _extList.Add(key);
                _extLookup[key] = id;
                return id;
            }
        }

        public ScanModel Build()
        {
            lock (_gate)
            {
                int n = _parent.Count;
                var parent = _parent.ToArray();
                var flags = _flags.ToArray();

                var ownLogical = _ownLogical.ToArray();
                var ownOnDisk = _ownOnDisk.ToArray();
                var aggLogical = (long[])ownLogical.Clone();
                var aggOnDisk = (long[])ownOnDisk.Clone();
                var fileCount = new long[n];

                // Begin with "own file" for everything that is not a directory
                var childCount = new int[n];
                int m = 0;
                for (int i = 0; i < n; i++)
                {
                    // Hard links are excluded here, so only one link of a file counts toward
                    // FileCount.
                    fileCount[i] = (flags[i] & (byte)(NodeFlags.Directory | NodeFlags.Hardlink)) == 0 ? 1 : 0;
                    int p = parent[i];
                    if (p >= 0) { childCount[p]++; m++; }
                }

                // Reverse loop: aggregate onto the parent in a single pass.
                // The index ordering (parent < node) is treated as an invariant by this loop
                // and by the child index below. A parent pointer that breaks it would not be
                // undefined behaviour - it would silently corrupt the size aggregation.
                for (int i = n - 1; i >= 1; i--)
                {
                    int p = parent[i];
                    if (p < 0) continue;
                    aggLogical[p] = ScanModel.SaturatingAdd(aggLogical[p], aggLogical[i]);
                    aggOnDisk[p] = ScanModel.SaturatingAdd(aggOnDisk[p], aggOnDisk[i]);
                    fileCount[p] += fileCount[i];
                }

                // Prefix index children (target array)
                var childStart = new int[n + 1];
                // Prefix sum over child counts; counts [2,0,1] give childStart [0,2,2,3].
                for (int i = 0; i < n; i++)
                    childStart[i + 1] = childStart[i] + childCount[i];

                var childIds = new int[m];
                // A copy of the starts serves as a write cursor per parent; since i ascends, each
                // parent's children keep their insertion order.
                var fill = (int[])childStart.Clone();
                for (int i = 0; i < n; i++)
                {
                    int p = parent[i];
                    if (p >= 0) childIds[fill[p]++] = i;
                }

                return new ScanModel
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
                    NameOffset = _nameOffset.ToArray(),
                    NameLength = _nameLength.ToArray(),
                    ExtId = _extId.ToArray(),
                    Flags = flags,
                    Depth = _depth.ToArray(),
                    Mtime = _mtime.ToArray(),
                    Names = _names.ToArray(),
                    Extensions = _extList.ToArray(),
                };
            }
        }
    }
}
