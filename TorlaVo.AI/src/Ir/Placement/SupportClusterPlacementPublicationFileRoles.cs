/*
 * Defines the five role strings a publication bundle's files carry, declared in bundle slot order.
 */
namespace TorlaVo.AI.Ir.Placement;

internal static class SupportClusterPlacementPublicationFileRoles
{
    internal const string PlacedBoard = "placed-board";
    internal const string PlacementPlan = "placement-plan";
    internal const string SuccessorRevisionRoot = "successor-revision-root";
    internal const string PlacementEvidence = "placement-evidence";
    internal const string PlacementVerificationReport = "placement-verification-report";

    /// <summary>
    /// Only an exact, case-sensitive match returns true; null or any other string returns false.
    /// </summary>
    internal static bool IsKnown(string role)
        => role is PlacedBoard or PlacementPlan or SuccessorRevisionRoot or PlacementEvidence or
            PlacementVerificationReport;
}
