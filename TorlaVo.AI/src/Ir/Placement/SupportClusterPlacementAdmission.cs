/*
 * Admits a support-cluster placement plan by running a fixed sequence of checks and then turning
 * the plan into a sealed design change set. Admit first checks that the input is complete, that
 * the current root's revision hash is proven by its history, and that the compiler sources match
 * that root. It then reads the supplied plan bytes, checks the affected parts and creation
 * bindings, and reissues the plan from the same inputs, requiring byte-identical output. Only then
 * does it build an ApplyPlacementPlan operation, preflight it through a one-entry executor
 * registry, and pass the result through ValidateModel. Expected refusals become Indeterminate or
 * Invalid results carrying string issue codes instead of escaping as exceptions.
 */
using TorlaVo.AI.Ir;
using TorlaVo.Core.Design;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Changes;
using TorlaVo.Core.Design.Constraints;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Logical;
using TorlaVo.Core.Design.Physical;
using TorlaVo.Core.Design.Serialization;
using TorlaVo.Core.Design.Validation;
using System.Text.Json;

namespace TorlaVo.AI.Ir.Placement;

/// <summary>
/// Deterministically validates exact plan bytes, replays the plan against the current root,
/// and constructs a typed placement admission.
/// </summary>
internal static class SupportClusterPlacementAdmission
{
    /// <summary>
    /// Admit reports these codes in its Indeterminate results. Each names the check that refused,
    /// and one of them is always present, including when codes from the reader or the issuer are
    /// forwarded alongside it.
    /// </summary>
    internal const string IssueInputInvalid = "placement-admission-input-invalid";
    internal const string IssueCurrentRevisionInvalid = "placement-admission-current-revision-invalid";
    internal const string IssueCurrentSourceMismatch = "placement-admission-current-source-mismatch";
    internal const string IssuePlanReadInvalid = "placement-admission-plan-read-invalid";
    internal const string IssuePlanReplayMismatch = "placement-admission-plan-replay-mismatch";
    internal const string IssueAffectedPartCensusMismatch = "placement-admission-affected-part-census-mismatch";
    internal const string IssueCreationBindingInvalid = "placement-admission-creation-binding-invalid";
    internal const string IssueChangeSetInvalid = "placement-admission-change-set-invalid";
    /// <summary>
    /// Codes containing "model-" come only from ValidateModel. That path can also return
    /// IssueCurrentRevisionInvalid.
    /// </summary>
    internal const string IssueModelInvalid = "placement-admission-model-invalid";
    internal const string IssueModelPlanInvalid = "placement-admission-model-plan-invalid";
    internal const string IssueModelInputInvalid = "placement-admission-model-input-invalid";
    internal const string IssueModelBindingInvalid = "placement-admission-model-binding-invalid";
    internal const string IssueModelChangeSetInvalid = "placement-admission-model-change-set-invalid";

    /// <summary>
    /// Forwarded reader and issuer codes are prefixed so they stay distinct from this class's own
    /// codes. For example, a reader issue whose code prints as X is reported as
    /// "placement-admission-plan-reader:X".
    /// </summary>
    private const string ReaderIssuePrefix = "placement-admission-plan-reader:";
    private const string IssuerIssuePrefix = "placement-admission-plan-issuer:";

