/*
 * Publishes an admitted support-cluster placement bundle only after proving it again from captured
 * bytes. The constructor replays the placement planner against the captured source board bytes and
 * requires an identical result. It then builds a guard over the two source files, a writer for the
 * bundle's files, a one-entry executor registry, a resolver pinned to the admitted operation, and
 * precondition and verifier adapters that call back into this plan. Preconditions recheck the
 * change set, the current root lineage and the source bytes on disk. Verification also reads back
 * every output and rebuilds the bundle from the on-disk board, and ReadAcceptedStateAsync
 * re-parses the placed board and successor root.
 */
using TorlaVo.AI.Design.Transactions;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Changes;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Physical;
using TorlaVo.Core.Design.Serialization;
using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model;
using System.Linq;
using System.Text.Json;

namespace TorlaVo.AI.Ir.Placement;

/// <summary>
/// Plan-first publication authority for an admitted support-cluster placement bundle. The
/// designer/verifier never receive caller-supplied successor bytes: the captured admission bundle is
/// replayed exactly, then read back before an atomic switch may expose it.
/// </summary>
internal sealed class SupportClusterPlacementTransactionPlan
{
    /// <summary>
    /// Decoding with throwOnInvalidBytes raises DecoderFallbackException, an ArgumentException, on
    /// malformed UTF-8 instead of substituting replacement characters, so IsExpectedFailure treats
    /// a corrupt file as an expected failure.
    /// </summary>
    private static readonly System.Text.UTF8Encoding StrictUtf8 = new(
        encoderShouldEmitUTF8Identifier: false,
        throwOnInvalidBytes: true);
    private readonly SupportClusterPlacementPublicationBundle _bundle;
    private readonly System.Func<DesignRevisionRoot> _currentRootProvider;
    /// <summary>
    /// Root file bytes as captured at admission; they must be non-empty and must equal the
    /// canonical preimage of the admitted current root, which RequireCapturedAuthority checks.
    /// </summary>
    private readonly System.Collections.Immutable.ImmutableArray<byte> _exactSourceRootBytes;

    internal SupportClusterPlacementTransactionPlan(SupportClusterPlacementTransactionPublisherInput input)
    {
        System.ArgumentNullException.ThrowIfNull(input);
        _bundle = input.Bundle;
        _currentRootProvider = input.CurrentRootProvider;
        _exactSourceRootBytes = input.ExactSourceRootBytes;
        // Layout must exist before RequireCapturedAuthority runs; the participants below are built
        // only after the replay succeeds, so an unreproducible bundle throws before any
        // participant exists.
        Layout = SupportClusterPlacementTransactionLayout.Create(
            _bundle,
            input.ProjectRootPath,
            input.SourceBoardRelativePath,
            input.SourceRootRelativePath);
        RequireCapturedAuthority();
        // The guard pins both source files to their captured bytes: the board bytes the bundle was
        // planned from and the root bytes given to this plan.
        SourceGuardParticipant = new ExactFileSetGuardTransactionParticipant(
            "support-cluster-placement-sources/v1",
            Layout.ProjectRootPath,
            [
                new ExactFileGuard(
                    Layout.SourceBoardRelativePath,
                    _bundle.ReadBackInput.ExactSourceBoardBytes.AsMemory()),
                new ExactFileGuard(
                    Layout.SourceRootRelativePath,
                    _exactSourceRootBytes.AsMemory())
            ]);
        // Each bundle file becomes one exact write under the project root, and the admitted change
        // set's declared impact set goes with them.
        OutputParticipant = new ExactFileSetTransactionParticipant(
            "support-cluster-placement-artifacts/v1",
            Layout.ProjectRootPath,
            _bundle.Files.Select(file => new ExactFileWrite(
                file.Artifact.RelativePath,
                file.ExactBytes.ToArray(),
                ExactFileRequiredPriorState.AbsentOrAlreadyExact)),
            _bundle.Admission.ChangeSet.DeclaredImpactSet);
        ExecutorRegistry = CreateExecutorRegistry();
        CreationResolver = new ExactPlacementCreationResolver(_bundle.Admission);
        // Both adapters receive this instance while it is still being constructed; they only store
        // it, and every property they later reach through it is already assigned above.
        PreconditionEvaluator = new SupportClusterPlacementTransactionPreconditionEvaluator(this);
        Verifier = new SupportClusterPlacementTransactionVerifier(this);
    }

