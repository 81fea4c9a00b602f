using System.Numerics;
using TorlaVo.AI.Ir.Intent;

namespace TorlaVo.AI.Ir.Layout;

/// <summary>
/// One intent a composition starts from: its candidate id, the reconciled intent (none for the
/// compatibility seed) and the postprocess context captured with that intent.
/// </summary>
public sealed class SchematicPlanCompositionSeed
{
    internal const string IdentityPrefix = "schematic-plan-composition-seed-sha256/v1:";

    internal SchematicPlanCompositionSeed(
        string intentCandidateId,
        ReconciledIntent? intent,
        SchematicPostprocessContextSnapshot postprocessContext)
    {
        ArgumentException.ThrowIfNullOrEmpty(intentCandidateId);
        ArgumentNullException.ThrowIfNull(postprocessContext);
        IntentCandidateId = intentCandidateId;
        PlanningIntent = intent is null ? null : new ReconciledIntentSnapshot(intent);
        PostprocessContext = postprocessContext;
        StableIdentity = StableIdentityHash.Create(IdentityPrefix, writer =>
        {
            writer.Add(IntentCandidateId);
            writer.Add(PlanningIntent?.StableIdentity);
            writer.Add(PostprocessContext.StableIdentity);
        });
    }

    public string IntentCandidateId { get; }

    /// <summary>A fresh copy of the seed's intent on every read; null for the compatibility seed.</summary>
    internal ReconciledIntent? Intent => PlanningIntent?.Value;

    internal ReconciledIntentSnapshot? PlanningIntent { get; }

    internal SchematicPostprocessContextSnapshot PostprocessContext { get; }

    public string StableIdentity { get; }
}

/// <summary>
/// One build the frontier admits: a seed with a choice vector. The primary candidate of a seed is
/// its discovery build (the compatibility vector), whose result is kept.
/// </summary>
public sealed record SchematicPlanFrontierCandidate(
    string CandidateId,
    SchematicPlanCompositionSeed Seed,
    SchematicPlanChoiceVector Choices,
    bool IsPrimary,
    SchematicPlanBuildResult? DiscoveryBuildResult = null)
{
    /// <summary>The id of the intent candidate whose seed the candidate was composed on.</summary>
    public string IntentCandidateId => Seed.IntentCandidateId;

    /// <summary>The id of a forced candidate: its intent's id and the choice vector's identity.</summary>
    public static string ComposedCandidateId(string intentCandidateId, SchematicPlanChoiceVector choices) =>
        intentCandidateId + "|" + choices.StableIdentity;
}

/// <summary>A seed's discovery build: the seed and what building it with no forced choices gave.</summary>
public sealed record SchematicPlanCompositionDiscovery(
    SchematicPlanCompositionSeed Seed,
    SchematicPlanBuildResult BuildResult)
{
    public string IntentCandidateId => Seed.IntentCandidateId;
}

/// <summary>
/// The frontier's admitted candidates, how many builds the full product holds, and the first
/// candidate left out when the admission cap was reached (none when all fit).
/// </summary>
public sealed record SchematicPlanFrontierEnumeration(
    IReadOnlyList<SchematicPlanFrontierCandidate> Admitted,
    BigInteger TotalCartesianCount,
    SchematicPlanFrontierCandidate? FirstOmittedCandidate)
{
    public bool IsTruncated => FirstOmittedCandidate is not null;
}