    /// <summary>
    /// Each check returns as soon as it fails, so the costly replay, preflight and model validation
    /// only run on inputs that already agree with the current root. Admitted is returned only after
    /// CreateAndValidateAdmission has built a model that passes ValidateModel.
    /// </summary>
    internal static SupportClusterPlacementAdmissionResult Admit(SupportClusterPlacementAdmissionInput input)
    {
        if (!HasCompleteInput(input))
        {
            return Indeterminate(IssueInputInvalid);
        }

        // The null-forgiving operators here and below depend on HasCompleteInput, which has
        // already checked CurrentRoot, CompilerInput, SearchPolicy, PlanArtifact and the creation
        // bindings for null.
        var currentRoot = input.CurrentRoot!;
        if (!CurrentRootMatchesValidatedHistory(
                currentRoot,
                input.CurrentRevisionHash,
                input.CurrentRootHistory))
        {
            return Indeterminate(IssueCurrentRevisionInvalid);
        }

        // The compiler input must hold the same logical graph and constraints as the committed
        // root, compared as canonical JSON bytes. Without this check, the replay below could
        // reproduce a plan built from sources other than the current revision.
        if (!CanonicalEquals(currentRoot.LogicalDesignGraph, input.CompilerInput!.LogicalGraph)
            || !CanonicalEquals(currentRoot.ConstraintSet, input.CompilerInput.Constraints))
        {
            return Indeterminate(IssueCurrentSourceMismatch);
        }

        SupportClusterPlacementArtifactReadResult<SupportClusterPlacementPlanArtifact> readResult;
        try
        {
            // This first read ties the exact bytes to the claimed artifact, the current revision
            // hash and the board setup id. No approved plan reference is passed yet, because that
            // reference depends on the affected parts derived from this read.
            readResult = SupportClusterPlacementArtifactReader.ReadPlan(
                input.ExactPlanBytes,
                input.PlanArtifact!,
                input.CurrentRevisionHash,
                currentRoot.PhysicalDesignPlan.BoardSetup.Id);
        }
        catch (Exception exception) when (IsExpectedRefusal(exception))
        {
            return Indeterminate(IssuePlanReadInvalid);
        }

        // The reader's issues are forwarded with the reader prefix, and IssuePlanReadInvalid is
        // appended last so the admission's own code is always present.
        if (!readResult.IsComplete)
        {
            return SupportClusterPlacementAdmissionResult.Indeterminate(
                [.. readResult.Issues.Select(issue => ReaderIssuePrefix + issue.Code.ToString())
                    .Append(IssuePlanReadInvalid)]);
        }

        var supportedPlan = readResult.RequireModel();
        var body = supportedPlan.Document.Body;
        // Single() throws unless the plan body holds exactly one planned constraint, and that
        // constraint's id must equal the requested one.
        var plannedConstraint = body.PlannedConstraints.Single();
        if (plannedConstraint.Constraint.ConstraintId != input.RequestedConstraintId)
        {
            return Indeterminate(IssuePlanReplayMismatch);
        }

        // The affected parts are the participant part ids across the planned constraints,
        // deduplicated and sorted ordinally by their string form, so the order does not depend on
        // the plan. For example, participants B, A, B give [A, B].
        var affectedParts = body.PlannedConstraints
            .SelectMany(value => value.Constraint.Participants)
            .Select(value => value.PartId)
            .Distinct()
            .OrderBy(value => value.ToString(), StringComparer.Ordinal)
            .ToArray();
        // The result creations must cover exactly these parts, one each, before any binding is
        // checked.
        if (!HasExactAffectedPartCensus(currentRoot, affectedParts, input.ResultCreations))
        {
            return Indeterminate(IssueAffectedPartCensusMismatch);
        }

        // The plan id read from the body is the one the plan binding must derive and the one the
        // reissue below is asked to use.
        if (!HasExactCreationBindings(input, currentRoot, body.PlanId))
        {
            return Indeterminate(IssueCreationBindingInvalid);
        }

        ArtifactHash sourceBoardHash;
        try
        {
            // The issuer receives the hash of the materialized board. If hashing refuses the
            // board, that is reported as a source mismatch rather than a read failure.
            sourceBoardHash = SupportClusterPlacementSearch.ComputeSourceBoardContentHash(input.CompilerInput.MaterializedBoard);
        }
        catch (Exception exception) when (IsExpectedRefusal(exception))
        {
            return Indeterminate(IssueCurrentSourceMismatch);
        }

        // The plan is reissued from the current compiler input, the requested constraint, the
        // board hash, the revision, the board setup and the claimed plan id. The supplied plan is
        // accepted only if this reissue reproduces it.
        var replayed = SupportClusterPlacementPlanIssuer.Issue(
            input.CompilerInput,
            input.RequestedConstraintId,
            sourceBoardHash,
            input.CurrentRevisionHash,
            currentRoot.PhysicalDesignPlan.BoardSetup.Id,
            body.PlanId,
            input.SearchPolicy!);
        // Issuer codes are forwarded with the issuer prefix, and IssuePlanReplayMismatch is
        // appended last.
        if (replayed.Outcome != SupportClusterPlacementPlanIssuanceOutcome.Issued)
        {
            return SupportClusterPlacementAdmissionResult.Indeterminate(
                [.. replayed.IssueCodes.Select(code => IssuerIssuePrefix + code)
                    .Append(IssuePlanReplayMismatch)]);
        }

        var replayedPlan = replayed.RequireArtifact();
        // The raw bytes and the canonical artifact reference must both match the reissue. A plan
        // that reads correctly but differs from the reissue in even one byte is refused.
        if (!input.ExactPlanBytes.Span.SequenceEqual(replayedPlan.ExactBytes.AsSpan())
            || !CanonicalEquals(input.PlanArtifact, replayedPlan.Artifact))
        {
            return Indeterminate(IssuePlanReplayMismatch);
        }

        // The approved reference carries the sorted affected part ids and the status "approved".
        // CreateAndValidateAdmission and ValidateModel both compare it against the payload's Plan.
        var approvedPlan = new PlacementPlanRef(
            body.PlanId,
            supportedPlan.Artifact,
            affectedParts,
            "approved",
            null);
        SupportClusterPlacementArtifactReadResult<SupportClusterPlacementPlanArtifact> typedReadResult;
        try
        {
            // The bytes are read a second time, now with approvedPlan as the final argument. Any
            // refusal or incomplete result at this stage is reported as
            // IssueAffectedPartCensusMismatch.
            typedReadResult = SupportClusterPlacementArtifactReader.ReadPlan(
                supportedPlan.ExactBytes.AsMemory(),
                supportedPlan.Artifact,
                input.CurrentRevisionHash,
                currentRoot.PhysicalDesignPlan.BoardSetup.Id,
                approvedPlan);
        }
        catch (Exception exception) when (IsExpectedRefusal(exception))
        {
            return Indeterminate(IssueAffectedPartCensusMismatch);
        }

        if (!typedReadResult.IsComplete)
        {
            return Indeterminate(IssueAffectedPartCensusMismatch);
        }

        SupportClusterPlacementAdmissionModel admission;
        try
        {
            // Refusals during construction, such as preflight errors, replacement-resolution
            // errors, or the InvalidOperationException thrown when the final integrity check
            // fails, are all reported as IssueChangeSetInvalid.
            admission = CreateAndValidateAdmission(input, supportedPlan, approvedPlan);
        }
        catch (Exception exception) when (IsExpectedRefusal(exception))
        {
            return Indeterminate(IssueChangeSetInvalid);
        }

        return SupportClusterPlacementAdmissionResult.Admitted(admission);
    }

