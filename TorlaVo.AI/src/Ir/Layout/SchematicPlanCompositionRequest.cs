/*
 * Builds an immutable composition request after checking that a design, its geometry, an intent
 * and a captured postprocess context all agree, plus an attempt request that binds one frontier
 * candidate to it. The root constructor validates the schematic digest, the functional block
 * order, the design and geometry identities, and the composer policy. It then keeps a canonical
 * copy of the design, builds its seeds and hashes all of it into StableIdentity. The seeds are
 * either one compatibility seed, when the intent is null or empty, or census seeds sorted by
 * intent candidate id. Attempt requests come from Bind, which rechecks the design and geometry and
 * accepts only a candidate holding one of this request's own seed instances.
 */
using System.Collections.ObjectModel;
using TorlaVo.AI.Ir.Intent;
using TorlaVo.AI.Ir.Semantic;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir.Layout;

/// <summary>
/// Immutable stateless truth for all selected compositions searched under one exact
/// reconciled intent snapshot, captured context, initialized schematic, and geometry.
/// The request owns an exact seed set and either one deterministic compatibility seed
/// or one complete census seed for each human-like candidate. Providers remain outside
/// the authority boundary.
/// </summary>
public sealed class SchematicPlanCompositionRequest
{
    /// <summary>
    /// Passed as the prefix to StableIdentityHash.Create, so any change to this text changes every
    /// root request identity.
    /// </summary>
    internal const string IdentityPrefix = "schematic-plan-composition-request-sha256/v3:";
    /// <summary>
    /// Id of the single seed built when the intent is null or empty; that seed carries no intent
    /// and keeps the captured context unchanged.
    /// </summary>
    internal const string CompatibilitySeedId = "compatibility";

    // The planner and reconciler have no supported intent-free evaluation path. Preserve
    // the already-specified required-plus-available compatibility semantics as a first-class
    // seed while still deriving generation, feasibility, scoring, and selection solely from
    // the captured context's present evidence.
    internal SchematicPlanCompositionRequest(
        BoardDesign design,
        IPinGeometry geometry,
        ReconciledIntent? postprocessIntent,
        SchematicPostprocessContextSnapshot capturedContext,
        string initializedSchematicSha256,
        SchematicPlanExecutionPolicySnapshot executionPolicy,
        HumanLikeSchematicPlanProfile? selectionProfile = null,
        IReadOnlyList<string>? functionalBlockOrder = null)
    {
        ArgumentNullException.ThrowIfNull(design);
        ArgumentNullException.ThrowIfNull(geometry);
        ArgumentNullException.ThrowIfNull(capturedContext);
        // Only 64 characters of 0-9 and a-f pass, so an uppercase digest is rejected. Output of
        // CreateInitializedSchematicSha256 always passes because it hashes with SHA-256 and
        // formats in lowercase.
        if (!IsLowerHexSha256(initializedSchematicSha256))
        {
            throw new ArgumentException(
                "The initialized schematic identity must be an exact lowercase SHA-256 digest.",
                nameof(initializedSchematicSha256));
        }

        // A null order becomes an empty array here, but HasFunctionalBlockOrder still records
        // whether the caller passed a list, even an empty one.
        var orderedFunctionalBlocks = functionalBlockOrder?.ToArray() ?? Array.Empty<string>();
        if (orderedFunctionalBlocks.Any(string.IsNullOrWhiteSpace))
        {
            throw new ArgumentException(
                "Functional block order cannot contain blank identifiers.",
                nameof(functionalBlockOrder));
        }

        // The pattern is true for a null intent and for an empty one. An empty order list passes
        // with either, while any non-empty order throws.
        if (postprocessIntent is not { IsEmpty: false } &&
            orderedFunctionalBlocks.Length != 0)
        {
            // No functional variant exists for compatibility. Do not persist or
            // advertise a placement order that composition could not use.
            throw new ArgumentException(
                "Compatibility planning cannot claim an unused functional block order.",
                nameof(functionalBlockOrder));
        }

        // Reconciliation and effective-geometry identities are bytewise over source graph
        // order. The planner/generator/composer's permutation-invariant result identity is
        // the separate flat create-reorder-restore canonicalization below.
        var designSnapshot = new BoardDesignPostprocessSnapshot(design);
        // Both the flat design identity and the derived revision identity must match the captured
        // context exactly, using ordinal comparison.
        var designRevisionIdentity = SchematicPostprocessContextFactory.CreateDesignRevisionIdentity(designSnapshot);
        if (!designSnapshot.StableIdentity.Equals(capturedContext.Design.StableIdentity, StringComparison.Ordinal) ||
            !designRevisionIdentity.Equals(capturedContext.DesignRevisionIdentity, StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "Composition context must bind the exact flat design and derived revision identity.",
                nameof(capturedContext));
        }

        // Design snapshots the canonical clone rather than the caller's design, so it is the
        // baseline that AreExecutionInputsCurrent later compares against.
        PlanningDesign = designSnapshot.CreateCanonicalDesign();
        Design = new BoardDesignPostprocessSnapshot(PlanningDesign);
        Geometry = geometry;

        // The digest is computed from the canonical clone, not the caller's design, and must equal
        // the effective geometry profile identity in the captured context's assets.
        GeometryProfileIdentity = SchematicEffectiveGeometryProfileDigest.Create(PlanningDesign, geometry);
        if (!GeometryProfileIdentity.Equals(
                capturedContext.Assets.EffectiveGeometryProfileIdentity,
                StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "Composition context must bind the exact planner geometry profile.",
                nameof(capturedContext));
        }

        InitializedSchematicSha256 = initializedSchematicSha256;
        // True for any supplied list, including an empty one. It is hashed into the identity and
        // decides whether BuildSeeds receives the order or null.
        HasFunctionalBlockOrder = functionalBlockOrder is not null;
        FunctionalBlockOrder = Array.AsReadOnly(orderedFunctionalBlocks);
        ExecutionPolicy = executionPolicy ?? throw new ArgumentNullException(nameof(executionPolicy));
        // The execution policy is accepted only when its composer policy identity equals this
        // literal exactly.
        if (!ExecutionPolicy.ComposerPolicyIdentity.Equals(
                "bounded-schematic-plan-composer/v2",
                StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "Composition requests must bind this bounded composer's exact policy identity.",
                nameof(executionPolicy));
        }

        SelectionProfile = new SchematicPlanSelectionProfileSnapshot(
            ExecutionPolicy.Evaluation,
            selectionProfile);
        // Seeds are built only after every binding check above has passed. Census preparation gets
        // a null order when the caller supplied none.
        Seeds = BuildSeeds(postprocessIntent, capturedContext, HasFunctionalBlockOrder ? FunctionalBlockOrder : null);
        // Each list is written as its count followed by its items. The order of these Add calls is
        // part of the identity, so reordering them changes every request hash.
        StableIdentity = StableIdentityHash.Create(IdentityPrefix, writer =>
        {
            writer.Add(Design.StableIdentity);
            writer.Add(capturedContext.DesignRevisionIdentity);
            writer.Add(InitializedSchematicSha256);
            writer.Add(GeometryProfileIdentity);
            writer.Add(ExecutionPolicy.StableIdentity);
            writer.Add(SelectionProfile.StableIdentity);
            writer.Add(HasFunctionalBlockOrder);
            writer.Add(FunctionalBlockOrder.Count);
            foreach (var blockId in FunctionalBlockOrder)
            {
                writer.Add(blockId);
            }

            writer.Add(Seeds.Count);
            foreach (var seed in Seeds)
            {
                writer.Add(seed.StableIdentity);
            }
        });
    }

