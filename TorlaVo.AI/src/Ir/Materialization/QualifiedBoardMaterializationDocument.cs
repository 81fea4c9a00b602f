using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.AI.Ir.Materialization;

/// <summary>A materialization body and the hash that seals it.</summary>
internal sealed record QualifiedBoardMaterializationDocument(
    QualifiedBoardMaterializationBody Body,
    ArtifactHash BodyHash);

/// <summary>Turns a materialization body into canonical bytes plus a content-addressed reference.</summary>
internal static class QualifiedBoardMaterializationArtifactFactory
{
    internal const string MediaType = "application/vnd.torlavo.qualified-board-materialization+json";

    private const string Directory = "materialization";

    private const string Stem = "qualified-board-materialization";

    private const string Sha256Prefix = "sha256:";

    internal static QualifiedBoardMaterializationArtifact Create(QualifiedBoardMaterializationBody body)
    {
        ArgumentNullException.ThrowIfNull(body);
        // The document seals the body alone; the reference hashes the whole serialized document.
        var document = new QualifiedBoardMaterializationDocument(body, CanonicalDesignJson.ComputeHash(body));
        var content = CanonicalDesignJson.SerializeToUtf8Bytes(document);
        var contentHash = ArtifactHash.Compute(content);
        var artifact = new ArtifactRef(
            RelativePath(contentHash),
            contentHash,
            MediaType,
            QualifiedBoardMaterializationV1.ProducerId,
            QualifiedBoardMaterializationV1.ProducerVersion,
            InputHashes(body));
        return new QualifiedBoardMaterializationArtifact(document, content, artifact);
    }

    internal static string RelativePath(ArtifactHash contentHash)
    {
        if (!contentHash.IsKnown)
            throw new ArgumentException("A content-addressed artifact path requires a complete hash.", nameof(contentHash));
        var hex = contentHash.ToString()[Sha256Prefix.Length..];
        return $"{Directory}/{Stem}.sha256-{hex}.json";
    }

    /// <summary>
    /// The manifest depends on its source design revision and the exact source-board bytes; the
    /// list is distinct and ordered ordinally.
    /// </summary>
    internal static IReadOnlyList<ArtifactHash> InputHashes(QualifiedBoardMaterializationBody body)
    {
        ArgumentNullException.ThrowIfNull(body);
        return new[] { body.SourceDesignRevisionHash.Value, body.SourceBoardArtifact.ContentHash }
            .Distinct()
            .OrderBy(static hash => hash.ToString(), StringComparer.Ordinal)
            .ToArray();
    }
}
