/*
 * Reconciles a layout plan that may be incomplete or inconsistent against the design's real blocks
 * and parts, and returns a cleaned intent together with a list of readable repair notes. Reconcile
 * first replaces each missing plan collection with an empty one and builds lookup tables keyed by
 * block instance name and by RefDes. It then runs the plan through one filter per record kind, and
 * every filter appends to one shared repair list. The block order is built first, the sheets are
 * then reconciled against that order, and channel-group adjacency finally rearranges the order in
 * place, so these three steps must run in that sequence. Annotation text must pass a numeric
 * citation audit, and every spoken voltage in it must match one of the design's positive rail
 * voltages.
 */
using System.Collections.Immutable;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.RegularExpressions;
using TorlaVo.AI.Ir.Hierarchy;
using TorlaVo.AI.Ir.Layout;
using TorlaVo.AI.Specialists;

namespace TorlaVo.AI.Ir.Intent;

/// <summary>
/// The deterministic backstop of the <see cref="LayoutIntentPlan"/> stage: it turns an
/// arbitrary planning opinion into a guaranteed-compositional layout partition by
/// dropping every record it cannot vouch for — so no malformed field of the plan can
/// ever throw or strand a block on either side of the composition switch.
/// Pure (no Git, no AI).
/// </summary>
public static partial class LayoutIntentReconciler
{
    /// <summary>
    /// Only the first three grouping hints that pass every check are kept, counted in plan order.
    /// </summary>
    private const int MaxGroupingHints = 3;
    /// <summary>
    /// Equals the opening words of the note written when a whole channel group is dropped in
    /// FilterChannelGroups.
    /// </summary>
    internal const string DroppedChannelGroupNotePrefix = "dropped ChannelGroup";
    /// <summary>
    /// At most two templates survive, and only after the one-template-per-signature rule has
    /// already removed duplicates.
    /// </summary>
    private const int MaxTemplates = 2;
    /// <summary>
    /// A template must carry between one and eight support placements plus internal wires combined.
    /// </summary>
    private const int MaxTemplateItems = 8;
    /// <summary>
    /// Also bounds grouping hint headings, not only annotation text.
    /// </summary>
    private const int MaxAnnotationTextLength = 60;
    /// <summary>
    /// Annotations beyond the first six that pass every other check are dropped with a cap note.
    /// </summary>
    private const int MaxAnnotations = 6;
    /// <summary>
    /// Compared ordinally, so "left" or "LEFT" is an invalid Side.
    /// </summary>
    private static readonly HashSet<string> s_legalSides =
        new(StringComparer.Ordinal) { "Left", "Right", "Above", "Below" };
    /// <summary>
    /// FilterPaper trims and upper-cases the requested size before this lookup, so " a4 " matches
    /// "A4".
    /// </summary>
    private static readonly HashSet<string> s_paperWhitelist =
        new(StringComparer.Ordinal) { "A5", "A4", "A3", "A2", "A1", "A0" };

    /// <summary>
    /// A spoken volt figure must lie within this tolerance of one of the design's
    /// own positive rail voltages.
    /// </summary>
    private const double VoltageToleranceVolts = 0.05;

    /// <summary>
    /// The word boundary after V fails when a digit follows, so "1V8" does not match here and is
    /// left to the infix pattern; the same figure is never counted by both patterns. IgnoreCase
    /// also accepts "3.3v".
    /// </summary>
    [GeneratedRegex(@"(\d+(?:[.,]\d+)?)\s*V\b", RegexOptions.IgnoreCase)]
    private static partial Regex DecimalVoltageRegex();

    /// <summary>
    /// Captures the digits before and after an inner V, so "3V3" yields "3" and "3", which
    /// ParseInfixClaim turns into 3.3.
    /// </summary>
    [GeneratedRegex(@"(\d+)V(\d+)\b", RegexOptions.IgnoreCase)]
    private static partial Regex InfixVoltageRegex();

    /// <summary>Every volt figure a spoken annotation claims, normalised to
    /// <c>.</c> decimals: spaced values ("2.45V", "3.3 V", "0,8V") and infix rail
    /// names ("1V8") alike.</summary>
    private static IEnumerable<double> ExtractVoltageClaims(string text) =>
        DecimalVoltageRegex().Matches(text).Select(m => ParseDecimalClaim(m.Groups[1].Value))
            .Concat(InfixVoltageRegex().Matches(text)
                .Select(m => ParseInfixClaim(m.Groups[1].Value, m.Groups[2].Value)))
            .Where(claim => claim is not null).Select(claim => claim!.Value);

    /// <summary>
    /// A comma decimal is rewritten to a dot and parsed with the invariant culture, so "0,8"
    /// becomes 0.8. A failed parse gives null, and ExtractVoltageClaims filters that out.
    /// </summary>
    private static double? ParseDecimalClaim(string digits) =>
        double.TryParse(digits.Replace(',', '.'), NumberStyles.Float,
            CultureInfo.InvariantCulture, out var volts) ? volts : null;

    /// <summary>
    /// Places the fraction digits after the decimal point by their count. "1V8" gives 1 + 8/10 =
    /// 1.8, "3V30" gives 3 + 30/100 = 3.3, and "0V05" gives 0 + 5/100 = 0.05, because the leading
    /// zero is counted.
    /// </summary>
    private static double? ParseInfixClaim(string whole, string frac)
    {
        // A digit run too long for an int fails TryParse, and that claim is skipped rather than
        // thrown.
        if (!int.TryParse(whole, NumberStyles.Integer, CultureInfo.InvariantCulture, out var w) ||
            !int.TryParse(frac, NumberStyles.Integer, CultureInfo.InvariantCulture, out var f))
        {
            return null;
        }

        return w + f / Math.Pow(10, frac.Length);
    }