    internal BoardDesignPostprocessSnapshot Design { get; }
    /// <summary>
    /// Read from the first seed's context. That context is either the captured context itself or
    /// one derived from it by WithIntent, and the constructor checked the captured revision
    /// identity.
    /// </summary>
    public string DesignRevisionIdentity => Seeds[0].PostprocessContext.DesignRevisionIdentity;
    public string GeometryProfileIdentity { get; }
    public string InitializedSchematicSha256 { get; }
    public bool HasFunctionalBlockOrder { get; }
    public IReadOnlyList<string> FunctionalBlockOrder { get; }
    public IReadOnlyList<SchematicPlanCompositionSeed> Seeds { get; }
    public SchematicPlanSelectionProfileSnapshot SelectionProfile { get; }
    public SchematicPlanExecutionPolicySnapshot ExecutionPolicy { get; }
    public string PlannerPolicyIdentity => ExecutionPolicy.BuildInvocation.PlannerPolicyIdentity;
    public string GeneratorPolicyIdentity => ExecutionPolicy.GeneratorPolicyIdentity;
    public string ComposerPolicyIdentity => ExecutionPolicy.ComposerPolicyIdentity;
    public string EvaluatorPolicyIdentity => ExecutionPolicy.Evaluation.StableIdentity;
    public SchematicPlanExecutionAuthorityClass AuthorityClass => ExecutionPolicy.AuthorityClass;
    public string StableIdentity { get; }

    // Canonical clone spent and read only by value. It deliberately excludes the live
    // caller dictionaries and per-instance profile, page, and page-set primitives.
    internal BoardDesign PlanningDesign { get; }
    /// <summary>
    /// Kept as the caller's instance. AreExecutionInputsCurrent digests it again with the clone, so
    /// a change after construction that alters the digest is detected there.
    /// </summary>
    internal IPinGeometry Geometry { get; }

