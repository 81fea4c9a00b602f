using TorlaVo.AI.Ir.Layout.Engine;
using TorlaVo.AI.Ir.Layout.Engine.Strategies;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir.Layout;

/// <summary>
/// One MCU or SoC with only its supply filtering around it: decoupling capacitors from a positive
/// rail to ground and ferrites between two positive rails. The MCU stands first on the build lane,
/// the ferrites and then the capacitors (by rail, then reference) in a row to its right, and the
/// row is wired as <see cref="WireBlockGeneralStrategy.WirePlaced"/> wires a block: each rail on
/// its own rail above, ground on the rail below. The feeds are published as
/// <see cref="PassiveHubLayout.PublishFeeds"/> publishes them.
/// </summary>
internal static class McuDecouplingLayout
{
    private const long Grid = BlockLayoutPrimitives.Grid;

    /// <summary>Fewest pins of the part taken as the MCU.</summary>
    private const int McuMinPins = 8;

    /// <summary>Gap between neighbouring bodies in the row (four grid steps).</summary>
    private const long PartGapIu = 4 * Grid;

    /// <summary>Room left of the MCU for its feed labels (four grid steps).</summary>
    private const long LeadingReserveIu = 4 * Grid;

    internal static bool Recognizes(IReadOnlyList<DesignPart> block)
    {
        ArgumentNullException.ThrowIfNull(block);
        var mcus = block.Where(IsMcu).ToList();
        if (mcus.Count != 1) return false;
        var support = block.Where(p => !ReferenceEquals(p, mcus[0])).ToList();
        return support.Any(IsDecouplingCap) && support.All(p => IsDecouplingCap(p) || IsRailFerrite(p));
    }

    internal static bool TryBuild(
        BlockLayoutContext ctx,
        out SchematicLayoutPlan scratch,
        out IReadOnlyList<FeedPoint> feeds,
        out FragmentFallbackReason failure)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        scratch = new SchematicLayoutPlan();
        feeds = [];
        failure = FragmentFallbackReason.NoMatch;
        if (!Recognizes(ctx.Block)) return false;

        var mcu = ctx.Block.First(IsMcu);
        var row = new List<DesignPart> { mcu };
        row.AddRange(ctx.Block.Where(IsRailFerrite).OrderBy(p => p.RefDes, StringComparer.Ordinal));
        row.AddRange(ctx.Block.Where(IsDecouplingCap)
            .OrderBy(p => p.PinNets.Values.First(LayoutNets.IsPositiveRail), StringComparer.Ordinal)
            .ThenBy(p => p.RefDes, StringComparer.Ordinal));

        var laneY = LayoutGrid.SnapCoord(ctx.BuildLaneY);
        var cursorX = LayoutGrid.SnapCoordUp(ctx.OriginX + LeadingReserveIu);
        var symbols = new List<PlacedSymbol>();
        foreach (var part in row)
        {
            var local = ctx.Geom.SymbolBox(part, new Vector2L(0, 0));
            var origin = LayoutGrid.Snap(new Vector2L(cursorX - local.Position.X, laneY));
            var box = ctx.Geom.SymbolBox(part, origin);
            symbols.Add(new PlacedSymbol(part, origin, 0, MirrorDirection.None,
                SymbolTextPlacer.Place(box, origin, SymbolTextConvention.ValueRightOfBody)));
            // The fields stand right of the body, clear of the risers to the rails; the next part
            // starts past the wider of the body and its text.
            var textRight = LocalClusterWirer.ExplicitFieldTextBoxes(symbols[^1]).Select(t => t.Right).DefaultIfEmpty(box.Right).Max();
            cursorX = LayoutGrid.SnapCoordUp(Math.Max(box.Right, textRight) + PartGapIu);
        }

        try
        {
            WireBlockGeneralStrategy.WirePlaced(scratch, ctx.Geom, symbols, laneY);
        }
        catch (SchematicCompilerContractException)
        {
            failure = FragmentFallbackReason.UnsupportedGeometry;
            return false;
        }
        if (!FragmentPreflight.IsClean(scratch, ctx.Geom, ctx.ForeignPins) || !RoutedCandidateIsReadable(scratch, ctx.Geom))
        {
            failure = FragmentFallbackReason.NoCleanPlacement;
            return false;
        }

        feeds = PassiveHubLayout.PublishFeeds(scratch, ctx.Geom, ctx.FeedNets.Prepend(ctx.ConnectorNet));
        return true;
    }

    /// <summary>
    /// A routed block reads cleanly when no wire runs through a symbol body or through a symbol's
    /// reference or value text.
    /// </summary>
    internal static bool RoutedCandidateIsReadable(SchematicLayoutPlan plan, IPinGeometry geom)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(geom);
        var obstacles = plan.Symbols
            .SelectMany(s => LocalClusterWirer.ExplicitFieldTextBoxes(s)
                .Append(geom.SymbolGraphicalBodyBox(s.Part, s.Position, s.Orientation, s.Mirror)))
            .ToList();
        return !plan.Wires.Any(wire => obstacles.Any(box =>
            ConnectorAnchoredLayoutPlanner.SegmentCrossesBoxInterior(wire.Start, wire.End, box)));
    }

    private static bool IsMcu(DesignPart part) =>
        part.PinNets.Count >= McuMinPins && !DecouplingCapOwnership.IsConnectorPart(part);

    private static bool IsDecouplingCap(DesignPart part) =>
        part.RefDes.StartsWith('C')
        && part.PinNets.Count == 2
        && part.PinNets.Values.Count(LayoutNets.IsPositiveRail) == 1
        && part.PinNets.Values.Count(LayoutNets.IsGround) == 1;

    private static bool IsRailFerrite(DesignPart part) =>
        (part.RefDes.StartsWith("FB", StringComparison.Ordinal) || part.RefDes.StartsWith('L'))
        && part.PinNets.Count == 2
        && part.PinNets.Values.All(LayoutNets.IsPositiveRail);
}
