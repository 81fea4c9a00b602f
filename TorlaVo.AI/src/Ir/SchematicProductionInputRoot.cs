using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text;
using TorlaVo.AI.Ir.Intent;
using TorlaVo.AI.Ir.Layout;

namespace TorlaVo.AI.Ir;

/// <summary>
/// One embedded symbol definition the production input owns: its full library id, its canonical
/// definition text and the lowercase SHA-256 of that text's UTF-8 bytes.
/// </summary>
internal sealed record SchematicProductionAssetPayload(string FullLibId, string DefinitionPayload)
{
    internal string DefinitionSha256 { get; } =
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(DefinitionPayload)));
}

/// <summary>One reason a production input root could not be prepared: its code, the subject it names (or null) and the diagnostic.</summary>
internal sealed record SchematicProductionInputIssue(
    SchematicProductionInputIssueCode Code,
    string? Subject,
    string Diagnostic);

/// <summary>
/// The exact symbol payloads the input owns, in ordinal id order: one per resolved asset of the
/// context's asset snapshot, each hashing to the definition the compiler used.
/// </summary>
internal sealed class SchematicProductionAssetSet
{
    private const string IdentityPrefix = "schematic-production-asset-set-sha256/v1:";

    private SchematicProductionAssetSet(ImmutableArray<SchematicProductionAssetPayload> assets)
    {
        Assets = assets;
        StableIdentity = StableIdentityHash.Create(IdentityPrefix, writer =>
        {
            writer.Add(Assets.Length);
            foreach (var asset in Assets)
            {
                writer.Add(asset.FullLibId);
                writer.Add(asset.DefinitionSha256);
            }
        });
    }

    internal ImmutableArray<SchematicProductionAssetPayload> Assets { get; }

    internal string StableIdentity { get; }

    /// <summary>
    /// Returns null, with at least one issue added, when an asset of the snapshot is unresolved,
    /// when the payload ids are not exactly the resolved ids, or when a payload does not hash to
    /// the definition the compiler recorded.
    /// </summary>
    internal static SchematicProductionAssetSet? TryCreate(
        SchematicCompilerAssetSnapshot snapshot,
        IReadOnlyList<SchematicProductionAssetPayload> payloads,
        List<SchematicProductionInputIssue> issues)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(payloads);
        ArgumentNullException.ThrowIfNull(issues);
        var count = issues.Count;
        foreach (var entry in snapshot.Entries.Where(entry => entry.Resolution != SchematicCompilerAssetResolution.Resolved))
            issues.Add(new SchematicProductionInputIssue(
                SchematicProductionInputIssueCode.AssetResolutionIncomplete,
                entry.FullLibId,
                $"Symbol '{entry.FullLibId}' is {entry.Resolution} in the compiler asset snapshot."));

        var ordered = payloads.OrderBy(payload => payload.FullLibId, StringComparer.Ordinal).ToArray();
        var resolved = snapshot.Entries
            .Where(entry => entry.Resolution == SchematicCompilerAssetResolution.Resolved)
            .ToArray();
        if (ordered.Any(payload => payload is null) ||
            !ordered.Select(payload => payload.FullLibId)
                .SequenceEqual(resolved.Select(entry => entry.FullLibId), StringComparer.Ordinal))
        {
            issues.Add(new SchematicProductionInputIssue(
                SchematicProductionInputIssueCode.AssetPayloadRosterMismatch,
                null,
                "The supplied symbol payloads are not exactly one per resolved compiler asset."));
            return null;
        }

        foreach (var (payload, entry) in ordered.Zip(resolved))
            if (!payload.DefinitionSha256.Equals(entry.CompilerEffectiveDefinitionSha256, StringComparison.Ordinal))
                issues.Add(new SchematicProductionInputIssue(
                    SchematicProductionInputIssueCode.AssetPayloadHashMismatch,
                    payload.FullLibId,
                    $"The payload of '{payload.FullLibId}' is not the definition the compiler used."));

        return issues.Count > count ? null : new SchematicProductionAssetSet([.. ordered]);
    }
}

