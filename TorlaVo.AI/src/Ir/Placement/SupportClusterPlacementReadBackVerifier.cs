/*
 * Re-checks one support-cluster placement admission against exact source and current board bytes,
 * then issues strictly re-read evidence. Verify runs a fixed chain: input completeness, admission
 * validation, revision rebinding, plan replay, a source-board parse and hash check against the
 * receipt, a current-board artifact check, and a current-board parse. It then poses a private
 * parse of the source board to the planned poses and compares the current board against it:
 * references, poses, pads, legality and metrics. Findings go into an adverse set and an
 * indeterminate set, and these decide the Matched, Mismatch or Indeterminate result.
 */
using System.Globalization;
using System.Text;
using TorlaVo.AI.Design.Verification;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Serialization;
using TorlaVo.Core.Editing.Commands;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model;
using TorlaVo.Core.Placement;

namespace TorlaVo.AI.Ir.Placement;

/// <summary>
/// Independent, side-effect-free read-back of one exact admission, exact
/// current board bytes, and its typed current-board artifact reference.
/// </summary>
internal static class SupportClusterPlacementReadBackVerifier
{
    /// <summary>
    /// Checker identity written into every evidence body by BuildAndStrictReadEvidence.
    /// </summary>
    internal const string CheckerId = "torlavo.placement-constraints";
    internal const string CheckerVersion = "v1";
    /// <summary>
    /// Required media type, producer id and producer version for the current-board artifact
    /// reference in CurrentBoardArtifactMatches.
    /// </summary>
    internal const string BoardMediaType = "application/x-kicad-pcb";
    internal const string BoardProducerId = "torlavo.board-writer";
    internal const string BoardProducerVersion = "v1";
    /// <summary>
    /// Issue codes reported in results and evidence. IssueSet orders them ordinally, so their
    /// spelling decides their order in the output.
    /// </summary>
    internal const string IssueAdmissionNotAuthorized = "read-back-admission-not-authorized";
    internal const string IssueAdmissionBindingMismatch = "read-back-admission-binding-mismatch";
    internal const string IssueRevisionBindingMismatch = "read-back-revision-binding-mismatch";
    internal const string IssueBoardPlanBindingMismatch = "read-back-board-plan-binding-mismatch";
    internal const string IssuePlanReplayInvalid = "read-back-plan-replay-invalid";
    internal const string IssueSourceBoardInvalid = "read-back-source-board-invalid";
    internal const string IssueSourceBoardReceiptMismatch = "read-back-source-board-receipt-mismatch";
    internal const string IssueCurrentBoardArtifactInvalid = "read-back-current-board-artifact-invalid";
    internal const string IssueCurrentBoardInvalid = "read-back-current-board-invalid";
    internal const string IssueCurrentBoardProjectionMismatch = "read-back-current-board-projection-mismatch";
    internal const string IssueMaterializedReferenceMissing = "read-back-materialized-reference-missing";
    internal const string IssueMaterializedReferenceAmbiguous = "read-back-materialized-reference-ambiguous";
    internal const string IssueMaterializedPadMissing = "read-back-materialized-pad-missing";
    internal const string IssueMaterializedPadAmbiguous = "read-back-materialized-pad-ambiguous";
    internal const string IssueMaterializedPadNetMismatch = "read-back-materialized-pad-net-mismatch";
    internal const string IssueComponentNotPlaced = "read-back-component-not-placed";
    internal const string IssueComponentPoseMismatch = "read-back-component-pose-mismatch";
    internal const string IssuePadPositionMismatch = "read-back-pad-position-mismatch";
    internal const string IssueSelectedMetricsMismatch = "read-back-selected-metrics-mismatch";
    internal const string IssueMetricsIndeterminate = "read-back-metrics-indeterminate";
    internal const string IssueEvidenceConstructionFailed = "read-back-evidence-construction-failed";
    /// <summary>
    /// LegalityIssue prepends this to each legality oracle finding, so a finding such as Keepout
    /// becomes "read-back-placement-legality-keepout".
    /// </summary>
    private const string LegalityPrefix = "read-back-placement-legality-";

