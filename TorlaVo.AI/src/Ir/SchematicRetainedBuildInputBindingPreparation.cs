/*
 * Binds one retained plan-composition attempt to the compiler preparation that issued its
 * composition request. It captures references, stable identities and a private plan clone so that
 * later calls can detect drift. TryCreate runs a fixed series of gates and returns a rejected
 * result at the first failing one. Only when every gate passes does it call the constructor, which
 * snapshots values and folds them into one hash identity. IssueRequest and TryCreateOwnedInputs
 * both call TryValidateSource first, which repeats the reference and identity comparisons against
 * the captured sources. Owned inputs receive a fresh plan clone on each call.
 */
using System.Collections.Immutable;
using TorlaVo.AI.Ir.Layout;

namespace TorlaVo.AI.Ir;

/// <summary>
/// Prepares a later immutable build input from one already-retained attempt.
/// This is deliberately not a build boundary: it produces no project tree,
/// checker, backend, packager, or complete-build report.
/// </summary>
internal sealed class SchematicRetainedBuildInputBindingPreparation
{
    /// <summary>
    /// Written first into the identity hash, so changing this string changes every StableIdentity
    /// the class produces, even when all other inputs are equal.
    /// </summary>
    internal const string BindingPolicyIdentity =
        "schematic-retained-build-input-binding/v1";

    /// <summary>
    /// Prefix handed to StableIdentityHash.Create for the binding identity; the request class uses
    /// its own distinct prefix.
    /// </summary>
    private const string IdentityPrefix =
        "schematic-retained-build-input-binding-sha256/v1:";

    /// <summary>
    /// The source references are kept so TryValidateSource can compare by reference, which catches
    /// a replaced object even when its identity string happens to match.
    /// </summary>
    private readonly SchematicCompilerPreparation _sourcePreparation;
    private readonly SchematicPlanCompositionAttempt _sourceAttempt;
    private readonly SchematicLayoutPlan _sourcePlan;
    /// <summary>
    /// Clone of the retained plan taken at binding. TryCreateOwnedInputs hands out a further clone
    /// rather than this instance, and TryValidateSource recomputes its semantic signature against
    /// PlanSemanticSignature.
    /// </summary>
    private readonly SchematicLayoutPlan _ownedPlan;
    /// <summary>
    /// Identity of the runtime's intent at binding time, or null when the runtime created none;
    /// TryValidateSource recomputes it and requires an ordinal match, null included.
    /// </summary>
    private readonly string? _runtimeIntentIdentity;

