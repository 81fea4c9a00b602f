using System.Collections.Immutable;
using TorlaVo.AI.Ir.Layout;

namespace TorlaVo.AI.Ir;

/// <summary>One refusal of frontier issuance: its code, the candidate it concerns (or null) and the diagnostic.</summary>
internal sealed record SchematicProductionFinalistFrontierIssue(
    SchematicProductionFinalistFrontierIssueCode Code,
    string? CandidateId,
    string Diagnostic);

/// <summary>One refusal of materialization: its code, the candidate and the diagnostic.</summary>
internal sealed record SchematicProductionFinalistMaterializationIssue(
    SchematicProductionFinalistMaterializationIssueCode Code,
    string CandidateId,
    string Diagnostic);

/// <summary>One issue the engine recorded: its code, the candidate it concerns (or null) and the diagnostic.</summary>
internal sealed record SchematicProductionFinalistEngineIssue(
    SchematicProductionFinalistEngineIssueCode Code,
    string? CandidateId,
    string Diagnostic);

/// <summary>
/// One planned candidate of the production frontier: the seed it was planned from, the planner's
/// build, the plan integrity findings and the disposition the issuer gave it.
/// </summary>
internal sealed class SchematicProductionFinalistSourceCandidate : SchematicFinalistSourceCandidate
{
    private const string SourceIdentityPrefix = "schematic-production-finalist-source-candidate-sha256/v1:";

    private SchematicProductionFinalistSourceCandidate(
        SchematicProductionInputRoot input,
        SchematicProductionIntentSeed seed,
        IPinGeometry geometry,
        string geometryProfileIdentity,
        string requestIdentity,
        SchematicPlanBuildResult buildResult,
        SchematicFinalistSourceCandidateDisposition disposition,
        string representativeCandidateId,
        ImmutableArray<string> planIntegrityFindings,
        string? planSemanticSignature)
        : base(
            seed.CandidateId,
            representativeCandidateId,
            disposition,
            requestIdentity,
            planSemanticSignature!,
            seed.PostprocessContext,
            CreateSourceIdentity(input, seed, geometryProfileIdentity, requestIdentity, disposition,
                representativeCandidateId, planIntegrityFindings, planSemanticSignature))
    {
        Input = input;
        Seed = seed;
        Geometry = geometry;
        GeometryProfileIdentity = geometryProfileIdentity;
        BuildResult = buildResult;
        PlanIntegrityFindings = planIntegrityFindings;
    }

    internal SchematicProductionInputRoot Input { get; }

    internal SchematicProductionIntentSeed Seed { get; }

    internal IPinGeometry Geometry { get; }

    internal string GeometryProfileIdentity { get; }

    internal SchematicPlanBuildResult BuildResult { get; }

    internal SchematicLayoutPlan? Plan => BuildResult.Plan;

    internal ImmutableArray<string> PlanIntegrityFindings { get; }

