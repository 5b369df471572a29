using System.IO;

namespace SpaceAce.Core.Model;

/// <summary>Merges several scan models - one per drive - below one new root. The parts are
/// attached as drive subtrees, so that no drive blurs into another or into the overall root.</summary>
public static class ScanModelMerge
{
    public const string SyntheticRootName = "Dieser PC";

    /// <summary>
    /// Aggregates are recomputed by Build, so only own sizes of the parts are copied.
    /// </summary>
    public static ScanModel Merge(IReadOnlyList<ScanModel> parts, string rootName)
    {
        var root = new ScanModel.Builder();
        int rootIndex = root.AddNode(-1, rootName, 0, 0, NodeFlags.Directory, depth: 0,
            mtime: ScanModel.UnknownMtime);

        foreach (var part in parts)
        {
            int count = part.Count;
            // Maps part indices to merged indices; parents come first, so map[parent] is always
            // filled before use.
            var map = new int[count];
            for (int i = 0; i < count; i++)
            {
                // Each part's root hangs under the new root and keeps its name as the drive node.
                int parent = part.Parent[i] < 0 ? rootIndex : map[part.Parent[i]];
                // Depth grows by one under the new root and is capped at 255, the byte limit.
                byte depth = (byte)Math.Min(byte.MaxValue, part.Depth[i] + 1);
                map[i] = root.AddNode(parent, part.GetName(i), part.OwnLogical[i], part.OwnOnDisk[i],
                    (NodeFlags)part.Flags[i], depth, part.Mtime[i]);
            }
        }

        return root.Build();
    }
}