    private SchematicRetainedBuildInputBindingPreparation(
        SchematicCompilerPreparation preparation,
        SchematicPlanCompositionAttempt retainedAttempt,
        SchematicRetainedBuildAuthorityBindings authorityBindings)
    {
        _sourcePreparation = preparation;
        _sourceAttempt = retainedAttempt;
        // TryCreate has already required a retained attempt with a non-null semantic signature
        // before this constructor can run.
        _sourcePlan = retainedAttempt.BuildResult.RequirePlan();
        _ownedPlan = SchematicRetainedBuildPlanCloner.Clone(_sourcePlan);
        Runtime = preparation.Runtime;
        Design = preparation.Design;
        // Null when the attempt request carried no planning intent; the hash then writes a null
        // entry in Intent's slot.
        Intent = retainedAttempt.AttemptRequest.PlanningIntent is null
            ? null
            : new ReconciledIntentSnapshot(retainedAttempt.AttemptRequest.PlanningIntent.Value);
        _runtimeIntentIdentity = Runtime.CreateIntent() is { } runtimeIntent
            ? new ReconciledIntentSnapshot(runtimeIntent).StableIdentity
            : null;
        TextProfile = preparation.CapturedTextPolicy;
        PageSelection = Runtime.PageSelection;
        ProjectName = preparation.ProjectName;
        InitializedSchematicPayload = preparation.InitializedSchematicPayload;
        InitializedSchematicSha256 = preparation.InitializedSchematicSha256;
        RootSheetUuid = preparation.RootSheetUuid;
        Warnings = preparation.Warnings.ToImmutableArray();
        Assets = preparation.PreparedAssets
            .Select(asset => new SchematicRetainedBuildAssetBinding(asset))
            .ToImmutableArray();
        AuthorityBindings = authorityBindings;
        RuntimeIdentity = Runtime.StableIdentity;
        CompositionRequestIdentity = preparation.CompositionRequest.StableIdentity;
        AttemptRequestIdentity = retainedAttempt.AttemptRequest.StableIdentity;
        RetainedEvaluationIdentity = retainedAttempt.Evaluation.EvaluationPolicy.StableIdentity;
        DesignRevisionIdentity = retainedAttempt.AttemptRequest.DesignRevisionIdentity;
        PlannerPolicyIdentity = retainedAttempt.AttemptRequest.PlannerPolicyIdentity;
        GeneratorPolicyIdentity = retainedAttempt.AttemptRequest.GeneratorPolicyIdentity;
        ComposerPolicyIdentity = retainedAttempt.AttemptRequest.ComposerPolicyIdentity;
        CandidateId = retainedAttempt.Candidate.CandidateId;
        // The null-forgiving operator relies on TryCreate rejecting attempts whose
        // PlanSemanticSignature is null.
        PlanSemanticSignature = retainedAttempt.PlanSemanticSignature!;
        PostprocessContextIdentity = retainedAttempt.PostprocessContext.StableIdentity;
        AssetSnapshotIdentity = retainedAttempt.PostprocessContext.Assets.StableIdentity;
        GeometryProfileIdentity = preparation.CompositionRequest.GeometryProfileIdentity;
        // The order of writes is part of the identity. Each collection is preceded by its length,
        // so for example Warnings ["x"] writes 1 then "x", keeping a warning from being read as
        // the start of the asset list.
        StableIdentity = StableIdentityHash.Create(
            IdentityPrefix,
            writer =>
            {
                writer.Add(BindingPolicyIdentity);
                writer.Add(Design.StableIdentity);
                writer.Add(Intent?.StableIdentity);
                writer.Add(TextProfile.StableIdentity);
                writer.Add(PageSelection.StableIdentity);
                writer.Add(ProjectName);
                writer.Add(InitializedSchematicSha256);
                // The "D" format writes the hyphenated 32-digit form, so the same Guid always
                // hashes to the same text.
                writer.Add(RootSheetUuid.ToString("D"));
                writer.Add(RuntimeIdentity);
                writer.Add(CompositionRequestIdentity);
                writer.Add(AttemptRequestIdentity);
                writer.Add(RetainedEvaluationIdentity);
                writer.Add(DesignRevisionIdentity);
                writer.Add(PlannerPolicyIdentity);
                writer.Add(GeneratorPolicyIdentity);
                writer.Add(ComposerPolicyIdentity);
                writer.Add(CandidateId);
                writer.Add(PlanSemanticSignature);
                writer.Add(PostprocessContextIdentity);
                writer.Add(AssetSnapshotIdentity);
                writer.Add(GeometryProfileIdentity);
                writer.Add(AuthorityBindings.StableIdentity);
                writer.Add(Warnings.Length);
                foreach (string warning in Warnings)
                {
                    writer.Add(warning);
                }

                writer.Add(Assets.Length);
                foreach (SchematicRetainedBuildAssetBinding asset in Assets)
                {
                    writer.Add(asset.StableIdentity);
                }
            });
    }

    internal BoardDesignPostprocessSnapshot Design { get; }

    internal ReconciledIntentSnapshot? Intent { get; }

    internal SchematicTextPostprocessSnapshot TextProfile { get; }

    internal SchematicPageSelectionProfile PageSelection { get; }

    internal string ProjectName { get; }

    internal string InitializedSchematicPayload { get; }

    internal string InitializedSchematicSha256 { get; }

    internal Guid RootSheetUuid { get; }

    internal ImmutableArray<string> Warnings { get; }

    internal ImmutableArray<SchematicRetainedBuildAssetBinding> Assets { get; }

    internal SchematicCompilerBuildRuntime Runtime { get; }

    internal SchematicRetainedBuildAuthorityBindings AuthorityBindings { get; }

    internal string RuntimeIdentity { get; }

    internal string CompositionRequestIdentity { get; }

    internal string AttemptRequestIdentity { get; }

    internal string RetainedEvaluationIdentity { get; }

    internal string DesignRevisionIdentity { get; }

    internal string PlannerPolicyIdentity { get; }

    internal string GeneratorPolicyIdentity { get; }

    internal string ComposerPolicyIdentity { get; }

    internal string CandidateId { get; }

    internal string PlanSemanticSignature { get; }

    internal string PostprocessContextIdentity { get; }

    internal string AssetSnapshotIdentity { get; }

    internal string GeometryProfileIdentity { get; }

    internal string StableIdentity { get; }