    internal SupportClusterPlacementTransactionLayout Layout { get; }
    internal IDesignTransactionParticipant SourceGuardParticipant { get; }
    internal IDesignTransactionParticipant OutputParticipant { get; }
    internal DesignOperationExecutorRegistry ExecutorRegistry { get; }
    internal IDesignOperationCreationResolver CreationResolver { get; }
    internal IDesignTransactionPreconditionEvaluator PreconditionEvaluator { get; }
    internal IDesignTransactionVerifier Verifier { get; }

    /// <summary>
    /// Cheap in-memory identity checks run before any disk read. Unlike VerifyTransactionAsync,
    /// failures here propagate as exceptions to the caller.
    /// </summary>
    internal async System.Threading.Tasks.ValueTask ValidatePreconditionsAsync(
        DesignTransactionContext context,
        System.Threading.CancellationToken cancellationToken)
    {
        RequireTransactionAuthority(context);
        ValidateCurrentRootAuthority(context);
        await ReadAndValidateSourcesAsync(cancellationToken).ConfigureAwait(false);
    }

    internal async System.Threading.Tasks.ValueTask<DesignTransactionVerificationResult> VerifyTransactionAsync(
        DesignTransactionContext context,
        System.Threading.CancellationToken cancellationToken)
    {
        try
        {
            RequireTransactionAuthority(context);
            ValidateCurrentRootAuthority(context);
            var sources = await ReadAndValidateSourcesAsync(cancellationToken).ConfigureAwait(false);
            await ReadAndValidateOutputsAsync(cancellationToken).ConfigureAwait(false);
            // The rebuild uses the board bytes just read from disk rather than the captured copy,
            // so the verdict rests on what is persisted now.
            var readBack = SupportClusterPlacementPublicationPlanner.Build(new SupportClusterPlacementPublicationInput(
                _bundle.Admission,
                sources.BoardBytes,
                ExactBoardGeneratedSettings())).RequireBundle();
            RequireEquivalentBundle(readBack);
            return Verification(
                DesignTransactionVerificationStatus.Passed,
                "The exact source pair and all five placement artifacts passed fresh read-back, mandatory placement verification, and scoped DQA precedence.");
        }
        catch (System.OperationCanceledException)
        {
            // Cancellation is rethrown so it is never reported as an Indeterminate verification.
            throw;
        }
        catch (System.Exception exception) when (IsExpectedFailure(exception))
        {
            // Only exception types in IsExpectedFailure become Indeterminate; any other exception
            // escapes the verifier.
            return Verification(
                DesignTransactionVerificationStatus.Indeterminate,
                $"Qualified placement read-back became indeterminate ({exception.GetType().Name}): {exception.Message}");
        }
    }

    internal async System.Threading.Tasks.Task<SupportClusterPlacementAcceptedState> ReadAcceptedStateAsync(
        System.Threading.CancellationToken cancellationToken)
    {
        await ReadAndValidateOutputsAsync(cancellationToken).ConfigureAwait(false);
        // The two key artifacts are read again after the loop so that the state returned is parsed
        // from bytes compared in this same call; a change between the reads throws.
        var boardBytes = await System.IO.File.ReadAllBytesAsync(
            Layout.Resolve(_bundle.PlacedBoard.Artifact.RelativePath),
            cancellationToken).ConfigureAwait(false);
        var rootBytes = await System.IO.File.ReadAllBytesAsync(
            Layout.Resolve(_bundle.SuccessorRevisionRoot.Artifact.RelativePath),
            cancellationToken).ConfigureAwait(false);
        if (!boardBytes.AsSpan().SequenceEqual(_bundle.PlacedBoard.ExactBytes.AsSpan()) ||
            !rootBytes.AsSpan().SequenceEqual(_bundle.SuccessorRevisionRoot.ExactBytes.AsSpan()))
        {
            throw new System.IO.InvalidDataException("Accepted placement artifacts changed before host reload.");
        }

        var board = ParseStrictBoard(boardBytes);
        var successor = ParseStrictRoot(rootBytes);
        // The successor must both serialize identically to the captured successor root and hash,
        // chained onto the admitted current root and history, to the captured successor hash.
        if (!CanonicalEquals(successor, _bundle.SuccessorRoot) ||
            DesignRevisionHasher.ComputeSuccessor(
                _bundle.Admission.CurrentRoot,
                successor,
                _bundle.Admission.CurrentRootHistory) != _bundle.SuccessorRevisionHash)
        {
            throw new System.IO.InvalidDataException("Accepted placement successor no longer matches its exact lineage.");
        }

        return new SupportClusterPlacementAcceptedState(board, successor, _bundle.SuccessorRevisionHash);
    }

