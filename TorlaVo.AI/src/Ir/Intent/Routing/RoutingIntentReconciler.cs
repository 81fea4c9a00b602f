namespace TorlaVo.AI.Ir.Intent.Routing;

/// <summary>
/// Reconciles a (possibly AI-produced, possibly mis-produced) <see cref="RoutingIntentPlan"/>
/// against the CURRENT design's net classes: case-insensitive enum parse of each net class,
/// lookup of each strategy in the <see cref="RoutingStrategyCatalog"/>, applicability and
/// presence checks per <see cref="CriticalNetKind"/>, first-entry-wins per class, a deterministic
/// output order, and a list of repair notes for everything dropped.
/// </summary>
/// <remarks>
/// <see cref="RoutingStrategyCatalog"/> assigns ONE profile per net CLASS, so an illegal or
/// duplicate entry is simply dropped outright instead of being swapped to a fallback profile.
/// </remarks>
public static class RoutingIntentReconciler
{
    /// <summary>
    /// Validates <paramref name="plan"/>'s <see cref="RoutingIntentPlan.Assignments"/> against
    /// <paramref name="classified"/>'s classes, returning the legal assignment set as
    /// <see cref="ReconciledRoutingIntent"/>. Never throws for a malformed plan. Every entry's legality
    /// is decided by name-based filtering (the AI never emits geometry or per-net data, so there is no
    /// clamping or swap step here - see the class remarks).
    /// </summary>
    public static ReconciledRoutingIntent Reconcile(
        IReadOnlyList<ClassifiedNet> classified,
        RoutingIntentPlan? plan)
    {
        ArgumentNullException.ThrowIfNull(classified);

        if (plan is null)
        {
            return ReconciledRoutingIntent.Empty;
        }

        // A missing Assignments array is treated like an empty one, so a malformed plan yields
        // repairs or an empty result instead of throwing.
        var entries = plan.Assignments ?? Array.Empty<RoutingStrategyAssignment>();

        // ── 1. Which classes are live + which entries are even well-formed ─────────────────────
        var presentKinds = new HashSet<CriticalNetKind>();
        foreach (var c in classified)
        {
            presentKinds.Add(c.Kind);
        }

        var repairs = new List<string>();

        // (Kind, Candidate, Rank) — first legal entry per class wins, later duplicates are dropped
        // and recorded.
        var keyed = new List<(CriticalNetKind Kind, RoutingStrategyAssignment Candidate, int Rank)>();
        var seenClasses = new HashSet<CriticalNetKind>();

        foreach (var a in entries)
        {
            if (a is null || a.NetClass is null || a.Strategy is null)
            {
                repairs.Add("dropped RoutingStrategyAssignment: null assignment or member");
                continue;
            }

            // Enum.TryParse also accepts numeric strings such as "99", which yield an undefined
            // value; IsDefined rejects those.
            if (!Enum.TryParse<CriticalNetKind>(a.NetClass, ignoreCase: true, out var kind) ||
                !Enum.IsDefined(kind))
            {
                repairs.Add($"dropped RoutingStrategyAssignment: unknown net class '{a.NetClass}'");
                continue;
            }

            // Strategy lookup uses the catalog's own key comparer, so its case rules are whatever
            // the catalog dictionary was built with.
            if (!RoutingStrategyCatalog.All.TryGetValue(a.Strategy, out var profile))
            {
                repairs.Add(
                    $"dropped RoutingStrategyAssignment for class '{a.NetClass}': unknown strategy " +
                    $"'{a.Strategy}'");
                continue;
            }

            if (!profile.ApplicableKinds.Contains(kind))
            {
                repairs.Add(
                    $"dropped RoutingStrategyAssignment: strategy '{a.Strategy}' is not applicable " +
                    $"to class '{kind}'");
                continue;
            }

            // Hard rule: only nets present on THIS design - a class with no nets has nothing to route
            // deliberately differently.
            if (!presentKinds.Contains(kind))
            {
                repairs.Add($"dropped RoutingStrategyAssignment for class '{kind}': this design has no nets of " +
                    "that class");
                continue;
            }

            // The seen set is filled only after every other check passes, so an illegal first
            // entry does not block a later legal entry for the same class.
            if (!seenClasses.Add(kind))
            {
                repairs.Add($"dropped duplicate RoutingStrategyAssignment for class '{kind}'");
                continue;
            }

            // The class is rewritten from the parsed enum and the strategy from the profile, so
            // "crystal" comes out as "Crystal" in canonical form.
            keyed.Add((kind, new RoutingStrategyAssignment(kind.ToString(), profile.Name), profile.PromotionRank));
        }

        // ── 2. Nothing legal, nothing changed: empty result − no pointless commit ──────────────
        if (keyed.Count == 0)
        {
            // The shared Empty is returned only when nothing was dropped either, so repair notes
            // are never lost.
            return repairs.Count == 0 ? ReconciledRoutingIntent.Empty : new ReconciledRoutingIntent(Array.Empty<RoutingStrategyAssignment>(), repairs);
        }

        // ── 3. Deterministic legal-set order: promotion rank, then class name Ordinal ──────────
        // The reconciler never emits geometry or names, so there is no spatial output order to worry
        // about - deterministic rank/class order is enough for byte-reproducible realization.
        keyed.Sort(static (a, b) =>
        {
            var rank = a.Rank.CompareTo(b.Rank);
            // Ties in rank fall back to ordinal class-name order; for example, two rank-1 entries
            // for PowerRail and Crystal come out as Crystal then PowerRail.
            return rank != 0 ? rank : string.CompareOrdinal(a.Candidate.NetClass, b.Candidate.NetClass);
        });

        var accepted = new List<RoutingStrategyAssignment>(keyed.Count);
        foreach (var (_, candidate, _) in keyed)
        {
            accepted.Add(candidate);
        }

        return new ReconciledRoutingIntent(accepted, repairs);
    }
}
