namespace SpaceAce.Core.Scanning;

/// <summary>Progress of a scan.</summary>
public sealed record ScanProgress(long FilesSeen, long BytesSeen, string CurrentPath, int DeniedFolders = 0);
