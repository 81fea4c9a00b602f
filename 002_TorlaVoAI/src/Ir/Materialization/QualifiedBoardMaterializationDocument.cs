using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.AI.Ir.Materialization;

/// <summary>
/// The sealed body of a board-materialization manifest (schema
/// <see cref="QualifiedBoardMaterializationV1.SchemaId"/>): which exact board, revision and logical
/// graph it maps, and one row per logical part, pin and net naming the board objects they became.
/// </summary>
internal sealed record QualifiedBoardMaterializationBody(
    string SchemaId,
    int SchemaVersion,
    PackageId PackageId,
    DesignBoardPlanId BoardPlanId,
    DesignRevisionHash SourceDesignRevisionHash,
    ArtifactHash LogicalGraphHash,
    ArtifactRef SourceBoardArtifact,
    IReadOnlyList<QualifiedBoardMaterializationPart> Parts,
    IReadOnlyList<QualifiedBoardMaterializationPin> Pins,
    IReadOnlyList<QualifiedBoardMaterializationNet> Nets);

/// <summary>A logical part and the footprint (UUID, reference, library id, verified bytes) it became.</summary>
internal sealed record QualifiedBoardMaterializationPart(
    DesignPartId PartId,
    Guid FootprintId,
    string MaterializedReference,
    string MaterializedFootprintLibraryId,
    ArtifactHash VerifiedFootprintContentHash);

/// <summary>A logical pin, its part and net (null when unconnected), its pad key and the pad UUIDs carrying it.</summary>
internal sealed record QualifiedBoardMaterializationPin(
    DesignPinId PinId,
    DesignPartId PartId,
    DesignNetId? NetId,
    string FootprintPadKey,
    IReadOnlyList<Guid> MaterializedPadIds);

/// <summary>A logical net and the board net code and name it became.</summary>
internal sealed record QualifiedBoardMaterializationNet(
    DesignNetId NetId,
    int BoardNetCode,
    string MaterializedNetName);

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