    /// <summary>
    /// The result is Indeterminate when a binding, parse or computation fails, Mismatch when only
    /// adverse findings exist, and Matched when neither set has codes. Each early return below
    /// carries one issue code and no evidence.
    /// </summary>
    internal static SupportClusterPlacementReadBackResult Verify(SupportClusterPlacementReadBackInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        // Adverse holds findings that the current board differs from the plan. Indeterminate holds
        // conditions that prevent a judgement. The two sets are kept apart because indeterminate
        // takes precedence when the result is chosen.
        var adverse = new IssueSet();
        var indeterminate = new IssueSet();
        // Missing parts or zero-length board bytes return Indeterminate without throwing. Only a
        // null input throws, from the guard above.
        if (!HasCompleteInput(input))
        {
            return Indeterminate(IssueAdmissionNotAuthorized);
        }

        // The admission must pass model integrity before any of its plan or roots are used.
        SupportClusterPlacementAdmissionIntegrityResult admission =
            SupportClusterPlacementAdmission.ValidateModel(input.Admission);
        if (!admission.IsValid)
        {
            return Indeterminate(IssueAdmissionNotAuthorized);
        }

        // Rebuilds the successor revision from the admission and ties it to the evaluated root.
        // The resulting bindings are the reference hashes for every later check.
        if (!TryResolveRevisionBindings(input, out RevisionBindings? maybeRevisions))
        {
            return Indeterminate(IssueRevisionBindingMismatch);
        }
        var revisions = maybeRevisions!;
        SupportClusterPlacementAdmissionModel admissionModel = input.Admission;
        // This is called only after IsValid, so the strict plan is available.
        SupportClusterPlacementPlanArtifact admittedPlan = admission.RequireStrictPlan();
        SupportClusterPlacementPlanBody planBody = admittedPlan.Document.Body;
        // The admitted plan must name the same source revision and board plan as the rebuilt
        // bindings. Otherwise nothing in it can be compared against these boards.
        if (planBody.SourceDesignRevisionHash != revisions.SourceDesignRevisionHash)
        {
            return Indeterminate(IssueRevisionBindingMismatch);
        }

        if (planBody.BoardPlanId != revisions.BoardPlanId)
        {
            return Indeterminate(IssueBoardPlanBindingMismatch);
        }

        // Replays the plan from its exact bytes against its artifact reference, the bindings and
        // the approved plan. Later checks use the decoded model, not the in-memory admission
        // object.
        SupportClusterPlacementArtifactReadResult<SupportClusterPlacementPlanArtifact> replay;
        try
        {
            replay = SupportClusterPlacementArtifactReader.ReadPlan(
                admittedPlan.ExactBytes.AsMemory(),
                admittedPlan.Artifact,
                revisions.SourceDesignRevisionHash,
                revisions.BoardPlanId,
                admissionModel.ApprovedPlan);
        }
        catch (Exception exception) when (IsExpectedFailure(exception))
        {
            return Indeterminate(IssuePlanReplayInvalid);
        }

        if (!replay.IsComplete)
        {
            return Indeterminate(IssuePlanReplayInvalid);
        }

        SupportClusterPlacementPlanArtifact replayedPlan = replay.RequireModel();
        // The plan is expected to carry exactly one planned constraint. Single throws
        // InvalidOperationException otherwise.
        SupportClusterPlannedConstraint planned =
            replayedPlan.Document.Body.PlannedConstraints.Single();
        // The source board must decode as strict UTF-8 and parse without any parser recoveries.
        if (!TryParseBoard(input.ExactSourceBoardBytes.AsMemory(), out Board? sourceBoard))
        {
            return Indeterminate(IssueSourceBoardInvalid);
        }

        // The source board's content hash must equal the one recorded in the selection receipt.
        // This ties the supplied bytes to the board the selection was made on.
        if (SupportClusterPlacementSearch.ComputeSourceBoardContentHash(sourceBoard!) !=
            planned.SelectionReceipt.SourceBoardContentHash)
        {
            return Indeterminate(IssueSourceBoardReceiptMismatch);
        }

        // The artifact reference is checked against the exact current bytes before they are
        // parsed, so an unbound board is never compared.
        if (!CurrentBoardArtifactMatches(
                input.CurrentBoardArtifact,
                input.ExactCurrentBoardBytes.AsMemory(),
                revisions.EvaluatedDesignRevisionHash,
                replayedPlan.Artifact.ContentHash))
        {
            return Indeterminate(IssueCurrentBoardArtifactInvalid);
        }

        if (!TryParseBoard(input.ExactCurrentBoardBytes.AsMemory(), out Board? currentBoard))
        {
            return Indeterminate(IssueCurrentBoardInvalid);
        }

        // The source board is parsed fresh from bytes, so posing it below changes only this
        // private object. It becomes the expected board.
        Board expectedBoard = sourceBoard!;
        Board validatedCurrentBoard = currentBoard!;
        // Returns null when any participant's reference is missing or ambiguous on the source
        // board. The expectation cannot be built then, so the result is indeterminate and carries
        // no evidence.
        Dictionary<DesignPartId, Footprint>? expectedFootprints =
            PoseExpectedBoard(expectedBoard, planned, indeterminate);
        if (expectedFootprints is null)
        {
            return SupportClusterPlacementReadBackResult.Indeterminate(indeterminate.Freeze());
        }

        // On the current board, a missing or ambiguous reference counts as an adverse finding. The
        // participant's entry is null so that later steps can skip it.
        Dictionary<DesignPartId, Footprint?> currentFootprints =
            ResolveCurrentFootprints(validatedCurrentBoard, planned.Constraint, adverse);
        // After posing, the expected board and the current board must produce the same content
        // hash. Any difference the hash covers, beyond the planned poses, is reported as a
        // projection mismatch.
        if (SupportClusterPlacementSearch.ComputeSourceBoardContentHash(expectedBoard) !=
            SupportClusterPlacementSearch.ComputeSourceBoardContentHash(validatedCurrentBoard))
        {
            adverse.Add(IssueCurrentBoardProjectionMismatch);
        }
        // Evidence building, legality and metrics all add to the shared sets. All three must run
        // before issueCodes is taken below.
        SupportClusterComponentEvidence[] components =
            BuildComponentEvidence(
                validatedCurrentBoard,
                planned,
                expectedFootprints,
                currentFootprints,
                adverse);
        CheckPlacementLegality(validatedCurrentBoard, planned, currentFootprints, adverse);
        CheckMetrics(planned, currentFootprints, indeterminate, adverse);

        // Both sets are merged, deduplicated and sorted ordinally. This array goes into the
        // evidence and sets its "matched" or "mismatch" status.
        string[] issueCodes = adverse.Codes
            .Concat(indeterminate.Codes)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(static code => code, StringComparer.Ordinal)
            .ToArray();
        // Evidence is built even when findings exist, so Mismatch results and late Indeterminate
        // results carry it.
        SupportClusterPlacementEvidenceArtifact? evidence;
        try
        {
            evidence = BuildAndStrictReadEvidence(
                input,
                revisions,
                replayedPlan,
                planned,
                components,
                issueCodes);
        }
        catch (Exception exception) when (IsExpectedFailure(exception))
        {
            indeterminate.Add(IssueEvidenceConstructionFailed);
            return SupportClusterPlacementReadBackResult.Indeterminate(indeterminate.Freeze());
        }

        // Indeterminate takes precedence over adverse. Both code sets are passed along with the
        // evidence that was built.
        if (indeterminate.Count != 0)
        {
            return SupportClusterPlacementReadBackResult.Indeterminate(
                adverse.Codes.Concat(indeterminate.Codes),
                evidence);
        }

        if (adverse.Count != 0)
        {
            // The evidence is non-null here because BuildAndStrictReadEvidence either returns a
            // model or throws.
            return SupportClusterPlacementReadBackResult.Mismatch(evidence!, adverse.Freeze());
        }

        return SupportClusterPlacementReadBackResult.Matched(evidence!);
    }

