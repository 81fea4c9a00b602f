using System.Collections.Immutable;
using System.Globalization;
using TorlaVo.Core.DesignQuality.Readability;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model.Schematic;
using TorlaVo.Core.Rendering;

namespace TorlaVo.AI.Ir;

/// <summary>
/// The text pass of a laid-out sheet. Preparation joins the pull-up rail entries a layout leaves
/// as separate same-net labels into one rail wire; the bounded terminal repair then turns each
/// label whose text overlaps a wire or another object's text to the first of its four spins that
/// clears both (the label stays on its connection point), and moves Reference/Value pairs with
/// <see cref="SchematicReadabilityFieldPairDeconflictionPass"/>. Every move is judged by the shared
/// readability comparators; the pass abstains rather than guess when the evidence is incomplete.
/// </summary>
internal static class TextDeconflictionPass
{
    /// <summary>Spins tried per overlapping label when the caller gives no budget.</summary>
    private const int DefaultCandidateBudgetPerLabel = 4;

    /// <summary>The four label spins: text to the right, up, left and down of the connection point.</summary>
    private static readonly (double Orientation, TextJustifyH JustifyH, string Name)[] LabelSpins =
    [
        (0, TextJustifyH.Left, "spin-right"),
        (90, TextJustifyH.Left, "spin-up"),
        (180, TextJustifyH.Right, "spin-left"),
        (270, TextJustifyH.Right, "spin-down"),
    ];

    /// <summary>Joins pull-up rail entries during preparation; ablation cases switch it off.</summary>
    internal static bool EnablePullupRailConsolidation { get; set; } = true;

    /// <summary>Reference/Value candidates per pair; null takes the field-pair pass's default.</summary>
    internal static int? CandidateBudgetPerPairForTests { get; set; }

    /// <summary>Spins per overlapping label; null takes <see cref="DefaultCandidateBudgetPerLabel"/>.</summary>
    internal static int? CandidateBudgetPerLabelForTests { get; set; }

    /// <summary>
    /// The whole pass on a flat sheet: preparation, then the bounded repair. An abstention puts
    /// the sheet, its warnings and its UUID draw back as they were and leaves a warning.
    /// </summary>
    internal static void Apply(
        Schematic schematic,
        List<string> warnings,
        SchematicTextPostprocessSnapshot textProfile,
        SchematicUuidSession uuids,
        CancellationToken cancellationToken,
        bool repairFieldsNearForeignBodies)
    {
        ArgumentNullException.ThrowIfNull(schematic);
        ArgumentNullException.ThrowIfNull(warnings);
        ArgumentNullException.ThrowIfNull(uuids);
        var snapshot = SchematicTextDeconflictionTransactionSnapshot.Capture(schematic, warnings);
        var ordinal = uuids.CaptureOrdinal();
        try
        {
            ApplyStrictPreparation(schematic, warnings, textProfile, uuids, cancellationToken);
            ApplyStrictTerminal(schematic, warnings, cancellationToken,
                KicadSchSerializer.Serialize(schematic), null, repairFieldsNearForeignBodies);
        }
        catch (SchematicTextDeconflictionAbstentionException abstention)
        {
            snapshot.Restore(schematic, warnings);
            uuids.RestoreOrdinal(ordinal);
            warnings.Add(string.Create(CultureInfo.InvariantCulture,
                $"TEXT-DECONFLICTION: abstained ({abstention.Kind}); the sheet's text stayed as laid out: {abstention.Message}"));
        }
    }

    /// <summary>
    /// Preparation of one physical sheet: joins pull-up rail entries when enabled. A configured
    /// localization or transliteration policy abstains, since the pass holds none to apply.
    /// </summary>
    internal static void ApplyStrictPreparation(
        Schematic schematic,
        List<string> warnings,
        SchematicTextPostprocessSnapshot textProfile,
        SchematicUuidSession uuids,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(schematic);
        ArgumentNullException.ThrowIfNull(warnings);
        ArgumentNullException.ThrowIfNull(textProfile);
        ArgumentNullException.ThrowIfNull(uuids);
        cancellationToken.ThrowIfCancellationRequested();
        if (textProfile.LocalizationPolicyConfigured || textProfile.TransliterationPolicyConfigured)
            throw new SchematicTextDeconflictionAbstentionException(
                SchematicTextDeconflictionAbstentionKind.IncompleteEvidence,
                "A text localization or transliteration policy is configured, and the text pass holds none to apply.");
        if (EnablePullupRailConsolidation)
            ConsolidatePullupRailEntries(schematic, warnings, uuids, cancellationToken);
    }

