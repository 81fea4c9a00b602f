/*
 * Builds a text identity for a placement candidate by canonically hashing a constraint hash
 * together with its component poses.
 */
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.AI.Ir.Placement;

internal static class SupportClusterPlacementCandidateIdentity
{
    private const string Sha256Prefix = "sha256:";

    internal static string Compute(
        SupportClusterConstraint constraint,
        IReadOnlyList<SupportClusterComponentPose> poses)
    {
        ArgumentNullException.ThrowIfNull(constraint);
        // Hashes the constraint first so both overloads build the identity the same way.
        return Compute(CanonicalDesignJson.ComputeHash(constraint), poses);
    }

    internal static string Compute(
        ArtifactHash constraintHash,
        IReadOnlyList<SupportClusterComponentPose> poses)
    {
        // An unknown constraint hash fails here, before the poses are frozen.
        if (!constraintHash.IsKnown)
        {
            throw new ArgumentException(
                "Candidate identity requires a complete constraint hash.",
                nameof(constraintHash));
        }

        // An empty pose list is allowed, and each pose is keyed by its part id as text.
        var frozenPoses = SupportClusterContractGuards.FreezeSet(
            poses,
            pose => pose.PartId.ToString(),
            nameof(poses),
            requireNonEmpty: false);
        var digest = new CandidateIdentityDigest(constraintHash, frozenPoses);
        var candidateDigest = CanonicalDesignJson.ComputeHash(digest);
        // Replaces the sha256: prefix with candidate:, so sha256:ab12 becomes candidate:ab12.
        return "candidate:" + candidateDigest.ToString()[Sha256Prefix.Length..];
    }

    /// <summary>
    /// The attribute tells canonical serialization to treat Poses as a set keyed by partId.
    /// </summary>
    private sealed record CandidateIdentityDigest(
        ArtifactHash ConstraintHash,
        [property: CanonicalCollection(CanonicalCollectionSemantics.AssociativeSet, "partId")]
        IReadOnlyList<SupportClusterComponentPose> Poses);
}
