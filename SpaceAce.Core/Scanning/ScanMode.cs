namespace SpaceAce.Core.Scanning;

/// <summary>How a scan reads the volume.</summary>
public enum ScanMode
{
    Auto,
}
