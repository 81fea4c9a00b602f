/*
 * Builds one immutable preparation for compiling a flat schematic from a canonical schematic text
 * payload, a frozen board design, optional intent, a text policy and a build runtime.
 * CreateExplicit parses the payload, checks that it serializes back to exactly the same text, and
 * derives the symbol map, pin geometry and prepared assets. The constructor then checks those
 * pieces against one another and issues the composition request. ValidateIssuedRequest checks that
 * request again before any property is set, so a mismatch throws and no preparation is returned.
 * Afterwards, CreateDetachedSeedSchematic and CreateCompatibilityBuildState give callers freshly
 * parsed copies, and ThrowIfInputsChanged checks that the retained seed is still unchanged.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using TorlaVo.AI.Ir.Intent;
using TorlaVo.AI.Ir.Layout;
using SchematicModel = TorlaVo.Core.Model.Schematic.Schematic;

namespace TorlaVo.AI.Ir;

/// <summary>
/// The sole public foundation for one explicitly executable schematic preparation.
/// </summary>
/// <remarks>
/// <para>
/// Every compositional execution path needs one immutable root generated from one
/// retained runtime. Capturing the board, intent, typography, text policy, and asset
/// evidence together also prevents independently valid values from being assembled
/// into a malformed imported composite document.
/// </para>
/// <para>
/// The preparation fails before producing any partial artifact and owns deterministic
/// deep detachment for its seed plus private geometry and module-local envelope
/// chains, without retaining import files, project directories, an ambient Secretary,
/// or a parent factory.
/// </para>
/// </remarks>
internal sealed class SchematicCompilerPreparation
{
    /// <summary>
    /// Prefix passed to StableIdentityHash for this type's identity, so the result is kept apart
    /// from other identities built the same way.
    /// </summary>
    private const string IdentityPrefix = "flat-schematic-preparation-sha256/v3:";
    /// <summary>
    /// Written first into the identity hash, so changing this string changes every preparation's
    /// StableIdentity.
    /// </summary>
    internal const string PreparationPolicyVersion = "flat-schematic-preparation/v3";

    /// <summary>
    /// The seed parsed from the payload at capture. ThrowIfInputsChanged requires that it still
    /// serializes to InitializedSchematicPayload and keeps TargetPath as its source path.
    /// </summary>
    private readonly SchematicModel _compositionSeedSchematic;
    /// <summary>
    /// Same keys and same value objects as the seed's LibSymbols at capture; reference identity
    /// with the seed's entries is checked here and again in ThrowIfInputsChanged.
    /// </summary>
    private readonly Dictionary<string, TorlaVo.Core.Model.Schematic.LibSymbol> _compositionLoadedSymbols;

    /// <summary>
    /// Checks arguments and cross-checks them, issues the composition request, validates it, and
    /// only then assigns state, so a failure leaves no object.
    /// </summary>
    private SchematicCompilerPreparation(
        BoardDesignPostprocessSnapshot design,
        ReconciledIntentSnapshot capturedIntent,
        SchematicTextPostprocessSnapshot capturedTextPolicy,
        string projectName,
        string targetPath,
        string rootPath,
        string initializedSchematicPayload,
        SchematicModel compositionSeedSchematic,
        Dictionary<string, TorlaVo.Core.Model.Schematic.LibSymbol> compositionLoadedSymbols,
        LibSymbolPinGeometry geometry,
        IReadOnlyList<string> warnings,
        IReadOnlyList<SchematicCompilerPreparedAsset> preparedAssets,
        SchematicCompilerBuildRuntime runtime)
    {
        ArgumentNullException.ThrowIfNull(design);
        ArgumentNullException.ThrowIfNull(capturedTextPolicy);
        ArgumentException.ThrowIfNullOrWhiteSpace(projectName);
        ArgumentException.ThrowIfNullOrWhiteSpace(targetPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(rootPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(initializedSchematicPayload);
        ArgumentNullException.ThrowIfNull(compositionSeedSchematic);
        ArgumentNullException.ThrowIfNull(compositionLoadedSymbols);
        ArgumentNullException.ThrowIfNull(geometry);
        ArgumentNullException.ThrowIfNull(warnings);
        ArgumentNullException.ThrowIfNull(preparedAssets);
        ArgumentNullException.ThrowIfNull(runtime);

        // Copies the list so later changes to the caller's list cannot affect what is checked and
        // stored.
        var retainedPreparedAssets = preparedAssets.ToArray();
        if (retainedPreparedAssets.Any(asset => asset is null))
            throw new ArgumentException("Prepared assets cannot contain null.", nameof(preparedAssets));

        var retainedAssetArray = retainedPreparedAssets.Select(asset => asset).ToArray();
        // Assets must follow the design's requested IDs one-to-one in the same order, compared
        // ordinally; requested [A, B] with assets [B, A] throws.
        if (!design.RequestedSymbolLibIds.SequenceEqual(
                retainedAssetArray.Select(asset => asset.FullLibId),
                StringComparer.Ordinal))
        {
            throw new ArgumentException(
                "Prepared assets must retain the frozen design's exact requested-ID order.",
                nameof(preparedAssets));
        }

        // Each asset checks itself against the seed's embedded library symbols, so a definition
        // that no longer matches fails here.
        foreach (var asset in retainedAssetArray)
            asset.ThrowIfChanged(compositionSeedSchematic.LibSymbols);

        // The IDs of resolved assets, in requested order, must equal the loaded-symbol keys in
        // enumeration order, and each loaded value must be the seed's own object; with requested
        // [A, B, C] and B unresolved, the keys must be exactly [A, C].
        if (!retainedAssetArray
                .Where(asset => asset.Resolution == SchematicCompilerAssetResolution.Resolved)
                .Select(asset => asset.FullLibId)
                .ToArray()
                .SequenceEqual(compositionLoadedSymbols.Keys, StringComparer.Ordinal)
            || compositionLoadedSymbols.Any(pair =>
                !compositionSeedSchematic.LibSymbols.TryGetValue(pair.Key, out var retainedEnvelope)
                || !ReferenceEquals(pair.Value, retainedEnvelope)))
        {
            throw new ArgumentException(
                "Composition geometry must use exactly the detached resolved embedded definitions.",
                nameof(compositionLoadedSymbols));
        }

        // The root path is a slash followed by the seed UUID in hyphenated "D" form, the same form
        // CreateExplicit builds.
        var expectedRootPath = $"/{compositionSeedSchematic.Uuid:D}";
        // The seed must already carry the target path and must serialize to the exact payload
        // text, so the document, the target and the payload describe one preparation.
        if (!rootPath.Equals(expectedRootPath, StringComparison.Ordinal)
            || !compositionSeedSchematic.SourceFilePath.Equals(targetPath, StringComparison.Ordinal)
            || !runtime.Serialize(compositionSeedSchematic).Equals(initializedSchematicPayload, StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "Seed document, target, and canonical payload must describe one preparation.",
                nameof(initializedSchematicPayload));
        }

        // Lowercase hex SHA-256 of the payload's UTF-8 bytes, 64 characters; it is shared by the
        // request, the validation and the identity.
        var payloadSha256 = Hash(initializedSchematicPayload);
        var canonicalDesign = design.CreateCanonicalDesign();
        // Re-wraps the intent's Value in a new snapshot for the context; a missing intent stays
        // null, so it stays distinct from an empty one.
        var reconciledIntent = capturedIntent is null
            ? null
            : new ReconciledIntentSnapshot(capturedIntent.Value).Value;
        // Builds the shared postprocess context in its incomplete binding; ValidateIssuedRequest
        // requires that binding and its exact reason text.
        var capturedContext = SchematicPostprocessContextFactory.CreateIncomplete(
            canonicalDesign,
            reconciledIntent,
            projectName,
            geometry,
            compositionSeedSchematic,
            capturedTextPolicy,
            retainedAssetArray);
        // The foundation policy; validation later requires the Foundation authority class and
        // plan-integrity-only coverage.
        var executionPolicy = SchematicPlanExecutionPolicyFactory.CreateFoundation();
        // This is the sole issue site for the composition request. Its authority
        // values come only from the snapshots captured above, never from callers.
        var compositionRequest = new SchematicPlanCompositionRequest(
            canonicalDesign,
            geometry,
            reconciledIntent,
            capturedContext,
            payloadSha256,
            executionPolicy);
        // Rebuilds the expected snapshots on its own and compares identities; any mismatch throws
        // before a single property is set below.
        ValidateIssuedRequest(
            design,
            capturedIntent,
            capturedTextPolicy,
            retainedAssetArray,
            capturedContext,
            compositionRequest,
            geometry,
            projectName,
            compositionSeedSchematic,
            payloadSha256,
            executionPolicy);

        Design = design;
        CapturedIntent = capturedIntent;
        CapturedTextPolicy = capturedTextPolicy;
        ProjectName = projectName;
        TargetPath = targetPath;
        RootPath = rootPath;
        InitializedSchematicPayload = initializedSchematicPayload;
        InitializedSchematicSha256 = payloadSha256;
        _compositionSeedSchematic = compositionSeedSchematic;
        _compositionLoadedSymbols = compositionLoadedSymbols;
        // Always empty here; validation has already required a request with no functional block
        // order to match.
        FunctionalBlockOrder = Array.AsReadOnly(Array.Empty<string>());
        // Warnings are copied into a read-only wrapper, so later changes to the caller's list do
        // not reach the identity.
        Warnings = Array.AsReadOnly(warnings.ToArray());
        PreparedAssets = Array.AsReadOnly(retainedAssetArray);
        Runtime = runtime;
        CompositionRequest = compositionRequest;
        RootSheetUuid = compositionSeedSchematic.Uuid;
        // Hashes every retained value in a fixed order, so any change in ordering or content gives
        // a different identity.
        StableIdentity = StableIdentityHash.Create(IdentityPrefix, writer =>
        {
            writer.Add(PreparationPolicyVersion);
            writer.Add(Design.StableIdentity);
            // Null is passed when no intent was captured.
            writer.Add(CapturedIntent?.StableIdentity);
            writer.Add(CapturedTextPolicy.StableIdentity);
            writer.Add(ProjectName);
            writer.Add(TargetPath);
            writer.Add(RootPath);
            writer.Add(RootSheetUuid.ToString("D"));
            writer.Add(InitializedSchematicSha256);
            writer.Add(Runtime.StableIdentity);
            writer.Add(CompositionRequest.StableIdentity);
            // Each list's count is written before its items, so lists of different lengths give
            // different value sequences.
            writer.Add(Warnings.Count);
            foreach (var warning in Warnings)
                writer.Add(warning);
            writer.Add(PreparedAssets.Count);
            foreach (var asset in PreparedAssets)
            {
                writer.Add(asset.FullLibId);
                // The resolution enum is hashed by its numeric value, so renumbering the enum
                // changes the identity.
                writer.Add((int)asset.Resolution);
                writer.Add(asset.DefinitionSha256);
            }
        });
    }

    /// <summary>
    /// Convenience entry that uses the production runtime captured at call time.
    /// </summary>
    internal static SchematicCompilerPreparation Create(
        BoardDesignPostprocessSnapshot design,
        ReconciledIntentSnapshot capturedIntent,
        SchematicTextPostprocessSnapshot capturedTextPolicy,
        string projectName,
        string targetPath,
        string initializedSchematicPayload,
        IReadOnlyList<string> warnings)
    {
        return CreateExplicit(
            design, capturedIntent, capturedTextPolicy, projectName, targetPath,
            initializedSchematicPayload, warnings,
            SchematicCompilerBuildRuntime.CaptureProduction());
    }

    /// <summary>
    /// Same as Create but takes the runtime, which parses, serializes and supplies UUID sessions.
    /// </summary>
    internal static SchematicCompilerPreparation CreateExplicit(
        BoardDesignPostprocessSnapshot design,
        ReconciledIntentSnapshot capturedIntent,
        SchematicTextPostprocessSnapshot capturedTextPolicy,
        string projectName,
        string targetPath,
        string initializedSchematicPayload,
        IReadOnlyList<string> warnings,
        SchematicCompilerBuildRuntime runtime)
    {
        ArgumentNullException.ThrowIfNull(design);
        ArgumentNullException.ThrowIfNull(capturedTextPolicy);
        ArgumentException.ThrowIfNullOrWhiteSpace(projectName);
        ArgumentException.ThrowIfNullOrWhiteSpace(targetPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(initializedSchematicPayload);
        ArgumentNullException.ThrowIfNull(warnings);
        ArgumentNullException.ThrowIfNull(runtime);
        // Parses the payload into the seed that the preparation will retain.
        var compositionSeedSchematic = runtime.Parse(initializedSchematicPayload);
        // Set before the round-trip check because the constructor requires the seed's source path
        // to equal the target.
        compositionSeedSchematic.SourceFilePath = targetPath;
        // The payload must round-trip exactly; text that re-serializes any differently is rejected
        // as non-canonical.
        if (!runtime.Serialize(compositionSeedSchematic).Equals(initializedSchematicPayload, StringComparison.Ordinal))
            throw new ArgumentException(
                "The initialized schematic payload is not in a stable canonical form.",
                nameof(initializedSchematicPayload));
        // A new map that holds the very same symbol objects as the seed, as the constructor's
        // reference checks demand.
        var compositionLoadedSymbols = compositionSeedSchematic.LibSymbols.ToDictionary(
            pair => pair.Key,
            pair => pair.Value,
            StringComparer.Ordinal);
        // Geometry over the copied map, with a UUID session whose label is kept apart from the
        // compatibility-state geometry.
        var compositionGeometry = new LibSymbolPinGeometry(
            compositionLoadedSymbols,
            runtime.CreateUuidSession("preparation.composition-geometry"));
        // One asset per requested ID in requested order, which satisfies the constructor's order
        // check.
        var preparedAssets = design.RequestedSymbolLibIds
            .Select(symbolId => SchematicCompilerPreparedAsset.Capture(
                symbolId, compositionSeedSchematic.LibSymbols))
            .ToArray();
        var rootPath = $"/{compositionSeedSchematic.Uuid:D}";
        return new SchematicCompilerPreparation(
            design, capturedIntent, capturedTextPolicy, projectName, targetPath, rootPath,
            initializedSchematicPayload, compositionSeedSchematic, compositionLoadedSymbols,
            compositionGeometry, warnings, preparedAssets, runtime);
    }

    /// <summary>Canonical import-time design.</summary>
    internal BoardDesignPostprocessSnapshot Design { get; }

    /// <summary>Frozen semantic intent. No intent is distinct from empty intent.</summary>
    internal ReconciledIntentSnapshot? CapturedIntent { get; }

    /// <summary>
    /// Text policy whose identity must match the captured context's text snapshot.
    /// </summary>
    internal SchematicTextPostprocessSnapshot CapturedTextPolicy { get; }
    internal string ProjectName { get; }
    internal string TargetPath { get; }
    /// <summary>
    /// Slash followed by the root sheet UUID in "D" form.
    /// </summary>
    internal string RootPath { get; }
    internal string InitializedSchematicPayload { get; }
    /// <summary>
    /// Lowercase hex SHA-256 of InitializedSchematicPayload.
    /// </summary>
    internal string InitializedSchematicSha256 { get; }
    /// <summary>
    /// Always empty; the constructor assigns an empty array.
    /// </summary>
    internal ReadOnlyCollection<string> FunctionalBlockOrder { get; }
    internal ReadOnlyCollection<string> Warnings { get; }
    internal ReadOnlyCollection<SchematicCompilerPreparedAsset> PreparedAssets { get; }
    internal SchematicCompilerBuildRuntime Runtime { get; }

    /// <summary>
    /// Immutable declarative composition input for every backend-specific execution.
    /// </summary>
    /// <remarks>
    /// Callers submit a detached, seed-specific root schematic and private geometry
    /// through this boundary; no composition method mutates shared preparation state.
    /// </remarks>
    internal SchematicPlanCompositionRequest CompositionRequest { get; }

    /// <summary>
    /// UUID of the seed schematic; it also forms RootPath.
    /// </summary>
    internal Guid RootSheetUuid { get; }

    /// <summary>
    /// Captures every retained stage and policy value without creating any
    /// placement, backend candidate, or generated file.
    /// </summary>
    internal string StableIdentity { get; }

    /// <summary>
    /// Reparses the payload on every call, so each caller gets a new schematic and never the
    /// retained seed.
    /// </summary>
    internal SchematicModel CreateDetachedSeedSchematic()
    {
        // Rehashes the payload and compares it with the captured hash before parsing.
        if (!Hash(InitializedSchematicPayload).Equals(InitializedSchematicSha256, StringComparison.Ordinal))
            throw new InvalidOperationException("Prepared schematic payload changed after capture.");
        var result = Runtime.Parse(InitializedSchematicPayload);
        // Gives the copy the same source path that the retained seed was given.
        result.SourceFilePath = TargetPath;
        return result;
    }

    /// <summary>
    /// Builds a mutable compatibility state from new copies and checks that it reproduces the
    /// prepared geometry profile.
    /// </summary>
    internal SchematicCompilerCompatibilityState CreateCompatibilityBuildState()
    {
        // Fails first if the retained seed, symbols or assets changed since capture.
        ThrowIfInputsChanged();
        var seedSchematic = CreateDetachedSeedSchematic();
        // Map over the fresh copy's own symbols, so the state shares no objects with the retained
        // seed.
        var loadedSymbols = seedSchematic.LibSymbols.ToDictionary(
            pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        var geometry = new LibSymbolPinGeometry(
            loadedSymbols,
            Runtime.CreateUuidSession("preparation.compatibility-state-geometry"));
        // Recomputes the geometry profile from the new geometry; it must equal the one recorded in
        // the request, otherwise the copy would plan against different pin geometry.
        var profile = SchematicEffectiveGeometryProfileDigest.Create(
            Design.CreateCanonicalDesign(), geometry);
        if (!profile.Equals(CompositionRequest.GeometryProfileIdentity, StringComparison.Ordinal))
            throw new InvalidOperationException(
                "A detached compatibility build did not reproduce the prepared geometry profile.");

        // A null intent stays null; otherwise it is re-wrapped in a new snapshot, as in the
        // constructor.
        var reconciledIntent = CapturedIntent is null
            ? null
            : new ReconciledIntentSnapshot(CapturedIntent.Value).Value;
        // The design is canonicalized anew here and warnings are copied into a new list, so
        // changes to the state do not reach the preparation.
        return new SchematicCompilerCompatibilityState(
            Design.CreateCanonicalDesign(),
            reconciledIntent,
            seedSchematic,
            loadedSymbols,
            geometry,
            FunctionalBlockOrder.ToArray(),
            Warnings.ToList(),
            ProjectName,
            TargetPath,
            RootPath);
    }

    /// <summary>
    /// Rejects a retained external root or resolved-definition mutation before any
    /// backend can treat a clone as the immutable source of truth.
    /// </summary>
    internal void ThrowIfInputsChanged()
    {
        // The request checks its own execution inputs first; then the retained seed is compared
        // with what was captured.
        CompositionRequest.ThrowIfExecutionInputsChanged();
        if (!_compositionSeedSchematic.SourceFilePath.Equals(TargetPath, StringComparison.Ordinal)
            || !Runtime.Serialize(_compositionSeedSchematic).Equals(
                InitializedSchematicPayload, StringComparison.Ordinal)
            || _compositionLoadedSymbols.Count != _compositionSeedSchematic.LibSymbols.Count
            || _compositionLoadedSymbols.Any(pair =>
                !_compositionSeedSchematic.LibSymbols.TryGetValue(pair.Key, out var value)
                || !ReferenceEquals(pair.Value, value)))
        {
            throw new InvalidOperationException("Prepared schematic inputs changed after capture.");
        }

        // Each prepared asset checks itself again against the seed's current symbols.
        foreach (var asset in PreparedAssets)
            asset.ThrowIfChanged(_compositionSeedSchematic.LibSymbols);
    }

    /// <summary>
    /// Checks that the issued request and context carry exactly the identities derived here from
    /// the captured inputs.
    /// </summary>
    private static void ValidateIssuedRequest(
        BoardDesignPostprocessSnapshot design,
        ReconciledIntentSnapshot? capturedIntent,
        SchematicTextPostprocessSnapshot capturedTextPolicy,
        IReadOnlyList<SchematicCompilerPreparedAsset> preparedAssets,
        SchematicPostprocessContextSnapshot capturedContext,
        SchematicPlanCompositionRequest compositionRequest,
        LibSymbolPinGeometry geometry,
        string projectName,
        SchematicModel compositionSeedSchematic,
        string initializedSchematicSha256,
        SchematicPlanExecutionPolicySnapshot expectedExecutionPolicy)
    {
        // Built from a new canonical design and the same geometry instance given to the request.
        var geometryProfile =
            SchematicEffectiveGeometryProfileDigest.Create(design.CreateCanonicalDesign(), geometry);
        // Asset evidence in requested order, paired with the geometry profile.
        var assetSnapshot = new SchematicCompilerAssetSnapshot(
            geometryProfile,
            preparedAssets.Select(asset => asset.Evidence));
        // Expected document snapshot: header fields come from the seed, a missing EmbeddedFonts
        // counts as false, and the remaining literal values must match those the context factory
        // used.
        var documentSnapshot = new SchematicDocumentSnapshot(
            projectName,
            compositionSeedSchematic.Title,
            compositionSeedSchematic.Date,
            compositionSeedSchematic.FormatVersion,
            compositionSeedSchematic.Generator,
            compositionSeedSchematic.Paper,
            compositionSeedSchematic.Revision,
            compositionSeedSchematic.Company,
            compositionSeedSchematic.EmbeddedFonts ?? false,
            "1",
            25400L,
            12700L,
            "schematic-uuid-finalist-noise/v1");
        // Expected policy version strings for each postprocess stage; the context's policy
        // identity must match them exactly.
        var policySnapshot = new SchematicPostprocessPolicySnapshot(
            "flat-schematic-postprocess/v1",
            "flat-schematic-power-flags/v1",
            "text-deconfliction/v1",
            "annotation-realization/v1",
            "flat-schematic-page-fit/v1",
            "kicad-sch-serializer/v1");
        // Selection profile from the foundation evaluation, with no compatibility profile.
        var selectionProfile = new SchematicPlanSelectionProfileSnapshot(
            expectedExecutionPolicy.Evaluation,
            compatibilityProfile: null);
        var expectedDesignRevisionIdentity =
            SchematicPostprocessContextFactory.CreateDesignRevisionIdentity(design);
        // Verify the complete private root and every issued seed, not merely
        // three root fields. The request's own internal invariants already
        // prove that each seed deep-matches the request-level context.
        if (!compositionRequest.Design.StableIdentity.Equals(design.StableIdentity, StringComparison.Ordinal)
            || !ReferenceEquals(compositionRequest.Geometry, geometry)
            || !compositionRequest.InitializedSchematicSha256.Equals(
                initializedSchematicSha256, StringComparison.Ordinal)
            || !compositionRequest.GeometryProfileIdentity.Equals(geometryProfile, StringComparison.Ordinal)
            || !compositionRequest.DesignRevisionIdentity.Equals(
                expectedDesignRevisionIdentity, StringComparison.Ordinal)
            || !compositionRequest.SelectionProfile.StableIdentity.Equals(
                selectionProfile.StableIdentity, StringComparison.Ordinal)
            || compositionRequest.HasFunctionalBlockOrder
            || compositionRequest.FunctionalBlockOrder.Count != 0
            || !compositionRequest.ExecutionPolicy.StableIdentity.Equals(
                expectedExecutionPolicy.StableIdentity, StringComparison.Ordinal)
            || compositionRequest.AuthorityClass != SchematicPlanExecutionAuthorityClass.Foundation
            || compositionRequest.ExecutionPolicy.Evaluation.Coverage != SchematicPlanEvaluationCoverage.PlanIntegrityOnly
            || !compositionRequest.GeneratorPolicyIdentity.Equals(
                "flat-schematic-generator/v1", StringComparison.Ordinal)
            || !capturedContext.Design.StableIdentity.Equals(design.StableIdentity, StringComparison.Ordinal)
            || !capturedContext.DesignRevisionIdentity.Equals(
                expectedDesignRevisionIdentity, StringComparison.Ordinal)
            || !capturedContext.Document.StableIdentity.Equals(
                documentSnapshot.StableIdentity, StringComparison.Ordinal)
            || !capturedContext.Text.StableIdentity.Equals(
                capturedTextPolicy.StableIdentity, StringComparison.Ordinal)
            || !capturedContext.Assets.StableIdentity.Equals(
                assetSnapshot.StableIdentity, StringComparison.Ordinal)
            || !capturedContext.Policy.StableIdentity.Equals(
                policySnapshot.StableIdentity, StringComparison.Ordinal)
            || capturedContext.Binding != SchematicPostprocessContextBinding.Incomplete
            || !capturedContext.IncompleteReason.Equals(
                "Flat schematic postpasses still consume ambient execution state; " +
                "explicit snapshot binding is pending.",
                StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "The preparation did not issue its composition request from the exact captured authority.");
        }

        // string.Equals treats two nulls as equal, so no intent matches no intent, while null
        // against any identity fails.
        var capturedIntentIdentity = capturedIntent?.StableIdentity;
        var requestedIntentIdentity = capturedContext.Intent?.StableIdentity;
        if (!string.Equals(capturedIntentIdentity, requestedIntentIdentity, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "The preparation-issued common context did not retain the exact captured intent.");
        }

        // A null or empty intent yields no census; otherwise variant seeds are sorted ordinally by
        // candidate ID.
        var census = capturedIntent is null || capturedIntent.Value.IsEmpty
            ? Array.Empty<SchematicIntentVariantSeed>()
            : HumanLikeSchematicIntentPreparation
                .PrepareCensus(capturedIntent.Value)
                .Seeds
                .OrderBy(seed => seed.CandidateId, StringComparer.Ordinal)
                .ToArray();
        // With no census, the request must carry a single compatibility seed with no planning
        // intent whose context keeps the captured intent's identity, null or empty.
        if (census.Length == 0)
        {
            var seed = AssertSingleCompatibilitySeed(compositionRequest);
            if (seed.PlanningIntent is not null ||
                !string.Equals(
                    seed.PostprocessContext.Intent?.StableIdentity,
                    capturedIntentIdentity,
                    StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "The compatibility seed did not retain the preparation's null-versus-empty intent authority.");
            }
        }
        else if (compositionRequest.Seeds.Count != census.Length
                 || compositionRequest.Seeds.Zip(census).Any(pair =>
                     !pair.First.IntentCandidateId.Equals(
                         pair.Second.CandidateId, StringComparison.Ordinal)
                     || pair.First.PlanningIntent is null
                     || !pair.First.PlanningIntent.StableIdentity.Equals(
                         new ReconciledIntentSnapshot(pair.Second.Intent)
                             .StableIdentity,
                         StringComparison.Ordinal)))
        {
            throw new InvalidOperationException(
                "The preparation-issued seeds did not match the captured intent census.");
        }

        // Every seed's context must match the common context on each field except intent, which
        // was checked per seed above.
        foreach (var seed in compositionRequest.Seeds.Select(seed => seed.PostprocessContext))
        {
            if (!seed.Document.StableIdentity.Equals(
                    capturedContext.Document.StableIdentity, StringComparison.Ordinal)
                || !seed.Design.StableIdentity.Equals(
                    capturedContext.Design.StableIdentity, StringComparison.Ordinal)
                || !seed.DesignRevisionIdentity.Equals(
                    capturedContext.DesignRevisionIdentity, StringComparison.Ordinal)
                || !seed.Text.StableIdentity.Equals(
                    capturedContext.Text.StableIdentity, StringComparison.Ordinal)
                || !seed.Assets.StableIdentity.Equals(
                    capturedContext.Assets.StableIdentity, StringComparison.Ordinal)
                || !seed.Policy.StableIdentity.Equals(
                    capturedContext.Policy.StableIdentity, StringComparison.Ordinal)
                || seed.Binding != capturedContext.Binding
                || !string.Equals(
                    seed.IncompleteReason,
                    capturedContext.IncompleteReason,
                    StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "A preparation-issued seed diverged from the exact captured common context.");
            }
        }
    }

    /// <summary>
    /// Returns the only seed and requires its candidate ID to be "compatibility"; zero seeds or two
    /// seeds throw.
    /// </summary>
    private static SchematicPlanCompositionSeed AssertSingleCompatibilitySeed(
        SchematicPlanCompositionRequest compositionRequest)
    {
        if (compositionRequest.Seeds.Count != 1
            || !compositionRequest.Seeds[0].IntentCandidateId.Equals(
                "compatibility", StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "A null or explicitly empty preparation must issue exactly one compatibility seed.");
        }

        return compositionRequest.Seeds[0];
    }

    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 encoding of the payload.
    /// </summary>
    private static string Hash(string payload)
    {
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(payload)));
    }
}
