/*
 * Checks a detached fabrication directory against the exact source PCB bytes and an explicit
 * population profile, returning one outcome per V1 check ID plus a list of issues. Work runs in
 * stages: profile support, fixture build, source projection, file census, then the payload checks
 * (BOM with pick-and-place, front and back Gerber X3 placement, front and back assembly SVG).
 * Every check starts Indeterminate in one shared dictionary that each stage overwrites, and a
 * failed early stage returns at once, so later checks stay Indeterminate. Finish derives
 * cross-output coherence from the six payload checks and emits results in check-ID order.
 */
using System.Collections.Immutable;
using System.Globalization;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Model;

namespace TorlaVo.AI.Ir.Production;

internal static class DetachedFabricationPopulationEvaluator
{
    /// <summary>
    /// Takes the directory census once and passes that single observation on, so every reader below
    /// works from the same snapshot rather than rereading the directory.
    /// </summary>
    internal static DetachedFabricationPopulationEvaluationResult Evaluate(
        string fabricationDirectory,
        ReadOnlyMemory<byte> exactSourceBoardBytes,
        ArtifactHash expectedSourceBoardHash,
        DetachedFabricationPopulationProfile profile)
    {
        return Evaluate(exactSourceBoardBytes, expectedSourceBoardHash, profile,
            DetachedFabricationFileCensusReader.Observe(fabricationDirectory));
    }

