using System.IO;
using SpaceAce.Core.Interop;

namespace SpaceAce.Core.Scanning;

/// <summary>
/// Describes one volume by its root, drive format, cluster size and drive type, read once per scan
/// target.
/// </summary>
public sealed class VolumeInfo
{
    public required string Root { get; init; }      // e.g. "C:\"

    /// <summary>Drive format of the volume, e.g. "NTFS", "exFAT" or "FAT32" - or empty if unknown.</summary>
    public required string FileSystem { get; init; }

    public required long ClusterSize { get; init; } // Byte

    public required DriveType DriveType { get; init; }
    public bool IsNtfs => string.Equals(FileSystem, "NTFS", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Any path on the volume gives the same result, since only its root is queried.
    /// </summary>
    public static VolumeInfo For(string path)
    {
        var full = Path.GetFullPath(path);
        var root = Path.GetPathRoot(full) ?? full;
        // The root always ends in a separator, so "C:" becomes "C:\" before it is passed on.
        if (!root.EndsWith(Path.DirectorySeparatorChar)) root += Path.DirectorySeparatorChar;

        // The cluster size is needed for the on-disk size estimate.
        long cluster = 4096;
        if (NativeMethods.GetDiskFreeSpaceW(root, out var sectorsPerCluster, out var bytesPerSector,
                out _, out _))
        {
            long sz = (long)sectorsPerCluster * bytesPerSector;
            // A failed query or a zero product keeps the 4096-byte default, e.g. 8 sectors of 512
            // bytes give 4096.
            if (sz > 0) cluster = sz;
        }

        // The drive format comes from the volume metadata.
        var fileSystem = "";
        var driveType = DriveType.Unknown;
        try
        {
            var drive = new DriveInfo(root);
            driveType = drive.DriveType;
            // A drive that is not ready keeps an empty format, so IsNtfs is false for it.
            if (drive.IsReady) fileSystem = drive.DriveFormat;
        }
        catch { /* unreadable volume - leave the defaults in place */ }

        return new VolumeInfo { Root = root, FileSystem = fileSystem, ClusterSize = cluster, DriveType = driveType };
    }
}
