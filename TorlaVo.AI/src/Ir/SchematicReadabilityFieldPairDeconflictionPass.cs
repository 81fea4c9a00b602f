/*
 * Moves the visible Reference and Value fields of schematic symbols to new poses and leaves
 * bodies, pins and wires alone. Apply takes a baseline readability probe, resolves one owner per
 * eligible symbol and visits the owners in a fixed order. For each owner it tries a bounded menu
 * of pair poses from SymbolTextPlacer until one passes the shared wire, text and body comparators.
 * A dictionary of current text geometry is updated after each move, so later owners are judged
 * against earlier moves, and an optional second sweep moves lone fields that read nearer a foreign
 * body. Any repair triggers a second probe, which must show no new failing occurrence or the pass
 * abstains by throwing.
 */
using System.Collections.Immutable;
using System.Globalization;
using TorlaVo.AI.Ir.Layout;
using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.DesignQuality.Readability;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;
using TorlaVo.Core.Rendering;

namespace TorlaVo.AI.Ir;

/// <summary>
/// Field-only pass for a symbol's visible Reference/Value pair. It moves the
/// two fields of one owner together onto a bounded candidate pose (the body,
/// pins and connectivity stay unchanged) and commits a candidate only when
/// the shared readability comparators report no negative wire/text/body
/// overlap for it.
/// </summary>
internal static class SchematicReadabilityFieldPairDeconflictionPass
{
    /// <summary>
    /// Default cap on candidates drawn per owner when the caller passes no budget. A budget of zero
    /// is accepted and means no candidate is ever evaluated.
    /// </summary>
    private const int DefaultCandidateBudgetPerPair = 33;

