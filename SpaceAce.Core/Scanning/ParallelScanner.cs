using System.Collections.Concurrent;
using System.IO.Enumeration;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using SpaceAce.Core.Interop;
using SpaceAce.Core.Model;
using EnumerationOptions = System.IO.EnumerationOptions;

namespace SpaceAce.Core.Scanning;

/// <summary>
/// Parallel filesystem scanner for drives and directory trees.
///
/// Fans out across a producer-consumer worker pool. For each root the scanner calls
/// EnsureRootReadable (which throws ScanRootException on volume/root errors) and then
/// starts a number of workers chosen by drive type. Each worker drains DirJob items, invokes
/// DirectoryReader.Read per directory, and calls ScanModel.Builder.AddNode to build the
/// scan tree. ReportThrottled fires progress at a 50 ms cadence, and ResolveHardlinks
/// marks all names but one of a hard-linked file as additional links.
/// </summary>
public sealed class ParallelScanner : IScanner
{
    readonly record struct DirJob(int ParentIndex, string Path, int Depth, long DirId);

    internal readonly record struct LinkRec(long FileId, long ParentId, int Node);

    public bool CanScan(VolumeInfo volume) => true;

    const FileAttributes RecallOnOpen = (FileAttributes)0x0004_0000;
    const FileAttributes RecallOnDataAccess = (FileAttributes)0x0040_0000;

    /// <summary>
    /// Attributes for data a scanner must never bring back from an online-only
    /// (cloud) provider: RECALL_ON_OPEN | RECALL_ON_DATA_ACCESS | Offline. Reading such
    /// an item hydrates it to disk, which on a dehydrated OneDrive root can be the whole
    /// cloud image. A file carrying any of them is scanned as placeholder-sized and not
    /// read for its compressed size.
    /// </summary>
    internal const FileAttributes NotStoredLocally =
        RecallOnOpen | RecallOnDataAccess | FileAttributes.Offline;