    /// <summary>
    /// Re-proves the captured bundle from scratch: source root bytes present, admission model still
    /// valid, root bytes reproducing the current revision, planner rebuild Qualified, and the
    /// rebuilt bundle equivalent. It runs at construction and again on every transaction check.
    /// </summary>
    private void RequireCapturedAuthority()
    {
        if (_exactSourceRootBytes.IsEmpty)
            throw new System.ArgumentException("Placement publication requires exact source-root bytes.");

        var admission = SupportClusterPlacementAdmission.ValidateModel(_bundle.Admission);
        if (!admission.IsValid)
        {
            throw new System.ArgumentException(
                $"Placement publication admission is no longer valid: {string.Join(';', admission.IssueCodes)}");
        }

        ValidateSourceRootBytes(_exactSourceRootBytes.AsSpan());
        var rebuilt = SupportClusterPlacementPublicationPlanner.Build(new SupportClusterPlacementPublicationInput(
            _bundle.Admission,
            _bundle.ReadBackInput.ExactSourceBoardBytes.AsMemory(),
            ExactBoardGeneratedSettings()));
        if (rebuilt.Outcome != SupportClusterPlacementPublicationOutcome.Qualified)
        {
            throw new System.ArgumentException(
                $"Placement publication bundle cannot be reproduced: {string.Join(';', rebuilt.IssueCodes)}");
        }

        RequireEquivalentBundle(rebuilt.RequireBundle());
    }

    private void RequireTransactionAuthority(DesignTransactionContext context)
    {
        System.ArgumentNullException.ThrowIfNull(context);
        // An admitted change set without a hash fails the pattern match and is rejected, and so
        // does a context with a matching hash but any other canonical difference.
        if (_bundle.Admission.ChangeSet.DesignChangeSetHash is not { } admittedHash ||
            context.ChangeSet.DesignChangeSetHash != admittedHash ||
            !CanonicalEquals(context.ChangeSet, _bundle.Admission.ChangeSet))
        {
            throw new System.InvalidOperationException("The staged transaction does not carry the admitted placement change set.");
        }

        RequireCapturedAuthority();
    }

    private void ValidateCurrentRootAuthority(DesignTransactionContext context)
    {
        // A provider returning null is treated as an unavailable root, not as a change.
        var current = _currentRootProvider() ??
                      throw new System.InvalidOperationException("The current design root is unavailable.");
        // The live root must serialize identically to the admitted root, its history must verify
        // to the admitted revision hash, and the transaction must be based on that same hash.
        if (!CanonicalEquals(current, _bundle.Admission.CurrentRoot) ||
            !VerifyCurrentRootHistory(current, _bundle.Admission.CurrentRevisionHash, _bundle.Admission.CurrentRootHistory) ||
            context.BaseRevisionHash != _bundle.Admission.CurrentRevisionHash)
        {
            throw new System.InvalidOperationException("The current design root changed after placement admission.");
        }
    }

    private async System.Threading.Tasks.Task<SourceBytes> ReadAndValidateSourcesAsync(
        System.Threading.CancellationToken cancellationToken)
    {
        // Both sources are read fresh on every call; they must equal the captured bytes exactly
        // before any parsing happens.
        var boardBytes = await System.IO.File.ReadAllBytesAsync(
            Layout.Resolve(Layout.SourceBoardRelativePath),
            cancellationToken).ConfigureAwait(false);
        var rootBytes = await System.IO.File.ReadAllBytesAsync(
            Layout.Resolve(Layout.SourceRootRelativePath),
            cancellationToken).ConfigureAwait(false);
        if (!boardBytes.AsSpan().SequenceEqual(_bundle.ReadBackInput.ExactSourceBoardBytes.AsSpan()) ||
            !rootBytes.AsSpan().SequenceEqual(_exactSourceRootBytes.AsSpan()))
        {
            throw new System.IO.InvalidDataException("The persisted placement source board or design root changed.");
        }

        // Byte equality alone is not enough: the root bytes must also still reproduce the admitted
        // revision, and the board must parse without recovery.
        ValidateSourceRootBytes(rootBytes);
        ParseStrictBoard(boardBytes);
        return new SourceBytes(boardBytes, rootBytes);
    }

