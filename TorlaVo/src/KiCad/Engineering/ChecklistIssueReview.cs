using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Layers;

namespace TorlaVo.KiCad.Engineering;

/// <summary>
/// Studio-endpoint review payload derived from one checklist report item.
/// This is deliberately not a physical drawing model: the UI may highlight endpoint markers,
/// rule parameters, layer membership, and a conservative focus region, but must not pretend these
/// records are complete copper, mask, or pad contours.
/// </summary>
public sealed record ChecklistIssueReview(
  DesignKind Kind,
  string RuleId,
  string Title,
  string Description,
  Guid ClickedItemId,
  IReadOnlyList<Guid> ItemIds,
  LayerId? Layer,
  string LayerName,
  string SheetPath,
  IReadOnlyList<ChecklistIssuePath> Paths,
  IReadOnlyList<ChecklistIssueSpan> Spans,
  Box2L? FocusBounds,
  string GeometryNote);
