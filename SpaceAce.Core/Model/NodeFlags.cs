namespace SpaceAce.Core.Model;

/// <summary>Per-node flags, stored as one byte in <see cref="ScanModel.Flags"/>.</summary>
[Flags]
public enum NodeFlags : byte
{
    Directory = 1,
    /// <summary>An additional hard link whose sizes are counted at another node.</summary>
    Hardlink = 2,
}