    internal static DetachedFabricationPopulationEvaluationResult Evaluate(
        ReadOnlyMemory<byte> exactSourceBoardBytes,
        ArtifactHash expectedSourceBoardHash,
        DetachedFabricationPopulationProfile profile,
        DetachedFabricationFileCensusObservation observation)
    {
        // A hash that is not known throws instead of producing a Mismatch, so callers must supply
        // a complete expected hash before any evaluation happens.
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(observation);
        if (!expectedSourceBoardHash.IsKnown)
            throw new ArgumentException("Expected source identity must be a complete hash.", nameof(expectedSourceBoardHash));

        // Seeding every V1 check ID as Indeterminate means checks skipped by an early return still
        // appear in the result with a reason. Finish looks up the six payload keys and the
        // coherence key directly, so each must be among these IDs.
        var states = DetachedFabricationPopulationV1.CheckIds.ToDictionary(
            checkId => checkId,
            checkId => CheckState.Indeterminate(checkId + " has not been measured."),
            StringComparer.Ordinal);
        var issues = new List<DetachedFabricationPopulationIssue>();
        // An unsupported profile stops before the source bytes are touched; only source-and-policy
        // becomes Mismatch and the rest stay Indeterminate.
        if (!IsSupportedProfile(profile))
        {
            states["source-and-policy"] = CheckState.Mismatch("The detached population profile or assembly sub-profile is unsupported.");
            issues.Add(Issue(DetachedFabricationPopulationIssueCode.ProfileUnsupported, profile.ProfileId,
                "The detached population profile or assembly sub-profile ID/version is unsupported."));
            return Finish(states, issues);
        }

        // One array copy of the source is shared by the fixture build and the projection, so both
        // see identical bytes.
        var sourceBytes = exactSourceBoardBytes.ToArray();
        // The fixture is the source-derived expectation that the observed BOM and pick-and-place
        // bytes are later compared against; its refusal issues are each mapped to a
        // SourceFixtureRefused issue.
        var fixtureBuild = AssemblyExportFixtureBuilder.Build(sourceBytes, expectedSourceBoardHash, profile.AssemblyPolicy);
        if (!fixtureBuild.IsComplete)
        {
            // The evidence hash is computed from the bytes actually supplied rather than the
            // expected hash, so a refusal can be traced to the real input.
            states["source-and-policy"] = CheckState.Mismatch("The exact PCB bytes and explicit assembly policy could not produce the expected fixture.",
                ArtifactHash.Compute(sourceBytes));
            foreach (var issue in fixtureBuild.Issues)
                issues.Add(Issue(DetachedFabricationPopulationIssueCode.SourceFixtureRefused, issue.Subject,
                    $"Assembly fixture source refusal {issue.Code}: {issue.Diagnostic}"));
            return Finish(states, issues);
        }

        // The projection supplies the per-side components and board footprints that the Gerber and
        // assembly-drawing checks compare against.
        if (!AssemblyExportFixtureProjection.TryCreate(sourceBytes, profile.AssemblyPolicy,
                out var projection, out var projectionIssue))
        {
            // The fixture build already accepted the bytes against the expected hash, so that hash
            // is recorded as evidence here.
            states["source-and-policy"] = CheckState.Mismatch("The expected fixture was built, but its source projection could not be reproduced.", expectedSourceBoardHash);
            issues.Add(Issue(DetachedFabricationPopulationIssueCode.SourceProjectionFailed, projectionIssue?.Subject,
                projectionIssue?.Diagnostic ?? "The source projection failed without a diagnostic."));
            return Finish(states, issues);
        }
        // Source-and-policy is marked Matched only after both the fixture build and the projection
        // succeed.
        states["source-and-policy"] = CheckState.Matched(
            "The exact PCB bytes, source hash, strict replay, identity census, and explicit policy agree.",
            expectedSourceBoardHash);

        // A census that is not exact ends evaluation; its issues are joined as "Code:path" pairs
        // separated by "; ", with "<root>" for a null path, formatted with invariant culture so
        // the text does not vary by locale.
        if (!observation.IsExact)
        {
            states["file-census"] = CheckState.Mismatch("The detached directory did not pass its exact single-read file census.",
                observation.Evaluation.CensusContentHash);
            var detail = observation.Evaluation.Issues.Count == 0
                ? "The detached file census is incomplete."
                : string.Join("; ", observation.Evaluation.Issues.Select(
                    issue => string.Create(CultureInfo.InvariantCulture, $"{issue.Code}:{issue.RelativePath ?? "<root>"}")));
            issues.Add(Issue(DetachedFabricationPopulationIssueCode.FileCensusNotExact, null, detail));
            return Finish(states, issues);
        }
        states["file-census"] = CheckState.Matched(
            "The exact census and all semantic readers consume one immutable file-tree observation.",
            observation.Evaluation.CensusContentHash);

        // The census manifest file itself is not a population payload and is left out; payloads
        // are keyed by ordinal relative path, and ToDictionary throws if two snapshots share a
        // path.
        var payloads = observation.Files
            .Where(file => !string.Equals(file.RelativePath, "torlavo-fabrication-file-census.v1.json", StringComparison.Ordinal))
            .ToDictionary(file => file.RelativePath, StringComparer.Ordinal);
        var bomPath = DetachedFabricationPopulationV1.GetBomPath(profile.FilenamePrefix);
        var pickAndPlacePath = DetachedFabricationPopulationV1.GetPickAndPlacePath(profile.FilenamePrefix);
        // Both lookups run before the check so a missing BOM and a missing pick-and-place are each
        // reported; the fixture evaluator needs both files, so neither is evaluated unless both
        // exist.
        var bom = GetRequiredPayload(payloads, bomPath, "bom-population", states, issues);
        var pickAndPlace = GetRequiredPayload(payloads, pickAndPlacePath, "pnp-population-pose", states, issues);
        if (bom is not null && pickAndPlace is not null)
        {
            EvaluateBomAndPickAndPlace(fixtureBuild.RequireBundle(), expectedSourceBoardHash, profile.AssemblyPolicy,
                bom, pickAndPlace, states, issues);
        }

        // The four drawing and placement checks run whatever the BOM and pick-and-place outcome
        // was; each one records its own state independently.
        EvaluateGerberPlacement(payloads, DetachedFabricationPopulationV1.GetFrontGerberPlacementPath(profile.FilenamePrefix),
            BoardSide.Top, "x3-front-population-pose", projection, profile, states, issues);
        EvaluateGerberPlacement(payloads, DetachedFabricationPopulationV1.GetBackGerberPlacementPath(profile.FilenamePrefix),
            BoardSide.Bottom, "x3-back-population-pose", projection, profile, states, issues);
        EvaluateAssemblyDrawing(payloads, DetachedFabricationPopulationV1.GetFrontAssemblyDrawingPath(profile.FilenamePrefix),
            BoardSide.Top, "assembly-front-population", projection, profile, states, issues);
        EvaluateAssemblyDrawing(payloads, DetachedFabricationPopulationV1.GetBackAssemblyDrawingPath(profile.FilenamePrefix),
            BoardSide.Bottom, "assembly-back-population", projection, profile, states, issues);
        return Finish(states, issues);
    }