    /// <summary>Every claimed voltage must match a known rail within the tolerance;
    /// the first offending value rides out for the repair note.</summary>
    private static bool IsVoltageLegal(string text, IReadOnlySet<double> legalVolts, out double offendingVolts)
    {
        // When the design has no rail voltages at all, every claim is a mismatch. Example: with
        // rails {3.3, 5}, "3.28V" passes (off by 0.02) and "3.4V" fails (off by 0.1).
        var mismatched = ExtractVoltageClaims(text)
            .Where(claim => !legalVolts.Any(legal => Math.Abs(legal - claim) <= VoltageToleranceVolts)).ToList();
        // Zero is only a placeholder; the caller reads offendingVolts only when the check fails.
        // Text with no voltage claims passes.
        offendingVolts = mismatched.Count > 0 ? mismatched[0] : 0d;
        return mismatched.Count == 0;
    }

    /// <summary>The voltages of the design's positive rails, taken from its net list
    /// or, when that is empty, from the parts' pin nets.</summary>
    private static HashSet<double> LegalRailVoltages(BoardDesign design) =>
        (design.Nets.Count > 0 ? design.Nets.AsEnumerable() : design.Parts.SelectMany(p => p.PinNets.Values))
            .Where(LayoutNets.IsPositiveRail)
            .Select(LayoutNets.RailVoltage)
            .Where(volts => volts.HasValue).Select(volts => volts!.Value)
            .ToHashSet();

    /// <summary>
    /// The citation universe for annotations, rendered ONCE per Reconcile call: every
    /// part's identity line (RefDes, Value, SymbolLibId and its distinct nets) in
    /// ordinal RefDes order, newline-joined.
    /// </summary>
    private static string DesignFacts(BoardDesign design) =>
        string.Join("\n", design.Parts.OrderBy(p => p.RefDes, StringComparer.Ordinal)
            .Select(p => $"{p.RefDes} {p.Value} {p.SymbolLibId} nets: " +
                         string.Join(",", p.PinNets.Values.Distinct().OrderBy(n => n, StringComparer.Ordinal))));

    /// <summary>
    /// Reconciles the plan against the design's blocks: null collections are
    /// defaulted to empty, every record that names unknown blocks or parts or breaks
    /// a rule is dropped, and each repair is recorded as a note. A null plan yields
    /// <see cref="ReconciledIntent.Empty"/>.
    /// </summary>
    public static ReconciledIntent Reconcile(
        BoardDesign design,
        IReadOnlyList<(string InstanceName, IReadOnlyList<DesignPart> Parts)> blocks,
        SheetPartition baseline,
        LayoutIntentPlan? plan)
    {
        // Only the design inputs are mandatory; a missing plan is an expected outcome and is
        // handled next.
        ArgumentNullException.ThrowIfNull(design);
        ArgumentNullException.ThrowIfNull(blocks);
        ArgumentNullException.ThrowIfNull(baseline);

        if (plan is null)
        {
            // A null plan produces no repair notes.
            return ReconciledIntent.Empty;
        }

        // The null-tolerant JSON binding leaves these collections null when a
        // reasoner omits them — default to EMPTY first so the reconciler never
        // dereferences null.
        plan = plan with
        {
            Sheets = (plan.Sheets ?? []).Select(s => s with
            {
                BlockIds = s.BlockIds ?? [],
                Title = s.Title ?? string.Empty,
            }).ToList(),
            Regions = plan.Regions ?? [],
            FlowRanks = plan.FlowRanks ?? new Dictionary<string, int>(),
            GroupingHints = (plan.GroupingHints ?? [])
                .Select(h => h with { BlockIds = h.BlockIds ?? [] }).ToList(),
            SupportOwnershipHints = plan.SupportOwnershipHints ?? [],
            ChannelGroups = (plan.ChannelGroups ?? [])
                .Select(c => c with { BlockIds = c.BlockIds ?? [] }).ToList(),
            Templates = (plan.Templates ?? []).Select(t => t with
            {
                SupportPlacements = t.SupportPlacements ?? [],
                InternalWires = t.InternalWires ?? [],
            }).ToList(),
            Annotations = plan.Annotations ?? [],
        };

        // Instance names are compared ordinally, so "U1" and "u1" are different blocks.
        var known = blocks.Select(b => b.InstanceName).ToHashSet(StringComparer.Ordinal);

        // block → its parts, O(1) for the ownership eligibility probes below
        var byInstance = blocks.ToDictionary(b => b.InstanceName, b => b.Parts, StringComparer.Ordinal);

        // refdes → part, O(1) for ownership hints
        var partsByRefDes = design.Parts.ToDictionary(p => p.RefDes, StringComparer.Ordinal);

        // design-universe refdes, O(1) for template placement/wire + annotation anchor membership
        var refDesKnown = design.Parts.Select(p => p.RefDes).ToHashSet(StringComparer.Ordinal);

        // Shared by every filter below, so the notes come out grouped by filter, in the order the
        // filters run.
        var repairs = new List<string>();

        // One note per distinct unknown block, however many regions name it. ReconcileOrder then
        // skips these regions without adding a note.
        foreach (var unknownRegion in plan.Regions
                     .Where(r => !known.Contains(r.BlockId))
                     .Select(r => r.BlockId)
                     .Distinct(StringComparer.Ordinal))
        {
            repairs.Add($"dropped RegionAssignment for unknown block '{unknownRegion}'");
        }

        // Row changes are measured on the region order before channel-group adjacency rearranges
        // it, so ownershipFlipped is not recomputed afterwards.
        var (order, ownershipFlipped) = ReconcileOrder(plan, blocks, known, byInstance, repairs);
        // Needs the finished order, because blocks that no sheet claims are appended in that
        // order.
        var sheets = ReconcileSheets(plan, design, baseline, known, order, repairs);

        var groupingHints = FilterGroupingHints(plan.GroupingHints, known, repairs);

        var ownershipHints = FilterSupportOwnershipHints(
            plan.SupportOwnershipHints, known, byInstance, partsByRefDes, repairs);

        var channelGroups = FilterChannelGroups(plan.ChannelGroups, known, byInstance, repairs);
        // Mutates order in place. The sheets' own BlockIds lists keep their reconciled order.
        ApplyChannelGroupAdjacency(order, sheets, channelGroups);

        // Template refdes checks use the design-wide RefDes set, while exemplar resolution uses
        // the per-block part lists.
        var templates = FilterTemplates(plan.Templates, byInstance, refDesKnown, repairs);

        // The design is passed so that the citation facts and the rail voltages are derived once
        // for all annotations.
        var annotations = FilterAnnotations(plan.Annotations, known, refDesKnown, design, repairs);
        var paper = FilterPaper(plan.Paper, repairs);

        // Every field is non-null except paper, which is null when no usable paper hint survives.
        return new ReconciledIntent(order, ownershipFlipped, sheets, groupingHints, ownershipHints, channelGroups,
            templates, annotations, paper, repairs);
    }