    /// <summary>
    /// Convenience overload that binds with CreateUnsealed authority bindings; these must still
    /// pass the placeholder-set check below.
    /// </summary>
    internal static SchematicRetainedBuildInputBindingResult TryCreate(
        SchematicCompilerPreparation preparation,
        SchematicPlanCompositionAttempt retainedAttempt) =>
        TryCreate(preparation, retainedAttempt, SchematicRetainedBuildAuthorityBindings.CreateUnsealed());

    /// <summary>
    /// The gates run in a fixed order, and the first one that fails returns a Rejected result
    /// carrying a failure code and detail. Null arguments throw instead of returning a rejection.
    /// </summary>
    internal static SchematicRetainedBuildInputBindingResult TryCreate(
        SchematicCompilerPreparation preparation,
        SchematicPlanCompositionAttempt retainedAttempt,
        SchematicRetainedBuildAuthorityBindings authorityBindings)
    {
        ArgumentNullException.ThrowIfNull(preparation);
        ArgumentNullException.ThrowIfNull(retainedAttempt);
        ArgumentNullException.ThrowIfNull(authorityBindings);
        // When the placeholder-set check fails, the code is AuthorityMissing if Metric, Policy or
        // Evaluator is null, and AuthorityIdentityMismatch otherwise. Either way, the out identity
        // becomes the detail.
        if (!authorityBindings.IsExactWp6APlaceholderSet(out string? authorityIdentity))
        {
            return SchematicRetainedBuildInputBindingResult.Rejected(
                authorityBindings.Metric is null || authorityBindings.Policy is null ||
                authorityBindings.Evaluator is null
                    ? SchematicRetainedBuildBindingFailure.AuthorityMissing
                    : SchematicRetainedBuildBindingFailure.AuthorityIdentityMismatch,
                authorityIdentity);
        }

        // Any runtime authority other than DeterministicTest is rejected here.
        if (preparation.Runtime.Authority !=
            SchematicCompilerRuntimeAuthority.DeterministicTest)
        {
            return SchematicRetainedBuildInputBindingResult.Rejected(
                SchematicRetainedBuildBindingFailure.RuntimeNotDeterministic,
                "WP6A requires deterministic-test runtime authority and remains unsealed.");
        }

        // The comparison with true also rejects an attempt whose Evaluation is null, not only one
        // that cannot be retained.
        if (retainedAttempt.Disposition !=
                SchematicPlanCompositionAttemptDisposition.Retained ||
            retainedAttempt.Evaluation?.CanRetain != true ||
            retainedAttempt.PlanSemanticSignature is null)
        {
            return SchematicRetainedBuildInputBindingResult.Rejected(
                SchematicRetainedBuildBindingFailure.AttemptNotRetained,
                "Only one already-retained, plan-integrity-clean attempt may enter the build boundary.");
        }

        // This compares references, not identity strings, so a request that is equal but
        // separately built still counts as foreign.
        if (!ReferenceEquals(retainedAttempt.AttemptRequest.CompositionRequest,
                preparation.CompositionRequest))
        {
            return SchematicRetainedBuildInputBindingResult.Rejected(
                SchematicRetainedBuildBindingFailure.ForeignAttempt,
                "The retained attempt is not owned by the exact preparation-issued composition request.");
        }

        // Cancellation maps to Cancelled and InvalidOperationException maps to InputChanged with
        // the exception's message. Any other exception type propagates to the caller.
        try
        {
            preparation.ThrowIfInputsChanged();
        }
        catch (OperationCanceledException)
        {
            return SchematicRetainedBuildInputBindingResult.Rejected(
                SchematicRetainedBuildBindingFailure.Cancelled,
                "The bound runtime cancellation token was cancelled before finalist binding.");
        }
        catch (InvalidOperationException exception)
        {
            return SchematicRetainedBuildInputBindingResult.Rejected(
                SchematicRetainedBuildBindingFailure.InputChanged,
                exception.Message);
        }

        // Rejects a plan that was mutated after the attempt captured its semantic signature.
        if (!retainedAttempt.IsPlanSignatureCurrent)
        {
            return SchematicRetainedBuildInputBindingResult.Rejected(
                SchematicRetainedBuildBindingFailure.InputChanged,
                "The retained plan changed after its semantic identity was captured.");
        }
        SchematicPostprocessContextSnapshot context = retainedAttempt.PostprocessContext;
        // Sorted ordinally by FullLibId so it can be compared by position with the context
        // entries. For example, preparation ids "b","a" become "a","b", and the context entries
        // must then list "a","b" in that order.
        SchematicCompilerPreparedAsset[] preparationAssets = [.. preparation.PreparedAssets
            .OrderBy(asset => asset.FullLibId, StringComparer.Ordinal)];
        // Every comparison is ordinal. The asset check demands the same ids in the same order,
        // which also forces equal counts.
        if (!context.Design.StableIdentity.Equals(preparation.Design.StableIdentity, StringComparison.Ordinal) ||
            !context.Text.StableIdentity.Equals(preparation.CapturedTextPolicy.StableIdentity, StringComparison.Ordinal) ||
            !context.Document.ProjectName.Equals(preparation.ProjectName, StringComparison.Ordinal) ||
            !context.Assets.Entries.Select(entry => entry.FullLibId).SequenceEqual(
                preparationAssets.Select(asset => asset.FullLibId), StringComparer.Ordinal))
        {
            return SchematicRetainedBuildInputBindingResult.Rejected(
                SchematicRetainedBuildBindingFailure.ContextMismatch,
                "The retained attempt context diverges from the exact compiler preparation.");
        }
        // Zip pairs the entries by position; the previous check has already proved both sides hold
        // the same ids in the same order. Each pair must then agree on Resolution and on its
        // definition hash.
        if (context.Assets.Entries
            .Zip(preparationAssets)
            .Any(pair => pair.First.Resolution != pair.Second.Resolution ||
                !string.Equals(pair.First.CompilerEffectiveDefinitionSha256, pair.Second.DefinitionSha256, StringComparison.Ordinal)))
        {
            return SchematicRetainedBuildInputBindingResult.Rejected(
                SchematicRetainedBuildBindingFailure.AssetMismatch,
                "The retained attempt does not bind the preparation's exact compiler-effective assets.");
        }

        // The constructor is reached only after every gate above has passed, so it does no
        // validation of its own.
        return SchematicRetainedBuildInputBindingResult.Success(
            new SchematicRetainedBuildInputBindingPreparation(preparation,
                retainedAttempt, authorityBindings));
    }

