using TorlaVo.Core.Geometry;

namespace TorlaVo.AI.Ir.Layout;

public sealed partial class ConnectorAnchoredLayoutPlanner {
    /// <summary>
    /// The indexes a support part's owner is looked up in: the block instances whose IC pins sit
    /// on each net, the nets that reach a connector, and the semantic owner devices by net.
    /// </summary>
    private struct OwnerLookup {
        internal Dictionary<string, List<string>> icPinInstancesByNet;
        internal HashSet<string> connectorNets;
        internal Dictionary<string, List<(string Instance, DesignPart Device)>> semanticDevicesByNet;
    }

    /// <summary>The design a channel fill order is dry-run on.</summary>
    private struct FillOrderTrial {
        internal BoardDesign design;
    }

    /// <summary>
    /// A block's reading class, lower first: the block holding a dense part (the receiver its
    /// support serves), then the support the owners consume (level-shift channels and crystal
    /// clusters), then bus pull-ups, then every other block, and the power section last.
    /// </summary>
    private static int ClassifyBlock(IReadOnlyList<DesignPart> block, Anchor? anchor, HashSet<string> busNets) =>
        anchor is { IsPowerSection: true } ? 4
        : block.Any(IsDenseNonConnectorPart) ? 0
        : IsLevelShiftChannel(block) || IsCrystalCluster(block) ? 1
        : IsBusPullUpBlock(block, busNets) ? 2
        : 3;

    /// <summary>Most grid steps a header-net detour may leave the label's row.</summary>
    private const int MaxHeaderNetJogSteps = 8;

    /// <summary>
    /// Wire lanes from an owned header label to a block's feed point, most direct first: along the
    /// label's row then to the target, or off the row first then across. When the label may move,
    /// Z-shaped detours follow that leave the row one grid step further each time, toward the
    /// target's side first; they start across the label's own text, so they are speculative.
    /// </summary>
    private static IEnumerable<((Vector2L Start, Vector2L End)[] Lanes, bool Speculative)> HeaderNetLaneCandidates(
        PlannedLabel headerLabel, Vector2L headerPin, Vector2L target, long preferredDirection, bool labelMoves)
    {
        var from = headerLabel.Position;
        var rowCorner = new Vector2L(target.X, from.Y);
        yield return ([(from, rowCorner), (rowCorner, target)], false);
        var columnCorner = new Vector2L(from.X, target.Y);
        yield return ([(from, columnCorner), (columnCorner, target)], false);
        if (!labelMoves) yield break;
        foreach (var direction in new[] { preferredDirection, -preferredDirection })
        {
            for (var step = 1; step <= MaxHeaderNetJogSteps; step++)
            {
                var jogY = from.Y + direction * step * LayoutGrid.Step;
                // A row through the header pin would run the detour over the pin itself.
                if (jogY == headerPin.Y || jogY == target.Y) continue;
                var down = new Vector2L(from.X, jogY);
                var across = new Vector2L(target.X, jogY);
                yield return ([(from, down), (down, across), (across, target)], true);
            }
        }
    }
}