    /// <summary>
    /// The key embeds the plan and part ids through interpolation, so plan P and part Q give
    /// "support-cluster-placement-result:v1:P:Q". The same key is used to check the supplied result
    /// bindings and to derive the id of an existing anchor result, so the two uses must stay in
    /// step.
    /// </summary>
    internal static CreationKey ResultCreationKey(
        DesignPlacementPlanId planId,
        DesignPartId partId)
    {
        if (!planId.IsKnown || !partId.IsKnown)
        {
            throw new ArgumentException("Placement result creation keys require known plan and part IDs.");
        }

        return new CreationKey($"support-cluster-placement-result:v1:{planId}:{partId}");
    }

    /// <summary>
    /// This entry point can be called on any model. A null model, or any expected refusal thrown
    /// during checking, is reported as IssueModelInvalid rather than as an exception.
    /// </summary>
    internal static SupportClusterPlacementAdmissionIntegrityResult ValidateModel(
        SupportClusterPlacementAdmissionModel model)
    {
        if (model is null)
        {
            return ModelInvalid(IssueModelInvalid);
        }

        try
        {
            return ValidateModelCore(model);
        }
        catch (Exception exception) when (IsExpectedRefusal(exception))
        {
            return ModelInvalid(IssueModelInvalid);
        }
    }

    /// <summary>
    /// Checks that make the remaining steps meaningless return at once with a single code. Other
    /// checks add to an ordinal set, so several distinct codes can be reported together and
    /// repeated codes collapse into one.
    /// </summary>
    private static SupportClusterPlacementAdmissionIntegrityResult ValidateModelCore(
        SupportClusterPlacementAdmissionModel model)
    {
        var issues = new HashSet<string>(StringComparer.Ordinal);
        var changeSet = model.ChangeSet;
        // The change set must be executable, hash-verified, and hold exactly one
        // ApplyPlacementPlan operation with no change-set-level preconditions. The pattern match
        // also binds the operation used below.
        if (!changeSet.IsExecutable
            || !DesignChangeSetHasher.Verify(changeSet)
            || changeSet.Operations.Count != 1
            || changeSet.Operations[0] is not ApplyPlacementPlanOperation operation
            || changeSet.Preconditions.Count != 0)
        {
            return ModelInvalid(IssueModelChangeSetInvalid);
        }

        var payload = operation.Payload;
        // The replaced plan id must equal the root's approved plan id, or both must be null when
        // no plan is approved yet.
        if (payload.ReplacedPlanId != model.CurrentRoot.PhysicalDesignPlan.ApprovedPlacementPlan?.Id)
        {
            issues.Add(IssueModelChangeSetInvalid);
        }

        if (!CurrentRootMatchesValidatedHistory(
                model.CurrentRoot,
                model.CurrentRevisionHash,
                model.CurrentRootHistory))
        {
            return ModelInvalid(IssueCurrentRevisionInvalid);
        }

        var artifactRef = model.PlanArtifact.Artifact;
        // The plan artifact must list exactly one known input hash, equal to the current revision
        // hash. The approved plan and the plan input must canonically reference the same artifact.
        if (artifactRef.InputHashes.Count != 1
            || !artifactRef.InputHashes[0].IsKnown
            || artifactRef.InputHashes[0] != model.CurrentRevisionHash.Value
            || !CanonicalEquals(artifactRef, model.ApprovedPlan.Artifact)
            || !CanonicalEquals(artifactRef, model.PlanInput.Artifact))
        {
            issues.Add(IssueModelPlanInvalid);
        }

        var expectedPlanScope = IdentityCreationScope.ForParent(
            model.CurrentRoot.PhysicalDesignPlan.BoardSetup.Id.Value);
        if (!ScopeEquals(payload.PlanCreation.CreationScope, expectedPlanScope))
        {
            issues.Add(IssueModelBindingInvalid);
        }

        // A plan or binding problem stops here, before the plan bytes are read. A replaced-plan
        // mismatch on its own lets checking continue so that further issues can be collected.
        if (issues.Contains(IssueModelPlanInvalid)
            || issues.Contains(IssueModelBindingInvalid))
        {
            return SupportClusterPlacementAdmissionIntegrityResult.Invalid(issues);
        }

        var sourceRevision = model.CurrentRevisionHash;
        var boardPlanId = model.CurrentRoot.PhysicalDesignPlan.BoardSetup.Id;
        // Unlike Admit, this path does not reissue the plan. It re-reads the stored exact bytes
        // against the artifact, the revision, the board setup and the approved plan.
        var readResult = SupportClusterPlacementArtifactReader.ReadPlan(
            model.PlanArtifact.ExactBytes.AsMemory(),
            artifactRef,
            sourceRevision,
            boardPlanId,
            model.ApprovedPlan);
        if (!readResult.IsComplete)
        {
            return ModelInvalid(IssueModelPlanInvalid);
        }

        var plan = readResult.RequireModel();
        var body = plan.Document.Body;
        // ResolveExpectedReplacements throws InvalidOperationException when the overlap is not
        // allowed. ValidateModel catches that and reports IssueModelInvalid.
        var expectedReplacements = ResolveExpectedReplacements(
            model.CurrentRoot,
            body.PlannedConstraints.Single());
        // The replaced ids are compared as sets, so their order and any repeats in the payload
        // list do not matter here.
        if (!payload.ReplacedResultObjectIds.ToHashSet().SetEquals(expectedReplacements))
        {
            issues.Add(IssueModelChangeSetInvalid);
        }

        // All three helpers run even after an earlier issue, so one result can carry input,
        // binding and change-set codes together.
        ValidateModelInput(model, payload, sourceRevision, issues);
        ValidateModelBindings(model, payload, body, boardPlanId, issues);
        ValidateModelChangeSet(
            model,
            operation,
            payload,
            body,
            sourceRevision,
            boardPlanId,
            issues);
        if (issues.Count > 0)
        {
            return SupportClusterPlacementAdmissionIntegrityResult.Invalid(issues);
        }

        return SupportClusterPlacementAdmissionIntegrityResult.Valid(plan);
    }