    /// <summary>
    /// Both the outer profile and its assembly policy must match by exact ordinal ID and be version
    /// 1; any other ID or version is unsupported.
    /// </summary>
    private static bool IsSupportedProfile(DetachedFabricationPopulationProfile profile)
    {
        return string.Equals(profile.ProfileId, "torlavo.ai.detached-fabrication-population", StringComparison.Ordinal)
            && profile.ProfileVersion == 1
            && string.Equals(profile.AssemblyPolicy.ProfileId, "torlavo.assembly-export.fixture", StringComparison.Ordinal)
            && profile.AssemblyPolicy.ProfileVersion == 1;
    }

    /// <summary>
    /// A missing payload overwrites the check's state with Mismatch and adds a
    /// RequiredPayloadMissing issue; callers treat the null return as "skip this check".
    /// </summary>
    private static DetachedFabricationFileSnapshot? GetRequiredPayload(
        IReadOnlyDictionary<string, DetachedFabricationFileSnapshot> payloads,
        string relativePath,
        string checkId,
        IDictionary<string, CheckState> states,
        List<DetachedFabricationPopulationIssue> issues)
    {
        if (payloads.TryGetValue(relativePath, out var payload)) return payload;
        states[checkId] = CheckState.Mismatch("Required payload '" + relativePath + "' is absent.");
        issues.Add(Issue(DetachedFabricationPopulationIssueCode.RequiredPayloadMissing, relativePath,
            "The v1 profile requires this population-bearing payload."));
        return null;
    }

    /// <summary>
    /// Reuses the expected bundle's source and manifest bytes but substitutes the observed BOM and
    /// pick-and-place bytes, so the fixture evaluator compares the observed outputs with the
    /// source-derived expectation in a single pass.
    /// </summary>
    private static void EvaluateBomAndPickAndPlace(
        AssemblyExportFixtureBundle expectedBundle,
        ArtifactHash expectedSourceBoardHash,
        AssemblyExportFixturePolicy policy,
        DetachedFabricationFileSnapshot bom,
        DetachedFabricationFileSnapshot pickAndPlace,
        IDictionary<string, CheckState> states,
        List<DetachedFabricationPopulationIssue> issues)
    {
        var evaluation = AssemblyExportFixtureEvaluator.Evaluate(new AssemblyExportFixtureBundle(
            expectedBundle.SourceBoardBytes,
            expectedBundle.ManifestBytes,
            [
                new AssemblyExportFixtureFile("bom", "text/csv; charset=utf-8", bom.ExactBytes),
                new AssemblyExportFixtureFile("pick-and-place", "text/csv; charset=utf-8", pickAndPlace.ExactBytes)
            ]), expectedSourceBoardHash, policy);
        // Each role needs both its canonical-bytes check and its component-census check to match;
        // either failing makes that role a Mismatch with the file's content hash as evidence.
        var bomMatched = IsMatched(evaluation, "bom-canonical-bytes") && IsMatched(evaluation, "bom-component-census");
        states["bom-population"] = bomMatched
            ? CheckState.Matched("BOM canonical bytes, effective fields, grouping, quantities, and membership agree.", bom.ContentHash)
            : CheckState.Mismatch("BOM bytes or semantic rows disagree with the exact observed source projection.", bom.ContentHash);
        if (!bomMatched)
            issues.Add(Issue(DetachedFabricationPopulationIssueCode.BomMismatch, bom.RelativePath, DescribeAssemblyIssues(evaluation, "BOM")));

        var pickAndPlaceMatched = IsMatched(evaluation, "pnp-canonical-bytes") && IsMatched(evaluation, "pnp-component-census");
        states["pnp-population-pose"] = pickAndPlaceMatched
            ? CheckState.Matched("PnP canonical bytes, membership, fields, origin-normalized poses, rotations, and sides agree.", pickAndPlace.ContentHash)
            : CheckState.Mismatch("PnP bytes or semantic rows disagree with the exact observed source projection.", pickAndPlace.ContentHash);
        if (!pickAndPlaceMatched)
            issues.Add(Issue(DetachedFabricationPopulationIssueCode.PickAndPlaceMismatch, pickAndPlace.RelativePath, DescribeAssemblyIssues(evaluation, "PnP")));
    }

