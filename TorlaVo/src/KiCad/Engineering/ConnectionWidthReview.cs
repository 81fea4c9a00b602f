using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Layers;

namespace TorlaVo.KiCad.Engineering;

/// <summary>
/// One saved-fill span whose length matches the reported connection width. The endpoints are in
/// canonical order, so the same neck found from either end is equal.
/// </summary>
public sealed record ConnectionWidthSpan(Vector2L Start, Vector2L End);

/// <summary>
/// Review of one KiCad connection_width finding over the zone's saved copper: the reported widths
/// (mm), the candidate necks found and, when the neck cannot be shown exactly, why.
/// </summary>
public sealed record ConnectionWidthReview(
  Guid ZoneId,
  LayerId? Layer,
  string LayerName,
  string NetName,
  string Description,
  double? MinimumWidthMm,
  double? ActualWidthMm,
  IReadOnlyList<ConnectionWidthSpan> Candidates,
  string? Limitation);
