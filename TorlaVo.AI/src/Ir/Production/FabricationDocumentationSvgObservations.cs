using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Export;
using TorlaVo.Core.Geometry;

namespace TorlaVo.AI.Ir.Production;

/// <summary>A fabrication-notes SVG as read: its observation, or the refusal code and diagnostic.</summary>
internal sealed record FabricationDocumentationSvgReadResult(
    FabricationDocumentationSvgObservation? Observation,
    FabricationDocumentationSvgReadIssueCode? IssueCode,
    string? Diagnostic)
{
    internal bool IsValid => Observation is not null;
}

/// <summary>
/// Everything the drawing shows, as read back: outline, dimensions, included and excluded notes,
/// metadata, the fixed header and panel strings, and every visible path in document order.
/// </summary>
internal sealed record FabricationDocumentationSvgObservation(
    ArtifactHash ContentHash,
    IReadOnlyList<FabricationOutlineContour> OutlineContours,
    IReadOnlyList<FabricationDocumentationSvgDimensionRow> Dimensions,
    IReadOnlyList<FabricationDocumentationSvgNoteRow> Notes,
    IReadOnlyList<FabricationDocumentationSvgExcludedNoteRow> ExcludedNotes,
    IReadOnlyList<FabricationDocumentationSvgMetadataRow> Metadata,
    FabricationDocumentationSvgTextObservation DocumentTitle,
    FabricationDocumentationSvgTextObservation DocumentNotice,
    FabricationDocumentationSvgTextObservation NotesHeading,
    FabricationDocumentationSvgTextObservation? NotesEmptyCensus,
    FabricationDocumentationSvgTextObservation MetadataHeading,
    FabricationDocumentationSvgTextObservation? MetadataEmptyCensus,
    IReadOnlyList<FabricationDocumentationSvgPathObservation> Paths);

internal sealed record FabricationDocumentationSvgDimensionRow(
    FabricationDimensionObservation Source,
    IReadOnlyList<FabricationDocumentationSvgPathObservation> GeometryPaths,
    FabricationDocumentationSvgTextObservation? Label);

internal sealed record FabricationDocumentationSvgNoteRow(
    int Index,
    FabricationNoteObservation Source,
    FabricationDocumentationSvgTextObservation Descriptor,
    FabricationDocumentationSvgTextObservation DisplayedContent);

internal sealed record FabricationDocumentationSvgExcludedNoteRow(
    int Index,
    FabricationExcludedNoteObservation Source);

internal sealed record FabricationDocumentationSvgMetadataRow(
    int Index,
    FabricationMetadataObservation Source,
    FabricationDocumentationSvgTextObservation DisplayedContent);

/// <summary>One visible string: its id, exact content, bounds, line count and stroked glyph paths.</summary>
internal sealed record FabricationDocumentationSvgTextObservation(
    string Id,
    string Content,
    FabricationDocumentationSvgTextBounds Bounds,
    int DisplayLineCount,
    IReadOnlyList<FabricationDocumentationSvgPathObservation> Paths);

internal sealed record FabricationDocumentationSvgTextBounds(
    long MinXNm,
    long MinYNm,
    long MaxXNm,
    long MaxYNm,
    long CollisionMinXNm,
    long CollisionMinYNm,
    long CollisionMaxXNm,
    long CollisionMaxYNm);

/// <summary>One visible path: its global index, owner, role, stroke and straight segments.</summary>
internal sealed record FabricationDocumentationSvgPathObservation(
    int Index,
    string Owner,
    string Role,
    long StrokeWidthNm,
    string Stroke,
    IReadOnlyList<FabricationDocumentationSvgSegment> Segments);

internal sealed record FabricationDocumentationSvgSegment(Vector2L Start, Vector2L End);