    /// <summary>
    /// Current while the input is current and a signatured plan still has the signature it was
    /// issued with (the plan object has not been edited since).
    /// </summary>
    internal override bool IsSourceCurrent
    {
        get
        {
            try
            {
                return Input.IsSourceCurrent &&
                       (PlanSemanticSignature is null ||
                        (Plan is not null && SchematicLayoutPlanSemanticSignature.Create(Plan)
                            .Equals(PlanSemanticSignature, StringComparison.Ordinal)));
            }
            catch (Exception expected) when (expected is ArgumentException or InvalidOperationException)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// The plan is signatured only when the planner succeeded and the plan passed integrity, the
    /// same plans the issuer compares for semantic duplicates.
    /// </summary>
    internal static SchematicProductionFinalistSourceCandidate Create(
        SchematicProductionInputRoot input,
        SchematicProductionIntentSeed seed,
        IPinGeometry geometry,
        string geometryProfileIdentity,
        string requestIdentity,
        SchematicPlanBuildResult buildResult,
        SchematicFinalistSourceCandidateDisposition disposition,
        string representativeCandidateId,
        ImmutableArray<string> planIntegrityFindings)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(seed);
        ArgumentNullException.ThrowIfNull(geometry);
        ArgumentException.ThrowIfNullOrWhiteSpace(geometryProfileIdentity);
        ArgumentNullException.ThrowIfNull(buildResult);
        var signature = buildResult.Succeeded && planIntegrityFindings.IsEmpty
            ? SchematicLayoutPlanSemanticSignature.Create(buildResult.RequirePlan())
            : null;
        return new SchematicProductionFinalistSourceCandidate(
            input, seed, geometry, geometryProfileIdentity, requestIdentity, buildResult, disposition,
            representativeCandidateId, planIntegrityFindings.IsDefault ? [] : planIntegrityFindings, signature);
    }

    /// <summary>Binding means the very same build result of the very same input.</summary>
    protected override bool HasSameConcreteBindingAs(SchematicFinalistSourceCandidate other)
    {
        var production = (SchematicProductionFinalistSourceCandidate)other;
        return ReferenceEquals(Input, production.Input) && ReferenceEquals(BuildResult, production.BuildResult);
    }

    private static string CreateSourceIdentity(
        SchematicProductionInputRoot input,
        SchematicProductionIntentSeed seed,
        string geometryProfileIdentity,
        string requestIdentity,
        SchematicFinalistSourceCandidateDisposition disposition,
        string representativeCandidateId,
        ImmutableArray<string> findings,
        string? planSemanticSignature) =>
        StableIdentityHash.Create(SourceIdentityPrefix, writer =>
        {
            writer.Add(input.StableIdentity);
            writer.Add(seed.StableIdentity);
            writer.Add(geometryProfileIdentity);
            writer.Add(requestIdentity);
            writer.Add((int)disposition);
            writer.Add(representativeCandidateId);
            var ordered = findings.IsDefault ? [] : findings.Order(StringComparer.Ordinal).ToArray();
            writer.Add(ordered.Length);
            foreach (var finding in ordered) writer.Add(finding);
            writer.Add(planSemanticSignature);
        });
}

/// <summary>
/// The production frontier the issuer sealed: every planned candidate of one input root under one
/// pin geometry, never truncated.
/// </summary>
internal sealed class SchematicProductionFinalistSourceFrontier : SchematicFinalistSourceFrontier
{
    internal SchematicProductionFinalistSourceFrontier(
        SchematicProductionInputRoot input,
        IPinGeometry geometry,
        string geometryProfileIdentity,
        string sourceRequestIdentity,
        IReadOnlyList<SchematicProductionFinalistSourceCandidate> candidates)
        : base(
            SchematicFinalistAuthorityClass.Production,
            input.StableIdentity,
            sourceRequestIdentity,
            candidates.Count,
            0,
            null,
            candidates,
            [])
    {
        if (candidates.Any(candidate => !ReferenceEquals(candidate.Input, input)))
            throw new ArgumentException("Every production candidate must belong to the frontier's input.", nameof(candidates));
        Input = input;
        Geometry = geometry ?? throw new ArgumentNullException(nameof(geometry));
        GeometryProfileIdentity = geometryProfileIdentity;
        ProductionCandidates = [.. candidates];
    }

    internal SchematicProductionInputRoot Input { get; }

    internal IPinGeometry Geometry { get; }

    internal string GeometryProfileIdentity { get; }

    internal ImmutableArray<SchematicProductionFinalistSourceCandidate> ProductionCandidates { get; }

    internal override bool IsAuthenticallyIssued => SchematicProductionFinalistFrontierIssuer.WasIssued(this);

    internal override bool IsSourceCurrent =>
        Input.IsSourceCurrent && ProductionCandidates.All(candidate => candidate.IsSourceCurrent);
}

/// <summary>Either the issued frontier or the issues that kept it from being issued.</summary>
internal sealed class SchematicProductionFinalistFrontierIssuanceResult
{
    private SchematicProductionFinalistFrontierIssuanceResult(
        SchematicProductionFinalistSourceFrontier? frontier,
        ImmutableArray<SchematicProductionFinalistFrontierIssue> issues)
    {
        Frontier = frontier;
        Issues = issues;
    }

