using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir.Layout;

/// <summary>What the plan-local label readability pass did, and why when it abstained.</summary>
internal sealed record SchematicPlanLocalLabelReadabilityResult(
    SchematicPlanLocalLabelReadabilityOutcome Outcome,
    string? Diagnostic);

/// <summary>
/// After the wiring pass, a horizontal local label whose text runs over a wire it is not on, a
/// symbol body or another label's text is turned to read the other way from its anchor (left and
/// right justification swapped) when that side is clear. When any such label has no clear side,
/// the pass abstains and leaves the plan as it found it.
/// </summary>
internal static class SchematicPlanLocalLabelReadabilityResolver
{
    internal static SchematicPlanLocalLabelReadabilityResult Apply(SchematicLayoutPlan plan, IPinGeometry geom)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(geom);
        var bodies = plan.Symbols
            .Select(s => geom.SymbolGraphicalBodyBox(s.Part, s.Position, s.Orientation, s.Mirror))
            .ToList();
        var original = plan.Labels.ToList();
        var blocked = new List<string>();
        var repaired = 0;
        for (var i = 0; i < plan.Labels.Count; i++)
        {
            var label = plan.Labels[i];
            if (Math.Abs(label.Orientation % 180.0) > 0.1 || label.JustifyH == TextJustifyH.Center) continue;
            if (IsClear(plan, bodies, i, label)) continue;
            var flipped = label with
            {
                JustifyH = label.JustifyH == TextJustifyH.Left ? TextJustifyH.Right : TextJustifyH.Left,
            };
            if (IsClear(plan, bodies, i, flipped))
            {
                plan.Labels[i] = flipped;
                repaired++;
                continue;
            }
            blocked.Add($"'{label.Net}' at {label.Position}");
        }

        if (blocked.Count > 0)
        {
            plan.Labels.Clear();
            plan.Labels.AddRange(original);
            return new(SchematicPlanLocalLabelReadabilityOutcome.Abstained,
                $"no clear side for {string.Join(", ", blocked)}");
        }
        return repaired == 0
            ? new(SchematicPlanLocalLabelReadabilityOutcome.CleanUnchanged, null)
            : new(SchematicPlanLocalLabelReadabilityOutcome.Repaired, null);
    }

    /// <summary>
    /// The label's text box crosses no wire that does not end at its anchor, no symbol body and no
    /// other label's text box.
    /// </summary>
    private static bool IsClear(SchematicLayoutPlan plan, IReadOnlyList<Box2L> bodies, int index, PlannedLabel label)
    {
        var text = TextBox(label);
        if (plan.Wires.Any(w => w.Start != label.Position && w.End != label.Position
            && ConnectorAnchoredLayoutPlanner.SegmentCrossesBoxInterior(w.Start, w.End, text))) return false;
        if (bodies.Any(body => Overlaps(text, body))) return false;
        return !plan.Labels.Where((other, j) => j != index).Any(other => Overlaps(text, TextBox(other)));
    }

    private static Box2L TextBox(PlannedLabel label)
    {
        var (left, right, bottom, top) = ConnectorAnchoredLayoutPlanner.LabelTextBox(label.Position, label.Net, label.JustifyH);
        return Box2L.FromCorners(new Vector2L(left, bottom), new Vector2L(right, top));
    }

    private static bool Overlaps(Box2L a, Box2L b) =>
        a.Left < b.Right && b.Left < a.Right && a.Top < b.Bottom && b.Top < a.Bottom;
}