    /// <summary>
    /// Unlike the Try methods, this throws InvalidOperationException naming the failure code and
    /// detail when revalidation fails.
    /// </summary>
    internal SchematicRetainedBuildRequest IssueRequest()
    {
        if (!TryValidateSource(out SchematicRetainedBuildBindingFailure failure,
                out string? detail))
        {
            throw new InvalidOperationException(
                $"Cannot issue retained-build request: {failure}: {detail}");
        }

        return SchematicRetainedBuildRequest.Issue(this);
    }

    /// <summary>
    /// Revalidates this binding, then creates a separately owned model copy and
    /// retained-plan copy from it. No request owner or public seal is implied.
    /// </summary>
    internal bool TryCreateOwnedInputs(
        out SchematicRetainedBuildOwnedInputs? inputs,
        out SchematicRetainedBuildBindingFailure failure,
        out string? detail)
    {
        if (!TryValidateSource(out failure, out detail))
        {
            inputs = null;
            return false;
        }

        // The design, intent and plan are rebuilt on every call: a canonical design, a new intent
        // snapshot and a new clone of _ownedPlan. The other values are passed as captured.
        inputs = new SchematicRetainedBuildOwnedInputs(
            Design.CreateCanonicalDesign(),
            Intent is null
                ? null
                : new ReconciledIntentSnapshot(Intent.Value).Value,
            TextProfile,
            PageSelection,
            ProjectName,
            InitializedSchematicPayload,
            InitializedSchematicSha256,
            RootSheetUuid,
            Warnings,
            Assets,
            Runtime,
            GeometryProfileIdentity,
            SchematicRetainedBuildPlanCloner.Clone(_ownedPlan));
        return true;
    }