    /// <summary>
    /// Single throws if the evaluator reports no check, or more than one, with this ID.
    /// </summary>
    private static bool IsMatched(AssemblyExportFixtureEvaluationResult evaluation, string checkId)
        => evaluation.Checks.Single(check => string.Equals(check.CheckId, checkId, StringComparison.Ordinal))
            .Outcome == AssemblyExportFixtureCheckOutcome.Matched;

    /// <summary>
    /// Codes are de-duplicated and sorted so repeated issues give one stable message; for codes B,
    /// A, B the text is "BOM fixture checks reported: A, B.", and an empty list falls back to the
    /// generic sentence.
    /// </summary>
    private static string DescribeAssemblyIssues(AssemblyExportFixtureEvaluationResult evaluation, string role)
    {
        var issueCodes = string.Join(", ", evaluation.Issues.Select(issue => issue.Code).Distinct().Order());
        return issueCodes.Length == 0
            ? role + " fixture checks did not all match."
            : role + " fixture checks reported: " + issueCodes + ".";
    }

    /// <summary>
    /// Checks the header, then membership, then fields and pose of each component; every mismatch
    /// is recorded and evaluation continues, so one call can add several issues before the single
    /// final state.
    /// </summary>
    private static void EvaluateGerberPlacement(
        IReadOnlyDictionary<string, DetachedFabricationFileSnapshot> payloads,
        string relativePath,
        BoardSide side,
        string checkId,
        AssemblyExportFixtureProjection projection,
        DetachedFabricationPopulationProfile profile,
        IDictionary<string, CheckState> states,
        List<DetachedFabricationPopulationIssue> issues)
    {
        var payload = GetRequiredPayload(payloads, relativePath, checkId, states, issues);
        if (payload is null) return;
        var read = GerberX3PopulationReader.Read(payload.ExactBytes.AsSpan());
        // An unreadable or non-canonical document ends this check with a Mismatch; nothing further
        // is compared.
        if (!read.IsValid)
        {
            states[checkId] = CheckState.Mismatch("Gerber X3 bytes are not a canonical independently readable population document.", payload.ContentHash);
            issues.Add(Issue(DetachedFabricationPopulationIssueCode.GerberPlacementInvalidOrNonCanonical, relativePath, read.Diagnostic));
            return;
        }

        // The code relies on Document being set whenever IsValid is true.
        var document = read.Document!;
        var matched = true;
        if (document.Side != side || document.CoordinateFormat != profile.GerberCoordinateFormat)
        {
            matched = false;
            issues.Add(Issue(DetachedFabricationPopulationIssueCode.GerberPlacementFieldMismatch, relativePath,
                "The Gerber X3 side or coordinate-format header differs from the explicit profile."));
        }
        // Expected components are the side's components that are not effectively DNP, sorted by
        // ordinal reference, so the document must list components in that exact order to pass the
        // membership comparison.
        var expectedComponents = projection.Components
            .Where(component => IsSide(component, side) && !component.EffectiveDnp)
            .OrderBy(component => component.Reference, StringComparer.Ordinal)
            .ToArray();
        var actualComponents = document.Components;
        if (!actualComponents.Select(component => component.Reference).SequenceEqual(
                expectedComponents.Select(component => component.Reference), StringComparer.Ordinal))
        {
            matched = false;
            issues.Add(Issue(DetachedFabricationPopulationIssueCode.GerberPlacementPopulationMismatch, relativePath,
                "Gerber X3 component membership differs from the effective non-DNP side population."));
        }
        // ToDictionary throws if the projection holds two components on this side with the same
        // reference.
        var expectedByReference = expectedComponents.ToDictionary(component => component.Reference, StringComparer.Ordinal);
        foreach (var component in actualComponents)
        {
            // Components absent from the expectation are skipped here because the membership
            // mismatch above already covers them.
            if (!expectedByReference.TryGetValue(component.Reference, out var expected)) continue;
            // Mount type is derived from the board footprint with the same reference; Single
            // throws if no footprint, or more than one, has that reference.
            if (!string.Equals(component.Value, expected.EffectiveValue, StringComparison.Ordinal)
                || !string.Equals(component.Footprint, expected.FootprintLibraryId, StringComparison.Ordinal)
                || !string.Equals(component.MountType, GetMountType(projection.Board.Footprints.Single(
                    footprint => string.Equals(footprint.Reference, component.Reference, StringComparison.Ordinal))), StringComparison.Ordinal))
            {
                matched = false;
                issues.Add(Issue(DetachedFabricationPopulationIssueCode.GerberPlacementFieldMismatch, component.Reference,
                    "Gerber X3 effective Value, footprint identity, or mount type differs from the source projection."));
            }
            // With a mirrored plot the expected X is negated; if negation overflows, the unnegated
            // value is kept, an issue is added and the component cannot match.
            var expectedX = expected.XNmAfterOrigin;
            if (profile.MirroredPlot && !TryNegate(expectedX, component.Reference, issues, out expectedX)) matched = false;
            var expectedXCoordinate = ToGerberCoordinate(expectedX, profile.GerberCoordinateFormat);
            var expectedYCoordinate = ToGerberCoordinate(expected.YNmAfterOrigin, profile.GerberCoordinateFormat);
            // Rotation is compared as text, while coordinates are compared as integers after
            // conversion to the profile's coordinate format.
            if (!string.Equals(component.RotationDegreesText, expected.RotationDegreesText, StringComparison.Ordinal)
                || component.XCoordinate != expectedXCoordinate
                || component.YCoordinate != expectedYCoordinate)
            {
                matched = false;
                issues.Add(Issue(DetachedFabricationPopulationIssueCode.GerberPlacementPoseMismatch, component.Reference,
                    "Gerber X3 centroid or rotation differs from the declared coordinate transform."));
            }
        }
        states[checkId] = matched
            ? CheckState.Matched("Gerber X3 side population, effective values, footprints, centroids, and rotations agree.", payload.ContentHash)
            : CheckState.Mismatch("Gerber X3 population semantics disagree with the exact source and profile.", payload.ContentHash);
    }

