using TorlaVo.Core.Geometry;

namespace TorlaVo.Specification;

/// <summary>
/// A point of interest an artwork preview must show: the observation it belongs to, a label, and
/// its position in the source's world units.
/// </summary>
public sealed record SpecificationCadArtworkTarget(string ObservationKey, string Label, Vector2L Position);
