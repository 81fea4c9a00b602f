/*
 * Immutable global label outline: its point array plus one pen width.
 */
using System.Collections.Immutable;
using TorlaVo.Core.Geometry;

namespace TorlaVo.Core.Rendering;

public sealed record SchematicGlobalLabelOutline(
    ImmutableArray<Vector2L> Points,
    long PenWidthIu);