    /// <summary>
    /// Checked negation overflows only for long.MinValue, which has no positive counterpart.
    /// </summary>
    private static bool TryNegate(long value, string reference, List<DetachedFabricationPopulationIssue> issues, out long result)
    {
        try { result = checked(-value); return true; }
        catch (OverflowException)
        {
            issues.Add(Issue(DetachedFabricationPopulationIssueCode.GerberPlacementPoseMismatch, reference,
                "The mirrored X coordinate is outside the representable integer range."));
            result = value;
            return false;
        }
    }

    /// <summary>
    /// Nanometre integers pass through unchanged; any other format divides by 10 and rounds half
    /// away from zero: 15 gives 2, 14 gives 1, -15 gives -2 and -14 gives -1.
    /// </summary>
    private static long ToGerberCoordinate(long nanometres, Core.Export.GerberCoordinateFormat coordinateFormat)
    {
        if (coordinateFormat == Core.Export.GerberCoordinateFormat.NanometerIntegers) return nanometres;
        var quotient = nanometres / 10;
        var remainder = nanometres % 10;
        return remainder >= 5 ? quotient + 1 : remainder <= -5 ? quotient - 1 : quotient;
    }

    /// <summary>
    /// Mirrors the Gerber check for assembly SVGs: side, membership, displayed reference text,
    /// per-reference DNP flag, then DNP marks, accumulating issues before one final state.
    /// </summary>
    private static void EvaluateAssemblyDrawing(
        IReadOnlyDictionary<string, DetachedFabricationFileSnapshot> payloads,
        string relativePath,
        BoardSide side,
        string checkId,
        AssemblyExportFixtureProjection projection,
        DetachedFabricationPopulationProfile profile,
        IDictionary<string, CheckState> states,
        List<DetachedFabricationPopulationIssue> issues)
    {
        var payload = GetRequiredPayload(payloads, relativePath, checkId, states, issues);
        if (payload is null) return;
        var read = AssemblySvgPopulationReader.Read(payload.ExactBytes.AsSpan());
        if (!read.IsValid)
        {
            states[checkId] = CheckState.Mismatch("Assembly SVG bytes are not a canonical independently readable population document.", payload.ContentHash);
            issues.Add(Issue(DetachedFabricationPopulationIssueCode.AssemblyDrawingInvalidOrNonCanonical, relativePath, read.Diagnostic));
            return;
        }

        var document = read.Document!;
        var matched = true;
        if (document.Side != side)
        {
            matched = false;
            issues.Add(Issue(DetachedFabricationPopulationIssueCode.AssemblyDrawingReferenceMismatch, relativePath,
                "The assembly drawing side differs from its required role."));
        }
        // DNP components stay in the expected set unless the profile omits DNP parts, so under any
        // other indication mode they must still appear in the drawing.
        var expectedComponents = projection.Components
            .Where(component => IsSide(component, side)
                && (!component.EffectiveDnp || profile.DnpIndication != Core.Export.DnpIndicationMode.OmitDnp))
            .OrderBy(component => component.Reference, StringComparer.Ordinal)
            .ToArray();
        // Membership is compared in ordinal reference order, so the drawing's reference order must
        // match exactly.
        if (!document.References.Select(reference => reference.Reference).SequenceEqual(
                expectedComponents.Select(component => component.Reference), StringComparer.Ordinal))
        {
            matched = false;
            issues.Add(Issue(DetachedFabricationPopulationIssueCode.AssemblyDrawingReferenceMismatch, relativePath,
                "Assembly reference membership differs from the selected side, variant, and DNP policy."));
        }
        var expectedByReference = expectedComponents.ToDictionary(component => component.Reference, StringComparer.Ordinal);
        foreach (var reference in document.References)
        {
            if (!expectedByReference.TryGetValue(reference.Reference, out var expected)) continue;
            // The displayed text must be the reference itself, keeping the visible label bound to
            // its footprint.
            if (!string.Equals(reference.DisplayText, reference.Reference, StringComparison.Ordinal))
            {
                matched = false;
                issues.Add(Issue(DetachedFabricationPopulationIssueCode.AssemblyDrawingReferenceMismatch, reference.Reference,
                    "The displayed assembly reference differs from its bound footprint reference."));
            }
            if (reference.IsDnp != expected.EffectiveDnp)
            {
                matched = false;
                issues.Add(Issue(DetachedFabricationPopulationIssueCode.AssemblyDrawingDnpMismatch, reference.Reference,
                    "The assembly reference DNP metadata differs from effective variant state."));
            }
        }
        // Only IndicateDnp expects DNP marks, in ordinal reference order; every other mode expects
        // an empty mark list.
        var expectedDnpMarks = profile.DnpIndication == Core.Export.DnpIndicationMode.IndicateDnp
            ? expectedComponents.Where(component => component.EffectiveDnp).Select(component => component.Reference).ToArray()
            : [];
        if (!document.DnpMarks.SequenceEqual(expectedDnpMarks, StringComparer.Ordinal))
        {
            matched = false;
            issues.Add(Issue(DetachedFabricationPopulationIssueCode.AssemblyDrawingDnpMismatch, relativePath,
                "Assembly DNP cross ownership differs from the explicit DNP indication policy."));
        }
        states[checkId] = matched
            ? CheckState.Matched("Assembly side population, displayed references, effective DNP state, and cross ownership agree.", payload.ContentHash)
            : CheckState.Mismatch("Assembly population semantics disagree with the exact source and profile.", payload.ContentHash);
    }