    /// <summary>
    /// The plan input must have exactly the shape CreateAndValidateAdmission builds. That means the
    /// fixed kind and dependency strings, an ancestor hash equal to the source revision, no source
    /// key, mapping, dependencies or extension data, and the plan artifact. The payload must also
    /// carry this input and the approved plan canonically.
    /// </summary>
    private static void ValidateModelInput(
        SupportClusterPlacementAdmissionModel model,
        ApplyPlacementPlanPayload payload,
        DesignRevisionHash sourceRevision,
        HashSet<string> issues)
    {
        var input = model.PlanInput;
        if (input.Kind != "approved-physical-plan"
            || input.DependencyKind != "ancestor-revision"
            || input.AncestorDesignRevisionHash != sourceRevision
            || input.SourceObjectKey is not null
            || input.IdentityMapping is not null
            || input.InputDependencies.Count != 0
            || input.ExtensionData.Count != 0
            || !CanonicalEquals(input.Artifact, model.PlanArtifact.Artifact)
            || !CanonicalEquals(payload.PlanInput, input)
            || !CanonicalEquals(payload.Plan, model.ApprovedPlan))
        {
            issues.Add(IssueModelInputInvalid);
        }
    }

    private static void ValidateModelBindings(
        SupportClusterPlacementAdmissionModel model,
        ApplyPlacementPlanPayload payload,
        SupportClusterPlacementPlanBody body,
        DesignBoardPlanId boardPlanId,
        HashSet<string> issues)
    {
        var inputScope = payload.PlanInputCreation.CreationScope;
        // The plan input binding must be package-scoped to the root's package. This matters
        // because inputScope is reused below as the expected scope, and without this check that
        // comparison would only confirm the binding against itself.
        if (inputScope.Kind != "package"
            || inputScope.PackageId != model.CurrentRoot.PackageId)
        {
            issues.Add(IssueModelBindingInvalid);
            return;
        }

        var packageId = model.CurrentRoot.PackageId;
        var planScope = IdentityCreationScope.ForParent(boardPlanId.Value);
        if (!BindingMatches(
                payload.PlanCreation,
                packageId,
                "placement-plan",
                planScope,
                body.PlanId.Value)
            || !BindingMatches(
                payload.PlanInputCreation,
                packageId,
                "authoritative-input",
                inputScope,
                model.PlanInput.Id.Value))
        {
            issues.Add(IssueModelBindingInvalid);
        }

        // The part census is recomputed from the plan body in the same deterministic way Admit
        // computes it, rather than taken from ApprovedPlan.
        var expectedParts = body.PlannedConstraints
            .SelectMany(planned => planned.Constraint.Participants)
            .Select(participant => participant.PartId)
            .Distinct()
            .OrderBy(partId => partId.ToString(), StringComparer.Ordinal)
            .ToArray();
        var supplied = model.ResultCreations.ToArray();
        // There must be at least one part and exactly one non-null result per part, with no
        // repeated part, the exact expected part set, and distinct derived ids. For example,
        // expected parts [A, B] with results for A and A fail the distinct-part check.
        if (expectedParts.Length == 0
            || supplied.Length != expectedParts.Length
            || supplied.Any(result => result is null)
            || supplied.Select(result => result.PartId).Distinct().Count() != supplied.Length
            || !supplied.Select(result => result.PartId).ToHashSet().SetEquals(expectedParts)
            || supplied.Select(result => result.Creation.ExpectedDerivedId).Distinct().Count() != supplied.Length)
        {
            issues.Add(IssueModelBindingInvalid);
            return;
        }

        foreach (var binding in supplied)
        {
            // Each result binding must be of kind "placement" under the board-setup parent scope,
            // must rederive its own claimed id, and must use the key ResultCreationKey gives for
            // its part.
            if (!BindingMatches(
                    binding.Creation,
                    packageId,
                    "placement",
                    planScope,
                    binding.Creation.ExpectedDerivedId)
                || binding.Creation.CreationKey != ResultCreationKey(body.PlanId, binding.PartId))
            {
                issues.Add(IssueModelBindingInvalid);
            }
        }

        // The result bindings must equal the payload's bindings as a multiset of canonical JSON
        // strings, regardless of order.
        if (!CanonicalSetEquals(
                supplied.Select(result => result.Creation),
                payload.ResultObjectBindings))
        {
            issues.Add(IssueModelBindingInvalid);
        }

        // Registry validation runs only when every structural binding check has passed.
        if (issues.Contains(IssueModelBindingInvalid))
        {
            return;
        }

        try
        {
            // The plan, plan input and result bindings are each validated for creation against the
            // package and the root's identity registry. Any expected refusal here adds a binding
            // issue.
            foreach (var binding in new[] { payload.PlanCreation, payload.PlanInputCreation }
                .Concat(supplied.Select(result => result.Creation))
                .ToArray())
            {
                binding.ValidateForCreation(packageId, model.CurrentRoot.IdentityRegistry);
            }
        }
        catch (Exception exception) when (IsExpectedRefusal(exception))
        {
            issues.Add(IssueModelBindingInvalid);
        }
    }