    /// <summary>
    /// The byte inputs must be non-empty and every reference input must be present.
    /// </summary>
    private static bool HasCompleteInput(
        SupportClusterPlacementReadBackInput input) =>
        input is not null &&
        input.Admission is not null &&
        input.EvaluatedRoot is not null &&
        !input.ExactSourceBoardBytes.IsEmpty &&
        !input.ExactCurrentBoardBytes.IsEmpty &&
        input.CurrentBoardArtifact is not null;

    /// <summary>
    /// Rebuilds the successor revision from the admission. The evaluated root must match it on
    /// package id and board setup id, and its canonical JSON bytes must equal the rebuilt successor
    /// bytes exactly. Expected failures return false with bindings left null.
    /// </summary>
    internal static bool TryResolveRevisionBindings(
        SupportClusterPlacementReadBackInput input,
        out RevisionBindings? bindings)
    {
        ArgumentNullException.ThrowIfNull(input);
        bindings = null;
        try
        {
            SupportClusterPlacementAdmissionModel admission = input.Admission;
            SupportClusterPlacementRevisionBuildResult rebuilt =
                SupportClusterPlacementRevisionBuilder.Build(admission);
            if (rebuilt.Outcome != SupportClusterPlacementRevisionBuildOutcome.Built)
            {
                return false;
            }

            DesignRevisionRoot currentRoot = admission.CurrentRoot;
            DesignRevisionRoot evaluatedRoot = input.EvaluatedRoot;
            DesignRevisionHash currentHash = admission.CurrentRevisionHash;
            DesignRevisionRoot planningRoot = rebuilt.RequireSuccessorRoot();
            DesignRevisionHash planningHash = rebuilt.RequireSuccessorRevisionHash();
            // The board plan id is taken from the admission's current root. The successor's board
            // setup id must still equal the evaluated root's.
            DesignBoardPlanId boardPlanId = currentRoot.PhysicalDesignPlan.BoardSetup.Id;
            if (evaluatedRoot.PackageId != planningRoot.PackageId ||
                evaluatedRoot.PhysicalDesignPlan.BoardSetup.Id !=
                    planningRoot.PhysicalDesignPlan.BoardSetup.Id ||
                !CanonicalBytesEqual(evaluatedRoot, rebuilt.ExactSuccessorBytes.AsMemory()))
            {
                return false;
            }

            // The evaluated hash is the rebuilt successor hash, not one computed from
            // evaluatedRoot. It stands for the evaluated root only because the canonical bytes
            // matched above.
            bindings = new RevisionBindings(
                currentHash,
                planningHash,
                boardPlanId,
                currentRoot.PackageId,
                evaluatedRoot.Revision);
            return true;
        }
        catch (Exception exception) when (IsExpectedFailure(exception))
        {
            return false;
        }
    }