    /// <summary>
    /// The projection stores sides as "top" or "bottom" text; any BoardSide other than Top is
    /// compared as "bottom".
    /// </summary>
    private static bool IsSide(AssemblyExportFixtureComponentObservation component, BoardSide side)
        => string.Equals(component.Side, side == BoardSide.Top ? "top" : "bottom", StringComparison.Ordinal);

    /// <summary>
    /// A footprint with no pads is "Other"; any through-hole pad makes it "TH" even when SMD pads
    /// are also present; otherwise SMD or connector pads give "SMD", and anything else gives
    /// "Other".
    /// </summary>
    private static string GetMountType(Core.Model.Footprint footprint)
    {
        if (footprint.Pads.Count == 0) return "Other";
        if (footprint.Pads.Any(pad => pad.Attribute == Core.Model.Padstack.PadMountType.Pth)) return "TH";
        return footprint.Pads.Any(pad => pad.Attribute is Core.Model.Padstack.PadMountType.Smd
            or Core.Model.Padstack.PadMountType.Conn) ? "SMD" : "Other";
    }

    /// <summary>
    /// Coherence is Matched only when all six payload checks match, and Mismatch with an extra
    /// issue when any one is Mismatch; otherwise it keeps its seeded Indeterminate state. After an
    /// early return at the census, for example, all six stay Indeterminate and no
    /// CrossOutputMismatch is added, whereas a missing payload counts as a Mismatch and does add
    /// one.
    /// </summary>
    private static DetachedFabricationPopulationEvaluationResult Finish(
        IDictionary<string, CheckState> states,
        List<DetachedFabricationPopulationIssue> issues)
    {
        var payloadStates = new[]
        {
            states["bom-population"], states["pnp-population-pose"], states["x3-front-population-pose"],
            states["x3-back-population-pose"], states["assembly-front-population"], states["assembly-back-population"]
        };
        if (payloadStates.All(state => state.Outcome == DetachedFabricationPopulationCheckOutcome.Matched))
            states["cross-output-population-coherence"] = CheckState.Matched(
                "Every mandatory population role agrees with the same exact source and explicit policy.");
        else if (payloadStates.Any(state => state.Outcome == DetachedFabricationPopulationCheckOutcome.Mismatch))
        {
            states["cross-output-population-coherence"] = CheckState.Mismatch(
                "At least one mandatory population role disagrees with the shared source projection.");
            issues.Add(Issue(DetachedFabricationPopulationIssueCode.CrossOutputMismatch, null,
                "The detached files do not form one coherent observed population projection."));
        }

        // Results follow the V1 check-ID order, not the order in which states were written.
        return new DetachedFabricationPopulationEvaluationResult(
            [.. DetachedFabricationPopulationV1.CheckIds.Select(checkId => states[checkId].ToContract(checkId))],
            issues);
    }