/// <summary>The fixed generation instant (UTC) and the seed every deterministic UUID of the run is drawn from.</summary>
internal sealed class SchematicProductionDeterminism
{
    private SchematicProductionDeterminism(DateTimeOffset generationInstantUtc, Guid uuidSeed)
    {
        GenerationInstantUtc = generationInstantUtc;
        UuidSeed = uuidSeed;
        StableIdentity = StableIdentityHash.Create("schematic-production-determinism-sha256/v1:", writer =>
        {
            writer.Add(GenerationInstantUtc.UtcTicks);
            writer.Add(UuidSeed.ToString("D"));
        });
    }

    internal DateTimeOffset GenerationInstantUtc { get; }

    internal Guid UuidSeed { get; }

    internal string StableIdentity { get; }

    /// <summary>Only an instant with a zero offset and a non-empty seed are accepted.</summary>
    internal static bool TryCreate(
        DateTimeOffset generationInstantUtc,
        Guid uuidSeed,
        out SchematicProductionDeterminism? determinism)
    {
        determinism = generationInstantUtc.Offset == TimeSpan.Zero && uuidSeed != Guid.Empty
            ? new SchematicProductionDeterminism(generationInstantUtc, uuidSeed)
            : null;
        return determinism is not null;
    }
}

/// <summary>
/// One planning seed of the production frontier: the intent candidate id, the intent the planner
/// is given (null for the compatibility seed) and the postprocess context bound to that intent.
/// </summary>
internal sealed class SchematicProductionIntentSeed
{
    internal SchematicProductionIntentSeed(
        string candidateId,
        ReconciledIntent? intent,
        SchematicPostprocessContextSnapshot postprocessContext)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(candidateId);
        ArgumentNullException.ThrowIfNull(postprocessContext);
        CandidateId = candidateId;
        PlanningIntent = intent is null ? null : new ReconciledIntentSnapshot(intent);
        PostprocessContext = postprocessContext;
        StableIdentity = StableIdentityHash.Create("schematic-production-intent-seed-sha256/v1:", writer =>
        {
            writer.Add(CandidateId);
            writer.Add(PlanningIntent?.StableIdentity);
            writer.Add(PostprocessContext.StableIdentity);
        });
    }

    internal string CandidateId { get; }

    internal ReconciledIntentSnapshot? PlanningIntent { get; }

    internal SchematicPostprocessContextSnapshot PostprocessContext { get; }

    internal string StableIdentity { get; }
}

/// <summary>
/// The planning section of the production input: the intent census seeds (one compatibility seed
/// when the context has no or an empty intent) and the ranking profile finalists are scored by.
/// </summary>
internal sealed class SchematicProductionPlanningSnapshot
{
    internal const string CompatibilitySeedId = "compatibility";

    /// <summary>
    /// Throws ArgumentException when the functional order is not a permutation of the intent's
    /// blocks or the intent itself is invalid for census preparation.
    /// </summary>
    internal SchematicProductionPlanningSnapshot(
        SchematicPostprocessContextSnapshot context,
        HumanLikeSchematicPlanProfile? rankingProfile,
        IReadOnlyList<string>? functionalBlockOrder)
    {
        ArgumentNullException.ThrowIfNull(context);
        var intent = context.Intent?.Value;
        if (intent is not { IsEmpty: false })
        {
            if (functionalBlockOrder is { Count: > 0 })
                throw new ArgumentException(
                    "A functional block order needs a non-empty intent.", nameof(functionalBlockOrder));
            Seeds = [new SchematicProductionIntentSeed(CompatibilitySeedId, null, context)];
        }
        else
        {
            Seeds = [.. HumanLikeSchematicIntentPreparation
                .PrepareCensus(intent, functionalBlockOrder)
                .Seeds
                .Select(seed => new SchematicProductionIntentSeed(seed.CandidateId, seed.Intent, WithIntent(context, seed.Intent)))
                .OrderBy(seed => seed.CandidateId, StringComparer.Ordinal)];
        }

        RankingProfile = new SchematicPlanSelectionProfileSnapshot(
            SchematicPlanExecutionPolicyFactory.CreateFoundation().Evaluation,
            rankingProfile ?? new HumanLikeSchematicPlanProfile(null, null));
        FunctionalBlockOrder = [.. functionalBlockOrder ?? []];
        StableIdentity = StableIdentityHash.Create("schematic-production-planning-sha256/v1:", writer =>
        {
            writer.Add(Seeds.Length);
            foreach (var seed in Seeds) writer.Add(seed.StableIdentity);
            writer.Add(FunctionalBlockOrder.Length);
            foreach (var block in FunctionalBlockOrder) writer.Add(block);
            writer.Add(RankingProfile.StableIdentity);
        });
    }

