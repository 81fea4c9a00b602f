/*
 * Compares a routed candidate board with a baseline by running six checks on poured copies of both
 * boards: unrouted connections, new error-severity DRC findings, high-speed nets crossing plane
 * splits, newly fractured ground planes, narrowed power tracks, and excess track length or via
 * count. Each check reads both clones and may append human-readable reasons and per-net repair
 * deltas to two lists that all the checks share. The verdict passes only when no reason was added,
 * and duplicate deltas are removed first. Net codes become names through one helper, so nets
 * without a name appear as "net" followed by their code.
 */
using System.Globalization;
using TorlaVo.Core.Drc;
using TorlaVo.Core.Editing;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Connectivity;
using TorlaVo.Core.IO;
using BoardRulesPlane = TorlaVo.Core.DesignQuality.BoardRules;
using TorlaVo.Core.DesignQuality;

namespace TorlaVo.AI.Ir.Intent.Routing;

// The board model; the sibling namespace TorlaVo.AI.Ir.Intent.Board would shadow it.
using Board = TorlaVo.Core.Model.Board;

/// <summary>
/// The canonical should-not-have-routed machine check: objective signals
/// comparing a routed/re-routed candidate board against the deterministic
/// baseline, graded on a FILLED clone of the candidate (a static actual-trace
/// crossing is only real copper on a poured board).
/// </summary>
public static class RoutingIntentGuard
{
    /// <summary>
    /// Board lengths and widths are in nanometres, so dividing by this gives millimetres; for
    /// example, a 250000 nm track width prints as 0.25 mm.
    /// </summary>
    private const double NmPerMm = 1000.0 * 1000.0;
    /// <summary>
    /// Caps how many nets a single copper-economy breach names as reroute targets, so one bad board
    /// does not flood the delta list.
    /// </summary>
    private const int MaxEconomyDeltas = 3;

    /// <summary>
    /// Grades <paramref name="candidate"/> against <paramref name="baseline"/>.
    /// Both are filled-cloned (deep-copied via the kicad_pcb round trip, then
    /// every zone re-poured) before any signal is computed; this NEVER mutates
    /// the caller's boards.
    /// </summary>
    public static RoutingIntentGuardVerdict EvaluatePostRoute(
        Board candidate,
        Board baseline,
        IReadOnlyList<ClassifiedNet> classified,
        RoutingIntentGuardOptions options)
    {
        // Null arguments fail here, before any serialization or zone filling work is done.
        ArgumentNullException.ThrowIfNull(candidate);
        ArgumentNullException.ThrowIfNull(baseline);
        ArgumentNullException.ThrowIfNull(classified);
        ArgumentNullException.ThrowIfNull(options);

        // Both boards are cloned and poured the same way, so every check compares like with like
        // and zone fills never touch the caller's boards.
        Board cand = FilledClone(candidate);
        Board baseClone = FilledClone(baseline);

        // The check calls below share these two lists, so the order of the calls fixes the order
        // of reasons and deltas in the verdict.
        List<string> reasons = [];
        List<RoutingRepairDelta> deltas = [];
        CheckConnectivity(cand, baseClone, reasons, deltas);
        CheckNewDrcErrors(cand, baseClone, reasons, deltas);
        CheckPlaneContinuity(cand, baseClone, classified, reasons, deltas);
        CheckPlaneFragmentation(cand, baseClone, reasons, deltas);
        CheckPowerWidth(cand, baseClone, classified, reasons, deltas);
        CheckCopperEconomy(cand, baseClone, options, reasons, deltas);

        // Distinct keeps the first occurrence in order and uses the delta type's own equality to
        // decide which entries repeat.
        List<RoutingRepairDelta> dedup = deltas.Distinct().ToList();
        // Every check adds deltas only alongside a reason, so a passing verdict also carries no
        // deltas.
        return new RoutingIntentGuardVerdict(reasons.Count == 0, reasons, dedup);
    }

