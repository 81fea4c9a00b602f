using System.Collections.Generic;
using TorlaVo.Core.Geometry;

namespace TorlaVo.Core.IO.Import;

/// <summary>
/// Binary dimension primitive from an Altium PcbLib.
/// </summary>
internal sealed record AltiumDimensionRecord(
    int Layer,
    AltiumDimensionKind Kind,
    string? TextPrefix,
    string? TextSuffix,
    long Height,
    double Angle,
    long LineWidth,
    long TextHeight,
    long TextLineWidth,
    int TextPrecision,
    long TextGap,
    bool TextItalic,
    long ArrowSize,
    AltiumDimensionUnit TextUnit,
    Vector2L Position,
    IReadOnlyList<Vector2L> ReferencePoints,
    IReadOnlyList<Vector2L> TextPoints);