    /// <summary>
    /// Revalidates the exact preparation, attempt, retained plan, intent, and
    /// authority bindings captured when this binding was created.
    /// </summary>
    internal bool TryValidateSource(
        out SchematicRetainedBuildBindingFailure failure,
        out string? detail)
    {
        // Uses the same exception-to-failure mapping as TryCreate; exception types other than
        // these two propagate.
        try
        {
            _sourcePreparation.ThrowIfInputsChanged();
        }
        catch (OperationCanceledException)
        {
            failure = SchematicRetainedBuildBindingFailure.Cancelled;
            detail = "The bound runtime cancellation token was cancelled.";
            return false;
        }
        catch (InvalidOperationException exception)
        {
            failure = SchematicRetainedBuildBindingFailure.InputChanged;
            detail = exception.Message;
            return false;
        }

        // Checks reference identity of the runtime, the composition request and the plan, plus the
        // recorded identity strings. The semantic signature is recomputed for both the source plan
        // and the owned clone, so a change to either one fails validation.
        if (!ReferenceEquals(_sourcePreparation.Runtime, Runtime) ||
            !Runtime.StableIdentity.Equals(RuntimeIdentity, StringComparison.Ordinal) ||
            !ReferenceEquals(_sourceAttempt.AttemptRequest.CompositionRequest,
                _sourcePreparation.CompositionRequest) ||
            !_sourcePreparation.CompositionRequest.StableIdentity.Equals(
                CompositionRequestIdentity, StringComparison.Ordinal) ||
            !_sourceAttempt.AttemptRequest.StableIdentity.Equals(
                AttemptRequestIdentity, StringComparison.Ordinal) ||
            _sourceAttempt.Disposition !=
                SchematicPlanCompositionAttemptDisposition.Retained ||
            _sourceAttempt.Evaluation?.CanRetain != true ||
            !ReferenceEquals(_sourceAttempt.BuildResult.Plan, _sourcePlan) ||
            !_sourceAttempt.IsPlanSignatureCurrent ||
            !PlanSemanticSignature.Equals(
                SchematicLayoutPlanSemanticSignature.Create(_sourcePlan),
                StringComparison.Ordinal) ||
            !PlanSemanticSignature.Equals(
                SchematicLayoutPlanSemanticSignature.Create(_ownedPlan),
                StringComparison.Ordinal))
        {
            failure = SchematicRetainedBuildBindingFailure.InputChanged;
            detail = "A retained preparation, request, runtime, attempt, or plan identity changed after binding.";
            return false;
        }

        // Builds the runtime intent again and compares its identity with the one captured at
        // binding. Null on both sides counts as a match.
        string? currentIntentIdentity = Runtime.CreateIntent() is { } currentRuntimeIntent
            ? new ReconciledIntentSnapshot(currentRuntimeIntent).StableIdentity
            : null;
        if (!string.Equals(_runtimeIntentIdentity, currentIntentIdentity,
                StringComparison.Ordinal))
        {
            failure = SchematicRetainedBuildBindingFailure.InputChanged;
            detail = "The retained runtime intent changed after binding.";
            return false;
        }

        // Rebuilds identities from the attempt's original planning intent and from the postprocess
        // context's intent, then compares them with the captured Intent and with the context
        // intent's own identity.
        string? originalIntentIdentity =
            _sourceAttempt.AttemptRequest.PlanningIntent is { } originalIntent
                ? new ReconciledIntentSnapshot(originalIntent.Value).StableIdentity
                : null;
        string? contextIntentIdentity = _sourceAttempt.PostprocessContext.Intent is { } contextIntent
            ? new ReconciledIntentSnapshot(contextIntent.Value).StableIdentity
            : null;
        if (!string.Equals(Intent?.StableIdentity, originalIntentIdentity, StringComparison.Ordinal) ||
            !string.Equals(_sourceAttempt.PostprocessContext.Intent?.StableIdentity,
                contextIntentIdentity, StringComparison.Ordinal) ||
            !_sourceAttempt.PostprocessContext.StableIdentity.Equals(
                PostprocessContextIdentity, StringComparison.Ordinal) ||
            !_sourceAttempt.PostprocessContext.Assets.StableIdentity.Equals(
                AssetSnapshotIdentity, StringComparison.Ordinal) ||
            !_sourceAttempt.Candidate.CandidateId.Equals(CandidateId, StringComparison.Ordinal) ||
            !_sourceAttempt.Evaluation.EvaluationPolicy.StableIdentity.Equals(
                RetainedEvaluationIdentity, StringComparison.Ordinal))
        {
            failure = SchematicRetainedBuildBindingFailure.InputChanged;
            detail = "Retained intent, context, asset, candidate, or evaluation evidence changed after binding.";
            return false;
        }

        // Authority is rechecked here too. A failure is reported as InputChanged rather than the
        // AuthorityMissing or AuthorityIdentityMismatch codes used by TryCreate.
        if (!AuthorityBindings.IsExactWp6APlaceholderSet(out string? authorityIdentity))
        {
            failure = SchematicRetainedBuildBindingFailure.InputChanged;
            detail = authorityIdentity;
            return false;
        }

        // Every check passed, so the failure is None and the detail is null.
        failure = SchematicRetainedBuildBindingFailure.None;
        detail = null;
        return true;
    }
}