    private async System.Threading.Tasks.Task ReadAndValidateOutputsAsync(
        System.Threading.CancellationToken cancellationToken)
    {
        // Each output must match its captured bytes and also hash to its recorded content hash;
        // the first mismatch throws and names the artifact.
        foreach (var file in _bundle.Files)
        {
            var actual = await System.IO.File.ReadAllBytesAsync(
                Layout.Resolve(file.Artifact.RelativePath),
                cancellationToken).ConfigureAwait(false);
            if (!actual.AsSpan().SequenceEqual(file.ExactBytes.AsSpan()) ||
                ArtifactHash.Compute(actual) != file.Artifact.ContentHash)
            {
                throw new System.IO.InvalidDataException(
                    $"Placement artifact '{file.Artifact.RelativePath}' failed exact read-back.");
            }
        }
    }

    private void ValidateSourceRootBytes(System.ReadOnlySpan<byte> exactBytes)
    {
        var root = ParseStrictRoot(exactBytes);
        // For revision 1 the preimage covers the root alone. For revision 3 the last history entry
        // is the predecessor and the entries before it are older ancestors, so the preimage chains
        // onto that lineage.
        var expectedPreimage = root.Revision == 1
            ? DesignRevisionHasher.GetCanonicalPreimage(root)
            : DesignRevisionHasher.GetCanonicalSuccessorPreimage(
                _bundle.Admission.CurrentRootHistory[^1],
                root,
                [.. _bundle.Admission.CurrentRootHistory.Take(_bundle.Admission.CurrentRootHistory.Count - 1)]);
        // Comparing against the canonical preimage means any difference in whitespace, key order
        // or encoding makes the source bytes invalid even if they parse to the same root.
        if (!exactBytes.SequenceEqual(expectedPreimage) ||
            !CanonicalEquals(root, _bundle.Admission.CurrentRoot) ||
            !VerifyCurrentRootHistory(root, _bundle.Admission.CurrentRevisionHash, _bundle.Admission.CurrentRootHistory))
        {
            throw new System.IO.InvalidDataException("The exact source-root bytes do not reproduce the admitted current revision.");
        }
    }

    private void RequireEquivalentBundle(SupportClusterPlacementPublicationBundle candidate)
    {
        // Equal counts are checked first so the index loop below cannot run past the candidate's
        // files; both the DQA precedence and the read-back outcome must be Matched.
        if (candidate.SuccessorRevisionHash != _bundle.SuccessorRevisionHash ||
            !CanonicalEquals(candidate.SuccessorRoot, _bundle.SuccessorRoot) ||
            candidate.Files.Length != _bundle.Files.Length ||
            candidate.DqaPrecedence.Outcome != SupportClusterDqaPrecedenceOutcome.Matched ||
            candidate.ReadBackResult.Outcome != SupportClusterPlacementReadBackOutcome.Matched)
        {
            throw new System.IO.InvalidDataException("Fresh placement replay does not match the captured qualified bundle.");
        }

        // Files are compared by position, so a replay that emits the same files in another order
        // is rejected.
        for (int i = 0; i < _bundle.Files.Length; i++)
        {
            var expected = _bundle.Files[i];
            var actual = candidate.Files[i];
            if (!string.Equals(expected.Role, actual.Role, System.StringComparison.Ordinal) ||
                !CanonicalEquals(expected.Artifact, actual.Artifact) ||
                !expected.ExactBytes.AsSpan().SequenceEqual(actual.ExactBytes.AsSpan()))
            {
                throw new System.IO.InvalidDataException($"Fresh placement replay changed publication role '{expected.Role}'.");
            }
        }
    }