    /// <summary>
    /// The bounded repair of one sheet (at <paramref name="rootOccurrencePath"/> when given):
    /// label spins, then Reference/Value pairs, each judged against the full-scene probe.
    /// Repaired when the sheet no longer serializes to <paramref name="beforeScreen"/>.
    /// </summary>
    internal static SchematicTextDeconflictionResult ApplyStrictTerminal(
        Schematic schematic,
        List<string> warnings,
        CancellationToken cancellationToken,
        string beforeScreen,
        string? rootOccurrencePath,
        bool repairFieldsNearForeignBodies)
    {
        ArgumentNullException.ThrowIfNull(schematic);
        ArgumentNullException.ThrowIfNull(warnings);
        ArgumentNullException.ThrowIfNull(beforeScreen);
        cancellationToken.ThrowIfCancellationRequested();
        var baseline = RequireComplete(Probe(schematic, rootOccurrencePath), "text-baseline");
        var budget = CandidateBudgetPerLabelForTests ?? DefaultCandidateBudgetPerLabel;
        if (budget < 0)
            throw new ArgumentOutOfRangeException(nameof(CandidateBudgetPerLabelForTests));
        var repairs = RepairLabels(schematic, baseline, warnings, budget, cancellationToken, out var evaluated);
        var pairs = SchematicReadabilityFieldPairDeconflictionPass.Apply(
            schematic, warnings, cancellationToken, CandidateBudgetPerPairForTests, rootOccurrencePath,
            repairFieldsNearForeignBodies);
        var final = RequireComplete(Probe(schematic, rootOccurrencePath), "text-final");
        var outcome = string.Equals(KicadSchSerializer.Serialize(schematic), beforeScreen, StringComparison.Ordinal)
            ? SchematicTextDeconflictionOutcome.CleanUnchanged
            : SchematicTextDeconflictionOutcome.Repaired;
        return new SchematicTextDeconflictionResult(
            outcome,
            baseline.Evidence,
            final.Evidence,
            repairs,
            pairs.Repairs,
            evaluated + pairs.EvaluatedCandidateCount,
            2 + pairs.FullSceneProbeCount);
    }

    private static SchematicReadabilityCandidateProbeResult Probe(Schematic schematic, string? rootOccurrencePath)
        => rootOccurrencePath is null
            ? SchematicReadabilityCandidateProbe.Evaluate(schematic)
            : SchematicReadabilityCandidateProbe.EvaluateAtOccurrence(schematic, rootOccurrencePath);

    private static SchematicReadabilityCandidateProbeResult RequireComplete(
        SchematicReadabilityCandidateProbeResult probe, string candidate)
    {
        if (probe.IsComplete
            && probe.Evidence is { Disposition: SchematicReadabilityOpenCalibrationDisposition.Supported, PositiveMarginCalibrated: false })
            return probe;
        throw new SchematicTextDeconflictionAbstentionException(
            SchematicTextDeconflictionAbstentionKind.IncompleteEvidence,
            "Shared readability evidence was incomplete for '" + candidate + "': " + string.Join(';',
                probe.Evaluation.Rules
                    .Where(rule => rule.Status == SchematicReadabilityOpenCalibrationStatus.Incomplete)
                    .Select(rule => rule.DiagnosticCode + ":" + rule.Diagnostic)));
    }