    internal SchematicProductionFinalistSourceFrontier? Frontier { get; }

    internal ImmutableArray<SchematicProductionFinalistFrontierIssue> Issues { get; }

    internal bool IsReady => Frontier is not null;

    internal static SchematicProductionFinalistFrontierIssuanceResult Ready(SchematicProductionFinalistSourceFrontier frontier) =>
        new(frontier ?? throw new ArgumentNullException(nameof(frontier)), []);

    internal static SchematicProductionFinalistFrontierIssuanceResult Indeterminate(
        IEnumerable<SchematicProductionFinalistFrontierIssue> issues) => new(null, [.. issues]);

    internal SchematicProductionFinalistSourceFrontier RequireFrontier() =>
        Frontier ?? throw new InvalidOperationException(
            "No production frontier was issued: " + string.Join("; ", Issues.Select(issue => $"{issue.Code}: {issue.Diagnostic}")));
}

/// <summary>
/// One retained candidate realized into its exact flat schematic bytes and read back strictly:
/// the frontier and candidate it came from, its build runtime, the byte bundle, the read-back
/// model, the symbols placed, the nets realized and the realization warnings.
/// </summary>
internal sealed class SchematicProductionMaterializedCandidate(
    SchematicProductionFinalistSourceFrontier frontier,
    SchematicProductionFinalistSourceCandidate sourceCandidate,
    SchematicProductionBuildRuntime runtime,
    SchematicArtifactBundle artifactBundle,
    SchematicArtifactBundleReadModel readBack,
    int symbolsPlaced,
    int netsRealized,
    IEnumerable<string> realizationDiagnostics)
{
    internal SchematicProductionFinalistSourceFrontier Frontier { get; } = frontier;

    internal SchematicProductionFinalistSourceCandidate SourceCandidate { get; } = sourceCandidate;

    internal SchematicProductionBuildRuntime Runtime { get; } = runtime;

    internal SchematicArtifactBundle ArtifactBundle { get; } = artifactBundle;

    internal SchematicArtifactBundleReadModel ReadBack { get; } = readBack;

    internal int SymbolsPlaced { get; } = symbolsPlaced;

    internal int NetsRealized { get; } = netsRealized;

    internal ImmutableArray<string> RealizationDiagnostics { get; } = [.. realizationDiagnostics];

    internal bool IsSourceCurrent => Frontier.IsSourceCurrent && SourceCandidate.IsSourceCurrent;
}

/// <summary>Either the materialized candidate or the issues that refused it.</summary>
internal sealed class SchematicProductionFinalistMaterializationResult
{
    private SchematicProductionFinalistMaterializationResult(
        SchematicProductionMaterializedCandidate? candidate,
        ImmutableArray<SchematicProductionFinalistMaterializationIssue> issues)
    {
        Candidate = candidate;
        Issues = issues;
    }

    internal SchematicProductionMaterializedCandidate? Candidate { get; }

    internal ImmutableArray<SchematicProductionFinalistMaterializationIssue> Issues { get; }

    internal bool IsMaterialized => Candidate is not null;

    internal static SchematicProductionFinalistMaterializationResult Materialized(SchematicProductionMaterializedCandidate candidate) =>
        new(candidate ?? throw new ArgumentNullException(nameof(candidate)), []);

    internal static SchematicProductionFinalistMaterializationResult Indeterminate(
        IEnumerable<SchematicProductionFinalistMaterializationIssue> issues) => new(null, [.. issues]);

