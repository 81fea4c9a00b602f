namespace TorlaVo.AI.Ir.Layout;

/// <summary>
/// One place in a plan where a block may take one of several variants: the block instance and the
/// occurrence within it. Equal when both ids are equal (ordinal).
/// </summary>
public sealed record BlockVariantOccurrence(string BlockInstanceId, string OccurrenceId);

/// <summary>The variant candidate chosen for one occurrence.</summary>
public sealed record BlockVariantChoice(BlockVariantOccurrence Occurrence, string CandidateId);

/// <summary>
/// What one build phase saw of an occurrence: the candidate it resolved to, or the reason it was
/// rejected.
/// </summary>
public sealed record SchematicPlanOccurrenceObservation(
    SchematicPlanOccurrencePhase Phase,
    BlockVariantDomain Domain,
    string? ResolvedCandidateId,
    SchematicPlanOccurrenceDisposition? Rejection);

/// <summary>The variant candidates an occurrence offered, in order, with their identity.</summary>
public sealed record BlockVariantDomain(IReadOnlyList<string> CandidateIds)
{
    public string StableIdentity => StableIdentityHash.Create("block-variant-domain/v1:", writer =>
    {
        writer.Add(CandidateIds.Count);
        foreach (var id in CandidateIds) writer.Add(id);
    });
}

/// <summary>
/// The identities a retained build was bound to: the request, the seed and the build invocation
/// policy.
/// </summary>
public sealed record SchematicPlanBuildBinding(
    string RequestIdentity,
    string SeedIdentity,
    string BuildInvocationPolicyIdentity);

/// <summary>The unit and body style of a library symbol that layout draws.</summary>
public readonly record struct EffectiveSymbolVariant(int Unit, int BodyStyle);
