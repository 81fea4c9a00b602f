using System.Collections.Immutable;

namespace TorlaVo.AI.Ir.Layout;

/// <summary>Who may use a build: a production candidate, or a diagnostic build that never ships.</summary>
public enum SchematicPlanAuthorityClass
{
    ProductionCandidate,
    Diagnostic,
}

/// <summary>The policy a plan build runs under: its authority and the planner it invokes.</summary>
public sealed class SchematicPlanBuildInvocationPolicySnapshot
{
    internal const string IdentityPrefix = "schematic-plan-build-invocation-policy/v1:";

    internal SchematicPlanBuildInvocationPolicySnapshot(SchematicPlanAuthorityClass authorityClass, string plannerPolicyIdentity)
    {
        ArgumentException.ThrowIfNullOrEmpty(plannerPolicyIdentity);
        AuthorityClass = authorityClass;
        PlannerPolicyIdentity = plannerPolicyIdentity;
        StableIdentity = StableIdentityHash.Create(IdentityPrefix, writer =>
        {
            writer.Add(AuthorityClass.ToString());
            writer.Add(PlannerPolicyIdentity);
        });
    }

    public SchematicPlanAuthorityClass AuthorityClass { get; }
    public string PlannerPolicyIdentity { get; }
    public string StableIdentity { get; }
}

/// <summary>The policy a composed plan is judged under: what the evaluation covers.</summary>
public sealed class SchematicPlanEvaluationPolicySnapshot
{
    internal const string IdentityPrefix = "schematic-plan-evaluation-policy/v1:";

    internal SchematicPlanEvaluationPolicySnapshot(string evaluatorPolicyIdentity, SchematicPlanEvaluationCoverage coverage)
    {
        ArgumentException.ThrowIfNullOrEmpty(evaluatorPolicyIdentity);
        EvaluatorPolicyIdentity = evaluatorPolicyIdentity;
        Coverage = coverage;
        StableIdentity = StableIdentityHash.Create(IdentityPrefix, writer =>
        {
            writer.Add(EvaluatorPolicyIdentity);
            writer.Add(Coverage.ToString());
        });
    }

    public string EvaluatorPolicyIdentity { get; }
    public SchematicPlanEvaluationCoverage Coverage { get; }
    public string StableIdentity { get; }
}

/// <summary>
/// Everything a composition is bound to: the build invocation, the evaluation, and the generator
/// and composer that run them.
/// </summary>
public sealed class SchematicPlanExecutionPolicySnapshot
{
    internal const string IdentityPrefix = "schematic-plan-execution-policy/v1:";

    internal SchematicPlanExecutionPolicySnapshot(
        SchematicPlanExecutionAuthorityClass authorityClass,
        SchematicPlanBuildInvocationPolicySnapshot buildInvocation,
        SchematicPlanEvaluationPolicySnapshot evaluation,
        string generatorPolicyIdentity,
        string composerPolicyIdentity)
    {
        BuildInvocation = buildInvocation ?? throw new ArgumentNullException(nameof(buildInvocation));
        Evaluation = evaluation ?? throw new ArgumentNullException(nameof(evaluation));
        ArgumentException.ThrowIfNullOrEmpty(generatorPolicyIdentity);
        ArgumentException.ThrowIfNullOrEmpty(composerPolicyIdentity);
        AuthorityClass = authorityClass;
        GeneratorPolicyIdentity = generatorPolicyIdentity;
        ComposerPolicyIdentity = composerPolicyIdentity;
        StableIdentity = StableIdentityHash.Create(IdentityPrefix, writer =>
        {
            writer.Add(AuthorityClass.ToString());
            writer.Add(BuildInvocation.StableIdentity);
            writer.Add(Evaluation.StableIdentity);
            writer.Add(GeneratorPolicyIdentity);
            writer.Add(ComposerPolicyIdentity);
        });
    }

    public SchematicPlanExecutionAuthorityClass AuthorityClass { get; }
    public SchematicPlanBuildInvocationPolicySnapshot BuildInvocation { get; }
    public SchematicPlanEvaluationPolicySnapshot Evaluation { get; }
    public string GeneratorPolicyIdentity { get; }
    public string ComposerPolicyIdentity { get; }
    public string StableIdentity { get; }
}

/// <summary>Makes the execution policies the compiler runs under.</summary>
internal static class SchematicPlanExecutionPolicyFactory
{
    /// <summary>
    /// The foundation policy: the connector-anchored planner as a production candidate, judged by
    /// plan integrity alone, composed by the bounded composer.
    /// </summary>
    internal static SchematicPlanExecutionPolicySnapshot CreateFoundation() => new(
        SchematicPlanExecutionAuthorityClass.Foundation,
        new SchematicPlanBuildInvocationPolicySnapshot(
            SchematicPlanAuthorityClass.ProductionCandidate, "connector-anchored-layout-planner/v1"),
        new SchematicPlanEvaluationPolicySnapshot(
            "foundation-plan-integrity-evaluator/v1", SchematicPlanEvaluationCoverage.PlanIntegrityOnly),
        "flat-schematic-generator/v1",
        "bounded-schematic-plan-composer/v2");
}

