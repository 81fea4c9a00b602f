using System.Collections.Immutable;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Layers;

namespace TorlaVo.Core.Export;

/// <summary>The KiCad dimension kinds a fabrication-notes drawing shows.</summary>
public enum FabricationDimensionKind
{
    Aligned,
    Orthogonal,
    Radial,
    Leader,
    Center
}

/// <summary>Which way a dimension's arrows point (KiCad arrow_direction).</summary>
public enum DimensionArrowDirection
{
    Inward,
    Outward
}

/// <summary>Where a dimension's text sits (KiCad text_position_mode).</summary>
public enum DimensionTextPosition
{
    Outside,
    Inline,
    Manual
}

/// <summary>The frame drawn around a leader's text (KiCad text_frame).</summary>
public enum DimensionTextBorder
{
    None,
    Rectangle,
    Circle,
    Roundrect
}

/// <summary>How a dimension's units are appended to its value (KiCad units_format).</summary>
public enum DimensionUnitsFormat
{
    NoSuffix,
    BareSuffix,
    WrapSuffix
}

/// <summary>What a dimension's shown text stands for: its measurement, an override, or leader text.</summary>
public enum FabricationDimensionDisplayRole
{
    MeasurementProof,
    OverrideText,
    LeaderText
}

/// <summary>How a dimension's shown text compares with its measured value in the expected spellings.</summary>
public enum FabricationDimensionShownTextAgreement
{
    NotACheckedUnitBearingDisplay,
    DotDecimalAndMeasured,
    CommaDecimalAndMeasured,
    Disagrees
}

/// <summary>The fabrication metadata a board's stackup records and the drawing lists.</summary>
public enum FabricationMetadataKind
{
    CopperFinish,
    EdgePlating,
    DielectricConstraints,
    EdgeConnector
}

/// <summary>The board item a fabrication note comes from.</summary>
public enum FabricationNoteSourceKind
{
    Text,
    TextBox,
    Shape,
    Footprint,
    Pad
}

public enum FabricationNoteVisibility
{
    Visible,
    Hidden
}

/// <summary>How a note's place is given: a text origin, a line's two ends, or a polygon's points.</summary>
public enum FabricationNoteGeometryKind
{
    TextOrigin,
    LineSegment,
    Polygon
}

/// <summary>Why an observed note is kept off the visible notes panel.</summary>
public enum FabricationNoteExclusionReason
{
    FootprintOwned,
    PadOwned,
    Hidden,
    BlankContent,
    OutsideNoteLayers
}

/// <summary>One closed board-outline contour, its vertices in order.</summary>
public sealed record FabricationOutlineContour(ImmutableArray<Vector2L> Points);

/// <summary>The drawing style of a dimension: widths, arrows and text placement.</summary>
public sealed record FabricationDimensionStyleObservation(
    long StrokeWidthNm,
    long ArrowLengthNm,
    long ExtensionOffsetNm,
    DimensionArrowDirection? ArrowDirection,
    DimensionTextPosition TextPositionMode,
    bool KeepTextAligned,
    bool HasExplicitKeepTextAligned);

/// <summary>The facts only one dimension kind has.</summary>
public abstract record FabricationDimensionTypeFacts(FabricationDimensionKind Kind);

public sealed record FabricationAlignedDimensionFacts(long HeightNm, long ExtensionHeightNm, bool HasExplicitHeight)
    : FabricationDimensionTypeFacts(FabricationDimensionKind.Aligned);

public sealed record FabricationOrthogonalDimensionFacts(long HeightNm, long ExtensionHeightNm, int Orientation, bool HasExplicitHeight)
    : FabricationDimensionTypeFacts(FabricationDimensionKind.Orthogonal);

public sealed record FabricationRadialDimensionFacts(long LeaderLengthNm)
    : FabricationDimensionTypeFacts(FabricationDimensionKind.Radial);

public sealed record FabricationLeaderDimensionFacts(DimensionTextBorder TextBorder)
    : FabricationDimensionTypeFacts(FabricationDimensionKind.Leader);

public sealed record FabricationCenterDimensionFacts()
    : FabricationDimensionTypeFacts(FabricationDimensionKind.Center);

/// <summary>A dimension's text item as the board holds it.</summary>
public sealed record FabricationDimensionTextObservation(
    Guid SourceId,
    string SourceIdKeyword,
    LayerId Layer,
    Vector2L Position,
    Angle Orientation,
    bool HasExplicitOrientation,
    string? SourceAngleText,
    long HeightNm,
    long? WidthNm,
    long StrokeWidthNm,
    string ShownText);

/// <summary>How a dimension's value is formatted, and how its shown text relates to the measurement.</summary>
public sealed record FabricationDimensionFormatObservation(
    string Prefix,
    string Suffix,
    DimensionUnits Units,
    DimensionUnits? EffectiveUnits,
    DimensionUnitsFormat UnitsFormat,
    int Precision,
    bool SuppressZeroes,
    bool HasExplicitSuppressZeroes,
    bool OverrideTextEnabled,
    string OverrideText,
    long? MeasuredValueNm,
    FabricationDimensionDisplayRole DisplayRole,
    bool IsMeasurementProof,
    FabricationDimensionShownTextAgreement ShownTextAgreement,
    string? ExpectedShownTextDot,
    string? ExpectedShownTextComma);

/// <summary>One board-level dimension: identity, layer, ends, style, format, text and kind facts.</summary>
public sealed record FabricationDimensionObservation(
    Guid SourceId,
    LayerId Layer,
    bool IsLocked,
    bool HasExplicitLocked,
    Vector2L Start,
    Vector2L End,
    FabricationDimensionStyleObservation Style,
    FabricationDimensionFormatObservation? Format,
    FabricationDimensionTextObservation? Text,
    FabricationDimensionTypeFacts TypeFacts)
{
    public FabricationDimensionKind Kind => TypeFacts.Kind;
}

/// <summary>One note item on a fabrication layer, with its exact content and place.</summary>
public sealed record FabricationNoteObservation(
    string CensusKey,
    Guid? SourceId,
    string? SourceIdKeyword,
    FabricationNoteSourceKind SourceKind,
    LayerId Layer,
    string LayerName,
    string Content,
    FabricationNoteVisibility Visibility,
    FabricationNoteGeometryKind GeometryKind,
    ImmutableArray<Vector2L> Geometry,
    string? FootprintReference);

public sealed record FabricationExcludedNoteObservation(
    FabricationNoteObservation Item,
    ImmutableArray<FabricationNoteExclusionReason> Reasons);

/// <summary>One present fabrication metadata value and the stackup key it comes from.</summary>
public sealed record FabricationMetadataObservation(
    FabricationMetadataKind Kind,
    string SourceKey,
    string Value);