    /// <summary>
    /// The current-board reference must carry no extension data, the fixed media and producer
    /// identity, and a path ending in ".kicad_pcb" in any letter case that is not a downstream
    /// trust path. Its content hash must match the exact bytes, and its input hashes must be
    /// exactly the evaluated revision hash and the admitted plan hash. For example, [rev, plan] in
    /// either order passes, while [rev, plan, plan] fails on length and [rev, rev] fails on the
    /// distinct count.
    /// </summary>
    private static bool CurrentBoardArtifactMatches(
        ArtifactRef artifact,
        ReadOnlyMemory<byte> exactBytes,
        DesignRevisionHash evaluatedDesignRevisionHash,
        ArtifactHash admittedPlanContentHash)
    {
        ArtifactHash[] requiredInputs =
        [
            evaluatedDesignRevisionHash.Value,
            admittedPlanContentHash
        ];
        ArtifactHash[] inputHashes = [.. artifact.InputHashes];
        return artifact.ExtensionData.Count == 0 &&
            string.Equals(artifact.MediaType, BoardMediaType, StringComparison.Ordinal) &&
            string.Equals(artifact.ProducerId, BoardProducerId, StringComparison.Ordinal) &&
            string.Equals(artifact.ProducerVersion, BoardProducerVersion, StringComparison.Ordinal) &&
            artifact.RelativePath.EndsWith(".kicad_pcb", StringComparison.OrdinalIgnoreCase) &&
            !ArtifactRef.IsDownstreamTrustPath(artifact.RelativePath) &&
            ArtifactHash.Compute(exactBytes.Span) == artifact.ContentHash &&
            inputHashes.Length == requiredInputs.Length &&
            inputHashes.Distinct().Count() == requiredInputs.Length &&
            inputHashes.ToHashSet().SetEquals(requiredInputs);
    }

    /// <summary>
    /// Invalid UTF-8 throws a DecoderFallbackException, which is caught here. A board that parsed
    /// only by recovering from source problems is rejected as well. Both failure paths return false
    /// with a null board.
    /// </summary>
    private static bool TryParseBoard(ReadOnlyMemory<byte> exactBytes, out Board? board)
    {
        try
        {
            string boardText = StrictUtf8.GetString(exactBytes.Span);
            board = KicadPcbParser.Parse(boardText);
            if (board.SourceRecoveries.Count == 0)
            {
                return true;
            }
        }
        catch (Exception exception) when (IsExpectedFailure(exception))
        {
            board = null;
            return false;
        }

        board = null;
        return false;
    }