    internal ImmutableArray<SchematicProductionIntentSeed> Seeds { get; }

    internal ImmutableArray<string> FunctionalBlockOrder { get; }

    /// <summary>The ranking profile; its Profile is never null (default weights when none was given).</summary>
    internal SchematicPlanSelectionProfileSnapshot RankingProfile { get; }

    internal string StableIdentity { get; }

    /// <summary>The captured context with only its intent replaced by the seed's.</summary>
    private static SchematicPostprocessContextSnapshot WithIntent(
        SchematicPostprocessContextSnapshot context,
        ReconciledIntent intent) => new(
        context.DesignRevisionIdentity,
        context.Document,
        context.Design,
        context.Text,
        context.Assets,
        context.Policy,
        intent,
        context.Binding,
        context.Binding == SchematicPostprocessContextBinding.Incomplete ? context.IncompleteReason : null);
}

/// <summary>
/// The sealed production input: the live source design, the postprocess context it was frozen
/// into, the owned symbol payloads, the determinism settings and the planning section.
/// </summary>
internal sealed class SchematicProductionInputRoot
{
    private const string IdentityPrefix = "schematic-production-input-root-sha256/v1:";
    private readonly BoardDesign _sourceDesign;

    internal SchematicProductionInputRoot(
        BoardDesign sourceDesign,
        SchematicPostprocessContextSnapshot context,
        SchematicProductionAssetSet assets,
        SchematicProductionDeterminism determinism,
        SchematicProductionPlanningSnapshot planning)
    {
        ArgumentNullException.ThrowIfNull(sourceDesign);
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(assets);
        ArgumentNullException.ThrowIfNull(determinism);
        ArgumentNullException.ThrowIfNull(planning);
        _sourceDesign = sourceDesign;
        Context = context;
        Assets = assets;
        Determinism = determinism;
        Planning = planning;
        StableIdentity = StableIdentityHash.Create(IdentityPrefix, writer =>
        {
            writer.Add(Context.StableIdentity);
            writer.Add(Design.StableIdentity);
            writer.Add(Assets.StableIdentity);
            writer.Add(Determinism.StableIdentity);
            writer.Add(Planning.StableIdentity);
        });
    }

    /// <summary>The frozen design (the context's capture).</summary>
    internal BoardDesignPostprocessSnapshot Design => Context.Design;

    internal SchematicPostprocessContextSnapshot Context { get; }

    internal SchematicProductionAssetSet Assets { get; }

    internal SchematicProductionDeterminism Determinism { get; }

    internal SchematicProductionPlanningSnapshot Planning { get; }

    internal string StableIdentity { get; }

    /// <summary>True while the live source design still captures to the frozen design's identity.</summary>
    internal bool IsSourceCurrent
    {
        get
        {
            try
            {
                return new BoardDesignPostprocessSnapshot(_sourceDesign).StableIdentity
                    .Equals(Design.StableIdentity, StringComparison.Ordinal);
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidDataException)
            {
                return false;
            }
        }
    }
}

/// <summary>Either a ready input root or the issues that kept it from being prepared.</summary>
internal sealed class SchematicProductionInputPreparationResult
{
    private SchematicProductionInputPreparationResult(
        SchematicProductionInputRoot? input,
        IEnumerable<SchematicProductionInputIssue> issues)
    {
        Input = input;
        Issues = [.. issues];
    }

    internal SchematicProductionInputRoot? Input { get; }

    internal ImmutableArray<SchematicProductionInputIssue> Issues { get; }

    internal bool IsReady => Input is not null;

    internal static SchematicProductionInputPreparationResult Ready(SchematicProductionInputRoot input) =>
        new(input ?? throw new ArgumentNullException(nameof(input)), []);

    internal static SchematicProductionInputPreparationResult Indeterminate(
        IEnumerable<SchematicProductionInputIssue> issues) =>
        new(null, issues ?? throw new ArgumentNullException(nameof(issues)));

    internal SchematicProductionInputRoot RequireInput() =>
        Input ?? throw new InvalidOperationException(
            "The production input is not ready: " +
            (Issues.IsEmpty
                ? "no complete asset, determinism or planning section."
                : string.Join("; ", Issues.Select(issue => $"{issue.Code}: {issue.Diagnostic}"))));
}