    private static DesignOperationExecutorRegistry CreateExecutorRegistry()
    {
        // The registry holds exactly one registration, taken from the catalog entry for the
        // placement-plan operation.
        var entry = OperationCatalogV1.GetRequired("ApplyPlacementPlan");
        return new DesignOperationExecutorRegistry([
            new DesignOperationExecutorRegistration(
                entry.OperationKind,
                entry.OperationVersion,
                entry.PayloadSchemaId,
                entry.ExecutorId)
        ]);
    }

    /// <summary>
    /// The with-expression yields a fresh copy of the board-generated profile for each call, so
    /// planner runs do not share that static instance.
    /// </summary>
    private static QualitySettings ExactBoardGeneratedSettings() => new()
    {
        Profile = QualityProfile.BoardGenerated with { }
    };

    private static bool VerifyCurrentRootHistory(
        DesignRevisionRoot root,
        DesignRevisionHash expectedHash,
        System.Collections.Generic.IReadOnlyList<DesignRevisionRoot> history)
    {
        try
        {
            // Revision 1 requires an empty history. Revision 4 requires three entries: the
            // successor is verified from history[2] with history[0] and history[1] as ancestors. A
            // revision of 0 or below needs a negative count and yields false.
            return root.Revision == 1
                ? history.Count == 0 && DesignRevisionHasher.Verify(root, expectedHash)
                : history.Count == root.Revision - 1 &&
                  history.Count > 0 &&
                  DesignRevisionHasher.VerifySuccessor(
                      history[^1],
                      root,
                      expectedHash,
                      [.. history.Take(history.Count - 1)]);
        }
        catch (System.Exception exception) when (IsExpectedFailure(exception))
        {
            // Expected failures become false so each caller raises its own lineage-mismatch
            // exception.
            return false;
        }
    }

    private static Board ParseStrictBoard(System.ReadOnlySpan<byte> exactBytes)
    {
        // Decoding is strict, and a board the parser could read only by recovering from source
        // errors is also rejected.
        var board = KicadPcbParser.Parse(StrictUtf8.GetString(exactBytes));
        if (board.SourceRecoveries.Count != 0)
            throw new System.IO.InvalidDataException("The placement board required parser recovery.");
        return board;
    }

    private static DesignRevisionRoot ParseStrictRoot(System.ReadOnlySpan<byte> exactBytes) =>
        CanonicalDesignJson.Deserialize<DesignRevisionRoot>(StrictUtf8.GetString(exactBytes));

    /// <summary>
    /// Equality means identical canonical JSON bytes, not reference equality or Equals overrides.
    /// </summary>
    private static bool CanonicalEquals<T>(T left, T right) where T : class =>
        CanonicalDesignJson.SerializeToUtf8Bytes(left).AsSpan().SequenceEqual(
            CanonicalDesignJson.SerializeToUtf8Bytes(right).AsSpan());

    /// <summary>
    /// Argument, data, I/O, access, JSON, format, overflow and not-supported failures count as
    /// expected and so as indeterminate; DecoderFallbackException from StrictUtf8 is included
    /// through ArgumentException.
    /// </summary>
    private static bool IsExpectedFailure(System.Exception exception) => exception is
        System.ArgumentException or
        System.IO.InvalidDataException or
        System.InvalidOperationException or
        System.IO.IOException or
        System.UnauthorizedAccessException or
        JsonException or
        System.FormatException or
        System.OverflowException or
        System.NotSupportedException;

    /// <summary>
    /// Every result carries the verifier's own Id and is marked mandatory, matching
    /// SupportClusterPlacementTransactionVerifier.
    /// </summary>
    private static DesignTransactionVerificationResult Verification(
        DesignTransactionVerificationStatus status,
        string summary) => new(
            SupportClusterPlacementTransactionVerifier.VerifierId,
            IsMandatory: true,
            status,
            summary);

    private sealed record SourceBytes(byte[] BoardBytes, byte[] RootBytes);