    /// <summary>
    /// For each participant, finds its single footprint by reference on the source board and
    /// applies the planned pose to it in place. It checks every participant before returning, so
    /// all missing or ambiguous references are recorded. It returns null if the issue set it was
    /// given holds any code.
    /// </summary>
    private static Dictionary<DesignPartId, Footprint>? PoseExpectedBoard(
        Board board,
        SupportClusterPlannedConstraint planned,
        IssueSet issues)
    {
        var footprints = new Dictionary<DesignPartId, Footprint>();
        foreach (SupportClusterParticipant participant in planned.Constraint.Participants)
        {
            Footprint[] matches = ExactFootprints(board, participant.MaterializedReference);
            if (matches.Length != 1)
            {
                issues.Add(matches.Length == 0
                    ? IssueMaterializedReferenceMissing
                    : IssueMaterializedReferenceAmbiguous);
                continue;
            }

            Footprint footprint = matches[0];
            // Each participant must have exactly one planned pose. Single throws otherwise.
            SupportClusterComponentPose pose =
                planned.Poses.Single(candidate => candidate.PartId == participant.PartId);
            PoseInPlace(footprint, pose);
            footprints.Add(participant.PartId, footprint);
        }

        return issues.Count == 0 ? footprints : null;
    }

    /// <summary>
    /// Every participant gets an entry, null when its reference is missing or ambiguous. Later
    /// indexer lookups by participant id therefore find a key. Dictionary.Add requires the
    /// participant PartIds to be distinct.
    /// </summary>
    private static Dictionary<DesignPartId, Footprint?> ResolveCurrentFootprints(
        Board board,
        SupportClusterConstraint constraint,
        IssueSet adverse)
    {
        var footprints = new Dictionary<DesignPartId, Footprint?>();
        foreach (SupportClusterParticipant participant in constraint.Participants)
        {
            Footprint[] matches = ExactFootprints(board, participant.MaterializedReference);
            if (matches.Length == 0)
            {
                adverse.Add(IssueMaterializedReferenceMissing);
                footprints.Add(participant.PartId, null);
                continue;
            }

            if (matches.Length > 1)
            {
                adverse.Add(IssueMaterializedReferenceAmbiguous);
                footprints.Add(participant.PartId, null);
                continue;
            }

            footprints.Add(participant.PartId, matches[0]);
        }

        return footprints;
    }

    /// <summary>
    /// For each participant, compares the planned pose with the current footprint's pose. It also
    /// compares each bound pad's expected centroid, taken from the posed expected footprint, with
    /// the observed centroid on the current board. Each participant yields one evidence record with
    /// both sides.
    /// </summary>
    private static SupportClusterComponentEvidence[] BuildComponentEvidence(
        Board currentBoard,
        SupportClusterPlannedConstraint planned,
        Dictionary<DesignPartId, Footprint> expectedFootprints,
        Dictionary<DesignPartId, Footprint?> currentFootprints,
        IssueSet adverse) =>
        [.. planned.Constraint.Participants.Select(participant =>
        {
            SupportClusterComponentPose expectedPose = planned.Poses
                .Single(candidate => candidate.PartId == participant.PartId);
            Footprint? current = currentFootprints[participant.PartId];
            SupportClusterComponentPose? actualPose = current is null
                ? null
                : ActualPose(participant.PartId, current);
            if (current is not null && !current.IsPlaced)
            {
                adverse.Add(IssueComponentNotPlaced);
            }

            // If the current footprint is null, actualPose is null and always counts as a pose
            // mismatch. Otherwise the comparison uses the pose type's equality, which includes the
            // formatted rotation text.
            if (actualPose != expectedPose)
            {
                adverse.Add(IssueComponentPoseMismatch);
            }

            // This has an entry for every participant, because PoseExpectedBoard returns a map
            // only when all of them resolved.
            Footprint expected = expectedFootprints[participant.PartId];
            SupportClusterPadEvidence[] padEvidence =
            [
                .. participant.Pads.Select(binding =>
                {
                    Vector2L expectedCentroid =
                        SupportClusterPlacementMetricCalculator.PadCentroid(
                            expected,
                            binding.FootprintPadKey);
                    // A pad that cannot be observed, or whose centroid differs in either
                    // coordinate, is a position mismatch. A difference of even one nanometre
                    // counts.
                    SupportClusterObservedPad? observedPad =
                        ObservePad(currentBoard, current, binding, adverse);
                    if (observedPad is null ||
                        observedPad.XNm != expectedCentroid.X ||
                        observedPad.YNm != expectedCentroid.Y)
                    {
                        adverse.Add(IssuePadPositionMismatch);
                    }

                    return new SupportClusterPadEvidence(
                        binding.PinId,
                        binding.FootprintPadKey,
                        binding.NetId,
                        binding.MaterializedNetName,
                        expectedCentroid.X,
                        expectedCentroid.Y,
                        observedPad);
                })
            ];
            return new SupportClusterComponentEvidence(
                participant.PartId,
                participant.MaterializedReference,
                participant.FootprintContentHash,
                expectedPose,
                actualPose,
                padEvidence);
        })];