    /// <summary>
    /// The target list is rebuilt in the same order of sources CreateAndValidateAdmission uses and
    /// compared as a set. This method also checks the base revision, the payload echoes and derived
    /// ids, the physical hash, that the declared impact equals the targets and is otherwise empty,
    /// and that there is a single physical-hash-equals precondition.
    /// </summary>
    private static void ValidateModelChangeSet(
        SupportClusterPlacementAdmissionModel model,
        ApplyPlacementPlanOperation operation,
        ApplyPlacementPlanPayload payload,
        SupportClusterPlacementPlanBody body,
        DesignRevisionHash sourceRevision,
        DesignBoardPlanId boardPlanId,
        HashSet<string> issues)
    {
        // The targets are the affected parts, the result ids, the board setup, the plan, the plan
        // input, the replaced plan if any, and the replaced results, deduplicated. When no plan is
        // approved yet, the last two sources add nothing.
        var expectedTargets = model.ApprovedPlan.AffectedPartIds.Select(partId => partId.Value)
            .Concat(model.ResultCreations.Select(result => result.Creation.ExpectedDerivedId))
            .Append(boardPlanId.Value)
            .Append(body.PlanId.Value)
            .Append(model.PlanInput.Id.Value)
            .Concat(payload.ReplacedPlanId is { } replaced ? [replaced.Value] : Array.Empty<StableDesignId>())
            .Concat(payload.ReplacedResultObjectIds.Select(value => value.Value))
            .Distinct()
            .ToArray();
        if (model.ApprovedPlan.Id != body.PlanId
            || model.ChangeSet.BaseRevisionHash != sourceRevision
            || !CanonicalEquals(payload.Plan, model.ApprovedPlan)
            || !CanonicalEquals(payload.PlanInput, model.PlanInput)
            || payload.PlanCreation.ExpectedDerivedId != body.PlanId.Value
            || payload.PlanInputCreation.ExpectedDerivedId != model.PlanInput.Id.Value
            || payload.BasePhysicalHash != new StateHash(
                CanonicalDesignJson.ComputeHash(model.CurrentRoot.PhysicalDesignPlan))
            || !operation.TargetIds.ToHashSet().SetEquals(expectedTargets)
            || !model.ChangeSet.DeclaredImpactSet.DesignObjectIds.ToHashSet().SetEquals(operation.TargetIds)
            || model.ChangeSet.DeclaredImpactSet.ArtifactKinds.Count != 0
            || model.ChangeSet.DeclaredImpactSet.DomainArtifactRefIds.Count != 0
            || model.ChangeSet.DeclaredImpactSet.PolicySelectors.Count != 0
            || operation.Preconditions.Count != 1
            || operation.Preconditions[0].Kind != "physical-hash-equals"
            || operation.Preconditions[0].StateHash != payload.BasePhysicalHash)
        {
            issues.Add(IssueModelChangeSetInvalid);
        }
    }

    /// <summary>
    /// After the field and scope checks, the stable id is rederived from the given package, the
    /// kind, the scope and the creation key. It must equal ExpectedDerivedId, so a binding whose
    /// key does not produce its claimed id fails.
    /// </summary>
    private static bool BindingMatches(
        CreationBinding binding,
        PackageId packageId,
        string expectedKind,
        IdentityCreationScope expectedScope,
        StableDesignId expectedId)
    {
        if (binding.Kind != expectedKind
            || binding.ExpectedDerivedId != expectedId
            || binding.ExtensionData.Count != 0
            || binding.CreationScope.ExtensionData.Count != 0
            || !ScopeEquals(binding.CreationScope, expectedScope))
        {
            return false;
        }

        // A scope of kind "package" maps to a package identity scope, and any other kind maps to a
        // parent scope. Because ScopeEquals already matched the expected scope, the defaulted
        // values come from that expectation.
        var scope = binding.CreationScope.Kind == "package"
            ? IdentityScope.ForPackage(binding.CreationScope.PackageId.GetValueOrDefault())
            : IdentityScope.ForParent(binding.CreationScope.ParentId.GetValueOrDefault());
        return StableIdDerivation.Derive(packageId, binding.Kind, scope, binding.CreationKey) == binding.ExpectedDerivedId;
    }

    /// <summary>
    /// Both sides are compared as sorted lists of canonical JSON strings, so duplicates count: [x,
    /// x] does not equal [x].
    /// </summary>
    private static bool CanonicalSetEquals<T>(
        IEnumerable<T> left,
        IEnumerable<T> right) where T : class
    {
        return left.Select(CanonicalDesignJson.Serialize)
            .OrderBy(value => value, StringComparer.Ordinal)
            .SequenceEqual(
                right.Select(CanonicalDesignJson.Serialize)
                    .OrderBy(value => value, StringComparer.Ordinal),
                StringComparer.Ordinal);
    }

