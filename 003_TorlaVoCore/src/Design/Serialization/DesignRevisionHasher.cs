using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Contracts;

namespace TorlaVo.Core.Design.Serialization;

/// <summary>
/// Hashes design revisions. The preimage of a revision is its canonical JSON, which includes the
/// parent's number and hash, so each hash binds the whole lineage. A successor is only hashed after
/// its predecessor's hash has been recomputed from the predecessor's own history and found to be
/// the hash the successor names.
/// </summary>
public static class DesignRevisionHasher
{
    /// <summary>Canonical bytes of revision 1.</summary>
    /// <exception cref="ArgumentException">Thrown for any later revision.</exception>
    public static byte[] GetCanonicalPreimage(DesignRevisionRoot root)
    {
        ArgumentNullException.ThrowIfNull(root);
        if (root.Revision != 1 || root.ParentDesignRevisionHash is not null)
            throw new ArgumentException("Only revision 1 is hashed without its predecessor.", nameof(root));
        return CanonicalDesignJson.SerializeToUtf8Bytes(root);
    }

    public static DesignRevisionHash Compute(DesignRevisionRoot root) =>
        new(ArtifactHash.Compute(GetCanonicalPreimage(root)));

    public static bool Verify(DesignRevisionRoot root, DesignRevisionHash expectedHash) =>
        expectedHash.IsKnown && Compute(root) == expectedHash;

    /// <summary>
    /// Canonical bytes of a successor, after checking that it directly follows the predecessor in
    /// the same package and names the predecessor's recomputed hash. predecessorHistory holds the
    /// predecessor's own ancestors, oldest first, starting at revision 1.
    /// </summary>
    /// <exception cref="ArgumentException">Thrown when the lineage does not hold.</exception>
    public static byte[] GetCanonicalSuccessorPreimage(
        DesignRevisionRoot predecessor,
        DesignRevisionRoot successor,
        IReadOnlyList<DesignRevisionRoot> predecessorHistory)
    {
        ArgumentNullException.ThrowIfNull(predecessor);
        ArgumentNullException.ThrowIfNull(successor);
        ArgumentNullException.ThrowIfNull(predecessorHistory);
        if (successor.PackageId != predecessor.PackageId)
            throw new ArgumentException("A successor belongs to its predecessor's package.", nameof(successor));
        if (successor.Revision != predecessor.Revision + 1 || successor.ParentRevision != predecessor.Revision)
            throw new ArgumentException("A successor directly follows its predecessor.", nameof(successor));
        if (successor.ParentDesignRevisionHash != HashOf(predecessor, predecessorHistory))
            throw new ArgumentException("The successor does not name its predecessor's hash.", nameof(successor));
        return CanonicalDesignJson.SerializeToUtf8Bytes(successor);
    }

    public static DesignRevisionHash ComputeSuccessor(
        DesignRevisionRoot predecessor,
        DesignRevisionRoot successor,
        IReadOnlyList<DesignRevisionRoot> predecessorHistory) =>
        new(ArtifactHash.Compute(GetCanonicalSuccessorPreimage(predecessor, successor, predecessorHistory)));

    public static bool VerifySuccessor(
        DesignRevisionRoot predecessor,
        DesignRevisionRoot successor,
        DesignRevisionHash expectedHash,
        IReadOnlyList<DesignRevisionRoot> predecessorHistory) =>
        expectedHash.IsKnown && ComputeSuccessor(predecessor, successor, predecessorHistory) == expectedHash;

    /// <summary>Hash of a revision given its ancestors, oldest first.</summary>
    private static DesignRevisionHash HashOf(DesignRevisionRoot root, IReadOnlyList<DesignRevisionRoot> history)
    {
        if (history.Count != root.Revision - 1)
            throw new ArgumentException($"Revision {root.Revision} needs {root.Revision - 1} ancestors, not {history.Count}.", nameof(history));
        return history.Count == 0
            ? Compute(root)
            : ComputeSuccessor(history[^1], root, history.Take(history.Count - 1).ToArray());
    }
}