    public async Task ScanAsync(ScanRequest request, ScanModel.Builder model,
        IProgress<ScanProgress>? progress, CancellationToken ct)
    {
        string rootPath = Path.GetFullPath(request.Root);
        EnsureRootReadable(rootPath);
        var volume = VolumeInfo.For(rootPath);
        long cluster = volume.ClusterSize;
        bool native = volume.IsNtfs; // NT path trick is NTFS-specific
        int rootNode = model.AddNode(-1, rootPath, 0, 0, NodeFlags.Directory, 0, ScanModel.UnknownMtime);

        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var token = stop.Token;
        // A ScanInterruptedException carries the failing path. Capture it before cancelling the sibling
        // workers: their resulting OperationCanceledException is just collateral.
        ScanInterruptedException? interrupted = null;
        var channel = Channel.CreateUnbounded<DirJob>();
        int pending = 0;
        long filesSeen = 0, bytesSeen = 0;
        int denied = 0;
        long lastReport = 0;
        var links = new List<LinkRec>();

        void Enqueue(int parentIndex, string path, int depth, long dirId)
        {
            Interlocked.Increment(ref pending);
            channel.Writer.TryWrite(new DirJob(parentIndex, path, depth, dirId));
        }

        void Interrupt(string path, int err)
        {
            Interlocked.CompareExchange(ref interrupted, new ScanInterruptedException(path, err), null);
            try { stop.Cancel(); } catch { }
        }

        Enqueue(rootNode, rootPath, 0, native ? DirectoryReader.GetFileId(rootPath) : 0);

        int workers = volume.DriveType switch
        {
            DriveType.Removable => 2,
            DriveType.Network => 16,
            _ => Math.Clamp(Environment.ProcessorCount, 2, 8),
        };

        var opts = new EnumerationOptions
        {
            RecurseSubdirectories = false,
            IgnoreInaccessible = false, // a refused listing must throw to be counted as denied
            AttributesToSkip = FileAttributes.None,
            ReturnSpecialDirectories = false,
        };

        async Task Worker()
        {
            var buffer = native ? new byte[64 * 1024] : Array.Empty<byte>();
            var entries = new List<DirEntry>(256);
            var myLinks = new List<LinkRec>();
            try
            {
                await foreach (var job in channel.Reader.ReadAllAsync(token).ConfigureAwait(false))
                {
                    try
                    {
                        entries.Clear();
                        int err = native
                            ? DirectoryReader.Read(job.Path, buffer, entries)
                            : ListManaged(job.Path, opts, entries);
                        if (err != 0 && ScanErrorCodes.IsDeviceLost(err))
                        {
                            Interrupt(job.Path, err);
                            continue;
                        }
                        if (err != 0 && ScanErrorCodes.Classify(err) == ScanRootProblem.AccessDenied)
                            Interlocked.Increment(ref denied);

                        int childDepth = Math.Min(job.Depth + 1, byte.MaxValue);

                        foreach (var e in entries)
                        {
                            token.ThrowIfCancellationRequested();
                            int writeTimeEpochDays = ScanModel.EpochDaysFromFileTime(e.LastWriteFileTime);
                            if (e.IsDirectory)
                            {
                                bool isDirLink = native ? e.IsLink : (e.Attributes & FileAttributes.ReparsePoint) != 0
                                    && ParallelScanner.IsLink(Path.Combine(job.Path, e.Name));
                                var flags = NodeFlags.Directory | MapAttrs(e.Attributes);
                                if (isDirLink) flags |= NodeFlags.Reparse;
                                int node = model.AddNode(job.ParentIndex, e.Name, 0, 0, flags, (byte)childDepth, writeTimeEpochDays);
                                if (!isDirLink)
                                    Enqueue(node, Path.Combine(job.Path, e.Name), childDepth, e.FileId);
                            }
                            else
                            {
                                long logical = e.Length;
                                long alloc;
                                if ((e.Attributes & NotStoredLocally) != 0)
                                    alloc = 0; // cloud-only placeholder: nothing on this volume, and it must not be hydrated
                                else if ((e.Attributes & (FileAttributes.SparseFile | FileAttributes.Compressed)) != 0)
                                    alloc = CompressedSizeOnDisk(Path.Combine(job.Path, e.Name), logical, cluster);
                                else
                                    alloc = RoundUp(logical, cluster);
                                int node = model.AddNode(job.ParentIndex, e.Name, logical, alloc,
                                    MapAttrs(e.Attributes), (byte)childDepth, writeTimeEpochDays);
                                if (native && e.FileId is not (0 or -1))
                                    myLinks.Add(new LinkRec(e.FileId, job.DirId, node));
                                Interlocked.Increment(ref filesSeen);
                                Interlocked.Add(ref bytesSeen, alloc);
                            }
                        }
                        ReportThrottled(progress, ref lastReport, filesSeen, bytesSeen, job.Path, Volatile.Read(ref denied));
                    }
                    catch (OperationCanceledException) { throw; }
                    catch
                    {
                        // a directory we cannot read is skipped; one bad path must never kill the whole scan
                    }
                    finally
                    {
                        if (Interlocked.Decrement(ref pending) == 0)
                            channel.Writer.TryComplete();
                    }
                }
            }
            finally
            {
                lock (links)
                    links.AddRange(myLinks);
            }
        }

        var tasks = new Task[workers];
        for (int i = 0; i < workers; i++)
        {
            tasks[i] = Task.Run(Worker, token);
        }

        try
        {
            await Task.WhenAll(tasks).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (interrupted is not null && !ct.IsCancellationRequested)
        {
            // Our own cancellation from Interrupt; the captured ScanInterruptedException wins below.
        }
        if (interrupted is not null && !ct.IsCancellationRequested)
            throw interrupted;
        ct.ThrowIfCancellationRequested();
        ResolveHardlinks(model, links);
        progress?.Report(new ScanProgress(filesSeen, bytesSeen, rootPath, denied));
    }

    internal static void ResolveHardlinks(ScanModel.Builder model, List<LinkRec> links)
    {
        if (links.Count < 2)
            return;
        var recs = links.ToArray();
        var keys = new long[recs.Length];
        for (int i = 0; i < recs.Length; i++)
            keys[i] = recs[i].FileId;
        Array.Sort(keys, recs);
        for (int i = 0; i < recs.Length;)
        {
            int j = i + 1;
            while (j < recs.Length && keys[j] == keys[i])
                j++;
            if (j - i > 1)
            {
                // HardlinkRule picks the primary name; the other paths are links.
                int best = i;
                string bestName = model.GetName(recs[i].Node);
                for (int k = i + 1; k < j; k++)
                {
                    string name = model.GetName(recs[k].Node);
                    if (HardlinkRule.IsPreferred(recs[k].ParentId, name, recs[best].ParentId, bestName))
                    {
                        best = k;
                        bestName = name;
                    }
                }
                for (int k = i; k < j; k++)
                    if (k != best)
                        model.MarkAdditionalLink(recs[k].Node);
            }
            i = j;
        }
    }

    // A root that cannot be enumerated at all must fail loudly. Swallowing the exception here would make
    // the scanner return an empty tree, which the tree view shows as a successful scan that found nothing:
    // exactly the "scan finished but the tree stayed empty" state a storage agent cannot act on.
    static void EnsureRootReadable(string rootPath)
    {
        try
        {
            using var seed = Directory.EnumerateFileSystemEntries(rootPath).GetEnumerator();
            seed.MoveNext();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            int err = ScanErrorCodes.FromException(ex);
            throw new ScanRootException(rootPath, ScanErrorCodes.Classify(err), err);
        }
    }

    // Cross-platform fallback (non-NTFS or Unix roots). Returns the enumeration's Win32 error code
    // (0 = complete) so the caller can tell a substructure that vanished from one that was merely refused.
    static int ListManaged(string path, EnumerationOptions options, List<DirEntry> into)
    {
        try
        {
            foreach (var item in new FileSystemEnumerable<DirEntry>(
                         path,
                         static (ref FileSystemEntry e) => new DirEntry(
                             e.FileName.ToString(),
                             e.Attributes,
                             e.IsDirectory ? 0 : e.Length,
                             e.LastWriteTimeUtc.UtcDateTime.ToFileTimeUtc(),
                             0, 0),
                         options))
            {
                into.Add(item);
            }
            return 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            int err = ScanErrorCodes.FromException(ex);
            return err != 0 ? err : 1;
        }
    }

    static void ReportThrottled(IProgress<ScanProgress>? progress, ref long lastReport,
        long files, long bytes, string path, int denied)
    {
        if (progress is null)
            return;
        long now = Environment.TickCount64;
        long prev = Interlocked.Read(ref lastReport);
        if (now - prev < 50 || Interlocked.CompareExchange(ref lastReport, now, prev) != prev)
            return;
        progress.Report(new ScanProgress(files, bytes, path, denied));
    }

    static bool IsLink(string directory)
    {
        try { return new DirectoryInfo(directory).LinkTarget is not null; }
        catch { return true; }
    }

    static NodeFlags MapAttrs(FileAttributes a)
    {
        var f = NodeFlags.None;
        if ((a & FileAttributes.Hidden) != 0) f |= NodeFlags.Hidden;
        if ((a & FileAttributes.System) != 0) f |= NodeFlags.System;
        if ((a & FileAttributes.Compressed) != 0) f |= NodeFlags.Compressed;
        if ((a & FileAttributes.SparseFile) != 0) f |= NodeFlags.Sparse;
        return f;
    }

    static long CompressedSizeOnDisk(string fullPath, long logical, long cluster)
    {
        // Use the compressed size when it can be read, else the logical size rounded to cluster.
        uint sizeLow = NativeMethods.GetCompressedFileSizeW(DirectoryReader.ToExtendedPath(fullPath), out uint sizeHigh);
        if (sizeLow != uint.MaxValue || Marshal.GetLastWin32Error() == 0)
        {
            long on = ((long)sizeHigh << 32) | sizeLow;
            return RoundUp(on, cluster);
        }
        return RoundUp(logical, cluster);
    }

    static long RoundUp(long value, long block) => block > 0 ? (value + block - 1) / block * block : value;
}
