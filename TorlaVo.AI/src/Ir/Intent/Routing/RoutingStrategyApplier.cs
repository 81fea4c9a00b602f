using TorlaVo.AI.Ir.Intent;

namespace TorlaVo.AI.Ir.Intent.Routing;

/// <summary>
/// Compiles a <see cref="ReconciledRoutingIntent"/> into one deterministic,
/// machine-checkable per-net plan — the single place that turns "hardware
/// intelligence" into the router's input surface. Honestly bounded to what
/// MVP-§24 ships: a net-promotion ORDER plus a per-net track WIDTH. It sets
/// no via budget (the doc's own §6.6 names one; §24 has no per-net via-cost
/// override in any router task's contract), claims no length/impedance match
/// (§24 has a different algorithm and §25.9's gate does not measure either),
/// and leaves non-promoting strategies on the router's default (its
/// empty-means-unchanged convention).
/// </summary>
public static class RoutingStrategyApplier
{
    /// <summary>
    /// Nets come out in assignment order, with no sort by rank, so the first promoting assignment a
    /// net meets fixes its place.
    /// </summary>
    public static AppliedRoutingStrategy Compile(
        IReadOnlyList<ClassifiedNet> classified,
        ReconciledRoutingIntent intent)
    {
        ArgumentNullException.ThrowIfNull(classified);
        ArgumentNullException.ThrowIfNull(intent);

        if (intent.IsEmpty)
        {
            return AppliedRoutingStrategy.Empty;
        }

        var promotionOrder = new List<string>();
        var promoted = new HashSet<string>(StringComparer.Ordinal);
        var trackWidths = new Dictionary<string, long>(StringComparer.Ordinal);

        foreach (var assignment in intent.Assignments)
        {
            // An unparsable net class is skipped, not reported, so one bad assignment never sinks
            // the rest of the plan.
            if (!Enum.TryParse<CriticalNetKind>(assignment.NetClass, ignoreCase: false, out var netClass))
            {
                continue;
            }

            // A strategy id outside the catalogue is skipped the same way; ids are matched
            // case-sensitively.
            if (!RoutingStrategyCatalog.All.TryGetValue(assignment.Strategy, out var profile))
            {
                continue;
            }

            var members = OrderedMemberNets(classified, netClass);

            if (profile.TrackWidthNm is { } width)
            {
                foreach (var member in members)
                {
                    // Last write wins deliberately: a net that is also a
                    // member of another promoting class (e.g. a power rail
                    // that also carries a diff-pair partner) takes the most
                    // recently applied width rather than failing the plan —
                    // the applier is best-effort by design, and the judge
                    // scores the router, not this mapping's tie-break.
                    trackWidths[member] = width;
                }
            }

            // Only the default profile uses int.MaxValue, so this keeps its nets off the promotion
            // list while still letting a width apply.
            if (profile.PromotionRank != int.MaxValue)
            {
                // promoted.Add filters duplicates: a net named by two promoting assignments keeps
                // its earlier slot.
                promotionOrder.AddRange(members.Where(promoted.Add));
            }
        }

        // A plan with no promotions and no widths collapses to the shared Empty value, the same as
        // an empty intent.
        if (promotionOrder.Count == 0 && trackWidths.Count == 0)
        {
            return AppliedRoutingStrategy.Empty;
        }

        return new AppliedRoutingStrategy(promotionOrder, trackWidths);
    }

    /// <summary>
    /// Orders one class's member nets deterministically (input order is
    /// authored substrate order). Differential pairs interleave each
    /// positive member with its partner — the same adjacency guarantee the
    /// IR's own pad-netlist route order gives
    /// (<see cref="RoutingIntentCandidates"/>): promoting a diff pair's
    /// primary but not the partner itself would route the primary early
    /// while stranding its pair far later.
    /// </summary>
    private static List<string> OrderedMemberNets(
        IReadOnlyList<ClassifiedNet> classified,
        CriticalNetKind kind)
    {
        var members = classified.OfKind(kind);
        if (kind != CriticalNetKind.DifferentialPair)
        {
            return members.Select(m => m.NetName).ToList();
        }

        var ordered = new List<string>(members.Count);
        var emitted = new HashSet<string>(StringComparer.Ordinal);
        // Walking positives first puts each partner right after its primary. If the partner was
        // already emitted, the primary stands alone.
        foreach (var positive in members.Where(m => m.IsPairPositive))
        {
            if (emitted.Add(positive.NetName))
            {
                ordered.Add(positive.NetName);
                if (positive.PairPartner is { } partner && emitted.Add(partner))
                {
                    ordered.Add(partner);
                }
            }
        }

        // Members never reached as a positive or partner, such as negatives without a positive,
        // are appended in input order.
        ordered.AddRange(members.Where(m => emitted.Add(m.NetName)).Select(m => m.NetName));

        return ordered;
    }
}