    /// <summary>
    /// Turns each label of this sheet that fails a text/wire or text/text comparison to the first
    /// spin (within the budget) whose text fails neither; a label no spin clears stays as it was
    /// and is named in a warning.
    /// </summary>
    private static ImmutableArray<SchematicTextDeconflictionRepair> RepairLabels(
        Schematic schematic,
        SchematicReadabilityCandidateProbeResult baseline,
        List<string> warnings,
        int budget,
        CancellationToken cancellationToken,
        out int evaluated)
    {
        evaluated = 0;
        var scene = baseline.Build.Scene!;
        var sheetPath = scene.Sheets[0].SheetPath;
        var labels = schematic.Labels.Cast<SchLabelBase>().Concat(schematic.GlobalLabels)
            .Concat(schematic.HierarchicalLabels).ToDictionary(label => label.Id);
        var currentTexts = scene.Texts.ToDictionary(text => text.Key);
        var failing = baseline.TextWireRule.Occurrences.Select(o => (o.ComparatorOutcome, Key: o.Subject))
            .Concat(baseline.TextTextRule.Occurrences.SelectMany(o => new[]
            {
                (o.ComparatorOutcome, Key: o.Subject),
                (o.ComparatorOutcome, Key: o.Obstacle ?? o.Subject),
            }))
            .Where(o => o.ComparatorOutcome == SchematicReadabilityOpenCalibrationComparatorOutcome.Fail
                        && o.Key.Kind == SchematicReadabilityObjectKind.Text
                        && o.Key.SheetPath.Equals(sheetPath, StringComparison.Ordinal)
                        && labels.ContainsKey(o.Key.ObjectId))
            .Select(o => o.Key)
            .Distinct()
            .Order()
            .ToArray();

        var repairs = ImmutableArray.CreateBuilder<SchematicTextDeconflictionRepair>();
        foreach (var key in failing)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var label = labels[key.ObjectId];
            var baselineText = currentTexts[key];
            var (orientation, justifyH) = (label.Orientation, label.JustifyH);
            var attempts = 0;
            SchematicReadabilityText? chosen = null;
            string? chosenSpin = null;
            long? clearance = null;
            foreach (var spin in LabelSpins)
            {
                if (attempts >= budget) break;
                if (spin.Orientation == orientation && spin.JustifyH == justifyH) continue;
                attempts++;
                label.Orientation = spin.Orientation;
                label.JustifyH = spin.JustifyH;
                var candidate = BuildLabelText(label, baselineText);
                var measured = Assess(candidate, currentTexts.Values, scene.Wires);
                if (measured is { } gap)
                {
                    chosen = candidate;
                    chosenSpin = spin.Name;
                    clearance = gap == long.MaxValue ? null : gap;
                    break;
                }
            }
            evaluated += attempts;
            if (chosen is null || chosenSpin is null)
            {
                label.Orientation = orientation;
                label.JustifyH = justifyH;
                warnings.Add(string.Create(CultureInfo.InvariantCulture,
                    $"READABILITY-LABEL: no spin of label '{label.Name}' cleared its text overlap after {attempts} evaluations; it stayed as laid out."));
                continue;
            }

            currentTexts[key] = chosen;
            repairs.Add(new SchematicTextDeconflictionRepair(key, "label-spin", chosenSpin, clearance, attempts));
            warnings.Add(string.Create(CultureInfo.InvariantCulture,
                $"READABILITY-LABEL: turned label '{label.Name}' to {chosenSpin}; its text no longer overlaps a wire or another object's text (no positive-margin claim)."));
        }