    /// <summary>
    /// Snapshots the clone again and digests the geometry again on every read. If either no longer
    /// equals the value captured at construction, the result is false.
    /// </summary>
    internal bool AreExecutionInputsCurrent =>
        Design.StableIdentity.Equals(
            new BoardDesignPostprocessSnapshot(PlanningDesign).StableIdentity,
            StringComparison.Ordinal) &&
        GeometryProfileIdentity.Equals(
            SchematicEffectiveGeometryProfileDigest.Create(PlanningDesign, Geometry),
            StringComparison.Ordinal);

    /// <summary>
    /// Besides the check here, the attempt constructor checks the inputs a second time and requires
    /// the candidate's seed to be one this request owns.
    /// </summary>
    internal SchematicPlanCompositionAttemptRequest Bind(
        SchematicPlanFrontierCandidate candidate)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        ThrowIfExecutionInputsChanged();
        return new SchematicPlanCompositionAttemptRequest(this, candidate);
    }

    internal SchematicPlanCompositionSeed ResolveOwnedSeed(SchematicPlanFrontierCandidate candidate)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        // Ownership is checked by reference, not by value. The seeds are fresh instances, so a
        // seed with equal content taken from another request is still rejected.
        var ownedSeed = Seeds.SingleOrDefault(owned => ReferenceEquals(owned, candidate.Seed));
        if (ownedSeed is null)
        {
            throw new ArgumentException(
                $"Candidate '{candidate.CandidateId}' does not retain a seed owned by this request.",
                nameof(candidate));
        }

        return ownedSeed;
    }

    internal void ThrowIfExecutionInputsChanged()
    {
        // Makes every later Bind or attempt use fail loudly once the clone or the geometry stops
        // matching its captured identity.
        if (!AreExecutionInputsCurrent)
        {
            throw new InvalidOperationException(
                "Composition request design or geometry changed after its stable identity was captured.");
        }
    }

    // Callers that already possess the initialized schematic must use this exact boundary
    // identity instead of serializing it a second time at a later composition call.
    internal static string CreateInitializedSchematicSha256(Schematic initializedSchematic)
    {
        ArgumentNullException.ThrowIfNull(initializedSchematic);
        // The digest is over the UTF-8 bytes of the KiCad serialization, formatted as lowercase
        // hex, so it always satisfies IsLowerHexSha256.
        var serialized = KicadSchSerializer.Serialize(initializedSchematic);
        var bytes = System.Text.Encoding.UTF8.GetBytes(serialized);
        return Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(bytes));
    }

    private static ReadOnlyCollection<SchematicPlanCompositionSeed> BuildSeeds(
        ReconciledIntent? postprocessIntent,
        SchematicPostprocessContextSnapshot capturedContext,
        IReadOnlyList<string>? functionalBlockOrder)
    {
        // Only the exact unintended-null case may distinguish a null intent from one whose
        // every block is zero-confidence. A supplied empty snapshot is identity-bound below.
        ValidateCapturedIntent(postprocessIntent, capturedContext);
        // Both a null intent and an empty one reach this branch after validation, and both yield
        // exactly one compatibility seed.
        if (postprocessIntent is not { IsEmpty: false })
        {
            return Array.AsReadOnly([
                new SchematicPlanCompositionSeed(
                    CompatibilitySeedId,
                    null,
                    capturedContext)
            ]);
        }

        // Census construction preserves planner guidance while excluding contradiction from
        // the active functional axes. Sort by intent candidate identity, not list position.
        var seeds = HumanLikeSchematicIntentPreparation
            .PrepareCensus(postprocessIntent, functionalBlockOrder)
            .Seeds
            .Select(seed => new SchematicPlanCompositionSeed(
                seed.CandidateId,
                seed.Intent,
                SchematicPostprocessContextFactory.WithIntent(capturedContext, seed.Intent)))
            .OrderBy(seed => seed.IntentCandidateId, StringComparer.Ordinal)
            .ToArray();
        return Array.AsReadOnly(seeds);
    }

    private static void ValidateCapturedIntent(
        ReconciledIntent? postprocessIntent,
        SchematicPostprocessContextSnapshot capturedContext)
    {
        // A null intent is accepted only when the captured context also has no intent.
        if (postprocessIntent is null)
        {
            if (capturedContext.Intent is not null)
            {
                throw new ArgumentException(
                    "Null postprocess intent requires a null captured intent.",
                    nameof(capturedContext));
            }

            return;
        }

        // A supplied intent, even an empty one, must match the captured intent's stable identity
        // exactly.
        var intentSnapshot = new ReconciledIntentSnapshot(postprocessIntent);
        if (capturedContext.Intent is null ||
            !intentSnapshot.StableIdentity.Equals(
                capturedContext.Intent.StableIdentity,
                StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "Captured context must contain the exact supplied postprocess intent.",
                nameof(capturedContext));
        }
    }

    /// <summary>
    /// Example: a 64-character value that contains 'A' fails, as does any null value or one of
    /// length 63.
    /// </summary>
    private static bool IsLowerHexSha256(string? value) =>
        value is not null &&
        value.Length == 64 &&
        value.All(character =>
            character is >= '0' and <= '9' or >= 'a' and <= 'f');
}