    /// <summary>
    /// Returns the baseline and final evidence, the repairs made, the total candidates evaluated
    /// and how many probes ran: 1 when nothing moved, 2 otherwise. Fields are mutated in place on
    /// the schematic, and warnings receives one advisory line per move, fallback or blocked owner.
    /// Incomplete evidence, broken ownership, or a negative overlap that no candidate clears
    /// surfaces as a SchematicTextDeconflictionAbstentionException, not as a return value.
    /// </summary>
    internal static SchematicFieldPairDeconflictionResult Apply(
        Schematic schematic,
        List<string> warnings,
        CancellationToken cancellationToken,
        int? candidateBudgetPerPair = null,
        string? rootOccurrencePath = null,
        bool repairFieldsNearForeignBodies = false)
    {
        ArgumentNullException.ThrowIfNull(schematic);
        ArgumentNullException.ThrowIfNull(warnings);
        cancellationToken.ThrowIfCancellationRequested();
        // A null budget means the default. A negative budget is rejected before any probe runs.
        var candidateBudget = candidateBudgetPerPair ?? DefaultCandidateBudgetPerPair;
        if (candidateBudget < 0)
            throw new ArgumentOutOfRangeException(nameof(candidateBudgetPerPair));

        // The baseline probe must be complete, Supported and not positive-margin calibrated. Its
        // scene supplies all the text, wire and body geometry that the candidate checks below use.
        var baseline = RequireComplete(EvaluateAtOccurrence(schematic, rootOccurrencePath),
            "field-pair-baseline");
        // Wires and bodies are taken from this baseline scene and are never refreshed, because
        // only field texts move, and those moves are tracked in currentTexts.
        var scene = baseline.Build.Scene;
        var geometry = SchematicGeometry.Build(schematic);
        // Keyed by stable text key, so a rebuilt candidate text, which keeps its key, replaces the
        // old entry in place. ToDictionary throws if the scene holds two texts with the same key.
        var currentTexts = scene.Texts.ToDictionary(text => text.Key);
        // ToArray forces the lazy ResolveOwners, so any ownership abstention fires before a single
        // field is moved. Sorting by Y, then X, then reference text, then owner key fixes the
        // visiting order. That order matters because each move changes what later owners are
        // checked against.
        var owners = ResolveOwners(schematic, scene, geometry)
            .OrderBy(owner => owner.Symbol.Position.Y).ThenBy(owner => owner.Symbol.Position.X)
            .ThenBy(owner => ReferenceOf(owner.Symbol), StringComparer.Ordinal)
            .ThenBy(owner => owner.Owner).ToArray();

        var repairs = ImmutableArray.CreateBuilder<SchematicFieldPairRepair>();
        var candidatesEvaluated = 0;
        foreach (var owner in owners)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var referenceText = currentTexts[owner.ReferenceText.Key];
            var valueText = currentTexts[owner.ValueText.Key];
            // The pair is assessed against every current text, so texts already moved for earlier
            // owners count at their new poses.
            var overlap = AssessPair(referenceText, valueText, currentTexts.Values, scene.Wires, scene.Bodies);
            // Non-null ("left" or "right") only when an outward lateral justification exists and
            // the two fields are not both already justified that way.
            var styleFamily = LateralStyleFamily(owner);
            // The foreign-body trigger applies only when the option is on and the pair has no
            // negative overlap. A negative pair is handled by the overlap path, whose candidate
            // loop still applies the foreign-body test.
            var closerRepair = repairFieldsNearForeignBodies
                && !overlap.HasNegativeOverlap
                && (IsCloserToForeignBody(referenceText, owner.Owner, scene.Bodies)
                    || IsCloserToForeignBody(valueText, owner.Owner, scene.Bodies));
            // An owner needs work for one of three reasons, in priority order: negative overlap,
            // fields reading nearer a foreign body, or a pending lateral style. With none of these
            // it is left untouched.
            if (!overlap.HasNegativeOverlap && !closerRepair && styleFamily is null)
                continue;

            // chosen holds the first candidate that clears overlap and, when the option is on, the
            // foreign-body test. fallback holds the first candidate that clears only the overlap
            // and is used solely for negative pairs.
            SymbolTextPairCandidate? chosen = null;
            SchematicReadabilityText? chosenReference = null;
            SchematicReadabilityText? chosenValue = null;
            SymbolTextPairCandidate? fallback = null;
            SchematicReadabilityText? fallbackReference = null;
            SchematicReadabilityText? fallbackValue = null;
            var evaluations = 0;
            IEnumerable<SymbolTextPairCandidate> candidates = SymbolTextPlacer.EnumeratePairCandidates(
                owner.Body.Envelope, owner.Symbol.Position);
            // For a style-only owner the menu is cut to candidates whose Kind equals the style
            // family string, so only poses of that lateral family are tried.
            if (!overlap.HasNegativeOverlap && !closerRepair)
            {
                candidates = candidates.Where(candidate =>
                    string.Equals(candidate.Kind, styleFamily, StringComparison.Ordinal));
            }
            // The budget caps candidates drawn, not candidates assessed: the authored pose skipped
            // below still increments both counters. Example: with budget 33 and the authored pose
            // third in the menu, at most 32 new poses are assessed.
            foreach (var candidate in candidates.Take(candidateBudget))
            {
                cancellationToken.ThrowIfCancellationRequested();
                evaluations++;
                candidatesEvaluated++;
                // Offsets are relative to the symbol position, so the same candidate menu works
                // wherever the symbol sits.
                var referencePosition = owner.Symbol.Position + candidate.Placement.ReferenceOffset;
                var valuePosition = owner.Symbol.Position + candidate.Placement.ValueOffset;
                if (referencePosition == owner.Reference.Position
                    && valuePosition == owner.Value.Position
                    && candidate.ReferenceJustifyH == owner.Reference.JustifyH
                    && candidate.ValueJustifyH == owner.Value.JustifyH)
                {
                    // The authored pose is never an improving candidate.
                    continue;
                }

                // Each candidate text is rebuilt through the shared stroke geometry, so its ink
                // matches what the comparators measure for real fields. A build failure abstains
                // the whole pass.
                var candidateReference = BuildCandidateText(
                    owner.Symbol, owner.Reference, referenceText, referencePosition,
                    candidate.ReferenceJustifyH);
                var candidateValue = BuildCandidateText(
                    owner.Symbol, owner.Value, valueText, valuePosition,
                    candidate.ValueJustifyH);
                // currentTexts still holds this owner's old texts. AssessPair excludes them by
                // key, so the pair is never compared with its own prior pose.
                var candidateOverlap = AssessPair(
                    candidateReference, candidateValue,
                    currentTexts.Values, scene.Wires, scene.Bodies);
                // A single Fail against a wire, a text or a body, or between the two fields,
                // rejects the candidate.
                if (candidateOverlap.HasNegativeOverlap)
                    continue;
                // Only candidates that clear the overlap reach this test. With the foreign-body
                // option off, the first such candidate is accepted outright.
                if (repairFieldsNearForeignBodies
                    && (IsCloserToForeignBody(candidateReference, owner.Owner, scene.Bodies)
                        || IsCloserToForeignBody(candidateValue, owner.Owner, scene.Bodies)))
                {
                    // The candidate still reads nearer a different body:
                    // keep searching. While the pair is negative, the first
                    // pose that clears the overlap is remembered as fallback.
                    if (overlap.HasNegativeOverlap && fallback is null)
                    {
                        fallback = candidate;
                        fallbackReference = candidateReference;
                        fallbackValue = candidateValue;
                    }
                    continue;
                }

                chosen = candidate;
                chosenReference = candidateReference;
                chosenValue = candidateValue;
                break;
            }
            // The fallback applies only when no candidate passed both tests. Clearing the overlap
            // takes priority over body proximity, and the warning records that compromise.
            if (chosen is null && fallback is not null)
            {
                chosen = fallback;
                chosenReference = fallbackReference;
                chosenValue = fallbackValue;
                warnings.Add(string.Format(
                    CultureInfo.InvariantCulture,
                    "READABILITY-FIELD-PAIR: cleared {0}'s overlap with a pose that still reads nearer another body; no bounded candidate satisfied both.",
                    ReferenceOf(owner.Symbol)));
            }
            // When nothing was chosen, a negative pair cannot be left as it is, so the pass
            // abstains. Foreign-body and style-only owners keep their authored fields and only log
            // a warning.
            if (chosen is null || chosenReference is null || chosenValue is null)
            {
                if (overlap.HasNegativeOverlap)
                    throw Abstain(
                        SchematicTextDeconflictionAbstentionKind.CandidateBudgetExhausted,
                        $"No bounded atomic Reference/Value candidate cleared negative shared wire/text/body " +
                        $"overlap for '{owner.Owner.Canonical}' after " +
                        $"{evaluations.ToString(CultureInfo.InvariantCulture)} evaluations.");
                if (closerRepair)
                    warnings.Add(
                        $"READABILITY-FIELD-PAIR: no bounded Reference/Value candidate kept " +
                        $"{ReferenceOf(owner.Symbol)}'s fields nearest their own body after " +
                        $"{evaluations.ToString(CultureInfo.InvariantCulture)} evaluations; the pair " +
                        "stayed byte-identical for the occurrence gate to report.");
                else
                    warnings.Add(
                        $"READABILITY-FIELD-PAIR: style-only {styleFamily} owner-lane preference for " +
                        $"{ReferenceOf(owner.Symbol)} was blocked; Reference/Value stayed byte-identical " +
                        "(producer advisory only; no DQA promotion or positive-margin claim).");
                continue;
            }

            var selected = chosen.Value;
            // The snapshot is taken before the four setters, so if any setter throws, the pair is
            // put back to its authored pose instead of being left half moved.
            var before = PairPoseSnapshot.Capture(owner.Reference, owner.Value);
            try
            {
                // Positions come from the built primitive's anchor, the same geometry that passed
                // the comparators, so the model and the assessment agree.
                owner.Reference.Position = chosenReference.Anchor;
                owner.Reference.JustifyH = selected.ReferenceJustifyH;
                owner.Value.Position = chosenValue.Anchor;
                owner.Value.JustifyH = selected.ValueJustifyH;
            }
            catch
            {
                before.Restore(owner.Reference, owner.Value);
                throw;
            }

            // Recording the new texts makes later owners and the single-field sweep check against
            // this pair's new pose.
            currentTexts[chosenReference.Key] = chosenReference;
            currentTexts[chosenValue.Key] = chosenValue;
            // The flag records whether the move cleared a negative overlap, and it also selects
            // the sentence below.
            repairs.Add(new SchematicFieldPairRepair(
                owner.Owner, selected.Kind, selected.Canonical, overlap.HasNegativeOverlap, evaluations));
            // The sentence follows the trigger priority: negative overlap first, then the
            // foreign-body repair, and the style wording as the default.
            var sentence = "READABILITY-FIELD-PAIR: atomically moved {0} Reference/Value using {1}; deterministic same-side owner-lane preference applied (producer advisory only; no DQA promotion).";
            if (overlap.HasNegativeOverlap)
            {
                sentence = "READABILITY-FIELD-PAIR: atomically moved {0} Reference/Value using {1}; negative shared wire/text/body overlap cleared at the existing 0-IU boundary (no positive-margin claim).";
            }
            else if (closerRepair)
            {
                sentence = "READABILITY-FIELD-PAIR: atomically moved {0} Reference/Value using {1}; both fields now sit nearest their own body instead of a neighbouring symbol (no positive-margin claim).";
            }
            warnings.Add(string.Format(
                CultureInfo.InvariantCulture, sentence, ReferenceOf(owner.Symbol), selected.Canonical));
        }