    /// <summary>
    /// Answers creation and replacement queries only for the admitted operation on the admitted
    /// root, returning lists fixed when the plan was built.
    /// </summary>
    private sealed class ExactPlacementCreationResolver :
        IDesignOperationCreationResolver,
        IDesignOperationReplacementResolver
    {
        private readonly DesignOperation _operation;
        private readonly DesignRevisionRoot _currentRoot;
        private readonly System.Collections.Generic.IReadOnlyList<CreationBinding> _creations;
        private readonly System.Collections.Generic.IReadOnlyList<StableDesignId> _replacements;

        internal ExactPlacementCreationResolver(SupportClusterPlacementAdmissionModel admission)
        {
            // Single() requires the admitted change set to hold exactly one operation, and the
            // cast requires it to be a placement-plan operation; otherwise construction throws.
            _operation = admission.ChangeSet.Operations.Single();
            _currentRoot = admission.CurrentRoot;
            var payload = ((ApplyPlacementPlanOperation)_operation).Payload;
            // The plan creation, the plan-input creation and every result binding are sorted by
            // the ordinal string of their expected derived id, so the list order does not depend
            // on payload order.
            _creations = System.Array.AsReadOnly(
                [.. new[] { payload.PlanCreation, payload.PlanInputCreation }
                    .Concat(payload.ResultObjectBindings)
                    .OrderBy(binding => binding.ExpectedDerivedId.ToString(), System.StringComparer.Ordinal)]);
            // Replaced ids are sorted the same ordinal way for a deterministic order.
            _replacements = System.Array.AsReadOnly(
                [.. payload.ReplacedResultObjectIds
                    .Select(value => value.Value)
                    .OrderBy(value => value.ToString(), System.StringComparer.Ordinal)]);
        }

        public System.Collections.Generic.IReadOnlyList<CreationBinding> ResolveCompleteExpectedCreations(
            DesignOperation operation,
            DesignRevisionRoot currentRoot)
        {
            System.ArgumentNullException.ThrowIfNull(operation);
            System.ArgumentNullException.ThrowIfNull(currentRoot);
            // The operation and root must serialize identically to the pinned ones; otherwise
            // resolution throws rather than returning lists for a different context.
            if (!CanonicalEquals(operation, _operation) || !CanonicalEquals(currentRoot, _currentRoot))
                throw new System.InvalidOperationException("Placement creation resolution is bound to a different operation or root.");
            return _creations;
        }

        public System.Collections.Generic.IReadOnlyList<StableDesignId> ResolveCompleteExpectedReplacements(
            DesignOperation operation,
            DesignRevisionRoot currentRoot)
        {
            System.ArgumentNullException.ThrowIfNull(operation);
            System.ArgumentNullException.ThrowIfNull(currentRoot);
            // Replacement resolution uses the same binding check as creation resolution.
            if (!CanonicalEquals(operation, _operation) || !CanonicalEquals(currentRoot, _currentRoot))
                throw new System.InvalidOperationException("Placement replacement resolution is bound to a different operation or root.");
            return _replacements;
        }
    }
}

/// <summary>Adapts the staged-file precondition contract to the immutable placement plan.</summary>
internal sealed class SupportClusterPlacementTransactionPreconditionEvaluator(
    SupportClusterPlacementTransactionPlan plan) : IDesignTransactionPreconditionEvaluator
{
    /// <summary>
    /// A null plan fails at construction, not at the first validation.
    /// </summary>
    private readonly SupportClusterPlacementTransactionPlan _plan = plan ??
        throw new System.ArgumentNullException(nameof(plan));

    public System.Threading.Tasks.ValueTask ValidateAsync(
        DesignTransactionContext context,
        System.Threading.CancellationToken cancellationToken) =>
        _plan.ValidatePreconditionsAsync(context, cancellationToken);
}

/// <summary>Mandatory bit-exact verifier for the complete placement publication graph.</summary>
internal sealed class SupportClusterPlacementTransactionVerifier(
    SupportClusterPlacementTransactionPlan plan) : IDesignTransactionVerifier
{
    /// <summary>
    /// Shared by Id and by the plan's verification results, so reported results and registration
    /// carry the same identifier.
    /// </summary>
    internal const string VerifierId = "support-cluster-placement-publication-readback/v1";
    private readonly SupportClusterPlacementTransactionPlan _plan = plan ??
        throw new System.ArgumentNullException(nameof(plan));

    public string Id => VerifierId;
    public bool IsMandatory => true;

    public System.Threading.Tasks.ValueTask<DesignTransactionVerificationResult> VerifyAsync(
        DesignTransactionContext context,
        System.Threading.CancellationToken cancellationToken) =>
        _plan.VerifyTransactionAsync(context, cancellationToken);
}