    private static void CheckConnectivity(Board cand, Board baseline, List<string> reasons, List<RoutingRepairDelta> deltas)
    {
        // Ratsnest lines on the filled clones are the connections still missing, and poured zones
        // count as connecting copper.
        IReadOnlyList<RatsnestLine> candRatsnest = ConnectivityBuilder.Build(cand).RatsnestLines;
        IReadOnlyList<RatsnestLine> baseRatsnest = ConnectivityBuilder.Build(baseline).RatsnestLines;
        HashSet<string> candOpen = OpenNetNames(cand, candRatsnest);
        HashSet<string> baseOpen = OpenNetNames(baseline, baseRatsnest);
        // Only nets open on the candidate but not on the baseline are named; a net open on both
        // boards is not blamed on the candidate.
        List<string> newlyOpen = candOpen.Except(baseOpen, StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)
            .ToList();
        // Either condition fails the check. For example, candidate 3 edges vs baseline 4 still
        // fails if net X is newly open; candidate 5 vs 4 with no newly open name fails with a
        // reason but adds no deltas.
        if (candRatsnest.Count <= baseRatsnest.Count && newlyOpen.Count == 0)
        {
            return;
        }

        string names = newlyOpen.Count > 0 ? "; newly-open net(s): " + string.Join(", ", newlyOpen) : string.Empty;
        reasons.Add(string.Create(
            CultureInfo.InvariantCulture,
            $"candidate changes connectivity on the filled clone: {candRatsnest.Count} open edge(s) vs " +
            $"the baseline's {baseRatsnest.Count}{names}"));
        deltas.AddRange(newlyOpen.Select(n => new RoutingRepairDelta(n, RoutingRepairKind.Reroute)));
    }

    private static void CheckNewDrcErrors(Board cand, Board baseline, List<string> reasons, List<RoutingRepairDelta> deltas)
    {
        // The baseline set includes every violation id regardless of severity or exclusion. A
        // candidate error whose id the baseline has in any form is therefore not counted as new.
        HashSet<string> baselineIds = DrcEngine.CreateDefault().Run(baseline, new DrcSettings())
            .Violations
            .Select(v => v.ViolationId)
            .ToHashSet(StringComparer.Ordinal);
        List<DrcViolation> newErrors = DrcEngine.CreateDefault().Run(cand, new DrcSettings()).Violations
            .Where(v => !baselineIds.Contains(v.ViolationId) && !v.IsExcluded && v.Severity == DrcSeverity.Error)
            .ToList();
        if (newErrors.Count == 0)
        {
            return;
        }

        // The summary lists at most five rules, the most frequent first and ties ordered by rule
        // id, for example "A x4, B x1".
        string byRule = string.Join(
            ", ",
            newErrors.GroupBy(v => v.RuleId, StringComparer.Ordinal)
                .OrderByDescending(g => g.Count())
                .ThenBy(g => g.Key, StringComparer.Ordinal)
                .Take(5)
                .Select(g => string.Create(CultureInfo.InvariantCulture, $"{g.Key} x{g.Count()}")));
        reasons.Add(string.Create(
            CultureInfo.InvariantCulture,
            $"candidate introduces {newErrors.Count} new error-severity DRC violation(s) the baseline " +
            $"did not have: {byRule}"));

        // Items that NetCodeOf cannot map, and all codes of zero or below, are dropped. The
        // remaining nets are named once each, in ordinal order.
        IEnumerable<string> nets = newErrors.SelectMany(v => v.Items)
            .Select(NetCodeOf)
            .Where(code => code > 0)
            .Distinct()
            .Select(code => NetName(cand, code))
            .Order(StringComparer.Ordinal);
        deltas.AddRange(nets.Select(n => new RoutingRepairDelta(n, RoutingRepairKind.Reroute)));
    }

