/*
 * Records for what readers extract back from written production files: an Excellon drill program,
 * a Gerber X3 placement file, an assembly drawing and a drill map. Each read result pairs a
 * nullable observation or document with a diagnostic string, and IsValid is true exactly when the
 * observation or document is present. Positions are kept as integers, in nanometres for the drill
 * records and in file coordinate units for the Gerber components.
 */
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Export;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Layers;
using TorlaVo.Core.Model.Padstack;

namespace TorlaVo.AI.Ir.Production;

/// <summary>An Excellon program as read: null with a diagnostic when the bytes are refused.</summary>
internal sealed record ExcellonDrillProgramReadResult(
    ExcellonDrillProgramObservation? Observation,
    string? Diagnostic)
{
    /// <summary>
    /// Validity rests on the observation alone; the diagnostic is not consulted.
    /// </summary>
    internal bool IsValid => Observation is not null;
}

internal sealed record ExcellonDrillProgramObservation(
    ArtifactHash ContentHash,
    IReadOnlyList<ExcellonDrillToolObservation> Tools);

/// <summary>
/// A tool number, its diameter in nanometres and the hits drilled with it.
/// </summary>
internal sealed record ExcellonDrillToolObservation(
    int Number,
    long DiameterNm,
    IReadOnlyList<ExcellonDrillHitObservation> Hits);

/// <summary>One hit in machine coordinates (origin subtracted, Y negated); slots carry both ends.</summary>
internal sealed record ExcellonDrillHitObservation(
    ExcellonDrillHitShape Shape,
    long CenterXNm,
    long CenterYNm,
    long? SlotStartXNm,
    long? SlotStartYNm,
    long? SlotEndXNm,
    long? SlotEndYNm);

internal sealed record GerberX3PopulationReadResult(
    GerberX3PopulationDocument? Document,
    string? Diagnostic)
{
    internal bool IsValid => Document is not null;
}

/// <summary>
/// The coordinate format is kept alongside the components because their X and Y values are in file
/// units, not nanometres.
/// </summary>
internal sealed record GerberX3PopulationDocument(
    BoardSide Side,
    GerberCoordinateFormat CoordinateFormat,
    IReadOnlyList<GerberX3ComponentObservation> Components);

/// <summary>One %TO.C component block: its attributes and centroid flash in file coordinate units.</summary>
internal sealed record GerberX3ComponentObservation(
    string Reference,
    string? Value,
    string? Footprint,
    string MountType,
    string RotationDegreesText,
    long XCoordinate,
    long YCoordinate);

internal sealed record AssemblySvgPopulationReadResult(
    AssemblySvgPopulationDocument? Document,
    string? Diagnostic)
{
    internal bool IsValid => Document is not null;
}

/// <summary>An assembly drawing as read: its side, reference groups and DNP cross marks.</summary>
internal sealed record AssemblySvgPopulationDocument(
    BoardSide Side,
    IReadOnlyList<AssemblySvgReferenceObservation> References,
    IReadOnlyList<string> DnpMarks);

/// <summary>
/// DisplayText is kept separate from Reference, and IsDnp is a per-reference flag alongside the
/// drawing-level DnpMarks list.
/// </summary>
internal sealed record AssemblySvgReferenceObservation(
    string Reference,
    string DisplayText,
    bool IsDnp);

internal sealed record DrillMapPopulationReadResult(
    DrillMapPopulationObservation? Observation,
    string? Diagnostic)
{
    internal bool IsValid => Observation is not null;
}

internal sealed record DrillMapPopulationObservation(
    ArtifactHash ContentHash,
    long OriginXNm,
    long OriginYNm,
    IReadOnlyList<DrillMapFileObservation> Files);

internal sealed record DrillMapFileObservation(
    string Suffix,
    DrillProgramPlating Plating,
    DrillProgramProcess Process,
    LayerId StartLayer,
    LayerId EndLayer,
    IReadOnlyList<DrillMapToolObservation> Tools)
{
    /// <summary>
    /// Counts the hits across all tools of the file. Tools with 3 and 5 hits give 8, and a file
    /// with no tools gives 0.
    /// </summary>
    internal int HitCount => Tools.Sum(tool => tool.Hits.Count);
}

internal sealed record DrillMapToolObservation(
    int Number,
    long DiameterNm,
    DrillProgramFunction Function,
    IReadOnlyList<DrillMapHitObservation> Hits);

/// <summary>One drill-map hit: its source identity and position, plotted position and slot ends.</summary>
internal sealed record DrillMapHitObservation(
    int Index,
    DrillProgramFunction Function,
    PadDrillShape Shape,
    long DiameterNm,
    long MajorDimensionNm,
    Guid SourceItemId,
    long SourceXNm,
    long SourceYNm,
    long PlotXNm,
    long PlotYNm,
    Guid? SourceOwnerId,
    string? SourceOwnerReference,
    string? SourcePadNumber,
    ViaType? ViaType,
    LayerId? StartLayer,
    LayerId? EndLayer,
    long? SlotStartXNm,
    long? SlotStartYNm,
    long? SlotEndXNm,
    long? SlotEndYNm);
