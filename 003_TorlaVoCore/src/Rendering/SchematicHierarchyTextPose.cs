/*
 * Immutable record pairing a hierarchy text item's source settings with the stroke text result
 * built from them.
 */
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.Core.Rendering;

/// <summary>
/// Shape may be null, and Failure is held next to Primitive rather than in its place.
/// </summary>
public sealed record SchematicHierarchyTextPose(
    SchematicHierarchyTextKind Kind,
    LabelShape? Shape,
    bool SourceMirror,
    SchematicHierarchyTextRenderFrame RenderFrame,
    SchematicStrokeTextRequest Request,
    long EffectiveTextHeightIu,
    long EffectiveTextWidthIu,
    long EffectiveStrokeWidthIu,
    SchematicHierarchyTextEndpointCap EndpointCap,
    long LegacyAmbientDisplayWidthIu,
    SchematicStrokeTextPrimitive Primitive,
    SchematicStrokeTextGeometry.Failure Failure);