    /// <summary>
    /// Orders the blocks by their region assignments, keeps the first assignment per block in that
    /// order, appends blocks with no assignment at the tail, and reports which ordered blocks begin
    /// a new grid row.
    /// </summary>
    private static (List<string> Order, IReadOnlySet<string> OwnershipFlipped) ReconcileOrder(
        LayoutIntentPlan plan,
        IReadOnlyList<(string InstanceName, IReadOnlyList<DesignPart> Parts)> blocks,
        HashSet<string> known,
        Dictionary<string, IReadOnlyList<DesignPart>> byInstance,
        List<string> repairs)
    {
        // A block listed on several sheets is ranked by its first sheet, the same sheet
        // ReconcileSheets keeps it on.
        var sheetIndexByBlock = BuildSheetIndexMap(plan.Sheets);
        var regionByBlock = new List<RegionAssignment>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        // Sort keys are sheet index, row, column, flow rank and then name. A block on no sheet
        // sorts after every sheet, and a block with no flow rank sorts last within its cell.
        // Example: A (sheet 0, row 1), B (sheet 0, row 0) and C (no sheet, row 0) give the order
        // B, A, C, and both A and C are flipped.
        foreach (var region in plan.Regions
                     .Where(r => known.Contains(r.BlockId))
                     .OrderBy(r => sheetIndexByBlock.GetValueOrDefault(r.BlockId, plan.Sheets.Count))
                     .ThenBy(r => r.GridRow)
                     .ThenBy(r => r.GridCol)
                     .ThenBy(r => plan.FlowRanks.GetValueOrDefault(r.BlockId, int.MaxValue))
                     .ThenBy(r => r.BlockId, StringComparer.Ordinal))
        {
            // Because duplicates are removed after sorting, the surviving assignment is the one
            // that sorts first, not the one that appears first in the plan.
            if (!seen.Add(region.BlockId))
            {
                repairs.Add($"dropped duplicate RegionAssignment for '{region.BlockId}'");
                continue;
            }

            regionByBlock.Add(region);
        }

        var order = regionByBlock.Select(r => r.BlockId).ToList();

        // Every block that starts a new grid row relative to its predecessor.
        var ownershipFlipped = new HashSet<string>(StringComparer.Ordinal);
        // The comparison runs across sheet boundaries too. A block opening a new sheet on the same
        // row number as the previous block is not flipped.
        for (var i = 1; i < regionByBlock.Count; i++)
        {
            if (regionByBlock[i].GridRow != regionByBlock[i - 1].GridRow)
            {
                ownershipFlipped.Add(regionByBlock[i].BlockId);
            }
        }

        // Blocks with no known region are kept in the order of the blocks input, then reordered by
        // the planner.
        var omitted = blocks.Select(b => b.InstanceName).Where(i => !seen.Contains(i)).ToList();
        if (omitted.Count > 0)
        {
            foreach (var parts in ConnectorAnchoredLayoutPlanner.OrderBlocksByRegion(
                         omitted.Select(i => byInstance[i]).ToList()))
            {
                // Maps each returned parts list back to its block by reference identity; First
                // throws if no omitted block's list is that same instance.
                var id = omitted.First(i => ReferenceEquals(byInstance[i], parts));
                order.Add(id);
                repairs.Add($"auto-slotted omitted block '{id}' at the tail");
            }
        }

        return (order, ownershipFlipped);
    }

    /// <summary>
    /// Maps each block to the index of the first sheet that lists it; TryAdd keeps that first index
    /// when the block appears again.
    /// </summary>
    private static Dictionary<string, int> BuildSheetIndexMap(IReadOnlyList<SheetPlanEntry> sheets)
    {
        // Unknown block ids are indexed too, but ReconcileOrder only queries known ones.
        var index = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var i = 0; i < sheets.Count; i++)
        {
            foreach (var blockId in sheets[i].BlockIds)
            {
                index.TryAdd(blockId, i);
            }
        }