    private static SupportClusterPlacementAdmissionIntegrityResult ModelInvalid(
        params string[] issueCodes)
    {
        return SupportClusterPlacementAdmissionIntegrityResult.Invalid(issueCodes);
    }

    /// <summary>
    /// This method builds the plan input, payload, operation and sealed change set, then preflights
    /// them through a registry with a resolver that fixes the expected creations and replacements.
    /// It then runs ValidateModel on the result and throws if that fails, so a built model never
    /// disagrees with the integrity checks.
    /// </summary>
    private static SupportClusterPlacementAdmissionModel CreateAndValidateAdmission(
        SupportClusterPlacementAdmissionInput input,
        SupportClusterPlacementPlanArtifact planArtifact,
        PlacementPlanRef approvedPlan)
    {
        var currentRoot = input.CurrentRoot!;
        var planInput = new AuthoritativeDesignInput(
            new DesignAuthoritativeInputId(input.PlanInputCreation!.ExpectedDerivedId),
            "approved-physical-plan",
            "ancestor-revision",
            planArtifact.Artifact,
            ancestorDesignRevisionHash: input.CurrentRevisionHash);
        var basePhysicalHash = new StateHash(CanonicalDesignJson.ComputeHash(currentRoot.PhysicalDesignPlan));
        // The result bindings are sorted by part id string, so the payload is the same whatever
        // order the caller supplied them in.
        var resultBindings = input.ResultCreations
            .OrderBy(value => value.PartId.ToString(), StringComparer.Ordinal)
            .Select(value => value.Creation)
            .ToArray();
        var plannedConstraint = planArtifact.Document.Body.PlannedConstraints.Single();
        // This call throws when the current approved plan's results overlap the participants in a
        // way that is not allowed. Admit reports that as IssueChangeSetInvalid.
        var targets = ResolveExpectedReplacements(
            currentRoot,
            plannedConstraint);
        var payload = new ApplyPlacementPlanPayload(
            approvedPlan,
            planInput,
            basePhysicalHash,
            input.PlanCreation!,
            input.PlanInputCreation!,
            resultBindings,
            currentRoot.PhysicalDesignPlan.ApprovedPlacementPlan?.Id,
            targets);
        // A single catalog entry supplies the kind, version, schema id and executor id to both the
        // operation and the registry, so the two agree.
        var entry = OperationCatalogV1.GetRequired("ApplyPlacementPlan");
        // This list must match ValidateModelChangeSet's recomputation as a set, so any source
        // added here must be added there too.
        var targetIds = approvedPlan.AffectedPartIds.Select(partId => partId.Value)
            .Concat(resultBindings.Select(value => value.ExpectedDerivedId))
            .Append(currentRoot.PhysicalDesignPlan.BoardSetup.Id.Value)
            .Append(approvedPlan.Id.Value)
            .Append(planInput.Id.Value)
            .Concat(payload.ReplacedPlanId is { } replaced ? [replaced.Value] : Array.Empty<StableDesignId>())
            .Concat(payload.ReplacedResultObjectIds.Select(value => value.Value))
            .Distinct()
            .ToArray();
        var operation = new ApplyPlacementPlanOperation(
            input.OperationId,
            entry.OperationKind,
            entry.OperationVersion,
            targetIds,
            entry.PayloadSchemaId,
            entry.ExecutorId,
            payload,
            [
                new DesignPrecondition(
                    "physical-hash-equals",
                    StateHash: basePhysicalHash)
            ]);
        // The only precondition sits on the operation. The change set carries none, which
        // ValidateModelCore requires, and Seal() runs after all parts are in place.
        var changeSet = new DesignChangeSet(
                "torlavo.design.change-set",
                "v1",
                input.ChangeSetId,
                input.CurrentRevisionHash,
                [operation],
                new DesignImpactSet(operation.TargetIds),
                Array.Empty<DesignPrecondition>(),
                input.IdempotencyKey)
            .Seal();
        // The registry knows only this one operation, so preflight cannot dispatch to any other
        // executor.
        var registry = new DesignOperationExecutorRegistry(
        [
            new DesignOperationExecutorRegistration(
                entry.OperationKind,
                entry.OperationVersion,
                entry.PayloadSchemaId,
                entry.ExecutorId)
        ]);
        // Preflight runs against the current root. The resolver answers with exactly the plan,
        // plan input and result bindings as creations, and the resolved anchor result ids as
        // replacements.
        registry.ValidateCompletePreflight(
            changeSet,
            currentRoot,
            new ExactCreationResolver(
                [input.PlanCreation!, input.PlanInputCreation!, .. resultBindings],
                payload.ReplacedResultObjectIds));
        var admission = new SupportClusterPlacementAdmissionModel(
            currentRoot,
            input.CurrentRevisionHash,
            input.CurrentRootHistory,
            planArtifact,
            approvedPlan,
            planInput,
            input.ResultCreations,
            changeSet);
        // A failed integrity check throws InvalidOperationException with the joined codes, which
        // Admit's handler turns into IssueChangeSetInvalid.
        var validation = ValidateModel(admission);
        if (!validation.IsValid)
        {
            throw new InvalidOperationException(
                "Constructed placement admission failed integrity validation: " + string.Join(';', validation.IssueCodes));
        }

        return admission;
    }
    /// <summary>
    /// Every reference the later steps dereference is checked for null, and every id must be known.
    /// The idempotency key must be non-blank and carry no leading or trailing whitespace, so " k"
    /// fails while "k" passes.
    /// </summary>
    private static bool HasCompleteInput(SupportClusterPlacementAdmissionInput input)
    {
        return input is not null
            && input.CurrentRoot is not null
            && input.CurrentRevisionHash.IsKnown
            && input.CurrentRootHistory is not null
            && input.CurrentRootHistory.All(root => root is not null)
            && input.CompilerInput is not null
            && input.CompilerInput.LogicalGraph is not null
            && input.CompilerInput.Constraints is not null
            && input.CompilerInput.MaterializedBoard is not null
            && input.CompilerInput.Relationships is not null
            && input.CompilerInput.Crosswalk is not null
            && input.RequestedConstraintId.IsKnown
            && input.SearchPolicy is not null
            && !input.ExactPlanBytes.IsEmpty
            && input.PlanArtifact is not null
            && input.PlanCreation is not null
            && input.PlanInputCreation is not null
            && input.ResultCreations is not null
            && input.ResultCreations.All(value => value is not null && value.Creation is not null)
            && input.OperationId.IsKnown
            && input.ChangeSetId.IsKnown
            && !string.IsNullOrWhiteSpace(input.IdempotencyKey)
            && string.Equals(input.IdempotencyKey, input.IdempotencyKey.Trim(), StringComparison.Ordinal);
    }

