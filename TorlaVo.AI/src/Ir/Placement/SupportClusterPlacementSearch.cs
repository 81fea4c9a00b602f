/*
 * Searches for a placement of one support cluster by holding its anchor footprint at its current
 * pose and trying grid-offset, discretely rotated poses for every other participant on a scratch
 * copy of the board. The search first checks the supplied board content hash, the policy and each
 * participant's footprint, pads and courtyard, and any issue found there ends the run as
 * Indeterminate. Each movable part gets a pose set built from a pad-aligned base position per
 * rotation plus ring offsets. Candidates are the product of these sets, decoded from an ordinal up
 * to the policy cap, checked by the legality oracle and scored. Legal candidates are ranked
 * lexicographically by their metrics, and every result carries a census whose hash covers the
 * policy, the inputs and each evaluated candidate.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using TorlaVo.Core.Design;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Serialization;
using TorlaVo.Core.Drc;
using TorlaVo.Core.Editing.Commands;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Layers;
using TorlaVo.Core.Placement;
using Clipper2Lib;

namespace TorlaVo.AI.Ir.Placement;

/// <summary>
/// Deterministically offers and ranks bounded translations and discrete rotations for one accepted support cluster.
/// The source board is never mutated.
/// </summary>
internal static class SupportClusterPlacementSearch
{
    /// <summary>
    /// The policy must carry exactly this id and version to pass ValidatePolicy, and both values
    /// are written into every candidate-set hash.
    /// </summary>
    internal const string PolicyId = "torlavo.ai.support-cluster-grid-search";
    internal const int PolicyVersion = 1;
    /// <summary>
    /// Issue codes go into a SearchIssues set, so raising a code twice has no effect and the frozen
    /// list is sorted ordinally whatever the order in which codes were raised.
    /// </summary>
    internal const string IssueUnsupportedPolicy = "unsupported-search-policy";
    internal const string IssueUnsupportedConstraintShape = "unsupported-constraint-shape";
    internal const string IssueInvalidBoardOutline = "invalid-board-outline";
    internal const string IssueMaterializedReferenceMissing = "materialized-reference-missing";
    internal const string IssueMaterializedReferenceAmbiguous = "materialized-reference-ambiguous";
    internal const string IssueMaterializedPadMissing = "materialized-pad-missing";
    internal const string IssueMaterializedPadAmbiguous = "materialized-pad-ambiguous";
    internal const string IssueMaterializedPadNetMismatch = "materialized-pad-net-mismatch";
    internal const string IssueMissingEnvelope = "missing-placement-envelope";
    internal const string IssueAnchorSideMismatch = "anchor-side-mismatch";
    internal const string IssueAnchorPoseInvalid = "anchor-pose-invalid";
    internal const string IssueAnchorNotPlaced = "anchor-not-placed";
    internal const string IssueParticipantLocked = "participant-locked";
    internal const string IssueSourceBoardHashMismatch = "source-board-content-hash-mismatch";
    internal const string IssueCandidateArithmeticOverflow = "candidate-arithmetic-overflow";
    internal const string IssueCandidateFrontierTruncated = "candidate-frontier-truncated";
    internal const string IssueNoLegalPose = "no-legal-pose";

    internal static SupportClusterPlacementSearchResult Search(SupportClusterPlacementSearchInput input)
    {
        // Null inputs throw instead of becoming issue codes.
        ArgumentNullException.ThrowIfNull(input);
        var constraint = input.Constraint;
        var source = input.MaterializedBoard;
        var policy = input.Policy;
        ArgumentNullException.ThrowIfNull(constraint);
        ArgumentNullException.ThrowIfNull(source, "board");
        ArgumentNullException.ThrowIfNull(policy);

        var issues = new SearchIssues();
        // The constraint hash seeds every candidate id and the candidate-set hash.
        var constraintHash = CanonicalDesignJson.ComputeHash(constraint);
        var actualSourceHash = ComputeSourceBoardContentHash(source);
        // An unknown hash counts as a mismatch even when the board is unchanged, so callers must
        // pass the value ComputeSourceBoardContentHash gives for this same board.
        if (!input.SourceBoardContentHash.IsKnown || input.SourceBoardContentHash != actualSourceHash)
            issues.Add(IssueSourceBoardHashMismatch);

        // Policy validation and cluster resolution both run even after a hash mismatch, so all
        // input issues are reported together.
        var validatedPolicy = ValidatePolicy(policy, issues);
        var cluster = ResolveCluster(constraint, source, issues);
        // The issue count catches the hash mismatch, which leaves both policy and cluster
        // non-null.
        if (validatedPolicy is null || cluster is null || issues.Count != 0)
        {
            // Early Indeterminate results report zero counts and no digests but still carry a
            // candidate-set hash.
            return Indeterminate(constraintHash, input.SourceBoardContentHash, policy, 0, 0, 0, false,
                Array.Empty<CandidateDigest>(), issues);
        }

        var offsets = BuildOffsets(validatedPolicy);
        var movablePoseSets = BuildMovablePoseSets(constraint, cluster, validatedPolicy, offsets, issues);
        // A movable participant with no usable pad role is skipped in BuildMovablePoseSets, so a
        // short array also means the shape is unsupported.
        if (issues.Count != 0 || movablePoseSets.Length != cluster.MovableParticipants.Length)
        {
            return Indeterminate(constraintHash, input.SourceBoardContentHash, policy, 0, 0, 0, false,
                Array.Empty<CandidateDigest>(), issues);
        }

        // Worked example: two movable parts, rotations {0, 90} and RingCount 1 (9 offsets) give 18
        // poses each and 18 × 18 = 324 candidates.
        if (!TryCountCandidates(movablePoseSets, out var totalCandidateCount))
        {
            issues.Add(IssueCandidateArithmeticOverflow);
            return Indeterminate(constraintHash, input.SourceBoardContentHash, policy, 0, 0, 0, false,
                Array.Empty<CandidateDigest>(), issues);
        }

        // The cap is at most 100000 after validation, so the int cast for the list capacity cannot
        // overflow.
        var evaluatedCount = Math.Min(totalCandidateCount, validatedPolicy.MaximumCandidateCount);
        var digests = new List<CandidateDigest>(checked((int)evaluatedCount));
        var legalCandidates = new List<SupportClusterPlacementCandidate>();
        var legalityIssues = new SearchIssues();
        // Every candidate holds the anchor at its present exact pose; only the movable parts vary.
        var anchorPose = ExactAnchorPose(constraint, cluster.Anchor.Footprint);
        for (long ordinal = 0; ordinal < evaluatedCount; ordinal++)
        {
            var poses = CandidatePoses(anchorPose, movablePoseSets, ordinal);
            var candidateId = SupportClusterPlacementCandidateIdentity.Compute(constraintHash, poses);
            var evaluation = EvaluateCandidate(source, constraint, cluster, poses);
            // Legality codes from all candidates are gathered but only reported when no legal pose
            // exists.
            legalityIssues.UnionWith(evaluation.LegalityIssueCodes);
            var disposition = evaluation.IsLegal ? "legal" : "illegal";
            // Illegal candidates are recorded too, so the set hash covers the whole evaluated
            // frontier and not just the winners.
            digests.Add(new CandidateDigest(candidateId, poses, disposition, evaluation.Metrics,
                evaluation.LegalityIssueCodes));
            if (!evaluation.IsLegal)
            {
                continue;
            }
            // A legal candidate with null metrics means metric arithmetic overflowed; the loop
            // stops and the run can no longer be complete.
            if (evaluation.Metrics is null)
            {
                issues.Add(IssueCandidateArithmeticOverflow);
                break;
            }
            legalCandidates.Add(new SupportClusterPlacementCandidate(candidateId, poses, evaluation.Metrics));
        }

        var evaluatedCandidateCount = digests.Count;
        // Issues is empty when the loop starts, so only an overflow raised during the loop can
        // make a fully evaluated run incomplete.
        bool isComplete = evaluatedCandidateCount == totalCandidateCount && issues.Count == 0;
        var candidateSetHash = CandidateSetHash(constraintHash, input.SourceBoardContentHash, policy,
            totalCandidateCount, evaluatedCandidateCount, isComplete, digests);
        var census = new SupportClusterPlacementCandidateCensus(totalCandidateCount, evaluatedCandidateCount,
            legalCandidates.Count, isComplete, candidateSetHash);
        // An overflow break before the final ordinal also lands here, so such a run reports both
        // the overflow and the truncation codes.
        if (evaluatedCandidateCount < totalCandidateCount)
        {
            issues.Add(IssueCandidateFrontierTruncated);
            return BuildResult(SupportClusterPlacementSearchOutcome.Indeterminate, census, null, issues);
        }
        // Reached only when every candidate was evaluated but the last one raised an overflow.
        if (!isComplete)
        {
            return BuildResult(SupportClusterPlacementSearchOutcome.Indeterminate, census, null, issues);
        }
        // Legality codes are merged in only here, to explain why every evaluated pose was
        // rejected.
        if (legalCandidates.Count == 0)
        {
            issues.Add(IssueNoLegalPose);
            issues.UnionWith(legalityIssues.Codes);
            return BuildResult(SupportClusterPlacementSearchOutcome.NoLegalPose, census, null, issues);
        }

        // Ranking is lexicographic: owner pad distance first, then loop perimeter, loop area and
        // ratsnest length, with the ordinal candidate id as the final tie-break so equal metrics
        // still select one candidate deterministically.
        var selected = legalCandidates.OrderBy(candidate => candidate.Metrics.OwnerPadDistanceNm)
            .ThenBy(candidate => candidate.Metrics.LoopPerimeterNm)
            .ThenBy(candidate => candidate.Metrics.LoopAreaSquareNm)
            .ThenBy(candidate => candidate.Metrics.RatsnestLengthNm)
            .ThenBy(candidate => candidate.CandidateId, StringComparer.Ordinal)
            .First();
        return BuildResult(SupportClusterPlacementSearchOutcome.Selected, census, selected, issues);
    }

    private static ValidatedPolicy? ValidatePolicy(SupportClusterPlacementSearchPolicy policy, SearchIssues issues)
    {
        // Duplicates are removed and values sorted; comparing this length with the raw count below
        // then rejects any policy that lists a rotation twice, and a null list becomes empty and
        // is rejected.
        var rotations = (policy.RotationDegrees?.Distinct().Order().ToArray()) ?? [];
        bool geometryInvalid;
        try
        {
            // GridStepNm × RingCount is the largest offset magnitude BuildOffsets will produce, so
            // an overflow here would make the offset grid unbuildable.
            _ = checked(policy.GridStepNm * policy.RingCount);
            geometryInvalid = false;
        }
        catch (OverflowException)
        {
            geometryInvalid = true;
        }
        // For example, step 250000 nm, RingCount 2, cap 5000 and rotations [90, 0] pass and are
        // stored as [0, 90]; RingCount 17, a cap of 0 or a rotation of 45 fail.
        if (!string.Equals(policy.PolicyId, PolicyId, StringComparison.Ordinal) ||
            policy.PolicyVersion != PolicyVersion ||
            policy.GridStepNm <= 0 ||
            policy.RingCount < 0 ||
            policy.RingCount > 16 ||
            policy.MaximumCandidateCount <= 0 ||
            policy.MaximumCandidateCount > 100_000 ||
            rotations.Length == 0 ||
            rotations.Length != (policy.RotationDegrees?.Count ?? 0) ||
            rotations.Any(rotation => rotation is not (0 or 90 or 180 or 270)) ||
            geometryInvalid)
        {
            issues.Add(IssueUnsupportedPolicy);
            return null;
        }
        return new ValidatedPolicy(policy.GridStepNm, policy.RingCount, rotations, policy.MaximumCandidateCount);
    }

    private static ResolvedCluster? ResolveCluster(SupportClusterConstraint constraint, Board board,
        SearchIssues issues)
    {
        // An invalid outline is recorded but resolution continues so participant problems are
        // reported in the same run.
        if (!BoardOutlineService.AnalyzeBoardOutline(board).IsValid) issues.Add(IssueInvalidBoardOutline);
        // Any side text other than "front" is treated as the back side.
        var targetSide = constraint.Side == "front" ? BoardSide.Front : BoardSide.Back;
        var resolved = new List<ResolvedParticipant>(constraint.Participants.Count);
        foreach (var participant in constraint.Participants)
        {
            var footprint = ResolveFootprint(board, participant.MaterializedReference, issues);
            // An unresolved participant is skipped; the count check below then refuses to build a
            // cluster.
            if (footprint is null) continue;
            // Pad and envelope checks only add issues; the participant is still kept so the anchor
            // lookup can proceed.
            ValidatePads(board, participant, footprint, issues);
            ValidateEnvelope(footprint, targetSide, issues);
            resolved.Add(new ResolvedParticipant(participant, footprint));
        }
        var anchor = resolved.SingleOrDefault(participant => participant.Binding.PartId == constraint.AnchorPartId);
        // Returns null when the anchor is not among the resolved participants or any participant
        // failed to resolve.
        if (anchor is null || resolved.Count != constraint.Participants.Count) return null;
        if (anchor.Footprint.Side != targetSide) issues.Add(IssueAnchorSideMismatch);
        // A non-finite anchor orientation could not be formatted into an exact anchor pose.
        if (!double.IsFinite(anchor.Footprint.Orientation.Degrees)) issues.Add(IssueAnchorPoseInvalid);
        if (!anchor.Footprint.IsPlaced) issues.Add(IssueAnchorNotPlaced);
        // Movable parts are sorted by part id text, so pose-set order and ordinal decoding do not
        // depend on the order of participants in the constraint.
        var movable = resolved.Where(participant => participant.Binding.PartId != constraint.AnchorPartId)
            .OrderBy(participant => participant.Binding.PartId.ToString(), StringComparer.Ordinal)
            .ToArray();
        if (movable.Any(participant => participant.Footprint.IsLocked)) issues.Add(IssueParticipantLocked);
        if (movable.Length == 0) issues.Add(IssueUnsupportedConstraintShape);
        // The shared issue set includes earlier findings such as a hash mismatch, so any prior
        // issue also yields null.
        return issues.Count == 0 ? new ResolvedCluster(anchor, movable, resolved.ToArray()) : null;
    }

    private static Footprint? ResolveFootprint(Board board, string reference, SearchIssues issues)
    {
        // References are compared ordinally and exactly one footprint must match.
        var matches = board.Footprints.Where(footprint => string.Equals(footprint.Reference, reference,
            StringComparison.Ordinal)).ToArray();
        if (matches.Length == 1) return matches[0];
        issues.Add(matches.Length == 0 ? IssueMaterializedReferenceMissing : IssueMaterializedReferenceAmbiguous);
        return null;
    }

    private static void ValidatePads(Board board, SupportClusterParticipant participant, Footprint footprint,
        SearchIssues issues)
    {
        foreach (var binding in participant.Pads)
        {
            // A pad key can match several pads; all must sit on the same net for the binding to be
            // usable.
            var pads = SupportClusterPlacementMetricCalculator.Pads(footprint, binding.FootprintPadKey);
            if (pads.Length == 0) issues.Add(IssueMaterializedPadMissing);
            else
            {
                // A pad whose net code is not found maps to an empty name; for example, two pads
                // under key "1" on GND and VCC give two names and raise the ambiguous code.
                var netNames = pads.Select(pad => board.Nets.GetByCode(pad.NetCode)?.Name ?? string.Empty)
                    .Distinct(StringComparer.Ordinal).ToArray();
                if (netNames.Length != 1) issues.Add(IssueMaterializedPadAmbiguous);
                else if (!string.Equals(netNames[0], binding.MaterializedNetName, StringComparison.Ordinal))
                    issues.Add(IssueMaterializedPadNetMismatch);
            }
        }
    }

    private static void ValidateEnvelope(Footprint footprint, BoardSide targetSide, SearchIssues issues)
    {
        // Measures a clone, so the board's footprint is not flipped; the reference is assigned on
        // the clone in the same way PoseClone does.
        var measured = footprint.Clone();
        measured.Reference = footprint.Reference;
        // Flipping to the target side first makes the courtyard be measured on the layer the part
        // will occupy after placement.
        if (measured.Side != targetSide) new FlipFootprintCommand(measured).Execute();
        var layer = targetSide == BoardSide.Front ? LayerId.FCrtYd : LayerId.BCrtYd;
        if (CourtyardPolygonBuilder.Build(measured, layer).Count == 0) issues.Add(IssueMissingEnvelope);
    }

    private static MovablePoseSet[] BuildMovablePoseSets(SupportClusterConstraint constraint,
        ResolvedCluster cluster, ValidatedPolicy policy, Vector2L[] offsets, SearchIssues issues)
    {
        // Only roles that occur exactly once on the anchor are usable, since a repeated role would
        // not identify a single anchor pad to align to.
        var ownerPadsByRole = cluster.Anchor.Binding.Pads.GroupBy(binding => binding.Role, StringComparer.Ordinal)
            .Where(group => group.Count() == 1).ToDictionary(group => group.Key, group => group.Single(),
                StringComparer.Ordinal);
        var sets = new List<MovablePoseSet>(cluster.MovableParticipants.Length);
        foreach (var participant in cluster.MovableParticipants)
        {
            // Movable pads whose role has no usable anchor pad take no part in alignment.
            var boundPads = participant.Binding.Pads.Where(binding => ownerPadsByRole.ContainsKey(binding.Role))
                .ToArray();
            // A movable part with no alignable pad cannot get a base position, so it is reported
            // and left out of the sets.
            if (boundPads.Length == 0)
            {
                issues.Add(IssueUnsupportedConstraintShape);
                continue;
            }
            // Each part gets rotations × offsets poses, e.g. 2 rotations × 25 offsets (RingCount
            // 2) = 50.
            var poses = new List<SupportClusterComponentPose>(policy.Rotations.Length * offsets.Length);
            foreach (var rotation in policy.Rotations)
            {
                // The base position is recomputed per rotation because rotating the footprint
                // moves its pad centroids relative to its origin.
                if (!TryBasePosition(constraint, cluster.Anchor.Footprint, participant.Footprint, boundPads,
                        ownerPadsByRole, rotation, out var basePosition))
                {
                    issues.Add(IssueCandidateArithmeticOverflow);
                    continue;
                }
                foreach (var offset in offsets)
                {
                    try
                    {
                        var position = checked(new Vector2L(basePosition.X + offset.X, basePosition.Y + offset.Y));
                        // Rotation is stored as text and parsed back by ToBoardPose when the pose
                        // is applied.
                        poses.Add(new SupportClusterComponentPose(participant.Binding.PartId, position.X, position.Y,
                            KiCadAngleText.Format(rotation), constraint.Side));
                    }
                    catch (OverflowException) { issues.Add(IssueCandidateArithmeticOverflow); }
                }
            }
            // Sorting by rotation text, then X, then Y fixes the order that CandidatePoses indexes
            // into, so the offset ring order is not what decides which candidates a truncated run
            // covers.
            var normalized = poses.OrderBy(pose => pose.RotationDegreesText, StringComparer.Ordinal)
                .ThenBy(pose => pose.XNm).ThenBy(pose => pose.YNm).ToArray();
            sets.Add(new MovablePoseSet(participant.Binding.PartId, normalized));
        }
        return sets.ToArray();
    }

    private static bool TryBasePosition(SupportClusterConstraint constraint, Footprint anchor,
        Footprint movable, SupportClusterPadBinding[] boundPads, Dictionary<string, SupportClusterPadBinding> ownerPadsByRole,
        int rotation, out Vector2L position)
    {
        var targetSide = constraint.Side == "front" ? BoardSide.Front : BoardSide.Back;
        // The probe sits at the origin with the trial rotation on the target side, so each pad
        // centroid is an offset from the footprint position.
        var probe = PoseClone(movable, new BoardPlacementPose(Vector2L.Zero, new Angle(rotation), targetSide));
        try
        {
            var translations = new List<Vector2L>(boundPads.Length);
            foreach (var binding in boundPads)
            {
                var owner = ownerPadsByRole[binding.Role];
                var anchorPoint = SupportClusterPlacementMetricCalculator.PadCentroid(anchor, owner.FootprintPadKey);
                var movablePoint = SupportClusterPlacementMetricCalculator.PadCentroid(probe, binding.FootprintPadKey);
                // The translation places the movable pad's centroid onto the anchor pad of the
                // same role; e.g. anchor centroid (1000, 0) and probe centroid (-200, 50) give
                // (1200, -50).
                translations.Add(checked(new Vector2L(anchorPoint.X - movablePoint.X, anchorPoint.Y - movablePoint.Y)));
            }
            // With several bound pads the translations are averaged into one compromise position.
            position = Average(translations);
            return true;
        }
        catch (OverflowException)
        {
            position = default;
            return false;
        }
    }

    private static Vector2L[] BuildOffsets(ValidatedPolicy policy)
    {
        var offsets = new List<Vector2L>();
        // Produces (2R + 1)² offsets including zero, e.g. 9 for RingCount 1.
        for (int xStep = -policy.RingCount; xStep <= policy.RingCount; xStep++)
            for (int yStep = -policy.RingCount; yStep <= policy.RingCount; yStep++)
                offsets.Add(checked(new Vector2L(xStep * policy.GridStepNm, yStep * policy.GridStepNm)));
        // Ordered by square ring distance, then by Manhattan distance, then by X and Y, so the
        // zero offset is first.
        return offsets.OrderBy(offset => Math.Max(Math.Abs(offset.X), Math.Abs(offset.Y)))
            .ThenBy(offset => checked(Math.Abs(offset.X) + Math.Abs(offset.Y))).ThenBy(offset => offset.X)
            .ThenBy(offset => offset.Y).ToArray();
    }

    private static bool TryCountCandidates(IReadOnlyList<MovablePoseSet> poseSets, out long candidateCount)
    {
        try
        {
            candidateCount = 1;
            foreach (var set in poseSets) candidateCount = checked(candidateCount * set.Poses.Count);
            // A pose set with no poses gives a product of zero, which is reported the same way as
            // an overflow.
            return candidateCount > 0;
        }
        catch (OverflowException)
        {
            candidateCount = 0;
            return false;
        }
    }

    private static ReadOnlyCollection<SupportClusterComponentPose> CandidatePoses(
        SupportClusterComponentPose anchor, IReadOnlyList<MovablePoseSet> poseSets, long ordinal)
    {
        // The anchor pose is part of every candidate.
        var result = new List<SupportClusterComponentPose> { anchor };
        for (int index = poseSets.Count - 1; index >= 0; index--)
        {
            // The final participant varies fastest.
            var set = poseSets[index];
            // The ordinal is decoded as a mixed-radix number: with set sizes [3, 4] and ordinal 5,
            // the last set gets index 5 % 4 = 1, then ordinal 1 gives the first set index 1 % 3 =
            // 1.
            int poseIndex = checked((int)(ordinal % set.Poses.Count));
            ordinal /= set.Poses.Count;
            result.Add(set.Poses[poseIndex]);
        }
        // Sorting by part id makes the pose list canonical, so the same placement always hashes to
        // the same candidate id.
        return Array.AsReadOnly(result.OrderBy(pose => pose.PartId.ToString(), StringComparer.Ordinal).ToArray());
    }

    private static CandidateEvaluation EvaluateCandidate(Board source,
        SupportClusterConstraint constraint, ResolvedCluster cluster, IReadOnlyList<SupportClusterComponentPose> poses)
    {
        // Each candidate gets a fresh scratch board, so poses from one candidate never leak into
        // another.
        var scratch = BuildScratchCluster(source, cluster, poses);
        var legalityIssues = new SearchIssues();
        bool legal = true;
        foreach (var pose in poses)
        {
            var footprint = scratch.FootprintsByPartId[pose.PartId];
            // Every participant, the anchor included, is judged against a board that already holds
            // the other participants at their candidate poses.
            var result = BoardPlacementLegalityOracle.Evaluate(scratch.Board, footprint, ToBoardPose(pose));
            // The candidate is legal only if every participant is legal; findings are collected
            // even from legal results.
            legal &= result.IsLegal;
            legalityIssues.UnionWith(result.Findings.Select(finding => LegalityIssue(finding.Code)));
        }
        if (!legal)
        {
            return new CandidateEvaluation(false, null, legalityIssues.Freeze());
        }
        try
        {
            var metrics = SupportClusterPlacementMetricCalculator.Compute(constraint, scratch.FootprintsByPartId);
            return new CandidateEvaluation(true, metrics, legalityIssues.Freeze());
        }
        catch (OverflowException)
        {
            // Overflow in metric computation still reports the candidate as legal but with null
            // metrics, which makes Search stop.
            return new CandidateEvaluation(true, null, legalityIssues.Freeze());
        }
    }

    private static ScratchCluster BuildScratchCluster(Board source, ResolvedCluster cluster,
        IReadOnlyList<SupportClusterComponentPose> poses)
    {
        // The scratch board takes only shapes, zones, tracks, arcs, vias, nets and footprints from
        // the source; adding items to the new board's lists leaves the source's own collections
        // unchanged.
        var scratch = new Board();
        scratch.Shapes.AddRange(source.Shapes);
        scratch.Zones.AddRange(source.Zones);
        scratch.Tracks.AddRange(source.Tracks);
        scratch.Arcs.AddRange(source.Arcs);
        scratch.Vias.AddRange(source.Vias);
        foreach (var net in source.Nets.All) scratch.Nets.Add(net);
        var memberReferences = cluster.AllParticipants.Select(participant => participant.Footprint.Reference)
            .ToHashSet(StringComparer.Ordinal);
        // Non-participant footprints are kept as obstacles, while participant footprints are left
        // out here and re-added in their candidate poses.
        scratch.Footprints.AddRange(source.Footprints.Where(footprint => !memberReferences.Contains(footprint.Reference)));
        var participantsByPartId = cluster.AllParticipants.ToDictionary(participant => participant.Binding.PartId);
        var byPartId = new Dictionary<DesignPartId, Footprint>();
        foreach (var pose in poses)
        {
            var participant = participantsByPartId[pose.PartId];
            Footprint measured;
            // The anchor is cloned unchanged, while movable parts are cloned, flipped if needed
            // and moved to the candidate pose.
            if (pose.PartId == cluster.Anchor.Binding.PartId)
            {
                measured = participant.Footprint.Clone();
                measured.Reference = participant.Footprint.Reference;
            }
            else measured = PoseClone(participant.Footprint, ToBoardPose(pose));
            scratch.Footprints.Add(measured);
            byPartId.Add(pose.PartId, measured);
        }
        return new ScratchCluster(scratch, byPartId);
    }

    private static Footprint PoseClone(Footprint footprint, BoardPlacementPose pose)
    {
        var measured = footprint.Clone();
        measured.Reference = footprint.Reference;
        // Flipping comes before the move so that the move sets the final position and orientation
        // on the target side.
        if (measured.Side != pose.Side) new FlipFootprintCommand(measured).Execute();
        new MoveFootprintCommand(measured, pose.Position, pose.Orientation, "Pose support-cluster probe").Execute();
        return measured;
    }

    private static BoardPlacementPose ToBoardPose(SupportClusterComponentPose pose)
    {
        var side = pose.Side == "front" ? BoardSide.Front : BoardSide.Back;
        // Invariant-culture parsing reads back the text written by KiCadAngleText.Format.
        var rotation = double.Parse(pose.RotationDegreesText, CultureInfo.InvariantCulture);
        return new BoardPlacementPose(new Vector2L(pose.XNm, pose.YNm), new Angle(rotation), side);
    }

    private static SupportClusterComponentPose ExactAnchorPose(SupportClusterConstraint constraint, Footprint anchor)
    {
        // Normalizing the orientation makes the anchor's angle text the same for equivalent angles
        // before it is hashed into candidate ids.
        var normalized = anchor.Orientation.Normalize();
        return new SupportClusterComponentPose(constraint.AnchorPartId, anchor.Position.X, anchor.Position.Y,
            KiCadAngleText.Format(normalized), constraint.Side);
    }

    private static Vector2L Average(List<Vector2L> points)
    {
        if (points.Count == 0)
        {
            // Throwing OverflowException lets TryBasePosition's existing handler turn an empty
            // binding into a false result.
            throw new OverflowException("An empty materialized pad binding has no position.");
        }
        // Summing as decimal prevents a long overflow; e.g. translations (0, 0) and (1001, 0)
        // average to 500.5, which rounds away from zero to 501.
        decimal averageX = points.Sum(point => (decimal)point.X) / points.Count;
        decimal averageY = points.Sum(point => (decimal)point.Y) / points.Count;
        return new Vector2L((long)Math.Round(averageX, MidpointRounding.AwayFromZero),
            (long)Math.Round(averageY, MidpointRounding.AwayFromZero));
    }

    /// <summary>
    /// The rotations are normalized the same way as in ValidatePolicy; the hash covers the policy,
    /// both input hashes, the counts, completeness and every digest, so any change in evaluated
    /// poses or dispositions changes it.
    /// </summary>
    private static ArtifactHash CandidateSetHash(ArtifactHash constraintHash, ArtifactHash sourceBoardContentHash,
        SupportClusterPlacementSearchPolicy policy, long totalCandidateCount, long evaluatedCandidateCount,
        bool isComplete, IReadOnlyList<CandidateDigest> candidates)
        => CanonicalDesignJson.ComputeHash(new CandidateSetDigest(PolicyId, PolicyVersion, policy.GridStepNm,
            policy.RingCount, (policy.RotationDegrees?.Distinct().Order().ToArray()) ?? [],
            policy.MaximumCandidateCount, constraintHash, sourceBoardContentHash, totalCandidateCount,
            evaluatedCandidateCount, isComplete, candidates));

    /// <summary>
    /// Builds an Indeterminate result whose census and hash are computed the same way as for
    /// completed runs.
    /// </summary>
    private static SupportClusterPlacementSearchResult Indeterminate(ArtifactHash constraintHash,
        ArtifactHash sourceBoardContentHash, SupportClusterPlacementSearchPolicy policy, long totalCandidateCount,
        long evaluatedCandidateCount, long legalCandidateCount, bool isComplete,
        IReadOnlyList<CandidateDigest> candidates, SearchIssues issues)
    {
        var hash = CandidateSetHash(constraintHash, sourceBoardContentHash, policy, totalCandidateCount,
            evaluatedCandidateCount, isComplete, candidates);
        var census = new SupportClusterPlacementCandidateCensus(totalCandidateCount, evaluatedCandidateCount,
            legalCandidateCount, isComplete, hash);
        return BuildResult(SupportClusterPlacementSearchOutcome.Indeterminate, census, null, issues);
    }

    private static SupportClusterPlacementSearchResult BuildResult(SupportClusterPlacementSearchOutcome outcome,
        SupportClusterPlacementCandidateCensus census, SupportClusterPlacementCandidate? selected, SearchIssues issues)
        => new(outcome, census, selected, issues.Freeze());

    /// <summary>
    /// Oracle codes not listed here map to "legality-unknown" instead of throwing.
    /// </summary>
    private static string LegalityIssue(BoardPlacementLegalityCode code) => code switch
    {
        BoardPlacementLegalityCode.InvalidSide => "legality-invalid-side",
        BoardPlacementLegalityCode.InvalidOrientation => "legality-invalid-orientation",
        BoardPlacementLegalityCode.InvalidOutline => "legality-invalid-outline",
        BoardPlacementLegalityCode.InvalidOverhangAllowance => "legality-invalid-overhang-allowance",
        BoardPlacementLegalityCode.MissingEnvelope => "legality-missing-envelope",
        BoardPlacementLegalityCode.OutsideBoardMaterial => "legality-outside-board-material",
        BoardPlacementLegalityCode.UnauthorizedOverhang => "legality-unauthorized-overhang",
        BoardPlacementLegalityCode.PadOutsideBoardMaterial => "legality-pad-outside-board-material",
        BoardPlacementLegalityCode.OccupiedEnvelope => "legality-occupied-envelope",
        BoardPlacementLegalityCode.Keepout => "legality-keepout",
        _ => "legality-unknown"
    };

    /// <summary>
    /// Rebuilds the board with nets sorted by code and every item list sorted by Id, so the hash
    /// does not depend on collection order; only the listed header fields and collections
    /// contribute to the serialized bytes.
    /// </summary>
    internal static ArtifactHash ComputeSourceBoardContentHash(Board board)
    {
        ArgumentNullException.ThrowIfNull(board);
        var canonical = new Board
        {
            FormatVersion = board.FormatVersion,
            Generator = board.Generator,
            GeneratorVersion = board.GeneratorVersion,
            HasFileNetTable = board.HasFileNetTable
        };
        foreach (var net in board.Nets.All.OrderBy(n => n.NetCode)) canonical.Nets.Add(net);
        canonical.Footprints.AddRange(OrderByStableId(board.Footprints));
        canonical.Shapes.AddRange(OrderByStableId(board.Shapes));
        canonical.Texts.AddRange(OrderByStableId(board.Texts));
        canonical.TextBoxes.AddRange(OrderByStableId(board.TextBoxes));
        canonical.Images.AddRange(OrderByStableId(board.Images));
        canonical.Barcodes.AddRange(OrderByStableId(board.Barcodes));
        canonical.Tables.AddRange(OrderByStableId(board.Tables));
        canonical.Points.AddRange(OrderByStableId(board.Points));
        canonical.Targets.AddRange(OrderByStableId(board.Targets));
        canonical.Generators.AddRange(OrderByStableId(board.Generators));
        canonical.Dimensions.AddRange(OrderByStableId(board.Dimensions));
        canonical.Vias.AddRange(OrderByStableId(board.Vias));
        canonical.Tracks.AddRange(OrderByStableId(board.Tracks));
        canonical.Arcs.AddRange(OrderByStableId(board.Arcs));
        canonical.Zones.AddRange(OrderByStableId(board.Zones));
        canonical.Groups.AddRange(OrderByStableId(board.Groups));
        return ArtifactHash.Compute(System.Text.Encoding.UTF8.GetBytes(KicadPcbSerializer.Serialize(canonical)));
    }

    private static IOrderedEnumerable<T> OrderByStableId<T>(IEnumerable<T> items) where T : BoardItem
        => items.OrderBy(item => item.Id);

    /// <summary>
    /// Holds only policy values that have passed validation, with rotations already deduplicated
    /// and sorted.
    /// </summary>
    private sealed record ValidatedPolicy(long GridStepNm, int RingCount, int[] Rotations,
        long MaximumCandidateCount);

    private sealed record ResolvedParticipant(SupportClusterParticipant Binding, Footprint Footprint);

    private sealed record ResolvedCluster(ResolvedParticipant Anchor, ResolvedParticipant[] MovableParticipants,
        ResolvedParticipant[] AllParticipants);

    /// <summary>
    /// Poses are kept in the sorted order that ordinal decoding indexes into.
    /// </summary>
    private sealed record MovablePoseSet(DesignPartId PartId, IReadOnlyList<SupportClusterComponentPose> Poses);

    private sealed record ScratchCluster(Board Board, Dictionary<DesignPartId, Footprint> FootprintsByPartId);

    private sealed record CandidateEvaluation(bool IsLegal, SupportClusterPlacementMetrics? Metrics,
        IReadOnlyList<string> LegalityIssueCodes);

    /// <summary>
    /// One digest is recorded per evaluated candidate, legal or not, and feeds the candidate-set
    /// hash.
    /// </summary>
    private sealed record CandidateDigest(string StableCandidateId, IReadOnlyList<SupportClusterComponentPose> Poses,
        string Disposition, SupportClusterPlacementMetrics? Metrics, IReadOnlyList<string> IssueCodes);

    private sealed record CandidateSetDigest(string SearchPolicyId, int SearchPolicyVersion, long GridStepNm,
        int RingCount, IReadOnlyList<int> RotationDegrees, long MaximumCandidateCount, ArtifactHash ConstraintHash,
        ArtifactHash SourceBoardContentHash, long TotalCandidateCount, long EvaluatedCandidateCount, bool IsComplete,
        IReadOnlyList<CandidateDigest> Candidates);

    /// <summary>
    /// An ordinal string set; Freeze returns a sorted read-only copy so result issue lists are
    /// deterministic.
    /// </summary>
    private sealed class SearchIssues
    {
        private readonly HashSet<string> _codes = new(StringComparer.Ordinal);
        internal int Count => _codes.Count;
        internal IEnumerable<string> Codes => _codes;
        internal void Add(string issueCode) => _codes.Add(issueCode);
        internal void UnionWith(IEnumerable<string> issueCodes) => _codes.UnionWith(issueCodes);
        internal ReadOnlyCollection<string> Freeze()
            => Array.AsReadOnly(_codes.OrderBy(code => code, StringComparer.Ordinal).ToArray());
    }
}