/// <summary>
/// One generated and typed choice vector in a request owned by one root composition
/// request. Its outbound request intentionally exposes only generation, generator, and
/// composer identities, never an ILM package reference or its internal key.
/// </summary>
public sealed class SchematicPlanCompositionAttemptRequest
{
    /// <summary>
    /// Passed as the prefix to StableIdentityHash.Create, so any change to this text changes every
    /// attempt identity.
    /// </summary>
    internal const string IdentityPrefix = "schematic-plan-composition-attempt-request-sha256/v2:";

    internal SchematicPlanCompositionAttemptRequest(
        SchematicPlanCompositionRequest rootRequest,
        SchematicPlanFrontierCandidate candidate)
    {
        ArgumentNullException.ThrowIfNull(rootRequest);
        ArgumentNullException.ThrowIfNull(candidate);
        // Repeated here so that constructing an attempt directly, without going through Bind,
        // still rejects changed inputs.
        rootRequest.ThrowIfExecutionInputsChanged();

        // ResolveOwnedSeed already throws for a seed it does not own. The check below requires
        // that the returned instance is the candidate's seed and is still among the root's seeds.
        var ownedSeed = rootRequest.ResolveOwnedSeed(candidate);
        if (!ReferenceEquals(ownedSeed, candidate.Seed) ||
            !rootRequest.Seeds.Any(owned => ReferenceEquals(owned, ownedSeed)))
        {
            throw new ArgumentException(
                "An attempt request must retain an exact seed instance owned by its root request.",
                nameof(candidate));
        }

        RootRequest = rootRequest;
        Seed = ownedSeed;
        Candidate = candidate;
        // Binds the root identity, the seed, the candidate and intent ids, and the choices
        // together. Changing any one of them, or the order of the Add calls, gives a different
        // attempt identity.
        StableIdentity = StableIdentityHash.Create(IdentityPrefix, writer =>
        {
            writer.Add(RootRequest.StableIdentity);
            writer.Add(Seed.StableIdentity);
            writer.Add(Candidate.CandidateId);
            writer.Add(Candidate.IntentCandidateId);
            writer.Add(Candidate.Choices.StableIdentity);
            writer.Add(RootRequest.ExecutionPolicy.StableIdentity);
        });
    }

    /// <summary>
    /// Returns the root request's identity, not this attempt's StableIdentity.
    /// </summary>
    public string RequestIdentity => RootRequest.StableIdentity;
    public SchematicPlanCompositionRequest CompositionRequest => RootRequest;
    public SchematicPlanCompositionSeed Seed { get; }
    public SchematicPlanFrontierCandidate Candidate { get; }
    /// <summary>
    /// The seed supplies the context and intent: the captured context for the compatibility seed,
    /// or the intent-specific context for a census seed.
    /// </summary>
    internal SchematicPostprocessContextSnapshot PostprocessContext => Seed.PostprocessContext;
    internal ReconciledIntentSnapshot? PlanningIntent => Seed.PlanningIntent;
    public SchematicPlanChoiceVector Choices => Candidate.Choices;
    public SchematicPlanSelectionProfileSnapshot SelectionProfile => RootRequest.SelectionProfile;
    public SchematicPlanExecutionPolicySnapshot ExecutionPolicy => RootRequest.ExecutionPolicy;
    public string DesignRevisionIdentity => RootRequest.DesignRevisionIdentity;
    public string GeometryProfileIdentity => RootRequest.GeometryProfileIdentity;
    public string PlannerPolicyIdentity => RootRequest.PlannerPolicyIdentity;
    public string GeneratorPolicyIdentity => RootRequest.GeneratorPolicyIdentity;
    public string ComposerPolicyIdentity => RootRequest.ComposerPolicyIdentity;
    public string EvaluatorPolicyIdentity => RootRequest.EvaluatorPolicyIdentity;
    public SchematicPlanExecutionAuthorityClass AuthorityClass => RootRequest.AuthorityClass;
    public string StableIdentity { get; }

    internal SchematicPlanCompositionRequest RootRequest { get; }
    internal BoardDesign PlanningDesign => RootRequest.PlanningDesign;
    internal IPinGeometry Geometry => RootRequest.Geometry;
    internal bool AreExecutionInputsCurrent => RootRequest.AreExecutionInputsCurrent;

    internal void ThrowIfExecutionInputsChanged() => RootRequest.ThrowIfExecutionInputsChanged();
}
