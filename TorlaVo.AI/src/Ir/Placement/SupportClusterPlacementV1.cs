/*
 * Holds the schema IDs and versions, the closed string vocabularies and the search limits for
 * support-cluster placement plans and evidence, with predicates that test vocabulary membership.
 * The reader compares schemaId and schemaVersion ordinally against these constants, so changing a
 * value makes existing documents report UnsupportedSchema.
 */
namespace TorlaVo.AI.Ir.Placement;

/// <summary>
/// Deliberately narrow schema and vocabulary constants for fixed support-cluster
/// placement plans and evidence.
/// </summary>
internal static class SupportClusterPlacementV1
{
    internal const string PlanSchemaId = "torlavo.ai.support-cluster-placement-plan";
    internal const int PlanSchemaVersion = 1;
    internal const string EvidenceSchemaId = "torlavo.ai.support-cluster-placement-evidence";
    internal const int EvidenceSchemaVersion = 1;

    internal const string KindDecoupling = "decoupling";
    internal const string KindOscillator = "oscillator";

    internal const string SideFront = "front";
    internal const string SideBack = "back";

    internal const string ParticipantRoleOwner = "owner";
    internal const string ParticipantRoleDecouplingCapacitor = "decoupling-capacitor";
    internal const string ParticipantRoleCrystal = "crystal";
    internal const string ParticipantRoleLoadCapacitor = "load-capacitor";

    internal const string PadRoleSupply = "supply";
    internal const string PadRoleReturn = "return";
    internal const string PadRoleOscillatorLegA = "oscillator-leg-a";
    internal const string PadRoleOscillatorLegB = "oscillator-leg-b";

    internal const string CompilationResolved = "resolved";
    internal const string CompilationAmbiguous = "ambiguous";
    internal const string CompilationStale = "stale";

    internal const string SearchSelected = "selected";
    internal const string SearchNoLegalPose = "no-legal-pose";
    internal const string SearchNotEvaluated = "not-evaluated";

    internal const string ReadBackMatched = "matched";
    internal const string ReadBackMismatch = "mismatch";
    internal const string ReadBackNotApplicable = "not-applicable";

    /// <summary>
    /// The search limits are plain constants here. Nothing in this class enforces them.
    /// </summary>
    internal const string SearchPolicyId = "torlavo.ai.support-cluster-grid-search";
    internal const int SearchPolicyVersion = 1;
    internal const int MaximumSearchRingCount = 16;
    internal const long MaximumSearchCandidateCount = 100_000;

    /// <summary>
    /// Membership uses ordinal, case-sensitive equality, so "Front" or "back " with a trailing
    /// space is not known. A null value returns false from every predicate instead of throwing.
    /// </summary>
    internal static bool IsKnownKind(string value)
        => value == KindDecoupling || value == KindOscillator;
    internal static bool IsKnownSide(string value)
        => value == SideFront || value == SideBack;
    /// <summary>
    /// The pattern form with constant strings compares the same way as the == chains above.
    /// </summary>
    internal static bool IsKnownParticipantRole(string value)
        => value is ParticipantRoleOwner or ParticipantRoleDecouplingCapacitor
            or ParticipantRoleCrystal or ParticipantRoleLoadCapacitor;
    internal static bool IsKnownPadRole(string value)
        => value is PadRoleSupply or PadRoleReturn or PadRoleOscillatorLegA or PadRoleOscillatorLegB;
    internal static bool IsKnownCompilationDisposition(string value)
        => value is CompilationResolved or CompilationAmbiguous or CompilationStale;
    internal static bool IsKnownSearchDisposition(string value)
        => value is SearchSelected or SearchNoLegalPose or SearchNotEvaluated;
    internal static bool IsKnownReadBackDisposition(string value)
        => value is ReadBackMatched or ReadBackMismatch or ReadBackNotApplicable;
}