    /// <summary>
    /// Returns null, with no finding, when the footprint is already absent. Returns null and an
    /// adverse code when no pad has the key, or when the matching pads resolve to more than one net
    /// name. A net code with no net yields a null name that counts as its own value. Two pads with
    /// the same key on different nets are ambiguous.
    /// </summary>
    private static SupportClusterObservedPad? ObservePad(
        Board board,
        Footprint? footprint,
        SupportClusterPadBinding binding,
        IssueSet adverse)
    {
        if (footprint is null)
        {
            return null;
        }

        Pad[] pads = SupportClusterPlacementMetricCalculator
            .Pads(footprint, binding.FootprintPadKey);
        if (pads.Length == 0)
        {
            adverse.Add(IssueMaterializedPadMissing);
            return null;
        }

        string[] netNames = [.. pads
            .Select(pad => board.Nets.GetByCode(pad.NetCode)?.Name)
            .Distinct(StringComparer.Ordinal)];
        if (netNames.Length != 1)
        {
            adverse.Add(IssueMaterializedPadAmbiguous);
            return null;
        }

        string observedName = netNames[0];
        if (!string.Equals(
                observedName,
                binding.MaterializedNetName,
                StringComparison.Ordinal))
        {
            // A net-name mismatch is recorded but the pad is still returned, so the evidence keeps
            // the observed name.
            adverse.Add(IssueMaterializedPadNetMismatch);
        }

        Vector2L centroid = SupportClusterPlacementMetricCalculator
            .PadCentroid(footprint, binding.FootprintPadKey);
        return new SupportClusterObservedPad(
            centroid.X,
            centroid.Y,
            observedName);
    }

    /// <summary>
    /// Iterates the planned poses and skips parts with no current footprint, which were already
    /// reported as adverse. Each remaining footprint is judged at its actual pose, and every oracle
    /// finding becomes a prefixed adverse code.
    /// </summary>
    private static void CheckPlacementLegality(
        Board board,
        SupportClusterPlannedConstraint planned,
        Dictionary<DesignPartId, Footprint?> currentFootprints,
        IssueSet adverse)
    {
        // Placement read-back is evaluated against the resulting board with
        // no overhang allowance admitted, so any overhang reaching this
        // evidence remains a finding.
        foreach (DesignPartId partId in planned.Poses.Select(pose => pose.PartId))
        {
            Footprint? footprint = currentFootprints[partId];
            if (footprint is null)
            {
                continue;
            }

            SupportClusterComponentPose actualPose = ActualPose(partId, footprint);
            BoardPlacementLegalityResult legality =
                BoardPlacementLegalityOracle.Evaluate(board, footprint, ToBoardPose(actualPose), null);
            adverse.UnionWith(legality.Findings.Select(
                finding => LegalityIssue(finding.Code)));
        }
    }

    /// <summary>
    /// Metrics need every footprint. Any null entry makes the metrics indeterminate rather than
    /// adverse. Otherwise the metrics recomputed from the current footprints must equal the
    /// receipt's selected metrics, and an expected exception during computation is also
    /// indeterminate.
    /// </summary>
    private static void CheckMetrics(
        SupportClusterPlannedConstraint planned,
        Dictionary<DesignPartId, Footprint?> currentFootprints,
        IssueSet indeterminate,
        IssueSet adverse)
    {
        if (currentFootprints.Values.Any(footprint => footprint is null))
        {
            indeterminate.Add(IssueMetricsIndeterminate);
            return;
        }

        try
        {
            Dictionary<DesignPartId, Footprint> complete = currentFootprints
                .ToDictionary(
                    static pair => pair.Key,
                    static pair => pair.Value!);
            SupportClusterPlacementMetrics metrics =
                SupportClusterPlacementMetricCalculator.Compute(planned.Constraint, complete);
            if (metrics != planned.SelectionReceipt.SelectedMetrics)
            {
                adverse.Add(IssueSelectedMetricsMismatch);
            }
        }
        catch (Exception exception) when (IsExpectedFailure(exception))
        {
            indeterminate.Add(IssueMetricsIndeterminate);
        }
    }