/// <summary>
/// The selection profile a composition ranks under: the evaluation policy and the human-like
/// profile (none: the compatibility ranking).
/// </summary>
public sealed class SchematicPlanSelectionProfileSnapshot
{
    internal const string IdentityPrefix = "schematic-plan-selection-profile/v1:";

    internal SchematicPlanSelectionProfileSnapshot(
        SchematicPlanEvaluationPolicySnapshot evaluation,
        HumanLikeSchematicPlanProfile? compatibilityProfile)
    {
        Evaluation = evaluation ?? throw new ArgumentNullException(nameof(evaluation));
        Profile = compatibilityProfile;
        StableIdentity = StableIdentityHash.Create(IdentityPrefix, writer =>
        {
            writer.Add(Evaluation.StableIdentity);
            writer.Add(Profile?.StableIdentity);
        });
    }

    public SchematicPlanEvaluationPolicySnapshot Evaluation { get; }
    internal HumanLikeSchematicPlanProfile? Profile { get; }
    public string StableIdentity { get; }
}

/// <summary>Whether placements are repaired after planning: Original keeps the planner's own.</summary>
public enum PlacementRepairMode
{
    Original,
    Repaired,
}

/// <summary>
/// How a plan is realized on the sheet: how connector feeds are drawn, the wiring mode, the
/// placement repair and the choice vectors to replay.
/// </summary>
internal sealed record SchematicPlanRealizationPolicySnapshot(
    SchematicConnectorFeedPresentation FeedPresentation,
    CostShaped.SchematicWiringMode WiringMode,
    PlacementRepairMode Repair,
    ImmutableArray<SchematicPlanChoiceVector> ReplayVectors)
{
    internal static SchematicPlanRealizationPolicySnapshot Default { get; } = new(
        SchematicConnectorFeedPresentation.ByWiringMode, CostShaped.SchematicWiringMode.Doctrine,
        PlacementRepairMode.Original, []);

    internal bool IsDefault =>
        FeedPresentation == Default.FeedPresentation && WiringMode == Default.WiringMode
        && Repair == Default.Repair && ReplayVectors.IsEmpty;

    internal string StableIdentity => StableIdentityHash.Create("schematic-plan-realization-policy/v1:", writer =>
    {
        writer.Add(FeedPresentation.ToString());
        writer.Add(WiringMode.ToString());
        writer.Add(Repair.ToString());
        writer.Add(ReplayVectors.Length);
        foreach (var vector in ReplayVectors) writer.Add(vector.StableIdentity);
    });
}

/// <summary>One composed plan under its candidate id.</summary>
public sealed record SchematicPlanCandidate(string CandidateId, SchematicLayoutPlan Plan);

/// <summary>
/// A candidate's evaluation: the plan, the integrity blockers found in it, and the policy used.
/// A candidate with any blocker is hard-rejected.
/// </summary>
public sealed class SchematicPlanCandidateEvaluation
{
    private SchematicPlanCandidateEvaluation(
        SchematicPlanCandidate candidate, IReadOnlyList<string> blockers, SchematicPlanEvaluationPolicySnapshot policy)
    {
        Candidate = candidate;
        Blockers = blockers;
        Policy = policy;
    }

    internal static SchematicPlanCandidateEvaluation CreatePlanIntegrityOnly(
        SchematicPlanCandidate candidate, IReadOnlyList<string> blockers, SchematicPlanEvaluationPolicySnapshot policy)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        ArgumentNullException.ThrowIfNull(blockers);
        ArgumentNullException.ThrowIfNull(policy);
        if (policy.Coverage != SchematicPlanEvaluationCoverage.PlanIntegrityOnly)
            throw new ArgumentException("The policy does not cover plan integrity only.", nameof(policy));
        return new(candidate, [.. blockers], policy);
    }

    public SchematicPlanCandidate Candidate { get; }
    public IReadOnlyList<string> Blockers { get; }
    public SchematicPlanEvaluationPolicySnapshot Policy { get; }
    public bool IsHardRejected => Blockers.Count > 0;
    /// <summary>A plan-integrity-clean candidate may be retained.</summary>
    internal bool CanRetain => !IsHardRejected;
    internal SchematicPlanEvaluationPolicySnapshot EvaluationPolicy => Policy;
    internal IReadOnlyList<string> LayoutIntegrityFindings => Blockers;
}