    private static void CheckPlaneContinuity(
        Board cand,
        Board baseline,
        IReadOnlyList<ClassifiedNet> classified,
        List<string> reasons,
        List<RoutingRepairDelta> deltas)
    {
        // When no classified net is high-speed, the plane split rule is never run on either board.
        HashSet<string> highSpeed = classified
            .Where(c => c.IsHighSpeedClass())
            .Select(c => c.NetName)
            .ToHashSet(StringComparer.Ordinal);
        if (highSpeed.Count == 0)
        {
            return;
        }

        // The baseline is only scanned once the candidate shows at least one crossing.
        Dictionary<string, int> candCrossing = PlaneSplitCrossings(cand);
        if (candCrossing.Count == 0)
        {
            return;
        }

        Dictionary<string, int> baseCrossing = PlaneSplitCrossings(baseline);
        // A net the baseline never crossed counts as zero, so any crossing is worse. For example,
        // baseline 1 and candidate 2 is flagged and shown as "CLK (1→2)".
        List<(string Net, int Crossings, int BaseCrossings)> worse = candCrossing
            .Where(kv => highSpeed.Contains(kv.Key) && kv.Value > baseCrossing.GetValueOrDefault(kv.Key))
            .OrderBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => (kv.Key, kv.Value, baseCrossing.GetValueOrDefault(kv.Key)))
            .ToList();
        if (worse.Count == 0)
        {
            return;
        }