        return index;
    }

    private static List<SheetPlanEntry> ReconcileSheets(
        LayoutIntentPlan plan,
        BoardDesign design,
        SheetPartition baseline,
        HashSet<string> known,
        List<string> order,
        List<string> repairs)
    {
        // This fallback depends only on the plan's own Sheets count and writes no repair note.
        if (plan.Sheets.Count == 0)
        {
            // No planned sheets: one Overview over the whole order.
            return new List<SheetPlanEntry>
            {
                new(SheetRole.Overview, "Design", order.ToArray()),
            };
        }

        // Shared across all sheets, so a block listed twice stays only on the earliest sheet.
        var placed = new HashSet<string>(StringComparer.Ordinal);
        var sheets = new List<SheetPlanEntry>(plan.Sheets.Count);

        foreach (var sheet in plan.Sheets)
        {
            var blockIds = new List<string>();
            foreach (var blockId in sheet.BlockIds)
            {
                if (!known.Contains(blockId))
                {
                    repairs.Add($"dropped unknown block '{blockId}' from sheet '{sheet.Title}'");
                    continue;
                }

                if (!placed.Add(blockId))
                {
                    repairs.Add($"dropped block '{blockId}' from sheet '{sheet.Title}': already on an earlier sheet");
                    continue;
                }

                blockIds.Add(blockId);
            }

            // A sheet keeps its role and title even when every one of its blocks was dropped, so
            // the sheet count matches the plan.
            sheets.Add(sheet with { BlockIds = blockIds });
        }

        // Coverage: never strand a block — append each unassigned block to the sheet
        // that holds its first part in the baseline, else to the first sheet.
        foreach (var id in order.Where(i => !placed.Contains(i)))
        {
            // Picks the block's ordinal-first RefDes. For parts C5 and C12 that is "C12", because
            // '1' sorts before '5'.
            var firstRefDes = design.Parts
                .Where(p => p.BlockInstance.Equals(id, StringComparison.Ordinal))
                .Select(p => p.RefDes)
                .OrderBy(r => r, StringComparer.Ordinal)
                .FirstOrDefault();
            var baselineSheet = firstRefDes is null ? null : TrySheetOf(baseline, firstRefDes);
            // The baseline's sheet is matched to a planned sheet by exact title. A block whose
            // baseline title matches no planned sheet, or whose parts are absent, goes to sheet 0,
            // which exists because the plan has at least one sheet here.
            var target = baselineSheet is null ? -1 : sheets.FindIndex(s => s.Title.Equals(baselineSheet, StringComparison.Ordinal));
            if (target < 0)
            {
                target = 0;
            }

            // Builds a new array on each append, so sheet entries are replaced rather than
            // mutated.
            sheets[target] = sheets[target] with { BlockIds = [.. sheets[target].BlockIds, id] };
            repairs.Add($"appended unassigned block '{id}' to sheet '{sheets[target].Title}'");
        }

        return sheets;
    }

    /// <summary>
    /// Turns the KeyNotFoundException that SheetOf throws for a refdes into null, so that case
    /// falls back to the first sheet.
    /// </summary>
    private static string? TrySheetOf(SheetPartition baseline, string refDes)
    {
        try
        {
            return baseline.SheetOf(refDes);
        }
        catch (KeyNotFoundException)
        {
            return null;
        }
    }

    /// <summary>
    /// Keeps hints that have a heading, at least two distinct known blocks and a heading of at most
    /// 60 characters, then applies the cap. Each check that fails drops the whole hint with one
    /// note.
    /// </summary>
    private static List<GroupingHint> FilterGroupingHints(
        IReadOnlyList<GroupingHint> hints, HashSet<string> known, List<string> repairs)
    {
        var kept = new List<GroupingHint>(hints.Count);
        foreach (var hint in hints)
        {
            if (string.IsNullOrWhiteSpace(hint.Heading))
            {
                repairs.Add("dropped GroupingHint: null or blank Heading");
                continue;
            }

            // Unknown ids each get their own note before duplicates are removed. For example, [A,
            // A, Z] yields one note for Z and leaves the single member A.
            var blockIds = FilterKnownIds(hint.BlockIds, known, "GroupingHint", hint.Heading, repairs)
                .Distinct(StringComparer.Ordinal).ToList();
            // A hint reduced to one block cannot group anything, so it is dropped.
            if (blockIds.Count < 2)
            {
                repairs.Add($"dropped GroupingHint '{hint.Heading}': fewer than 2 distinct known member blocks");
                continue;
            }

            if (hint.Heading.Length > MaxAnnotationTextLength)
            {
                repairs.Add($"dropped GroupingHint '{hint.Heading}': heading exceeds {MaxAnnotationTextLength} characters");
                continue;
            }

            kept.Add(hint with { BlockIds = blockIds });
        }

        // The cap applies after all other checks, so hints dropped earlier do not count toward it.
        // Five valid hints keep the first three and add two cap notes.
        if (kept.Count > MaxGroupingHints)
        {
            foreach (var dropped in kept.Skip(MaxGroupingHints))
            {
                repairs.Add($"dropped GroupingHint '{dropped.Heading}': grouping hint cap ({MaxGroupingHints}) reached");
            }

            kept = kept.Take(MaxGroupingHints).ToList();
        }

        return kept;
    }

    /// <summary>
    /// Checks run in a fixed order: null fields, unknown owner block, unknown support part,
    /// decoupling capacitor, electrical legality, and finally wired-channel eligibility. The first
    /// failure drops the hint with a note specific to that check.
    /// </summary>
    private static List<SupportOwnershipHint> FilterSupportOwnershipHints(
        IReadOnlyList<SupportOwnershipHint> hints,
        HashSet<string> known,
        Dictionary<string, IReadOnlyList<DesignPart>> byInstance,
        Dictionary<string, DesignPart> partsByRefDes,
        List<string> repairs)
    {
        var kept = new List<SupportOwnershipHint>(hints.Count);
        foreach (var hint in hints)
        {
            if (hint.SupportRef is null || hint.OwnerBlockId is null)
            {
                repairs.Add("dropped SupportOwnershipHint: null SupportRef or OwnerBlockId");
                continue;
            }

            if (!known.Contains(hint.OwnerBlockId))
            {
                repairs.Add(
                    $"dropped SupportOwnershipHint for '{hint.SupportRef}': unknown owner block '{hint.OwnerBlockId}'");
                continue;
            }

            if (!partsByRefDes.TryGetValue(hint.SupportRef, out var support))
            {
                repairs.Add(
                    $"dropped SupportOwnershipHint for '{hint.SupportRef}': unknown support refdes");
                continue;
            }

            // Any support that resolves as a decoupling capacitor is rejected here whatever the
            // owner, so hints can never reassign those parts.
            if (DecouplingCapOwnership.TryResolveDecouplingCapacitor(
                    support, out _, out _))
            {
                repairs.Add($"dropped SupportOwnershipHint for '{hint.SupportRef}': " +
                            "decoupling ownership is controlled by the typed design relationship resolver");
                continue;
            }

            // Safe indexing, because the owner passed the known check and known holds exactly the
            // byInstance keys.
            var ownerParts = byInstance[hint.OwnerBlockId];
            if (!IsLegalOwnership(support, ownerParts))
            {
                repairs.Add($"dropped SupportOwnershipHint for '{hint.SupportRef}': " +
                            $"not electrically safe to own by '{hint.OwnerBlockId}' " +
                            "(a foreign net would be pulled away)");
                continue;
            }

            // A support that already lies in the owner block needs no
            // wired-channel eligibility check.
            bool ownerIsColumn = ownerParts.Any(p =>
                p.RefDes.Equals(hint.SupportRef, StringComparison.Ordinal));
            // When the support is one of the owner block's own parts, the eligibility probe is
            // skipped and only the legality check above has applied.
            if (!ownerIsColumn &&
                !ConnectorAnchoredLayoutPlanner.IsWiredChannelEligibleOwner(
                    ownerParts, support))
            {
                repairs.Add($"dropped SupportOwnershipHint for '{hint.SupportRef}': " +
                            $"owner block '{hint.OwnerBlockId}' is not wired-channel-eligible " +
                            "(no transistor/crystal channel to wire the support into)");
                continue;
            }

            kept.Add(hint);
        }

        return kept;
    }

    /// <summary>
    /// A support may be owned by a block exactly when it touches at least one of the
    /// block's own nets and every other net it carries is a positive rail or ground.
    /// </summary>
    internal static bool IsLegalOwnership(DesignPart support, IReadOnlyList<DesignPart> ownerParts)
    {
        // Ordinal net names from every pin of every owner part, including its rails and ground.
        var ownerNets = ownerParts.SelectMany(p => p.PinNets.Values)
            .ToHashSet(StringComparer.Ordinal);

        bool touchesOwner = support.PinNets.Values.Any(ownerNets.Contains);
        bool foreignNetsAreRailsOrGround = support.PinNets.Values.All(
            n => ownerNets.Contains(n) || LayoutNets.IsPositiveRail(n) || LayoutNets.IsGround(n));
        // Example: for owner nets {N1, N2}, a support on {N1, GND} is legal, one on {N1, N7} is
        // not unless N7 is a positive rail, and one on {VCC, GND} is legal only if the owner also
        // carries VCC or GND. A support with no pins never touches the owner, so it is illegal.
        return touchesOwner && foreignNetsAreRailsOrGround;
    }

    /// <summary>
    /// Keeps groups whose known, unclaimed members are structurally isomorphic to the group's first
    /// such member. A block can sit in at most one kept group, and the earlier group in plan order
    /// wins.
    /// </summary>
    private static List<ChannelGroup> FilterChannelGroups(
        IReadOnlyList<ChannelGroup> groups,
        HashSet<string> known,
        Dictionary<string, IReadOnlyList<DesignPart>> byInstance,
        List<string> repairs)
    {
        var kept = new List<ChannelGroup>(groups.Count);
        var claimed = new HashSet<string>(StringComparer.Ordinal);

        foreach (var group in groups)
        {
            // The label is built from the raw ids, unknown ones included, so every note names the
            // group as the plan wrote it.
            var label = string.Join(", ", group.BlockIds);
            var distinctIds = FilterKnownIds(group.BlockIds, known, nameof(ChannelGroup), label, repairs)
                .Distinct(StringComparer.Ordinal).ToList();

            var unclaimed = new List<string>(distinctIds.Count);
            foreach (var id in distinctIds)
            {
                // Only kept groups claim blocks. A block from a group that was dropped stays free
                // for later groups.
                if (claimed.Contains(id))
                {
                    repairs.Add($"dropped block '{id}' from ChannelGroup [{label}]: already in an earlier channel group");
                }
                else
                {
                    unclaimed.Add(id);
                }
            }

            var members = new List<string>(unclaimed.Count);
            foreach (var id in unclaimed)
            {
                // Each later member is compared only with the first member, not pairwise. For [A,
                // B, C] where B maps onto A and C does not, the group keeps [A, B] and notes C. If
                // A matches neither, B and C are both dropped even when they match each other.
                if (members.Count == 0)
                {
                    members.Add(id);
                }
                else if (ChannelIsomorphism.TryMapParts(byInstance[members[0]], byInstance[id], out _, out _))
                {
                    members.Add(id);
                }
                else
                {
                    repairs.Add($"dropped block '{id}' from ChannelGroup [{label}]: not structurally isomorphic to '{members[0]}'");
                }
            }

            // With fewer than two members left, the group claims nothing.
            if (members.Count < 2)
            {
                repairs.Add($"dropped ChannelGroup [{label}]: fewer than 2 distinct isomorphic member blocks");
                continue;
            }

            // Claiming only after the group is kept lets a later group reuse blocks from an
            // earlier group that failed.
            claimed.UnionWith(members);
            kept.Add(group with { BlockIds = members });
        }

        return kept;
    }

    /// <summary>
    /// For each kept channel group, clusters its members that share a sheet into a consecutive run
    /// of the order, starting at the member that comes first.
    /// </summary>
    private static void ApplyChannelGroupAdjacency(
        List<string> order, List<SheetPlanEntry> sheets, List<ChannelGroup> channelGroups)
    {
        if (channelGroups.Count == 0)
        {
            return;
        }

        // Same first-sheet rule as BuildSheetIndexMap, but built from the reconciled sheets, which
        // by now list every ordered block.
        var sheetOf = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var i = 0; i < sheets.Count; i++)
        {
            foreach (var blockId in sheets[i].BlockIds)
            {
                sheetOf.TryAdd(blockId, i);
            }
        }

        foreach (var memberIds in channelGroups.Select(g => g.BlockIds))
        {
            var memberSet = new HashSet<string>(memberIds, StringComparer.Ordinal);

            // Members on different sheets form separate clusters, handled in ascending sheet
            // index. A member on no sheet gets index -1.
            foreach (var sheetIndex in memberIds.Select(id => sheetOf.GetValueOrDefault(id, -1)).Distinct().OrderBy(i => i))
            {
                // Taken in the current order, so the cluster keeps the members' relative order. A
                // later group sees the order as already changed by earlier groups.
                var sheetMembers = order.Where(id => memberSet.Contains(id) && sheetOf.GetValueOrDefault(id, -1) == sheetIndex).ToList();
                if (sheetMembers.Count < 2)
                {
                    continue;
                }

                // Example: order [A, X, B, Y, C] with group {A, B, C} on one sheet removes B and
                // C, giving [A, X, Y], then inserts them after A, giving [A, B, C, X, Y].
                foreach (var id in sheetMembers.Skip(1))
                {
                    order.Remove(id);
                }

                order.InsertRange(order.IndexOf(sheetMembers[0]) + 1, sheetMembers.Skip(1));
            }
        }
    }

    /// <summary>
    /// Check order: null signature, null fields, unknown refdes, invalid Side, item count,
    /// resolution of the signature, exemplar, anatomy, one template per signature, then the cap.
    /// The first failure drops the whole template with one note.
    /// </summary>
    private static List<BlockLayoutTemplate> FilterTemplates(
        IReadOnlyList<BlockLayoutTemplate> templates,
        Dictionary<string, IReadOnlyList<DesignPart>> byInstance,
        HashSet<string> refDesKnown,
        List<string> repairs)
    {
        // Each block's structural signature, derived from its own parts.
        var sigOf = byInstance.ToDictionary(
            kv => kv.Key, kv => ChannelIsomorphism.Signature(kv.Value), StringComparer.Ordinal);
        // Every signature that at least one design block carries; used when the template's
        // Signature is a raw signature rather than an instance name.
        var stampedSignatures = new HashSet<string>(sigOf.Values, StringComparer.Ordinal);

        var kept = new List<BlockLayoutTemplate>(templates.Count);
        var claimed = new HashSet<string>(StringComparer.Ordinal);
        foreach (var template in templates)
        {
            if (template.Signature is null)
            {
                repairs.Add("dropped BlockLayoutTemplate: null Signature");
                continue;
            }

            // Null fields are rejected before any lookup, so the later refdes and Side checks
            // never see null.
            if (template.SupportPlacements.Any(p => p.SupportRef is null || p.OwnerPin is null || p.Side is null) ||
                template.InternalWires.Any(w => w.FromRef is null || w.FromPin is null || w.ToRef is null || w.ToPin is null))
            {
                repairs.Add($"dropped BlockLayoutTemplate '{template.Signature}': a placement or wire has a null field");
                continue;
            }

            // Every refdes the template names must be a real part of the design.
            if (!template.SupportPlacements.All(p => refDesKnown.Contains(p.SupportRef)) ||
                !template.InternalWires.All(w => refDesKnown.Contains(w.FromRef) && refDesKnown.Contains(w.ToRef)))
            {
                repairs.Add($"dropped BlockLayoutTemplate '{template.Signature}': references an unknown refdes");
                continue;
            }

            if (!template.SupportPlacements.All(p => s_legalSides.Contains(p.Side)))
            {
                repairs.Add($"dropped BlockLayoutTemplate '{template.Signature}': a support placement uses an invalid Side");
                continue;
            }

            var itemCount = template.SupportPlacements.Count + template.InternalWires.Count;
            // Zero items or more than eight are both rejected. Six placements plus three wires
            // makes nine, which fails.
            if (itemCount is 0 or > MaxTemplateItems)
            {
                repairs.Add($"dropped BlockLayoutTemplate '{template.Signature}': carries no items or more than {MaxTemplateItems} placements+wires");
                continue;
            }

            // The Signature may name a block instance (resolved to that block's
            // signature) or a signature that some block of the design carries.
            var canonical = sigOf.GetValueOrDefault(template.Signature)
                            ?? (stampedSignatures.Contains(template.Signature) ? template.Signature : null);
            // An instance-name match is tried first, so a Signature equal to both an instance name
            // and some signature resolves through the instance.
            if (canonical is null)
            {
                repairs.Add($"dropped BlockLayoutTemplate '{template.Signature}': " +
                            "matches no channel in the design (Signature must name a design block)");
                continue;
            }

            // One exemplar block of this signature must hold every refdes the
            // template names; its pins and nets are the proof obligation.
            if (!TryResolveExemplar(template, canonical, sigOf, byInstance, out var exemplar))
            {
                repairs.Add($"dropped BlockLayoutTemplate '{template.Signature}': " +
                            "references parts outside a single block of its signature");
                continue;
            }

            // TemplateAnatomyLegal writes its own repair note before returning false.
            if (!TemplateAnatomyLegal(template, exemplar, repairs))
            {
                continue;
            }

            // At most one template per signature: the first one in plan order wins.
            if (!claimed.Add(canonical))
            {
                repairs.Add($"dropped BlockLayoutTemplate '{template.Signature}': a template for this channel signature is already kept");
                continue;
            }

            kept.Add(template with { Signature = canonical });
        }

        // The cap is applied after deduplication, and its notes do not name the dropped templates.
        if (kept.Count > MaxTemplates)
        {
            for (var i = MaxTemplates; i < kept.Count; i++)
            {
                repairs.Add($"dropped BlockLayoutTemplate: template cap ({MaxTemplates}) reached");
            }

            kept = kept.Take(MaxTemplates).ToList();
        }

        return kept;
    }

    /// <summary>Deterministic exemplar block for a template: the first block, in
    /// ordinal instance-name order, whose signature is <paramref name="canonical"/>
    /// and whose parts cover every refdes the template names (placements and both
    /// ends of every wire).</summary>
    private static bool TryResolveExemplar(
        BlockLayoutTemplate template,
        string canonical,
        Dictionary<string, string> sigOf,
        Dictionary<string, IReadOnlyList<DesignPart>> byInstance,
        [NotNullWhen(true)] out IReadOnlyList<DesignPart>? exemplar)
    {
        // Placements and both ends of every wire. The set is never empty here, because the
        // item-count check required at least one item.
        var neededRefs = new HashSet<string>(StringComparer.Ordinal);
        neededRefs.UnionWith(template.SupportPlacements.Select(p => p.SupportRef));
        neededRefs.UnionWith(template.InternalWires.SelectMany(w => new[] { w.FromRef, w.ToRef }));

        // Ordinal instance-name order makes the choice of exemplar repeatable when several blocks
        // share the signature.
        foreach (var (instanceName, signature) in sigOf.OrderBy(kv => kv.Key, StringComparer.Ordinal))
        {
            if (!signature.Equals(canonical, StringComparison.Ordinal))
            {
                continue;
            }

            var parts = byInstance[instanceName];
            var blockRefDes = new HashSet<string>(parts.Select(p => p.RefDes), StringComparer.Ordinal);
            if (neededRefs.All(blockRefDes.Contains))
            {
                exemplar = parts;
                return true;
            }
        }

        exemplar = null;
        return false;
    }

    /// <summary>The witness checks on the exemplar block: a support must not be the
    /// block's owner part and must share a net with its owner pin, and each wire's
    /// endpoints must exist and be the same net in this block.</summary>
    private static bool TemplateAnatomyLegal(
        BlockLayoutTemplate template, IReadOnlyList<DesignPart> exemplar, List<string> repairs)
    {
        // The owner part comes from the realizer, and the template's placements are measured
        // against that part's pins.
        var owner = BlockTemplateRealizer.OwnerPart(exemplar);
        // Every needed refdes was already found in this block by TryResolveExemplar, so the
        // lookups below cannot miss.
        var partByRef = exemplar.ToDictionary(p => p.RefDes, StringComparer.Ordinal);

        foreach (var placement in template.SupportPlacements)
        {
            if (placement.SupportRef.Equals(owner.RefDes, StringComparison.Ordinal))
            {
                repairs.Add($"dropped BlockLayoutTemplate '{template.Signature}': " +
                            $"names the block's owner part '{owner.RefDes}' as a support");
                return false;
            }

            if (!owner.PinNets.TryGetValue(placement.OwnerPin, out var ownerNet))
            {
                repairs.Add($"dropped BlockLayoutTemplate '{template.Signature}': owner pin " +
                            $"'{placement.OwnerPin}' not on owner part '{owner.RefDes}'");
                return false;
            }

            // The support may touch the owner net on any of its pins, not one named pin.
            var supportNets = partByRef[placement.SupportRef].PinNets.Values;
            if (!supportNets.Contains(ownerNet, StringComparer.Ordinal))
            {
                repairs.Add($"dropped BlockLayoutTemplate '{template.Signature}': support '{placement.SupportRef}' " +
                            $"does not carry the net '{ownerNet}' of owner pin '{placement.OwnerPin}' " +
                            $"on '{owner.RefDes}'");
                return false;
            }
        }

        foreach (var wire in template.InternalWires)
        {
            // Both pin names must exist on their parts before the nets can be compared.
            if (!partByRef[wire.FromRef].PinNets.TryGetValue(wire.FromPin, out var fromNet) ||
                !partByRef[wire.ToRef].PinNets.TryGetValue(wire.ToPin, out var toNet))
            {
                repairs.Add($"dropped BlockLayoutTemplate '{template.Signature}': a wire names a pin that does not exist");
                return false;
            }

            // A wire from a pin to itself is no wire at all.
            if (wire.FromRef.Equals(wire.ToRef, StringComparison.Ordinal) &&
                wire.FromPin.Equals(wire.ToPin, StringComparison.Ordinal))
            {
                repairs.Add($"dropped BlockLayoutTemplate '{template.Signature}': a wire connects a pin to itself");
                return false;
            }

            // Example: a wire from C1 pin 1 on N3 to C2 pin 2 on N3 passes, while N3 against GND
            // drops the template.
            if (!fromNet.Equals(toNet, StringComparison.Ordinal))
            {
                repairs.Add($"dropped BlockLayoutTemplate '{template.Signature}': a wire would join two different nets " +
                            $"('{fromNet}' vs '{toNet}')");
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Checks run in order: null fields, anchor, numeric citation audit, voltage match, length, one
    /// Heading per anchor, then the cap. Each failure drops that annotation with a note.
    /// </summary>
    private static List<AnnotationIntent> FilterAnnotations(
        IReadOnlyList<AnnotationIntent> annotations,
        HashSet<string> known,
        HashSet<string> refDesKnown,
        BoardDesign design,
        List<string> repairs)
    {
        // Both are computed once per call and shared by every annotation.
        var designFacts = DesignFacts(design);
        var legalVolts = LegalRailVoltages(design);
        var kept = new List<AnnotationIntent>(annotations.Count);
        var headingAnchors = new HashSet<string>(StringComparer.Ordinal);

        foreach (var annotation in annotations)
        {
            // The anchor may be either a block instance name or a part RefDes; both sets are
            // checked.
            if (annotation.Anchor is null || annotation.Text is null)
            {
                repairs.Add("dropped AnnotationIntent: null Anchor or Text");
                continue;
            }

            // An anchor that names neither a known block nor a real refdes would land
            // the call-out on nothing.
            if (!known.Contains(annotation.Anchor) && !refDesKnown.Contains(annotation.Anchor))
            {
                repairs.Add($"dropped AnnotationIntent: anchor '{annotation.Anchor}' names neither a known block nor a refdes");
                continue;
            }

            // Grounding audit: every numeric claim in the text must be cited by the
            // design facts. Failure drops the annotation.
            var audit = TranscriptNumericAudit.Audit(
                new[] { new TranscriptNumericAudit.AuditTurn(annotation.Text, [designFacts]) });
            // The audit gets the annotation text as its only turn and the rendered design facts as
            // its only citation source.
            if (!audit.Passed)
            {
                repairs.Add($"dropped AnnotationIntent anchored to '{annotation.Anchor}': uncited numeric claim ({audit.Describe()})");
                continue;
            }

            // A spoken volt figure must match a rail the design actually names; the
            // offending value rides the repair note.
            if (!IsVoltageLegal(annotation.Text, legalVolts, out var offendingVolts))
            {
                repairs.Add($"dropped AnnotationIntent anchored to '{annotation.Anchor}': " +
                            $"voltage claim {offendingVolts.ToString("0.##", CultureInfo.InvariantCulture)}V matches no design rail");
                continue;
            }

            // Length is checked after the content checks, so an over-long annotation with an
            // uncited number is reported for the number.
            if (annotation.Text.Length > MaxAnnotationTextLength)
            {
                repairs.Add($"dropped AnnotationIntent anchored to '{annotation.Anchor}': text exceeds {MaxAnnotationTextLength} characters");
                continue;
            }

            // The anchor is reserved only when a Heading has passed every earlier check, so a
            // rejected Heading leaves the anchor free for a later one. Non-heading kinds may share
            // an anchor freely.
            if (annotation.Kind == AnnotationKind.Heading && !headingAnchors.Add(annotation.Anchor))
            {
                repairs.Add($"dropped AnnotationIntent anchored to '{annotation.Anchor}': a Heading is already planned for this block");
                continue;
            }

            kept.Add(annotation);
        }

        // Six is counted over annotations that already passed every check; the rest are noted in
        // plan order.
        if (kept.Count > MaxAnnotations)
        {
            foreach (var dropped in kept.Skip(MaxAnnotations))
            {
                repairs.Add($"dropped AnnotationIntent anchored to '{dropped.Anchor}': annotation cap ({MaxAnnotations}) reached");
            }

            kept = kept.Take(MaxAnnotations).ToList();
        }

        return kept;
    }

    /// <summary>
    /// A missing hint is silent, a hint with no Size gets a note, and a size outside A0 to A5 gets
    /// a note; each of these returns null.
    /// </summary>
    private static PaperHint? FilterPaper(PaperHint? paper, List<string> repairs)
    {
        if (paper is null)
        {
            return null;
        }

        if (paper.Size is null)
        {
            repairs.Add("dropped PaperHint: Size is missing");
            return null;
        }

        // Normalised only for the whitelist check; the hint is returned as it arrived.
        var size = paper.Size.Trim().ToUpperInvariant();
        if (!s_paperWhitelist.Contains(size))
        {
            repairs.Add($"dropped PaperHint '{paper.Size}': not in the synthesized paper ladder");
            return null;
        }

        return paper;
    }

    /// <summary>
    /// Keeps known ids in their input order, duplicates included, and writes one note per unknown
    /// occurrence; callers remove duplicates themselves. A null label leaves the note without a
    /// quoted name.
    /// </summary>
    private static List<string> FilterKnownIds(
        IReadOnlyList<string> ids, HashSet<string> known, string recordKind, string? recordLabel, List<string> repairs)
    {
        var kept = new List<string>(ids.Count);
        foreach (var id in ids)
        {
            if (!known.Contains(id))
            {
                var label = recordLabel is null ? string.Empty : $" '{recordLabel}'";
                repairs.Add($"dropped unknown block '{id}' from {recordKind}{label}");
            }
            else
            {
                kept.Add(id);
            }
        }

        return kept;
    }
}
