/*
 * Immutable records describing library symbol data: views group drawing primitives by unit and
 * body style, and pins carry their placement plus any alternate name, type and shape.
 */
namespace TorlaVo.KiCad.Core;

/// <summary>
/// RadiusX and RadiusY default to zero, so primitives that need no radii can omit them.
/// </summary>
public sealed record LibraryCadPrimitive(
    string Kind,
    IReadOnlyList<LibraryCadPoint> Points,
    decimal StrokeWidth,
    string Fill,
    string Layer,
    string Text,
    decimal Rotation,
    decimal RadiusX = 0m,
    decimal RadiusY = 0m);

public sealed record LibraryCadView(
    int Unit,
    int BodyStyle,
    string Coordinates,
    LibraryCadBounds Bounds,
    IReadOnlyList<LibraryCadPrimitive> Primitives);

public sealed record LibraryCadAlternate(
    string Name,
    string ElectricalType,
    string Shape);

/// <summary>
/// Unit and BodyStyle match the same fields on views.
/// </summary>
public sealed record LibraryCadPin(
    int Unit,
    int BodyStyle,
    string Number,
    string Name,
    string ElectricalType,
    string Shape,
    LibraryCadPoint Position,
    decimal Rotation,
    decimal Length,
    bool Hidden,
    IReadOnlyList<LibraryCadAlternate> Alternates);