    /// <summary>
    /// Builds constraint evidence and an evidence body with a fixed schema id and version 1, plus
    /// the placement stage policy. It issues the body through the factory and then re-reads the
    /// exact issued bytes under the same bindings. An incomplete re-read throws
    /// InvalidOperationException, which Verify's filter turns into IssueEvidenceConstructionFailed.
    /// </summary>
    private static SupportClusterPlacementEvidenceArtifact BuildAndStrictReadEvidence(
        SupportClusterPlacementReadBackInput input,
        RevisionBindings revisions,
        SupportClusterPlacementPlanArtifact plan,
        SupportClusterPlannedConstraint planned,
        SupportClusterComponentEvidence[] components,
        string[] issueCodes)
    {
        var constraintEvidence = new SupportClusterConstraintEvidence(
            planned.Constraint.ConstraintId,
            planned.Constraint,
            "resolved",
            "selected",
            issueCodes.Length == 0 ? "matched" : "mismatch",
            planned.SelectionReceipt.TotalCandidateCount,
            planned.SelectionReceipt.CandidateSetHash,
            planned.SelectedCandidateId,
            planned.SelectionReceipt.SelectedMetrics,
            components,
            issueCodes);
        VerificationPolicyDefinition placementPolicy =
            MandatoryStageVerificationPolicies.CreateCurrent().GetRequiredForStage("placement");
        SupportClusterPlacementEvidenceArtifact issued =
            SupportClusterPlacementArtifactFactory.CreateEvidence(
                new SupportClusterPlacementEvidenceBody(
                    "torlavo.ai.support-cluster-placement-evidence",
                    1,
                    revisions.BoardPlanId,
                    revisions.SourceDesignRevisionHash,
                    revisions.EvaluatedDesignRevisionHash,
                    plan.Document.Body.PlanId,
                    plan.Artifact.ContentHash,
                    plan.Document.BodyHash,
                    input.CurrentBoardArtifact,
                    CheckerId,
                    CheckerVersion,
                    placementPolicy.PolicyId,
                    placementPolicy.PolicyVersion,
                    [constraintEvidence]));
        SupportClusterPlacementArtifactReadResult<SupportClusterPlacementEvidenceArtifact> reread =
            SupportClusterPlacementArtifactReader.ReadEvidence(
                issued.ExactBytes.AsMemory(),
                issued.Artifact,
                revisions.SourceDesignRevisionHash,
                revisions.EvaluatedDesignRevisionHash,
                revisions.BoardPlanId,
                plan,
                input.CurrentBoardArtifact);
        if (!reread.IsComplete)
        {
            throw new InvalidOperationException("Issued support-cluster evidence failed strict read-back.");
        }

        return reread.RequireModel();
    }

    /// <summary>
    /// References match ordinally and case-sensitively, so "R1" does not match "r1". Ordering by Id
    /// keeps the result order the same for the same board.
    /// </summary>
    private static Footprint[] ExactFootprints(Board board, string reference) =>
        [.. board.Footprints
            .Where(footprint => string.Equals(footprint.Reference, reference, StringComparison.Ordinal))
            .OrderBy(static footprint => footprint.Id)];

    /// <summary>
    /// Flips first when the side differs, then moves to the planned position and orientation. This
    /// way the move's values are the last ones applied.
    /// </summary>
    private static void PoseInPlace(
        Footprint footprint,
        SupportClusterComponentPose pose)
    {
        BoardPlacementPose boardPose = ToBoardPose(pose);
        if (footprint.Side != boardPose.Side)
        {
            var flipCommand = new FlipFootprintCommand(footprint);
            flipCommand.Execute();
        }

        var moveCommand = new MoveFootprintCommand(
            footprint,
            boardPose.Position,
            boardPose.Orientation,
            "Pose support-cluster read-back expectation");
        moveCommand.Execute();
    }

    /// <summary>
    /// Reads the pose back from the footprint. The orientation is normalized and written as KiCad
    /// angle text, and any side other than Front is written as "back".
    /// </summary>
    private static SupportClusterComponentPose ActualPose(
        DesignPartId partId,
        Footprint footprint) =>
        new(
            partId,
            footprint.Position.X,
            footprint.Position.Y,
            KiCadAngleText.Format(footprint.Orientation.Normalize()),
            footprint.Side == BoardSide.Front ? "front" : "back");