    /// <summary>
    /// Every issue's diagnostic passes through RequireText before the issue is built.
    /// </summary>
    private static DetachedFabricationPopulationIssue Issue(
        DetachedFabricationPopulationIssueCode code,
        string? subject,
        string diagnostic)
        => new(code, subject, AssemblyExportFixtureContractGuards.RequireText(diagnostic, nameof(diagnostic)));

    /// <summary>
    /// Working state for one check before it is turned into the public contract; Indeterminate
    /// states never carry an evidence hash.
    /// </summary>
    private sealed record CheckState(
        DetachedFabricationPopulationCheckOutcome Outcome,
        ArtifactHash? EvidenceHash,
        string Diagnostic)
    {
        internal static CheckState Matched(string diagnostic, ArtifactHash? evidenceHash = null)
            => new(DetachedFabricationPopulationCheckOutcome.Matched, evidenceHash, diagnostic);

        internal static CheckState Mismatch(string diagnostic, ArtifactHash? evidenceHash = null)
            => new(DetachedFabricationPopulationCheckOutcome.Mismatch, evidenceHash, diagnostic);

        internal static CheckState Indeterminate(string diagnostic)
            => new(DetachedFabricationPopulationCheckOutcome.Indeterminate, null, diagnostic);

        internal DetachedFabricationPopulationCheck ToContract(string checkId) => new(checkId, Outcome, EvidenceHash, Diagnostic);
    }
}
