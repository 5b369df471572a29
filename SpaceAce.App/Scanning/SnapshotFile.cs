using System.IO;
using System.Text;
using SpaceAce.App.Localization;
using SpaceAce.Core.Model;

namespace SpaceAce.App.Scanning;

/// <summary>
/// The snapshot file format: a small header (magic, version, taken-at, scanned root) followed by
/// the core's binary model blob. The first 4 bytes let a snapshot be told apart from any
/// other content.
/// </summary>
internal static class SnapshotFile
{
    /// <summary>
    /// Written by BinaryWriter in little-endian order, so the file starts with these 4 bytes as the
    /// type check.
    /// </summary>
    private const uint Magic = 0x53415350; // 'P','S','A','S' little-endian
    private const int Version = 1;

    public static void Save(string path, ScanModel model, DateTime takenUtc, string root)
    {
        // The header writer keeps the stream open so the model blob follows straight after the
        // header in the same file.
        using var fs = File.Create(path);
        using (var w = new BinaryWriter(fs, Encoding.UTF8, leaveOpen: true))
        {
            w.Write(Magic);
            w.Write(Version);
            // ToBinary keeps the DateTime kind, so Load gets back the same kind that was saved.
            w.Write(takenUtc.ToBinary());
            w.Write(root ?? string.Empty);
        }
        ScanModelSerializer.Write(fs, model);
    }

    public static (ScanModel model, DateTime takenUtc, string root) Load(string path)
    {
        using var fs = File.OpenRead(path);
        DateTime takenUtc;
        string root;
        using (var r = new BinaryReader(fs, Encoding.UTF8, leaveOpen: true))
        {
            if (r.ReadUInt32() != Magic) throw new InvalidDataException(Loc.T("snapshot.notFile"));
            if (r.ReadInt32() != Version) throw new InvalidDataException(Loc.T("snapshot.badVersion"));
            takenUtc = DateTime.FromBinary(r.ReadInt64());
            root = r.ReadString();
        }
        ScanModel model;
        // Read errors from a damaged blob become one "corrupt" message; other exceptions pass
        // through unchanged.
        try { model = ScanModelSerializer.Read(fs); }
        catch (Exception ex) when (ex is InvalidDataException or EndOfStreamException or OverflowException or OutOfMemoryException)
        { throw new InvalidDataException(Loc.T("snapshot.corrupt"), ex); }
        return (model, takenUtc, root);
    }
}
