using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using TorlaVo.AI.Ir.Layout;
using TorlaVo.Core.Geometry;

namespace TorlaVo.AI.Ir.Layout.CostShaped;

/// <summary>
/// Routes one net's pin fragments through the cost-shaped router: the drop-in alternative to
/// the A* half of <see cref="PinGridNetRouter"/>. Bridge-corridor and attach-connector handling
/// stay the clusterer's; this adds the SIGNAL net between part pins and boundary exits.
/// </summary>
public static class CostShapedFragmentWirer
{
    /// <summary>
    /// Routes one signal net's fragments to a single wired end, stamping the Manhattan
    /// segments and junctions onto <paramref name="scratch"/>. The caller places retained
    /// connector symbols first (so their feed pads reach the field as net footprints) and
    /// re-adds its own junctions after the call.
    /// </summary>
    /// <returns>The pin the route reaches from (<c>pins[0]</c>), or <c>null</c> when any
    /// fragment could not connect — the caller's fallback contract: drop the net's stamped
    /// segments and label the net instead.</returns>
    public static Vector2L? RouteSignalNet(
        SchematicLayoutPlan scratch, IPinGeometry geom,
        string owner, string net, IReadOnlyList<Vector2L> pins,
        IReadOnlyList<ReservedCorridor> corridors, WireCostTerms terms,
        Box2L? band = null)
    {
        ArgumentNullException.ThrowIfNull(scratch);
        ArgumentNullException.ThrowIfNull(geom);
        ArgumentNullException.ThrowIfNull(pins);
        ArgumentNullException.ThrowIfNull(corridors);
        ArgumentNullException.ThrowIfNull(terms);
        // An empty pin list is treated as failure under the caller's fallback contract.
        if (pins.Count == 0) return null;

        // The field is built with the owner, band and corridors, and with the final flag false.
        // The connector feed pass builds its field with that flag true.
        var field = WireCostField.Build(scratch, geom, corridors, terms, owner, band, false);
        var router = new CostShapedNetRouter(field, terms);
        var route = router.Route(net, pins);
        if (route.Unreachable.Count > 0)
        {
            // The delegate is read from AsyncLocal, so only an async flow that set it receives
            // messages. The null check skips even building the strings.
            DiagnosticsForTests.Value?.Invoke(
                $"{owner}/{net}: unreachable {route.Unreachable[0]} from {pins[0]} (band {band?.ToString() ?? "none"})");
            DiagnosticsForTests.Value?.Invoke(
                FieldMap(field, net, pins, band ?? field.Bounds));
            return null;
        }

        var tidy = WireTidyPass.Run(route.Segments, route.Junctions, field);
        scratch.Wires.AddRange(tidy.Wires);
        scratch.Junctions.AddRange(tidy.Junctions.Where(j => !scratch.Junctions.Contains(j)));
        return pins[0];
    }

    /// <summary>
    /// An ASCII map of the wire band, around a failed route: <c>P</c> for an endpoint,
    /// <c>.</c> for a footprint-clear cell (cost 1), a digit for a low priced cell, <c>+</c>
    /// for a saturated one, and <c>#</c> for a cell no wire may use. Each cell shows the higher
    /// of its two layers' step costs, and each row label gives the row's Y. Drives only the
    /// opt-in diagnostic seam.
    /// </summary>
    private static string FieldMap(WireCostField field, string net,
        IReadOnlyList<Vector2L> pins, Box2L area)
    {
        var goals = new HashSet<GridCell>(pins.Select(GridCell.Of));
        var min = GridCell.Of(area.Position);
        var max = GridCell.Of(new Vector2L(area.Right, area.Bottom));
        var sb = new StringBuilder();
        for (var y = min.Y; y <= max.Y; y++)
        {
            // Row labels turn a cell index back into world Y at 12,700 units per cell. For
            // example, row 3 prints 38100.
            sb.Append(string.Format(CultureInfo.InvariantCulture, "{0,9}: ", y * 12_700L));
            for (var x = min.X; x <= max.X; x++)
            {
                var cell = new GridCell(x, y);
                // Layers 0 and 2 are sampled, and the dearer of the two is shown, so a cell
                // blocked on either layer still shows its worse cost.
                var cost = Math.Max(field.StepCost(net, cell, 0, goals), field.StepCost(net, cell, 2, goals));
                sb.Append(Glyph(goals.Contains(cell), cost));
            }
            sb.AppendLine();
        }
        return sb.ToString();
    }

    /// <summary>
    /// A negative cost means blocked. Costs 2 to 9 print as their digit, so the map can be read
    /// against the field's raw step costs.
    /// </summary>
    private static char Glyph(bool goal, int cost) => goal ? 'P'
        : cost < 0 ? '#'
        : cost <= 1 ? '.'
        : cost >= 10 ? '+'
        : (char)('0' + cost);

    /// <summary>Failure diagnostics for the dev harness; unset in production, so no wire pass pays.</summary>
    internal static readonly AsyncLocal<Action<string>> DiagnosticsForTests = new();
}
