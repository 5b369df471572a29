namespace SpaceAce.Core.Mft;

/// <summary>The folder does not exist - or the path points outside of the NTFS volume.
/// In contrast to a volume error, an exact error can be presented for this one.</summary>
public sealed class MftFolderNotFoundException : Exception
{
    /// <summary>
    /// Carries the relative path so the caller can name the missing folder.
    /// </summary>
    public MftFolderNotFoundException(string relativePath)
        : base("Folder not found in the MFT.")
    {
        RelativePath = relativePath;
    }

    public string RelativePath { get; }
}