        string detail = string.Join(", ", worse.Select(w => string.Create(CultureInfo.InvariantCulture, $"{w.Net} ({w.BaseCrossings}→{w.Crossings})")));
        reasons.Add(string.Create(
            CultureInfo.InvariantCulture,
            $"candidate routes {worse.Count} classified high-speed net(s) across MORE reference " +
            $"plane splits than the baseline: {detail}"));
        deltas.AddRange(worse.Select(w => new RoutingRepairDelta(w.Net, RoutingRepairKind.Reroute)));
    }

    private static void CheckPlaneFragmentation(Board cand, Board baseline, List<string> reasons, List<RoutingRepairDelta> deltas)
    {
        // The candidate is checked first, and the baseline only if the candidate has findings.
        // Findings are compared by violation id, so a fracture that already exists on the baseline
        // is ignored.
        BoardRulesPlane.GroundPlaneNotFracturedRule rule = new();
        BoardQualityContext ctx = new(new QualitySettings(), cand);
        IReadOnlyList<BoardQualityViolation> candFragmented = rule
            .Check(cand, ctx);
        if (candFragmented.Count == 0)
        {
            return;
        }

        HashSet<string> baseIds = rule
            .Check(baseline, new BoardQualityContext(new QualitySettings(), baseline))
            .Select(v => v.ViolationId)
            .ToHashSet(StringComparer.Ordinal);
        List<BoardQualityViolation> newIssues = candFragmented
            .Where(v => !baseIds.Contains(v.ViolationId))
            .OrderBy(v => v.ViolationId, StringComparer.Ordinal)
            .ToList();
        if (newIssues.Count == 0)
        {
            return;
        }

        // The reason quotes at most three descriptions, but the deltas below cover the nets of
        // every new issue.
        reasons.Add(string.Create(
            CultureInfo.InvariantCulture,
            $"candidate fragments a ground plane the baseline kept whole: {string.Join(" | ", newIssues.Select(v => v.Description).Take(3))}"));

        IEnumerable<string> nets = newIssues.SelectMany(v => v.Items)
            .Select(NetCodeOf)
            .Where(code => code > 0)
            .Distinct()
            .Select(code => NetName(cand, code))
            .Order(StringComparer.Ordinal);
        // Fragmentation asks for a different strategy rather than a reroute of the same net.
        deltas.AddRange(nets.Select(n => new RoutingRepairDelta(n, RoutingRepairKind.ChangeStrategy)));
    }

    private static void CheckPowerWidth(
        Board cand,
        Board baseline,
        IReadOnlyList<ClassifiedNet> classified,
        List<string> reasons,
        List<RoutingRepairDelta> deltas)
    {
        List<string> necked = [];
        // Power nets are visited in name order, so the reason text and the deltas come out in a
        // stable order.
        foreach (string power in classified
            .Where(c => c.IsPowerClass())
            .Select(c => c.NetName)
            .Order(StringComparer.Ordinal))
        {
            long candWidth = MinTrackWidthNm(cand, power);
            long baseWidth = MinTrackWidthNm(baseline, power);
            // A zero width means the net is unknown on that board or has no tracks there, so
            // nothing is compared. Otherwise only a strictly narrower candidate is flagged, for
            // example 0.20 mm vs a baseline of 0.50 mm.
            if (candWidth <= 0 || baseWidth <= 0 || candWidth >= baseWidth)
            {
                continue;
            }

            necked.Add(string.Create(
                CultureInfo.InvariantCulture,
                $"{power} {(candWidth / NmPerMm):F2} mm < baseline {(baseWidth / NmPerMm):F2} mm"));
            deltas.Add(new RoutingRepairDelta(power, RoutingRepairKind.Widen));
        }

        if (necked.Count > 0)
        {
            reasons.Add("candidate necks classified power net(s) below the baseline's minimum routed width: " +
                string.Join("; ", necked));
        }
    }

    private static void CheckCopperEconomy(
        Board cand,
        Board baseline,
        RoutingIntentGuardOptions options,
        List<string> reasons,
        List<RoutingRepairDelta> deltas)
    {
        // Length is the straight distance from each track's start to its end, summed in
        // nanometres.
        double candCopperNm = cand.Tracks.Sum(t => t.Start.DistanceTo(t.End));
        double baseCopperNm = baseline.Tracks.Sum(t => t.Start.DistanceTo(t.End));
        // With a ratio of 1.5 and a 100 mm baseline, the check fails above 150 mm. A baseline with
        // no tracks fails any candidate that has tracks.
        if (candCopperNm > baseCopperNm * options.MaxRoutedLengthRatio)
        {
            reasons.Add(string.Create(
                CultureInfo.InvariantCulture,
                $"candidate routed track length {(candCopperNm / NmPerMm):F1} mm exceeds {options.MaxRoutedLengthRatio:F2}x the baseline's {(baseCopperNm / NmPerMm):F1} mm"));
            AddTopOffenderDeltas(PerNetTrackLengthNm(cand), PerNetTrackLengthNm(baseline), deltas);
        }

        // The allowance is the larger of the floor and the baseline count times the ratio, rounded
        // up. For example, 40 vias with ratio 0.1 and floor 2 gives max(2, 4) = 4, so more than 44
        // vias fails.
        int viaAllowance = Math.Max(options.ViaSlackFloor, (int)Math.Ceiling(baseline.Vias.Count * options.ViaSlackRatio));
        if (cand.Vias.Count > baseline.Vias.Count + viaAllowance)
        {
            reasons.Add(string.Create(
                CultureInfo.InvariantCulture,
                $"candidate uses {cand.Vias.Count} via(s) vs the baseline's {baseline.Vias.Count} " +
                $"(allowance +{viaAllowance})"));
            AddTopOffenderDeltas(PerNetViaCount(cand), PerNetViaCount(baseline), deltas);
        }
    }

    private static void AddTopOffenderDeltas(
        Dictionary<string, double> candByNet,
        Dictionary<string, double> baseByNet,
        List<RoutingRepairDelta> deltas)
    {
        // Only nets that grew are kept, and a net missing from the baseline counts from zero. The
        // largest excess comes first, ties go by name, and at most MaxEconomyDeltas entries are
        // kept.
        IEnumerable<RoutingRepairDelta> top = candByNet
            .Select(kv => (Net: kv.Key, Excess: kv.Value - baseByNet.GetValueOrDefault(kv.Key)))
            .Where(x => x.Excess > 0)
            .OrderByDescending(x => x.Excess)
            .ThenBy(x => x.Net, StringComparer.Ordinal)
            .Take(MaxEconomyDeltas)
            .Select(x => new RoutingRepairDelta(x.Net, RoutingRepairKind.Reroute));
        deltas.AddRange(top);
    }

    private static Board FilledClone(Board board)
    {
        // The text round trip yields a board with no shared state, so the fill below and later
        // checks cannot change the caller's board.
        Board clone = KicadPcbParser.Parse(KicadPcbSerializer.Serialize(board));
        ZoneFiller.FillAllZones(clone);
        return clone;
    }

    /// <summary>
    /// A net with several ratsnest lines still contributes one name.
    /// </summary>
    private static HashSet<string> OpenNetNames(Board board, IReadOnlyList<RatsnestLine> lines) =>
        lines.Select(l => NetName(board, l.NetCode)).ToHashSet(StringComparer.Ordinal);

    private static Dictionary<string, int> PlaneSplitCrossings(Board board)
    {
        BoardRulesPlane.TraceCrossesPlaneSplitRule rule = new();
        // Only violation ids of the form "<rule id>:<net>" are counted, and the part after the
        // colon is used as the net name.
        string prefix = rule.Id + ":";
        Dictionary<string, int> crossings = new(StringComparer.Ordinal);
        IReadOnlyList<BoardQualityViolation> violations = rule.Check(board, new BoardQualityContext(new QualitySettings(), board));
        foreach (BoardQualityViolation violation in violations)
        {
            if (!violation.ViolationId.StartsWith(prefix, StringComparison.Ordinal))
            {
                continue;
            }

            string net = violation.ViolationId[prefix.Length..];
            // Occurrences below one still count as one crossing. For example, two "rule:CLK"
            // violations with Occurrences 3 and 0 total 4 for CLK.
            crossings[net] = crossings.GetValueOrDefault(net) + Math.Max(1, violation.Occurrences);
        }

        return crossings;
    }

    private static long MinTrackWidthNm(Board board, string netName)
    {
        // An unknown net name returns 0, which CheckPowerWidth treats as having nothing to
        // compare.
        if (!board.Nets.TryGetCode(netName, out int netCode))
        {
            return 0;
        }

        // DefaultIfEmpty makes a net with no tracks return 0 rather than making Min throw.
        return board.Tracks.Where(t => t.NetCode == netCode).Select(t => t.Width).DefaultIfEmpty(0).Min();
    }

    /// <summary>Total routed track length (nm) per net name.</summary>
    private static Dictionary<string, double> PerNetTrackLengthNm(Board board) =>
        board.Tracks.GroupBy(t => NetName(board, t.NetCode), StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Sum(t => t.Start.DistanceTo(t.End)), StringComparer.Ordinal);

    /// <summary>Via count per net name.</summary>
    private static Dictionary<string, double> PerNetViaCount(Board board) =>
        board.Vias.GroupBy(v => NetName(board, v.NetCode), StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => (double)g.Count(), StringComparer.Ordinal);

    /// <summary>
    /// Other item kinds map to 0, which the callers' filter for codes above zero then drops.
    /// </summary>
    private static int NetCodeOf(BoardItem item) => item switch
    {
        Track t => t.NetCode,
        Via v => v.NetCode,
        Zone z => z.NetCode,
        Pad p => p.NetCode,
        _ => 0,
    };

    /// <summary>
    /// An unknown code or an empty name falls back to "net" plus the code, for example "net7". This
    /// keeps distinct unnamed nets apart in sets and dictionaries.
    /// </summary>
    private static string NetName(Board board, int netCode) =>
        board.Nets.GetByCode(netCode)?.Name is { Length: > 0 } name
            ? name
            : string.Create(CultureInfo.InvariantCulture, $"net{netCode}");
}