        // Runs after all pairs, so single fields are checked against every pair's final pose. Its
        // attempt count is added to the pair total.
        if (repairFieldsNearForeignBodies)
        {
            candidatesEvaluated += RepairSingleFields(
                schematic, scene, currentTexts, repairs, warnings,
                candidateBudget, cancellationToken);
        }

        // With no repair the schematic is unchanged, so the baseline evidence serves as both
        // before and after, and no second probe runs.
        if (repairs.Count == 0)
        {
            return new SchematicFieldPairDeconflictionResult(
                baseline.Evidence, baseline.Evidence,
                ImmutableArray<SchematicFieldPairRepair>.Empty, candidatesEvaluated, 1);
        }

        // A second full probe re-measures the mutated schematic, because the per-candidate checks
        // only covered moved texts against the baseline scene.
        var final = RequireComplete(EvaluateAtOccurrence(schematic, rootOccurrencePath), "field-pair-final");
        // The pass abstains in three cases: any rule gained a failing occurrence the baseline
        // lacked, any repaired symbol's text still fails, or a repaired owner's text keys or
        // ownership changed.
        var worsened =
            IntroducesNegative(baseline.TextWireRule, final.TextWireRule)
            || IntroducesNegative(baseline.TextTextRule, final.TextTextRule)
            || IntroducesNegative(baseline.TextBodyRule, final.TextBodyRule);
        if (worsened || RepairedPairStillNegative(final, repairs)
                     || !OwnershipPreserved(baseline, final, repairs))
        {
            throw Abstain(
                SchematicTextDeconflictionAbstentionKind.CandidateBudgetExhausted,
                "Final atomic field-pair candidate introduced or retained negative shared " +
                "wire/text/body evidence, or changed stable owner/role identity.");
        }
        return new SchematicFieldPairDeconflictionResult(
            baseline.Evidence, final.Evidence, repairs.ToImmutable(), candidatesEvaluated, 2);
    }

    /// <summary>
    /// Scopes the probe to one occurrence path when one is given. Otherwise it evaluates the whole
    /// schematic.
    /// </summary>
    private static SchematicReadabilityCandidateProbeResult EvaluateAtOccurrence(
        Schematic schematic, string? rootOccurrencePath)
    {
        if (rootOccurrencePath is not null)
            return SchematicReadabilityCandidateProbe.EvaluateAtOccurrence(
                schematic, rootOccurrencePath);
        return SchematicReadabilityCandidateProbe.Evaluate(schematic);
    }

    /// <summary>
    /// Reports whether any non-power symbol with exactly one visible Reference and one visible
    /// Value has a lateral style family. It uses the symbol's graphical body box instead of a
    /// readability scene and returns at the first such symbol.
    /// </summary>
    internal static bool HasPendingLateralStyleRepair(Schematic schematic)
    {
        ArgumentNullException.ThrowIfNull(schematic);
        var geometry = SchematicGeometry.Build(schematic);
        foreach (var symbol in schematic.Symbols)
        {
            if (geometry.IsPowerSymbol(symbol))
                continue;
            var referenceFields = VisibleFields(symbol, "Reference");
            var valueFields = VisibleFields(symbol, "Value");
            if (referenceFields.Length != 1 || valueFields.Length != 1)
                continue;
            var body = geometry.SymbolGraphicalBodyBox(symbol);
            // A zero-size body box gives no side to justify against, so such symbols are skipped.
            if (body.Size.X == 0 && body.Size.Y == 0)
                continue;
            if (LateralStyleFamily(symbol, referenceFields[0], valueFields[0], body) is not null)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Lazily yields one owner per non-power symbol with exactly one visible Reference and one
    /// visible Value field. The scene must hold exactly one complete symbol text per role for that
    /// symbol, both owned by the symbol's own body, and that body must appear exactly once;
    /// otherwise it abstains.
    /// </summary>
    private static IEnumerable<FieldPairOwner> ResolveOwners(
        Schematic schematic,
        SchematicReadabilityScene scene,
        SchematicGeometry geometry)
    {
        foreach (var symbol in schematic.Symbols)
        {
            if (geometry.IsPowerSymbol(symbol))
                continue;
            var referenceFields = VisibleFields(symbol, "Reference");
            var valueFields = VisibleFields(symbol, "Value");
            // A symbol with a missing or duplicated visible field is not a pair owner.
            // RepairSingleFields takes the case of exactly one visible field.
            if (referenceFields.Length != 1 || valueFields.Length != 1)
                continue;
            var referenceMatches = scene.Texts.Where(text =>
                text.Key.Kind == SchematicReadabilityObjectKind.CompleteSymbolText &&
                text.Key.ObjectId == symbol.Id &&
                string.Equals(text.Key.FieldRole, "Reference", StringComparison.Ordinal)).ToArray();
            var valueMatches = scene.Texts.Where(text =>
                text.Key.Kind == SchematicReadabilityObjectKind.CompleteSymbolText &&
                text.Key.ObjectId == symbol.Id &&
                string.Equals(text.Key.FieldRole, "Value", StringComparison.Ordinal)).ToArray();
            if (referenceMatches.Length != 1 || valueMatches.Length != 1)
            {
                // Zero scene matches for both roles skips the symbol quietly. A one-sided or
                // duplicated match abstains.
                if (referenceMatches.Length == 0 && valueMatches.Length == 0)
                    continue;
                throw Abstain(
                    SchematicTextDeconflictionAbstentionKind.UnsupportedResponsibleSubject,
                    $"Symbol {symbol.Id:D} did not resolve to one visible Reference and one visible Value.");
            }

            var owner = referenceMatches[0].Owner;
            var body = scene.Bodies.Where(body => body.Key == owner).ToArray();
            // All of these must hold: the owner is a symbol body for this symbol, both texts share
            // that owner and carry its id, and the scene has exactly one body with that key.
            if (owner.Kind != SchematicReadabilityObjectKind.SymbolBody
                || owner.ObjectId != symbol.Id
                || valueMatches[0].Owner != owner
                || referenceMatches[0].Key.ObjectId != owner.ObjectId
                || valueMatches[0].Key.ObjectId != owner.ObjectId
                || body.Length != 1)
            {
                throw Abstain(
                    SchematicTextDeconflictionAbstentionKind.UnsupportedResponsibleSubject,
                    $"Visible Reference/Value ownership was incomplete for symbol {symbol.Id:D}.");
            }

            yield return new FieldPairOwner(
                owner, symbol, referenceFields[0], valueFields[0],
                referenceMatches[0], valueMatches[0], body[0]);
        }
    }

    /// <summary>
    /// Uses the scene body envelope as the box, whereas HasPendingLateralStyleRepair uses the
    /// geometry body box.
    /// </summary>
    private static string? LateralStyleFamily(FieldPairOwner owner)
        => LateralStyleFamily(owner.Symbol, owner.Reference, owner.Value, owner.Body.Envelope);

    /// <summary>
    /// Maps the placer's outward justification to the candidate Kind strings "right" and "left". It
    /// returns null when there is no outward side, when both fields already use it, or when it is
    /// any other justification.
    /// </summary>
    private static string? LateralStyleFamily(
        SchSymbol symbol, SchField reference, SchField value, Box2L body)
    {
        var outward = SymbolTextPlacer.ResolveLateralOutwardJustification(
            symbol, reference, value, body);
        if (outward is null || (reference.JustifyH == outward.Value && value.JustifyH == outward.Value))
            return null;
        return outward.Value switch
        {
            TextJustifyH.Right => "right",
            TextJustifyH.Left => "left",
            _ => null,
        };
    }

    /// <summary>
    /// A field counts only if it is not hidden, has a non-empty value, and its name matches the
    /// role exactly, case included.
    /// </summary>
    private static SchField[] VisibleFields(SchSymbol symbol, string role)
        => symbol.Fields.Where(field => !field.IsHidden
            && !string.IsNullOrEmpty(field.Value)
            && field.Name.Equals(role, StringComparison.Ordinal)).ToArray();

    /// <summary>
    /// Builds what a field would look like at the given position and horizontal justification,
    /// keeping the baseline's key, owner and text value. Orientation and vertical justification
    /// come from the field and the symbol, so only the anchor and horizontal justification vary
    /// between candidates.
    /// </summary>
    private static SchematicReadabilityText BuildCandidateText(
        SchSymbol symbol,
        SchField field,
        SchematicReadabilityText baseline,
        Vector2L position,
        TextJustifyH justifyH)
    {
        // Combines the field's own orientation with the symbol's rotation and mirror to get the
        // pose on the sheet.
        var pose = SchematicStrokeTextGeometry.ResolveSymbolFieldPose(
            field.Orientation,
            symbol.Orientation,
            symbol.Mirror,
            justifyH,
            field.JustifyV);
        // A missing thickness is passed as 0 to the shared builder.
        if (!SchematicStrokeTextGeometry.TryBuild(
                new SchematicStrokeTextRequest(
                    baseline.Value,
                    position,
                    pose.OrientationDegrees,
                    pose.JustifyH,
                    pose.JustifyV,
                    field.TextHeight,
                    field.TextWidth,
                    field.Thickness ?? 0,
                    field.IsBold,
                    field.IsItalic,
                    field.IsMirrored),
                out var primitive,
                out var failure)
            || primitive is null
            || primitive.Segments.IsEmpty)
        {
            // A failed build, a null primitive or a primitive with no segments leaves nothing to
            // measure, so the pass abstains.
            throw Abstain(
                SchematicTextDeconflictionAbstentionKind.IncompleteEvidence,
                $"Shared stroke primitive failed for '{baseline.Key.Canonical}': {failure?.Code}:{failure?.Detail}");
        }

        // Each ink segment becomes a capsule of the stroke width, the shape the comparators
        // measure against wires, texts and bodies.
        return baseline with
        {
            Anchor = primitive.Anchor,
            OrientationDegrees = primitive.Pose.OrientationDegrees,
            JustifyH = primitive.Pose.JustifyH,
            JustifyV = primitive.Pose.JustifyV,
            Mirror = primitive.Pose.Mirror,
            TextHeightIu = primitive.TextHeightIu,
            TextWidthIu = primitive.TextWidthIu,
            EffectiveStrokeWidthIu = primitive.StrokeWidthIu,
            Ink = primitive.Segments
                .Select(segment => new SchematicReadabilityCapsule(
                    segment.Start, segment.End, primitive.StrokeWidthIu))
                .ToImmutableArray(),
            InkEnvelope = primitive.InkBounds,
        };
    }

    /// <summary>
    /// True when the field ink lies nearer a different body on the same
    /// sheet than its own body (optionally only power bodies).
    /// </summary>
    private static bool IsCloserToForeignBody(
        SchematicReadabilityText field,
        SchematicReadabilityObjectKey owner,
        IEnumerable<SchematicReadabilityBody> bodies,
        bool powerOnly = false)
    {
        // Without ink, or without its own body in the list, there is nothing to compare, so the
        // result is false.
        if (field.Ink.IsDefaultOrEmpty)
            return false;
        var ownerBody = bodies.FirstOrDefault(body => body.Key == owner);
        if (ownerBody is null)
            return false;
        // Each gap is the smallest signed distance over all ink capsules, and a foreign body wins
        // only with a strictly smaller gap. Example: an own gap of 120 and a same-sheet foreign
        // gap of 80 give true, while equal gaps give false.
        var ownGap = field.Ink.Min(capsule =>
            SchematicReadabilityGeometry.SignedDistanceIu(capsule, ownerBody.Envelope));
        foreach (var body in bodies)
        {
            if (body.Key == owner)
                continue;
            // Bodies on other sheets are ignored.
            if (!string.Equals(body.Key.SheetPath, field.Key.SheetPath, StringComparison.Ordinal))
                continue;
            if (powerOnly
                && !body.LibraryId.StartsWith("power:", StringComparison.Ordinal))
            {
                continue;
            }
            var foreignGap = field.Ink.Min(capsule =>
                SchematicReadabilityGeometry.SignedDistanceIu(capsule, body.Envelope));
            if (foreignGap < ownGap)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Reports whether either field fails any shared clearance comparator against same-sheet wires,
    /// other texts or bodies, or whether the two fields fail against each other. Bodies are not
    /// filtered by owner, so each field is also checked against its own body.
    /// </summary>
    private static PairAssessment AssessPair(
        SchematicReadabilityText reference,
        SchematicReadabilityText value,
        IEnumerable<SchematicReadabilityText> allTexts,
        IEnumerable<SchematicReadabilityWire> wires,
        IEnumerable<SchematicReadabilityBody> bodies)
    {
        var hasNegativeOverlap = false;
        foreach (var field in new[] { reference, value })
        {
            foreach (var wire in wires.Where(candidate =>
                         string.Equals(candidate.Key.SheetPath, field.Key.SheetPath, StringComparison.Ordinal)))
            {
                var row = SchematicReadabilityShadowMetric.MeasureTextToWireOccurrence(field, wire);
                // The |= keeps looping after a Fail, so every comparator still runs and any
                // incomplete outcome abstains instead of being skipped.
                hasNegativeOverlap |= RequireComparator(
                        SchematicReadabilityOpenCalibrationPolicy.CompareTextWireClearance(row),
                        field.Key,
                        wire.Key)
                    == SchematicReadabilityOpenCalibrationComparatorOutcome.Fail;
            }

            // Both fields of the pair are excluded here and compared with each other once after
            // the loop. Sorting by key fixes the comparison order.
            foreach (var other in allTexts
                         .Where(candidate => candidate.Key != reference.Key
                                             && candidate.Key != value.Key
                                             && string.Equals(candidate.Key.SheetPath, field.Key.SheetPath, StringComparison.Ordinal))
                         .OrderBy(text => text.Key))
            {
                var row = SchematicReadabilityShadowMetric.MeasureTextToTextOccurrence(field, other);
                hasNegativeOverlap |= RequireComparator(
                        SchematicReadabilityOpenCalibrationPolicy.CompareTextTextClearance(row),
                        field.Key,
                        other.Key)
                    == SchematicReadabilityOpenCalibrationComparatorOutcome.Fail;
            }

            foreach (var body in bodies.Where(candidate =>
                         string.Equals(candidate.Key.SheetPath, field.Key.SheetPath, StringComparison.Ordinal)))
            {
                var row = SchematicReadabilityShadowMetric.MeasureTextToBodyOccurrence(field, body);
                hasNegativeOverlap |= RequireComparator(
                        SchematicReadabilityOpenCalibrationPolicy.CompareTextBodyClearance(row),
                        field.Key,
                        body.Key)
                    == SchematicReadabilityOpenCalibrationComparatorOutcome.Fail;
            }
        }

        // The reference-to-value check runs once, not once per field.
        var textRow = SchematicReadabilityShadowMetric.MeasureTextToTextOccurrence(reference, value);
        hasNegativeOverlap |= RequireComparator(
                SchematicReadabilityOpenCalibrationPolicy.CompareTextTextClearance(textRow),
                reference.Key,
                value.Key)
            == SchematicReadabilityOpenCalibrationComparatorOutcome.Fail;
        return new PairAssessment(hasNegativeOverlap);
    }

    /// <summary>
    /// Returns any outcome other than IncompleteEvidence unchanged. An incomplete outcome becomes
    /// an abstention naming both objects.
    /// </summary>
    private static SchematicReadabilityOpenCalibrationComparatorOutcome RequireComparator(
        SchematicReadabilityOpenCalibrationComparatorOutcome outcome,
        SchematicReadabilityObjectKey subject,
        SchematicReadabilityObjectKey obstacle)
    {
        if (outcome == SchematicReadabilityOpenCalibrationComparatorOutcome.IncompleteEvidence)
            throw Abstain(
                SchematicTextDeconflictionAbstentionKind.IncompleteEvidence,
                $"Shared targeted comparator was incomplete for '{subject.Canonical}' and " +
                $"'{obstacle.Canonical}'.");
        return outcome;
    }

    /// <summary>
    /// Failing occurrences already present in the baseline are tolerated by id, so only a Fail
    /// under an id the baseline did not fail counts. Example: the baseline fails {a, b} and the
    /// final fails {b, c}, so c makes this true.
    /// </summary>
    private static bool IntroducesNegative(
        SchematicReadabilityOpenCalibrationRuleResult baseline,
        SchematicReadabilityOpenCalibrationRuleResult candidate)
    {
        var allowed = baseline.Occurrences
            .Where(occurrence
                => occurrence.ComparatorOutcome
                    == SchematicReadabilityOpenCalibrationComparatorOutcome.Fail)
            .Select(occurrence => occurrence.OccurrenceId)
            .ToHashSet(StringComparer.Ordinal);
        return candidate.Occurrences.Any(occurrence
            => occurrence.ComparatorOutcome
                == SchematicReadabilityOpenCalibrationComparatorOutcome.Fail
            && !allowed.Contains(occurrence.OccurrenceId));
    }

    /// <summary>
    /// Looks for any Fail in the final probe whose subject, or for text-text also the obstacle, is
    /// a complete symbol text of a repaired symbol. Any text of that symbol counts, not only the
    /// moved role, and single-field repairs are included.
    /// </summary>
    private static bool RepairedPairStillNegative(
        SchematicReadabilityCandidateProbeResult final,
        IEnumerable<SchematicFieldPairRepair> repairs)
    {
        var owners = repairs.Select(repair => repair.Owner.ObjectId).ToHashSet();
        return final.TextWireRule.Occurrences.Any(occurrence
                   => IsRepairedField(occurrence.Subject, owners)
                      && occurrence.ComparatorOutcome
                          == SchematicReadabilityOpenCalibrationComparatorOutcome.Fail)
               || final.TextTextRule.Occurrences.Any(occurrence
                   => (IsRepairedField(occurrence.Subject, owners)
                       || occurrence.Obstacle is { } obstacle
                          && IsRepairedField(obstacle, owners))
                      && occurrence.ComparatorOutcome
                          == SchematicReadabilityOpenCalibrationComparatorOutcome.Fail)
               || final.TextBodyRule.Occurrences.Any(occurrence
                   => IsRepairedField(occurrence.Subject, owners)
                      && occurrence.ComparatorOutcome
                          == SchematicReadabilityOpenCalibrationComparatorOutcome.Fail);
    }

    /// <summary>
    /// For each repaired owner and each role, the scene must show either no text both before and
    /// after, or exactly one text each with the same key, both owned by that owner.
    /// </summary>
    private static bool OwnershipPreserved(
        SchematicReadabilityCandidateProbeResult baseline,
        SchematicReadabilityCandidateProbeResult final,
        IEnumerable<SchematicFieldPairRepair> repairs)
    {
        foreach (var owner in repairs.Select(repair => repair.Owner))
        foreach (var role in new[] { "Reference", "Value" })
        {
            var beforeMatches = baseline.Build.Scene.Texts.Where(text =>
                text.Key.ObjectId == owner.ObjectId
                && role.Equals(text.Key.FieldRole, StringComparison.Ordinal)).ToArray();
            var afterMatches = final.Build.Scene.Texts.Where(text =>
                text.Key.ObjectId == owner.ObjectId
                && role.Equals(text.Key.FieldRole, StringComparison.Ordinal)).ToArray();
            if (beforeMatches.Length == 0 && afterMatches.Length == 0)
                continue;
            if (beforeMatches.Length != 1 || afterMatches.Length != 1)
                return false;
            if (beforeMatches[0].Key != afterMatches[0].Key
                || beforeMatches[0].Owner != owner || afterMatches[0].Owner != owner)
            {
                return false;
            }
        }

        return true;
    }

    private static bool IsRepairedField(
        SchematicReadabilityObjectKey key, HashSet<Guid> owners)
        => key.Kind == SchematicReadabilityObjectKind.CompleteSymbolText
           && owners.Contains(key.ObjectId);

    /// <summary>
    /// Accepts only a complete probe whose evidence is Supported and not positive-margin
    /// calibrated. Otherwise it abstains, listing the code and diagnostic of each incomplete rule
    /// joined by ';'. That list may be empty when the rejection came from disposition or
    /// calibration alone.
    /// </summary>
    private static SchematicReadabilityCandidateProbeResult RequireComplete(
        SchematicReadabilityCandidateProbeResult probe, string candidate)
    {
        if (probe.IsComplete
            && probe.Evidence is { Disposition: SchematicReadabilityOpenCalibrationDisposition.Supported, PositiveMarginCalibrated: false })
        {
            return probe;
        }

        var reasons = string.Join(';',
            probe.Evaluation.Rules
                .Where(rule => rule.Status == SchematicReadabilityOpenCalibrationStatus.Incomplete)
                .Select(rule => rule.DiagnosticCode + ":" + rule.Diagnostic));
        throw Abstain(
            SchematicTextDeconflictionAbstentionKind.IncompleteEvidence,
            "Shared readability evidence was incomplete for candidate '" + candidate + "': " + reasons);
    }

    /// <summary>
    /// Moves symbols that have exactly one visible Reference or Value field whose text reads nearer
    /// a foreign body. It reuses the pair candidate menu, taking the offset and justification of
    /// the matching role, and returns the number of poses assessed. Only the one library id skipped
    /// below is excluded; there is no power-symbol filter here.
    /// </summary>
    private static int RepairSingleFields(
        Schematic schematic,
        SchematicReadabilityScene scene,
        Dictionary<SchematicReadabilityObjectKey, SchematicReadabilityText> currentTexts,
        ImmutableArray<SchematicFieldPairRepair>.Builder repairs,
        List<string> warnings,
        int budget,
        CancellationToken cancellationToken)
    {
        var repaired = 0;
        // Uses the same Y, X, reference order as the pair pass, so these moves, which also update
        // currentTexts, happen in a fixed order.
        foreach (var symbol in schematic.Symbols.OrderBy(s => s.Position.Y)
                     .ThenBy(s => s.Position.X)
                     .ThenBy(s => ReferenceOf(s), StringComparer.Ordinal))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Power flags are never relocated by this pass.
            if (symbol.LibId.Equals("power:PWR_FLAG", StringComparison.Ordinal))
                continue;
            var referenceFields = VisibleFields(symbol, "Reference");
            var valueFields = VisibleFields(symbol, "Value");
            // A sum of 1 selects symbols with exactly one visible field of the two roles. Sums of
            // 0, 2 or more are skipped.
            if (referenceFields.Length + valueFields.Length != 1)
                continue;
            var (field, role) = referenceFields.Length == 1
                ? (referenceFields[0], "Reference")
                : (valueFields[0], "Value");
            var texts = currentTexts.Values.Where(text =>
                text.Key.Kind == SchematicReadabilityObjectKind.CompleteSymbolText
                && text.Key.ObjectId == symbol.Id
                && string.Equals(text.Key.FieldRole, role, StringComparison.Ordinal)).ToArray();
            // The field's text is read from currentTexts, so it reflects any earlier move.
            if (texts.Length != 1)
                continue;
            var text = texts[0];
            var owner = text.Owner;
            var body = scene.Bodies.Where(body => body.Key == owner).ToArray();
            // Only fields that currently read nearer a foreign body, and whose owner body resolves
            // once, are moved.
            if (owner.ObjectId != symbol.Id || body.Length != 1
                || !IsCloserToForeignBody(text, owner, scene.Bodies))
            {
                continue;
            }

            // Only the bounded pair candidate menu can move the single
            // field; each distinct pose is tried once against the shared
            // wire/text/body comparators.
            var placement = body[0];
            var referenceIsLateral = string.Equals(role, "Reference", StringComparison.Ordinal);
            // Different pair candidates can share the same offset and justification for one role.
            // The set makes each such pose count once.
            var evaluated = new HashSet<(Vector2L, TextJustifyH)>();
            SchematicReadabilityText? chosenText = null;
            string? chosenKind = null;
            var chosenJustifyH = field.JustifyH;
            var attempts = 0;
            foreach (var candidate in SymbolTextPlacer.EnumeratePairCandidates(
                         placement.Envelope, symbol.Position))
            {
                // The budget counts assessed poses only. Unlike the pair loop, the authored pose
                // and duplicates are skipped before attempts is incremented.
                if (attempts >= budget)
                    break;
                var position = symbol.Position
                               + (referenceIsLateral
                                   ? candidate.Placement.ReferenceOffset
                                   : candidate.Placement.ValueOffset);
                var justifyH = referenceIsLateral
                    ? candidate.ReferenceJustifyH
                    : candidate.ValueJustifyH;
                if (position == field.Position && justifyH == field.JustifyH
                    || !evaluated.Add((position, justifyH)))
                {
                    continue;
                }
                attempts++;
                var candidateText = BuildCandidateText(
                    symbol, field, text, position, justifyH);
                // A candidate must clear every comparator and read nearest its own body. There is
                // no fallback here.
                if (!AssessSingle(candidateText, currentTexts.Values, scene.Wires, scene.Bodies))
                    continue;
                if (IsCloserToForeignBody(candidateText, owner, scene.Bodies))
                    continue;
                chosenText = candidateText;
                chosenKind = candidate.Kind;
                chosenJustifyH = justifyH;
                break;
            }
            // repaired sums attempts across symbols; it is not the number of moved fields.
            repaired += attempts;
            if (chosenText is null || chosenKind is null)
            {
                warnings.Add(string.Format(
                    CultureInfo.InvariantCulture,
                    "READABILITY-FIELD-SINGLE: no bounded pose kept {0}.{1} nearest its own body after {2} evaluations; it stayed byte-identical for the occurrence gate to report.",
                    ReferenceOf(symbol), role,
                    attempts.ToString(CultureInfo.InvariantCulture)));
                continue;
            }
            field.Position = chosenText.Anchor;
            field.JustifyH = chosenJustifyH;
            currentTexts[chosenText.Key] = chosenText;
            // The kind is "single-" + role + ":" + candidate kind, for example "single-Value:left"
            // for a Value field moved with a "left" candidate. The overlap flag is always false.
            repairs.Add(new SchematicFieldPairRepair(
                owner, "single-" + role + ":" + chosenKind, chosenKind, false, attempts));
            warnings.Add(string.Format(
                CultureInfo.InvariantCulture,
                "READABILITY-FIELD-SINGLE: moved {0}.{1} using {2}; it now sits nearest its own body (no positive-margin claim).",
                ReferenceOf(symbol), role, chosenKind));
        }

        return repaired;
    }

    /// <summary>
    /// Returns true only when the field passes every same-sheet wire, text and body comparator.
    /// Unlike AssessPair it stops at the first Fail, so later comparators, and their incomplete
    /// checks, are not run.
    /// </summary>
    private static bool AssessSingle(
        SchematicReadabilityText field,
        IEnumerable<SchematicReadabilityText> allTexts,
        IEnumerable<SchematicReadabilityWire> wires,
        IEnumerable<SchematicReadabilityBody> bodies)
    {
        foreach (var wire in wires.Where(w => string.Equals(w.Key.SheetPath, field.Key.SheetPath, StringComparison.Ordinal)))
        {
            var row = SchematicReadabilityShadowMetric.MeasureTextToWireOccurrence(field, wire);
            if (RequireComparator(
                    SchematicReadabilityOpenCalibrationPolicy.CompareTextWireClearance(row),
                    field.Key,
                    wire.Key) == SchematicReadabilityOpenCalibrationComparatorOutcome.Fail)
                return false;
        }

        foreach (var other in allTexts.Where(o => o.Key != field.Key
                                                  && string.Equals(o.Key.SheetPath, field.Key.SheetPath, StringComparison.Ordinal))
                                    .OrderBy(o => o.Key))
        {
            var row = SchematicReadabilityShadowMetric.MeasureTextToTextOccurrence(field, other);
            if (RequireComparator(
                    SchematicReadabilityOpenCalibrationPolicy.CompareTextTextClearance(row),
                    field.Key,
                    other.Key) == SchematicReadabilityOpenCalibrationComparatorOutcome.Fail)
                return false;
        }

        foreach (var body in bodies.Where(b => string.Equals(
                     b.Key.SheetPath, field.Key.SheetPath, StringComparison.Ordinal)))
        {
            var row = SchematicReadabilityShadowMetric.MeasureTextToBodyOccurrence(field, body);
            if (RequireComparator(
                    SchematicReadabilityOpenCalibrationPolicy.CompareTextBodyClearance(row),
                    field.Key,
                    body.Key) == SchematicReadabilityOpenCalibrationComparatorOutcome.Fail)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Prefers the value of the first field named Reference, hidden or not. It falls back to the
    /// symbol's Reference property only when no such field exists or that field's value is null.
    /// </summary>
    private static string ReferenceOf(SchSymbol symbol)
        => symbol.Fields.FirstOrDefault(field => field.Name.Equals("Reference", StringComparison.Ordinal))?.Value
           ?? symbol.Reference;

    /// <summary>
    /// Only constructs the exception; every call site throws it.
    /// </summary>
    private static SchematicTextDeconflictionAbstentionException Abstain(
        SchematicTextDeconflictionAbstentionKind kind, string message)
        => new(kind, message);

    /// <summary>
    /// Everything resolved for one pair owner: its body key, the model symbol and fields to mutate,
    /// their baseline scene texts, and the body whose envelope anchors the candidates and
    /// foreign-body tests.
    /// </summary>
    private sealed record FieldPairOwner(
        SchematicReadabilityObjectKey Owner,
        SchSymbol Symbol,
        SchField Reference,
        SchField Value,
        SchematicReadabilityText ReferenceText,
        SchematicReadabilityText ValueText,
        SchematicReadabilityBody Body);

    private readonly record struct PairAssessment(bool HasNegativeOverlap);

    /// <summary>
    /// Captures the four mutable pose values of a pair, so Apply can roll back a partial write.
    /// </summary>
    private readonly record struct PairPoseSnapshot(
        Vector2L ReferencePosition,
        TextJustifyH ReferenceJustifyH,
        Vector2L ValuePosition,
        TextJustifyH ValueJustifyH)
    {
        internal static PairPoseSnapshot Capture(SchField reference, SchField value)
            => new(reference.Position, reference.JustifyH, value.Position, value.JustifyH);

        internal void Restore(SchField reference, SchField value)
        {
            reference.Position = ReferencePosition;
            reference.JustifyH = ReferenceJustifyH;
            value.Position = ValuePosition;
            value.JustifyH = ValueJustifyH;
        }
    }
}