    internal SchematicProductionMaterializedCandidate RequireCandidate() =>
        Candidate ?? throw new InvalidOperationException(
            "The candidate was not materialized: " + string.Join("; ", Issues.Select(issue => $"{issue.Code}: {issue.Diagnostic}")));
}

/// <summary>
/// Everything one engine run produced: the input, the issued frontier, the materialized and
/// evaluated candidates, the common authority, the frontier evidence, the selection, the selected
/// materialized candidate and the engine's issues.
/// </summary>
internal sealed class SchematicProductionFinalistEngineResult(
    SchematicProductionInputRoot input,
    SchematicProductionFinalistSourceFrontier? sourceFrontier,
    IReadOnlyList<SchematicProductionMaterializedCandidate> materializedCandidates,
    IReadOnlyList<SchematicProductionFinalistEvaluationResult> evaluations,
    SchematicFinalistAuthority? authority,
    SchematicFinalistFrontierEvidence? frontier,
    SchematicFinalistSelectionResult? selection,
    SchematicProductionMaterializedCandidate? selectedMaterializedCandidate,
    IEnumerable<SchematicProductionFinalistEngineIssue> issues)
{
    internal SchematicProductionInputRoot Input { get; } = input ?? throw new ArgumentNullException(nameof(input));

    internal SchematicProductionFinalistSourceFrontier? SourceFrontier { get; } = sourceFrontier;

    internal ImmutableArray<SchematicProductionMaterializedCandidate> MaterializedCandidates { get; } = [.. materializedCandidates];

    internal ImmutableArray<SchematicProductionFinalistEvaluationResult> Evaluations { get; } = [.. evaluations];

    internal SchematicFinalistAuthority? Authority { get; } = authority;

    internal SchematicFinalistFrontierEvidence? Frontier { get; } = frontier;

    internal SchematicFinalistSelectionResult? Selection { get; } = selection;

    internal SchematicProductionMaterializedCandidate? SelectedMaterializedCandidate { get; } = selectedMaterializedCandidate;

    internal ImmutableArray<SchematicProductionFinalistEngineIssue> Issues { get; } = [.. issues];

    internal bool IsAuthenticallyIssued => SchematicProductionFinalistEngine.WasIssued(this);

    internal bool IsSourceCurrent =>
        Input.IsSourceCurrent &&
        (SourceFrontier is null || SourceFrontier.IsSourceCurrent) &&
        (SelectedMaterializedCandidate is null || SelectedMaterializedCandidate.IsSourceCurrent);

    /// <summary>
    /// Only an issue-free, current, Production-authority selection whose winner was materialized
    /// from this very frontier may authorize production.
    /// </summary>
    internal bool CanAuthorizeProduction =>
        Issues.IsEmpty &&
        SourceFrontier is { AuthorityClass: SchematicFinalistAuthorityClass.Production } &&
        Selection is { Disposition: SchematicFinalistSelectionDisposition.Selected, SelectedCandidate: not null } &&
        SelectedMaterializedCandidate is not null &&
        ReferenceEquals(SelectedMaterializedCandidate.Frontier, SourceFrontier) &&
        SchematicProductionFinalistMaterializer.WasIssued(SelectedMaterializedCandidate) &&
        Selection.SelectedCandidate.RepresentativeCandidateId.Equals(
            SelectedMaterializedCandidate.SourceCandidate.CandidateId, StringComparison.Ordinal) &&
        IsSourceCurrent;
}

/// <summary>One issue the production evaluator recorded for a candidate.</summary>
internal sealed record SchematicProductionFinalistEvaluationIssue(
    SchematicProductionFinalistEvaluationIssueCode Code,
    string CandidateId,
    string Diagnostic);

/// <summary>
/// The production evaluator's verdict on one materialized candidate: the authority it judged
/// under, the evidence it produced (null when none) and its issues.
/// </summary>
internal sealed class SchematicProductionFinalistEvaluationResult(
    SchematicProductionMaterializedCandidate candidate,
    SchematicFinalistAuthority authority,
    SchematicFinalistCandidateEvidence? evidence,
    IEnumerable<SchematicProductionFinalistEvaluationIssue> issues)
{
    internal SchematicProductionMaterializedCandidate Candidate { get; } = candidate;

    internal SchematicFinalistAuthority Authority { get; } = authority;

    internal SchematicFinalistCandidateEvidence? Evidence { get; } = evidence;

    internal ImmutableArray<SchematicProductionFinalistEvaluationIssue> Issues { get; } = [.. issues];

    internal bool HasEvidence => Evidence is not null;

    internal SchematicFinalistCandidateEvidence RequireEvidence() =>
        Evidence ?? throw new InvalidOperationException("The production evaluator produced no evidence for this candidate.");
}