    /// <summary>
    /// When no plan is approved, or no current placement belongs to a participant, nothing is
    /// replaced. Otherwise the only placement that may overlap is the anchor part's, and it must be
    /// unlocked, on the planned side, orthogonal, listed in the current plan, and carry the id
    /// derived from that plan. That id is returned.
    /// </summary>
    private static DesignPlacementId[] ResolveExpectedReplacements(
        DesignRevisionRoot root,
        SupportClusterPlannedConstraint planned)
    {
        var approvedPlan = root.PhysicalDesignPlan.ApprovedPlacementPlan;
        if (approvedPlan is null)
        {
            return [];
        }

        // The overlap is found through the participants' part ids, so a placement for any
        // participant counts, not only one for the anchor.
        var participants = planned.Constraint.Participants.Select(value => value.PartId).ToHashSet();
        var affectedResults = root.PhysicalDesignPlan.Placements
            .Where(value => participants.Contains(value.PartId))
            .ToArray();
        if (affectedResults.Length == 0)
        {
            return [];
        }

        if (affectedResults.Length != 1
            || affectedResults[0].PartId != planned.Constraint.AnchorPartId
            || affectedResults[0].IsLocked != false
            || !string.Equals(affectedResults[0].Side, planned.Constraint.Side, StringComparison.Ordinal)
            || !string.Equals(affectedResults[0].Orientation, "orthogonal", StringComparison.Ordinal)
            || !approvedPlan.AffectedPartIds.Contains(planned.Constraint.AnchorPartId))
        {
            throw new InvalidOperationException(
                "Incremental support-cluster placement may replace only the current plan's one unlocked exact anchor result.");
        }

        var creationScope = IdentityCreationScope.ForParent(root.PhysicalDesignPlan.BoardSetup.Id.Value);
        // The anchor's expected id is derived with the current approved plan's id, which proves
        // the existing result was created by that plan.
        var expectedResultId = DesignPlacementId.Derive(
            root.PackageId,
            creationScope,
            ResultCreationKey(approvedPlan.Id, planned.Constraint.AnchorPartId));
        if (affectedResults[0].Id != expectedResultId)
        {
            throw new InvalidOperationException(
                "The overlapping anchor result is not owned by the current approved placement plan.");
        }

        return [expectedResultId];
    }

    /// <summary>
    /// Revision 1 must have an empty history and a directly verified hash. For revision n of 2 or
    /// more, the history must hold n - 1 roots, with the last treated as the immediate predecessor.
    /// For example, revision 3 with history [h0, h1] verifies h1 as the predecessor with [h0] as
    /// ancestors. A revision below 1 fails.
    /// </summary>
    private static bool CurrentRootMatchesValidatedHistory(
        DesignRevisionRoot root,
        DesignRevisionHash expectedHash,
        IReadOnlyList<DesignRevisionRoot> history)
    {
        try
        {
            if (root.Revision == 1)
            {
                return history.Count == 0
                    && DesignRevisionHasher.Verify(root, expectedHash);
            }

            if (root.Revision < 2
                || history.Count != root.Revision - 1)
            {
                return false;
            }

            var current = history[^1];
            var ancestors = history.Take(history.Count - 1).ToArray();
            return DesignRevisionHasher.VerifySuccessor(
                current,
                root,
                expectedHash,
                ancestors);
        }
        catch (Exception exception) when (IsExpectedRefusal(exception))
        {
            return false;
        }
    }

