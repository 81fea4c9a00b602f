/*
 * Immutable records for checklist issue geometry: point paths tied to an item, and labelled
 * two-point spans.
 */
using TorlaVo.Core.Geometry;

namespace TorlaVo.KiCad.Engineering;

public sealed record ChecklistIssuePath(
  Guid ItemId,
  IReadOnlyList<Vector2L> Points,
  bool Closed,
  long Width,
  ChecklistIssueGeometryRole Role);

/// <summary>
/// Each span is one labelled segment from Start to End.
/// </summary>
public sealed record ChecklistIssueSpan(
  Vector2L Start,
  Vector2L End,
  string Label,
  ChecklistIssueSpanRole Role);