        return repairs.ToImmutable();
    }

    private static SchematicReadabilityText BuildLabelText(SchLabelBase label, SchematicReadabilityText baseline)
    {
        if (SchematicReadabilitySceneBuilder.LabelRequest(label) is not { } request
            || !SchematicStrokeTextGeometry.TryBuild(request, out var primitive, out var failure))
            throw new SchematicTextDeconflictionAbstentionException(
                SchematicTextDeconflictionAbstentionKind.IncompleteEvidence,
                $"Shared stroke primitive failed for '{baseline.Key.Canonical}'.");
        return SchematicReadabilitySceneBuilder.FromPrimitive(
            baseline.Key, baseline.Owner, baseline.Kind, baseline.Value, primitive) with { AttachmentPoint = label.Position };
    }

    /// <summary>
    /// The smallest measured gap of <paramref name="text"/> to the same-sheet wires and the texts
    /// other objects own (long.MaxValue when nothing was measured), or null when any comparison
    /// fails. Incomplete evidence abstains.
    /// </summary>
    private static long? Assess(
        SchematicReadabilityText text,
        IEnumerable<SchematicReadabilityText> texts,
        IEnumerable<SchematicReadabilityWire> wires)
    {
        var smallest = long.MaxValue;
        var rows = wires.Where(wire => wire.Key.SheetPath.Equals(text.Key.SheetPath, StringComparison.Ordinal))
            .Select(wire =>
            {
                var row = SchematicReadabilityShadowMetric.MeasureTextToWireOccurrence(text, wire);
                return (row, SchematicReadabilityOpenCalibrationPolicy.CompareTextWireClearance(row));
            })
            .Concat(texts.Where(other => other.Owner != text.Owner
                                         && other.Key.SheetPath.Equals(text.Key.SheetPath, StringComparison.Ordinal))
                .OrderBy(other => other.Key)
                .Select(other =>
                {
                    var row = SchematicReadabilityShadowMetric.MeasureTextToTextOccurrence(text, other);
                    return (row, SchematicReadabilityOpenCalibrationPolicy.CompareTextTextClearance(row));
                }));
        foreach (var (row, outcome) in rows)
        {
            if (outcome == SchematicReadabilityOpenCalibrationComparatorOutcome.IncompleteEvidence)
                throw new SchematicTextDeconflictionAbstentionException(
                    SchematicTextDeconflictionAbstentionKind.IncompleteEvidence,
                    $"Shared targeted comparator was incomplete for '{row.Subject.Canonical}' and '{row.Obstacle?.Canonical}'.");
            if (outcome == SchematicReadabilityOpenCalibrationComparatorOutcome.Fail)
                return null;
            if (row.SignedDistanceIu is { } gap)
                smallest = Math.Min(smallest, gap);
        }
        return smallest;
    }

    /// <summary>
    /// Pull-up rail entries: two or more local labels of one net, each on the free end of its own
    /// vertical stub, in one row. They are joined by rail wire between neighbours (a junction on
    /// each inner entry) and only the leftmost label is kept, when nothing else (a wire, pin,
    /// label, junction or no-connect) lies on the rail between them. The net stays the same.
    /// </summary>
    private static void ConsolidatePullupRailEntries(
        Schematic schematic,
        List<string> warnings,
        SchematicUuidSession uuids,
        CancellationToken cancellationToken)
    {
        var geometry = SchematicGeometry.Build(schematic);
        var pinPoints = schematic.Symbols.SelectMany(symbol => geometry.Pins(symbol)).Select(pin => pin.World).ToList();
        foreach (var group in schematic.Labels.Where(label => !string.IsNullOrEmpty(label.Name))
                     .GroupBy(label => label.Name, StringComparer.Ordinal).OrderBy(g => g.Key, StringComparer.Ordinal).ToArray())
        {
            cancellationToken.ThrowIfCancellationRequested();
            var entries = group.Where(label => IsStubEnd(schematic, label.Position)).ToArray();
            foreach (var row in entries.GroupBy(label => label.Position.Y).OrderBy(row => row.Key))
            {
                var ordered = row.OrderBy(label => label.Position.X).ToArray();
                if (ordered.Length < 2 || ordered.Select(label => label.Position).Distinct().Count() != ordered.Length)
                    continue;
                var start = ordered[0].Position;
                var end = ordered[^1].Position;
                var entryPoints = ordered.Select(label => label.Position).ToHashSet();
                if (!RailIsClear(schematic, pinPoints, start, end, entryPoints))
                    continue;
                for (var i = 0; i + 1 < ordered.Length; i++)
                {
                    schematic.Wires.Add(new SchWire
                    {
                        Id = uuids.Next("text.pullup-rail.wire"),
                        Start = ordered[i].Position,
                        End = ordered[i + 1].Position,
                    });
                }
                for (var i = 1; i + 1 < ordered.Length; i++)
                    schematic.Junctions.Add(new SchJunction { Id = uuids.Next("text.pullup-rail.junction"), Position = ordered[i].Position });
                foreach (var removed in ordered.Skip(1))
                    schematic.Labels.Remove(removed);
                warnings.Add(string.Create(CultureInfo.InvariantCulture,
                    $"TEXT-PULLUP-RAIL: joined {ordered.Length} '{group.Key}' rail entries with one rail wire and kept one label."));
            }
        }
    }

    /// <summary>The point is the end of exactly one wire, a vertical one, and lies on no other wire.</summary>
    private static bool IsStubEnd(Schematic schematic, Vector2L point)
    {
        var touching = schematic.Wires.Where(wire => SegmentGeometry.OnSegment(wire.Start, wire.End, point)).ToArray();
        return touching.Length == 1
               && touching[0].Start.X == touching[0].End.X
               && (touching[0].Start == point || touching[0].End == point);
    }

    private static bool RailIsClear(
        Schematic schematic, List<Vector2L> pinPoints, Vector2L start, Vector2L end, HashSet<Vector2L> entries)
    {
        bool OnRail(Vector2L p) => !entries.Contains(p) && SegmentGeometry.OnSegment(start, end, p);
        // A wire other than the entry stubs may not touch the rail at all.
        if (schematic.Wires.Any(wire => !(entries.Contains(wire.Start) || entries.Contains(wire.End))
                                        && SegmentGeometry.SquaredSegmentToSegmentDistance(wire.Start, wire.End, start, end) == 0))
            return false;
        return !pinPoints.Any(OnRail)
               && !schematic.Labels.Cast<SchLabelBase>().Concat(schematic.GlobalLabels).Concat(schematic.HierarchicalLabels)
                   .Any(label => OnRail(label.Position))
               && !schematic.Junctions.Any(junction => OnRail(junction.Position))
               && !schematic.NoConnects.Any(noConnect => OnRail(noConnect.Position));
    }
}
