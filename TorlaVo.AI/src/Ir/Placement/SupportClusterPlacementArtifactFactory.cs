/*
 * Builds the plan and evidence artifacts for support-cluster placement. Each body is wrapped in a
 * document that carries the body's canonical hash, and the document is serialized to canonical
 * UTF-8 JSON. The hash of those bytes then sets both the file path and the artifact reference.
 * Evidence references list their input hashes in a fixed order, so equal inputs yield equal
 * references.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.AI.Ir.Placement;

internal static class SupportClusterPlacementArtifactFactory
{
    internal const string PlanMediaType =
        "application/vnd.torlavo.support-cluster-placement-plan+json";

    internal const string EvidenceMediaType =
        "application/vnd.torlavo.support-cluster-placement-evidence+json";

    private const string PlanDirectory = "plans";

    private const string EvidenceDirectory = "evidence";

    private const string PlanStem = "support-cluster-placement-plan";

    private const string EvidenceStem = "support-cluster-placement-evidence";

    private const string Sha256Prefix = "sha256:";

    internal static SupportClusterPlacementPlanArtifact CreatePlan(
        SupportClusterPlacementPlanBody body)
    {
        ArgumentNullException.ThrowIfNull(body);

        // The document stores a hash of the body alone, which is separate from the content hash
        // taken below over the whole serialized document.
        var document = new SupportClusterPlacementPlanDocument(
            body,
            CanonicalDesignJson.ComputeHash(body));
        var content = CanonicalDesignJson.SerializeToUtf8Bytes(document);
        // This hash covers the exact serialized bytes, so any change to the body or the embedded
        // hash changes the path.
        var contentHash = ArtifactHash.Compute(content);
        // A plan names only the source design revision hash as its input.
        var artifact = new ArtifactRef(
            PlanRelativePath(contentHash),
            contentHash,
            PlanMediaType,
            body.EngineId,
            body.EngineVersion,
            [body.SourceDesignRevisionHash.Value]);
        return new SupportClusterPlacementPlanArtifact(document, content, artifact);
    }

    internal static SupportClusterPlacementEvidenceArtifact CreateEvidence(
        SupportClusterPlacementEvidenceBody body)
    {
        ArgumentNullException.ThrowIfNull(body);

        var document = new SupportClusterPlacementEvidenceDocument(
            body,
            CanonicalDesignJson.ComputeHash(body));
        var content = CanonicalDesignJson.SerializeToUtf8Bytes(document);
        var contentHash = ArtifactHash.Compute(content);
        var artifact = new ArtifactRef(
            EvidenceRelativePath(contentHash),
            contentHash,
            EvidenceMediaType,
            body.VerifierId,
            body.VerifierVersion,
            EvidenceInputHashes(body));
        return new SupportClusterPlacementEvidenceArtifact(document, content, artifact);
    }

    internal static string PlanRelativePath(ArtifactHash contentHash) =>
        ContentAddressedPath(PlanDirectory, PlanStem, contentHash);

    internal static string EvidenceRelativePath(ArtifactHash contentHash) =>
        ContentAddressedPath(EvidenceDirectory, EvidenceStem, contentHash);

    internal static IReadOnlyList<ArtifactHash> EvidenceInputHashes(
        SupportClusterPlacementEvidenceBody body)
    {
        ArgumentNullException.ThrowIfNull(body);

        // Both inputs are optional, so the list holds zero, one or two hashes.
        IEnumerable<ArtifactHash> hashes =
            body.PlanContentHash is { } planHash ? [planHash] : [];
        if (body.BoardArtifact is not null)
            hashes = hashes.Append(body.BoardArtifact.ContentHash);

        // Distinct drops the duplicate when the plan and board hashes are equal. Ordinal string
        // ordering makes the result independent of the order the hashes were added.
        return hashes
            .Distinct()
            .OrderBy(static hash => hash.ToString(), StringComparer.Ordinal)
            .ToArray();
    }

    private static string ContentAddressedPath(
        string directory,
        string stem,
        ArtifactHash contentHash)
    {
        // An incomplete hash is rejected before its text is sliced.
        if (!contentHash.IsKnown)
        {
            throw new ArgumentException(
                "A content-addressed artifact path requires a complete hash.",
                nameof(contentHash));
        }

        // The first seven characters are dropped. For example, "sha256:ab12" becomes
        // "plans/support-cluster-placement-plan.sha256-ab12.json" for a plan.
        var hex = contentHash.ToString()[Sha256Prefix.Length..];
        return $"{directory}/{stem}.sha256-{hex}.json";
    }
}