    /// <summary>
    /// Each affected part must exist in the root's logical graph. Each part must have exactly one
    /// result creation, and all derived ids must be distinct.
    /// </summary>
    private static bool HasExactAffectedPartCensus(
        DesignRevisionRoot root,
        DesignPartId[] affectedParts,
        IReadOnlyList<SupportClusterPlacementResultCreation> resultCreations)
    {
        var committedParts = root.LogicalDesignGraph.Parts.Select(value => value.Id).ToHashSet();
        if (affectedParts.Length == 0
            || !affectedParts.ToHashSet().IsSubsetOf(committedParts)
            || resultCreations.Count != affectedParts.Length
            || resultCreations.Select(value => value.PartId).Distinct().Count() != resultCreations.Count
            || !resultCreations.Select(value => value.PartId).ToHashSet().SetEquals(affectedParts)
            || resultCreations.Select(value => value.Creation.ExpectedDerivedId).Distinct().Count() != resultCreations.Count)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// The plan binding must be parent-scoped to the board setup, of kind "placement-plan", and
    /// derive the plan id. The plan input binding must be package-scoped and of kind
    /// "authoritative-input". Each result binding must be a parent-scoped "placement" keyed by
    /// ResultCreationKey. Every binding must also pass registry validation, and refusals return
    /// false.
    /// </summary>
    private static bool HasExactCreationBindings(
        SupportClusterPlacementAdmissionInput input,
        DesignRevisionRoot root,
        DesignPlacementPlanId planId)
    {
        try
        {
            var packageScope = IdentityCreationScope.ForPackage(root.PackageId);
            var parentScope = IdentityCreationScope.ForParent(root.PhysicalDesignPlan.BoardSetup.Id.Value);
            if (!ScopeEquals(input.PlanCreation!.CreationScope, parentScope)
                || !ScopeEquals(input.PlanInputCreation!.CreationScope, packageScope)
                || input.PlanCreation.Kind != "placement-plan"
                || input.PlanCreation.ExpectedDerivedId != planId.Value
                || input.PlanInputCreation.Kind != "authoritative-input"
                || input.PlanCreation.ExtensionData.Count != 0
                || input.PlanInputCreation.ExtensionData.Count != 0)
            {
                return false;
            }

            input.PlanCreation.ValidateForCreation(root.PackageId, root.IdentityRegistry);
            input.PlanInputCreation.ValidateForCreation(root.PackageId, root.IdentityRegistry);
            foreach (var result in input.ResultCreations)
            {
                if (result.Creation!.Kind != "placement"
                    || !ScopeEquals(result.Creation.CreationScope, parentScope)
                    || result.Creation.CreationKey != ResultCreationKey(planId, result.PartId)
                    || result.Creation.ExtensionData.Count != 0)
                {
                    return false;
                }

                result.Creation.ValidateForCreation(root.PackageId, root.IdentityRegistry);
            }

            return true;
        }
        catch (Exception exception) when (IsExpectedRefusal(exception))
        {
            return false;
        }
    }

    /// <summary>
    /// The kind is compared ordinally, and both optional ids are compared too. Extension data is
    /// ignored here and checked separately by callers.
    /// </summary>
    private static bool ScopeEquals(IdentityCreationScope left, IdentityCreationScope right)
    {
        return string.Equals(left.Kind, right.Kind, StringComparison.Ordinal)
            && left.PackageId == right.PackageId && left.ParentId == right.ParentId;
    }

    /// <summary>
    /// Values are compared by their canonical JSON bytes. A serialization refusal yields false
    /// instead of an exception.
    /// </summary>
    private static bool CanonicalEquals<T>(T left, T right) where T : class
    {
        try
        {
            return CanonicalDesignJson.SerializeToUtf8Bytes(left)
                .AsSpan()
                .SequenceEqual(CanonicalDesignJson.SerializeToUtf8Bytes(right));
        }
        catch (Exception exception) when (IsExpectedRefusal(exception))
        {
            return false;
        }
    }

    /// <summary>
    /// Only these exception types are turned into issue codes, and anything else propagates to the
    /// caller. ArgumentNullException is included because it derives from ArgumentException.
    /// </summary>
    private static bool IsExpectedRefusal(Exception exception)
    {
        return exception is ArgumentException
            or InvalidOperationException
            or FormatException
            or OverflowException
            or JsonException
            or NotSupportedException;
    }

    private static SupportClusterPlacementAdmissionResult Indeterminate(
        params string[] issueCodes)
    {
        return SupportClusterPlacementAdmissionResult.Indeterminate(issueCodes);
    }

    /// <summary>
    /// The resolver answers preflight with fixed lists, checking only that the operation and root
    /// are not null.
    /// </summary>
    private sealed class ExactCreationResolver :
        IDesignOperationCreationResolver,
        IDesignOperationReplacementResolver
    {
        private readonly IReadOnlyList<CreationBinding> _creations;
        private readonly IReadOnlyList<StableDesignId> _replacements;

        internal ExactCreationResolver(
            IReadOnlyList<CreationBinding> creations,
            IReadOnlyList<DesignPlacementId> replacements)
        {
            ArgumentNullException.ThrowIfNull(creations);
            ArgumentNullException.ThrowIfNull(replacements);
            // Both lists are copied into read-only arrays, so later changes to the caller's
            // collections cannot alter what preflight sees.
            _creations = Array.AsReadOnly(creations.ToArray());
            _replacements = Array.AsReadOnly(
                replacements.Select(value => value.Value).ToArray());
        }

        public IReadOnlyList<CreationBinding> ResolveCompleteExpectedCreations(
            DesignOperation operation,
            DesignRevisionRoot currentRoot)
        {
            ArgumentNullException.ThrowIfNull(operation);
            ArgumentNullException.ThrowIfNull(currentRoot);
            return _creations;
        }

        public IReadOnlyList<StableDesignId> ResolveCompleteExpectedReplacements(
            DesignOperation operation,
            DesignRevisionRoot currentRoot)
        {
            ArgumentNullException.ThrowIfNull(operation);
            ArgumentNullException.ThrowIfNull(currentRoot);
            return _replacements;
        }
    }
}
