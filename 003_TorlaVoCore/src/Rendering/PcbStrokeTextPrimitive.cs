using System.Collections.Immutable;
using TorlaVo.Core.Geometry;

namespace TorlaVo.Core.Rendering;

/// <summary>
/// The stroke-font ink of one board text: the text it was built from, its pen strokes and width
/// in board IU, and the box around the drawn ink.
/// </summary>
public sealed record PcbStrokeTextPrimitive(
    Guid SourceId,
    ImmutableArray<(Vector2L Start, Vector2L End)> Segments,
    long StrokeWidthIu,
    Box2L InkBounds);
