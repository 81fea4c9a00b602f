using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.AI.Ir.Materialization;

/// <summary>One logical part and the board footprint it became: UUID, reference, library id and verified footprint bytes.</summary>
internal sealed record QualifiedBoardMaterializationPartRow(
    DesignPartId PartId,
    Guid FootprintId,
    string MaterializedReference,
    string MaterializedFootprintLibraryId,
    ArtifactHash VerifiedFootprintContentHash);

/// <summary>One logical pin, its part, its footprint pad key, its logical net (null when unconnected) and the pad UUIDs it became.</summary>
internal sealed record QualifiedBoardMaterializationPinRow(
    DesignPinId PinId,
    DesignPartId PartId,
    string FootprintPadKey,
    DesignNetId? NetId,
    IReadOnlyList<Guid> MaterializedPadIds);

/// <summary>One logical net and the board net (positive code and name) it became.</summary>
internal sealed record QualifiedBoardMaterializationNetRow(
    DesignNetId NetId,
    int BoardNetCode,
    string MaterializedNetName);

/// <summary>
/// The sealed content of a board-materialization manifest: what it binds (package, board plan,
/// source revision, logical graph, exact source board) and the complete part, pin and net mapping.
/// </summary>
internal sealed record QualifiedBoardMaterializationBody(
    string SchemaId,
    int SchemaVersion,
    PackageId PackageId,
    DesignBoardPlanId BoardPlanId,
    DesignRevisionHash SourceDesignRevisionHash,
    ArtifactHash LogicalGraphHash,
    ArtifactRef SourceBoardArtifact,
    IReadOnlyList<QualifiedBoardMaterializationPartRow> Parts,
    IReadOnlyList<QualifiedBoardMaterializationPinRow> Pins,
    IReadOnlyList<QualifiedBoardMaterializationNetRow> Nets);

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