    /// <summary>
    /// Converts a planned pose back to a board pose. The rotation text is parsed with the invariant
    /// culture, and any side text other than "front" maps to Back.
    /// </summary>
    private static BoardPlacementPose ToBoardPose(SupportClusterComponentPose pose) =>
        new(
            new Vector2L(pose.XNm, pose.YNm),
            new Angle(double.Parse(pose.RotationDegreesText, CultureInfo.InvariantCulture)),
            pose.Side == "front" ? BoardSide.Front : BoardSide.Back);

    /// <summary>
    /// Codes not listed map to the "unknown" suffix instead of throwing.
    /// </summary>
    private static string LegalityIssue(BoardPlacementLegalityCode code) =>
        code switch
        {
            BoardPlacementLegalityCode.InvalidSide => LegalityPrefix + "invalid-side",
            BoardPlacementLegalityCode.InvalidOrientation => LegalityPrefix + "invalid-orientation",
            BoardPlacementLegalityCode.InvalidOutline => LegalityPrefix + "invalid-outline",
            BoardPlacementLegalityCode.InvalidOverhangAllowance =>
                LegalityPrefix + "invalid-overhang-allowance",
            BoardPlacementLegalityCode.MissingEnvelope => LegalityPrefix + "missing-envelope",
            BoardPlacementLegalityCode.OutsideBoardMaterial =>
                LegalityPrefix + "outside-board-material",
            BoardPlacementLegalityCode.UnauthorizedOverhang => LegalityPrefix + "unauthorized-overhang",
            BoardPlacementLegalityCode.PadOutsideBoardMaterial => LegalityPrefix + "pad-outside-board-material",
            BoardPlacementLegalityCode.OccupiedEnvelope => LegalityPrefix + "occupied-envelope",
            BoardPlacementLegalityCode.Keepout => LegalityPrefix + "keepout",
            _ => LegalityPrefix + "unknown"
        };

    /// <summary>
    /// Serializes with the canonical design JSON writer and compares the bytes exactly. A
    /// serialization failure counts as unequal.
    /// </summary>
    private static bool CanonicalBytesEqual<T>(T value, ReadOnlyMemory<byte> expectedBytes)
        where T : class
    {
        try
        {
            byte[] actual = CanonicalDesignJson.SerializeToUtf8Bytes(value);
            return actual.AsSpan().SequenceEqual(expectedBytes.Span);
        }
        catch (Exception exception) when (IsExpectedFailure(exception))
        {
            return false;
        }
    }

    /// <summary>
    /// The exception types this class treats as an indeterminate outcome rather than letting them
    /// propagate.
    /// </summary>
    private static bool IsExpectedFailure(Exception exception) =>
        exception is ArgumentException or InvalidOperationException or DecoderFallbackException or
            System.Text.Json.JsonException or FormatException or NotSupportedException or
            OverflowException;

    /// <summary>
    /// Single-code indeterminate result without evidence, used by the early exits in Verify.
    /// </summary>
    private static SupportClusterPlacementReadBackResult Indeterminate(string issueCode) =>
        SupportClusterPlacementReadBackResult.Indeterminate([issueCode]);

    /// <summary>
    /// Throws on invalid byte sequences instead of substituting replacement characters, so
    /// malformed board bytes fail the parse.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 =
        new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    /// <summary>
    /// Reference values resolved by TryResolveRevisionBindings. The source hash is the admission's
    /// current revision, and the evaluated hash is the rebuilt successor's.
    /// </summary>
    internal sealed record RevisionBindings(
        DesignRevisionHash SourceDesignRevisionHash,
        DesignRevisionHash EvaluatedDesignRevisionHash,
        DesignBoardPlanId BoardPlanId,
        PackageId PackageId,
        long EvaluatedPackageRevision);

    /// <summary>
    /// An ordinal set of issue codes, so repeated findings collapse to one code. Freeze returns a
    /// sorted copy.
    /// </summary>
    private sealed class IssueSet
    {
        private readonly HashSet<string> _codes = new(StringComparer.Ordinal);
        internal int Count => _codes.Count;
        internal IEnumerable<string> Codes => _codes;

        internal void Add(string code) => _codes.Add(code);

        internal void UnionWith(IEnumerable<string> codes) => _codes.UnionWith(codes);

        internal string[] Freeze() => [.. _codes.OrderBy(static code => code, StringComparer.Ordinal)];
    }
}
