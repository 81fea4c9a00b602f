using TorlaVo.Core.Editing;
using TorlaVo.Core.Editing.Commands;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model;
using System.Globalization;

namespace TorlaVo.AI.Ir.Placement;

/// <summary>What an application runs on: the admission, the board it edits and the edit history
/// that records the edits.</summary>
internal sealed record SupportClusterPlacementApplicationInput(
    SupportClusterPlacementAdmissionModel Admission,
    Board Board,
    EditHistory History);

/// <summary>Whether the admitted poses were applied, and the issue codes when not.</summary>
internal sealed class SupportClusterPlacementApplicationResult
{
    private SupportClusterPlacementApplicationResult(SupportClusterPlacementApplicationOutcome outcome, IEnumerable<string> issueCodes)
    {
        Outcome = outcome;
        IssueCodes = [.. issueCodes.Distinct(StringComparer.Ordinal)];
    }

    internal SupportClusterPlacementApplicationOutcome Outcome { get; }
    internal IReadOnlyList<string> IssueCodes { get; }

    internal static SupportClusterPlacementApplicationResult Applied() => new(SupportClusterPlacementApplicationOutcome.Applied, []);

    internal static SupportClusterPlacementApplicationResult Indeterminate(IEnumerable<string> issueCodes) =>
        new(SupportClusterPlacementApplicationOutcome.Indeterminate, issueCodes);
}

/// <summary>
/// Applies an admitted plan to the board it was searched on: every participant footprint is
/// flipped to the planned side when needed and moved to its planned position and rotation, through
/// the edit history, and nothing else on the board changes. The board must be the one the plan's
/// receipt names and every planned reference must name exactly one footprint; otherwise nothing
/// is edited.
/// </summary>
internal static class SupportClusterPlacementApplier
{
    internal const string IssueAdmissionInvalid = "placement-application-admission-invalid";
    internal const string IssueSourceBoardMismatch = "placement-application-source-board-mismatch";
    internal const string IssueReferenceUnresolved = "placement-application-reference-unresolved";

    internal static SupportClusterPlacementApplicationResult Apply(SupportClusterPlacementApplicationInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(input.Board);
        ArgumentNullException.ThrowIfNull(input.History);
        var integrity = SupportClusterPlacementAdmission.ValidateModel(input.Admission);
        if (!integrity.IsValid)
            return SupportClusterPlacementApplicationResult.Indeterminate([.. integrity.IssueCodes, IssueAdmissionInvalid]);
        var planned = integrity.RequireStrictPlan().Document.Body.PlannedConstraints.Single();
        if (SupportClusterPlacementSearch.ComputeSourceBoardContentHash(input.Board) != planned.SelectionReceipt.SourceBoardContentHash)
            return SupportClusterPlacementApplicationResult.Indeterminate([IssueSourceBoardMismatch]);

        // Every footprint is resolved before the first edit, so a refusal leaves the board as it was.
        var targets = new List<(Footprint Footprint, SupportClusterComponentPose Pose)>();
        foreach (var participant in planned.Constraint.Participants)
        {
            var matches = input.Board.Footprints
                .Where(footprint => string.Equals(footprint.Reference, participant.MaterializedReference, StringComparison.Ordinal))
                .ToArray();
            if (matches.Length != 1)
                return SupportClusterPlacementApplicationResult.Indeterminate([IssueReferenceUnresolved]);
            targets.Add((matches[0], planned.Poses.Single(pose => pose.PartId == participant.PartId)));
        }

        foreach (var (footprint, pose) in targets)
        {
            var side = pose.Side == SupportClusterPlacementV1.SideFront ? BoardSide.Front : BoardSide.Back;
            // The flip comes first, so the move sets the final position and rotation on that side.
            if (footprint.Side != side)
                input.History.Execute(new FlipFootprintCommand(footprint));
            input.History.Execute(new MoveFootprintCommand(
                footprint,
                new Vector2L(pose.XNm, pose.YNm),
                new Angle(double.Parse(pose.RotationDegreesText, CultureInfo.InvariantCulture)),
                "Apply support-cluster placement plan"));
        }
        return SupportClusterPlacementApplicationResult.Applied();
    }
}
