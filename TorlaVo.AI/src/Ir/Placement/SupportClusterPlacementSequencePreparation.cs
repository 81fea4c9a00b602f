/*
 * Runs an ordered list of scheduled support-cluster constraints one step at a time. The
 * preparation method re-reads the current board and root files and refuses if their bytes differ
 * from the ones it holds. It then compiles the scheduled constraint, derives its identity, issues
 * a plan, admits it and builds a publication bundle. Finally it prepares a transaction on an AI
 * branch and holds it as the one pending step. The step object routes accept and reject back to
 * the session, whose one-slot semaphore guards the cursor, the pending slot and the accepted
 * output paths. On accept, the session moves to the successor source computed during preparation.
 * A separate input class gathers what a transaction publish needs.
 */
using System.Collections.Immutable;
using TorlaVo.AI.Design.Artifacts;
using TorlaVo.AI.Design.Changes;
using TorlaVo.AI.Design.Transactions;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Serialization;
using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.IO;
using TorlaVo.Git;

namespace TorlaVo.AI.Ir.Placement;

/// <summary>
/// One prepared / pending transaction step that retains the exact publication
/// bundle, its source, preview, and verification so the caller can inspect
/// the preview before accepting or rejecting.
/// </summary>
internal sealed class SupportClusterPlacementPreparedSequenceStep
{
    /// <summary>
    /// Session that owns this step; accept and reject go through it so its gate and
    /// pending-identity check apply.
    /// </summary>
    private readonly SupportClusterPlacementSequenceSession _owner;
    /// <summary>
    /// Kept private so callers change the transaction only through the session; the session reaches
    /// it through AcceptTransactionAsync and RejectTransactionAsync.
    /// </summary>
    private readonly SupportClusterPlacementPreparedTransaction _transaction;

    internal SupportClusterPlacementPreparedSequenceStep(
        SupportClusterPlacementSequenceSession owner,
        SupportClusterPlacementScheduledConstraint scheduledConstraint,
        SupportClusterPlacementSequenceSource source,
        SupportClusterPlacementPublicationBundle publication,
        SupportClusterPlacementPreparedTransaction transaction)
    {
        _owner = owner ?? throw new ArgumentNullException(nameof(owner));
        ScheduledConstraint = scheduledConstraint ?? throw new ArgumentNullException(nameof(scheduledConstraint));
        Source = source ?? throw new ArgumentNullException(nameof(source));
        Publication = publication ?? throw new ArgumentNullException(nameof(publication));
        _transaction = transaction ?? throw new ArgumentNullException(nameof(transaction));
    }

    internal SupportClusterPlacementScheduledConstraint ScheduledConstraint { get; }

    internal DesignConstraintId ConstraintId => ScheduledConstraint.ConstraintId;

    /// <summary>
    /// The admitted source this step was prepared against.
    /// </summary>
    internal SupportClusterPlacementSequenceSource Source { get; }

    internal SupportClusterPlacementPublicationBundle Publication { get; }

    /// <summary>
    /// Preview, Verification, State and CanAccept read the live transaction, so they reflect any
    /// accept or reject attempt made since preparation.
    /// </summary>
    internal DesignTransactionPreview Preview => _transaction.Preview;

    internal DesignTransactionVerification Verification => _transaction.Verification;

    internal DesignTransactionState State => _transaction.State;

    internal bool CanAccept => _transaction.CanAccept;

    /// <summary>
    /// The session throws unless this exact instance is its current pending step.
    /// </summary>
    internal Task<SupportClusterPlacementSequenceAcceptedStep> AcceptAsync(
        CancellationToken cancellationToken = default) => _owner.AcceptAsync(this, cancellationToken);

    internal Task RejectAsync(CancellationToken cancellationToken = default) => _owner.RejectAsync(this, cancellationToken);

    /// <summary>
    /// Skips all session bookkeeping; the session calls it only while holding its gate, after the
    /// pending check.
    /// </summary>
    internal Task<SupportClusterPlacementAcceptedState> AcceptTransactionAsync(
        CancellationToken cancellationToken) => _transaction.AcceptAsync(cancellationToken);

    internal Task RejectTransactionAsync(CancellationToken cancellationToken) => _transaction.RejectAsync(cancellationToken);
}

/// <summary>
/// Stateful session that chains one or more <c>place_support_cluster</c>
/// steps. Each prepared step is exposed with its preview/verification before
/// accept; rejection leaves <see cref="CurrentSource"/>,
/// <see cref="NextConstraintIndex"/>, and accepted output paths unchanged.
/// Acceptance of a step advances the cursor, updates the root/hash/board
/// source, and records the accepted output paths so the next step can prepare
/// against the accepted successor.
/// </summary>
internal sealed class SupportClusterPlacementSequenceSession : IDisposable
{
    /// <summary>
    /// Issue codes that end up in not-prepared results; a stage failure usually lists the prefixed
    /// child codes first and then one of these codes.
    /// </summary>
    internal const string IssueCompilerInvalid = "placement-sequence-compiler-invalid";
    internal const string IssueIdentityInvalid = "placement-sequence-identity-invalid";
    internal const string IssueSourceChanged = "placement-sequence-source-changed";
    internal const string IssueGitUnavailable = "placement-sequence-git-unavailable";
    internal const string IssueAdmissionInvalid = "placement-sequence-admission-invalid";
    internal const string IssuePublicationInvalid = "placement-sequence-publication-invalid";
    internal const string IssueOutputPathCollision = "placement-sequence-output-path-collision";
    internal const string IssueTransactionInvalid = "placement-sequence-transaction-invalid";

    /// <summary>
    /// Prepended to child component codes, e.g. an admission code "x" is reported as
    /// "placement-sequence-admission:x".
    /// </summary>
    private const string CompilerIssuePrefix = "placement-sequence-compiler:";
    private const string IssuerIssuePrefix = "placement-sequence-issuer:";
    private const string AdmissionIssuePrefix = "placement-sequence-admission:";
    private const string PublicationIssuePrefix = "placement-sequence-publication:";

    private readonly SupportClusterPlacementSequenceInput _input;
    /// <summary>
    /// One-slot gate that serializes prepare, accept and reject, so the cursor, source and pending
    /// fields change as a unit.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Relative paths written by accepted steps, compared ignoring case; a later bundle that writes
    /// any of them is refused as a collision.
    /// </summary>
    private readonly HashSet<string> _acceptedOutputPaths = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Starts as the input source and is replaced only when a step is accepted.
    /// </summary>
    private SupportClusterPlacementSequenceSource _currentSource;
    private SupportClusterPlacementPreparedSequenceStep? _pending;
    /// <summary>
    /// Successor source computed at prepare time; it is set and cleared together with the pending
    /// step.
    /// </summary>
    private SupportClusterPlacementSequenceSource? _pendingNextSource;
    /// <summary>
    /// Index into the ordered constraints of the next step to prepare; it is incremented only on
    /// accept.
    /// </summary>
    private int _nextConstraintIndex;

    internal SupportClusterPlacementSequenceSession(SupportClusterPlacementSequenceInput input)
    {
        _input = input ?? throw new ArgumentNullException(nameof(input));
        _currentSource = input.Source;
    }

    internal SupportClusterPlacementSequenceSource CurrentSource => _currentSource;

    internal int NextConstraintIndex => _nextConstraintIndex;

    internal bool HasPreparedStep => _pending != null;

    /// <summary>
    /// A sequence whose cursor is at the end still counts as incomplete while a step is pending.
    /// </summary>
    internal bool IsComplete => _nextConstraintIndex == _input.OrderedConstraints.Count && _pending == null;

    public void Dispose() => _gate.Dispose();

    /// <summary>
    /// Compiles, issues, admits, publishes, and prepares the next scheduled
    /// step. Exactly one prepared step may be pending at a time; the session
    /// refuses another prepare while one is outstanding. Compiler rejection,
    /// issuance/admission/publication failure, source/output drift, missing Git,
    /// and transaction-verification failure are stable structured outcomes.
    /// </summary>
    internal async Task<SupportClusterPlacementSequencePrepareResult> PrepareNextAsync(
        CancellationToken cancellationToken = default)
    {
        // The wait sits before the try, so a wait cancelled before it enters never reaches the
        // finally and releases a slot it did not take.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A second prepare while a step is pending is a caller error and throws instead of
            // returning a structured result.
            if (_pending != null)
            {
                throw new InvalidOperationException("The placement sequence already has an outstanding prepared step.");
            }

            // With three ordered constraints, index 3 means all three were accepted, so Complete
            // is returned without any file reads.
            if (_nextConstraintIndex == _input.OrderedConstraints.Count)
            {
                return SupportClusterPlacementSequencePrepareResult.Complete();
            }

            var scheduled = _input.OrderedConstraints[_nextConstraintIndex];
            // A null snapshot covers both byte drift and files that are unreadable or do not
            // parse.
            var snapshot = await ReadCurrentSnapshotAsync(cancellationToken).ConfigureAwait(false);
            if (snapshot == null)
            {
                return Indeterminate(scheduled, IssueSourceChanged);
            }

            if (!_input.BranchManager.CanBeginTask)
            {
                return Indeterminate(scheduled, IssueGitUnavailable);
            }

            var compilerInput = new SupportClusterConstraintCompilerInput(
                snapshot.Source.CurrentRoot.LogicalDesignGraph,
                snapshot.Source.CurrentRoot.ConstraintSet,
                snapshot.Board,
                _input.Relationships,
                _input.Crosswalk);

            SupportClusterConstraintCompilation[] compileAll;
            SupportClusterConstraintCompilation? compilation;
            try
            {
                // Only rows for the scheduled constraint count. Zero or several matching rows
                // leave compilation null. When the step is refused, the issue codes of every
                // matching row are reported; two rows with one code each yield two prefixed codes
                // plus the general compiler code.
                compileAll = SupportClusterConstraintCompiler.Compile(compilerInput)
                    .Where(row => row.ConstraintId == scheduled.ConstraintId)
                    .ToArray();
                compilation = compileAll.Length == 1 ? compileAll[0] : null;
                if (compilation == null
                    || !string.Equals(compilation.Disposition, "resolved", StringComparison.Ordinal)
                    || compilation.CompiledConstraint == null
                    || compilation.IssueCodes.Count != 0)
                {
                    return NotPrepared(
                        scheduled,
                        SupportClusterPlacementSequencePrepareOutcome.Indeterminate,
                        compileAll.SelectMany(row => row.IssueCodes).Select(code => CompilerIssuePrefix + code)
                            .Append(IssueCompilerInvalid));
                }
            }
            catch (Exception exception) when (IsExpectedFailure(exception))
            {
                return Indeterminate(scheduled, IssueCompilerInvalid);
            }

            ArtifactHash boardHash;
            SupportClusterPlacementSequenceIdentity identity;
            try
            {
                // The board hash comes from the parsed board, and the identity combines it with
                // the root, the revision hash and the constraint ID.
                boardHash = SupportClusterPlacementSearch.ComputeSourceBoardContentHash(snapshot.Board);
                identity = SupportClusterPlacementSequenceIdentityFactory.Create(
                    snapshot.Source.CurrentRoot,
                    snapshot.Source.CurrentRevisionHash,
                    boardHash,
                    scheduled.ConstraintId);
            }
            catch (Exception exception) when (IsExpectedFailure(exception))
            {
                return Indeterminate(scheduled, IssueIdentityInvalid);
            }

            var issuance = SupportClusterPlacementPlanIssuer.Issue(
                compilerInput,
                scheduled.ConstraintId,
                boardHash,
                snapshot.Source.CurrentRevisionHash,
                snapshot.Source.CurrentRoot.PhysicalDesignPlan.BoardSetup.Id,
                identity.PlanId,
                scheduled.SearchPolicy);
            if (issuance.Outcome != SupportClusterPlacementPlanIssuanceOutcome.Issued)
            {
                // Only NoLegalPose is reported as its own outcome; every other non-issued outcome
                // is Indeterminate. Issuer failures carry only prefixed issuer codes, with no
                // general code appended.
                var outcome = issuance.Outcome == SupportClusterPlacementPlanIssuanceOutcome.NoLegalPose
                    ? SupportClusterPlacementSequencePrepareOutcome.NoLegalPose
                    : SupportClusterPlacementSequencePrepareOutcome.Indeterminate;
                return NotPrepared(scheduled, outcome, issuance.IssueCodes.Select(code => IssuerIssuePrefix + code));
            }

            var artifact = issuance.RequireArtifact();
            // Single requires exactly one planned constraint in the artifact. Part IDs are
            // deduplicated and sorted ordinally by their string form so result creations get a
            // stable order, e.g. b, a, b becomes a, b.
            var participants = artifact.Document.Body.PlannedConstraints.Single().Constraint.Participants
                .Select(participant => participant.PartId)
                .Distinct()
                .OrderBy(partId => partId.ToString(), StringComparer.Ordinal)
                .ToArray();
            var admission = SupportClusterPlacementAdmission.Admit(new SupportClusterPlacementAdmissionInput(
                snapshot.Source.CurrentRoot,
                snapshot.Source.CurrentRevisionHash,
                snapshot.Source.CurrentRootHistory,
                compilerInput,
                scheduled.ConstraintId,
                scheduled.SearchPolicy,
                artifact.ExactBytes.AsMemory(),
                artifact.Artifact,
                identity.PlanCreation,
                identity.PlanInputCreation,
                identity.CreateResultCreations(participants),
                identity.OperationId,
                identity.ChangeSetId,
                identity.IdempotencyKey));

            if (admission.Outcome != SupportClusterPlacementAdmissionOutcome.Admitted)
            {
                return NotPrepared(
                    scheduled,
                    SupportClusterPlacementSequencePrepareOutcome.Indeterminate,
                    admission.IssueCodes.Select(code => AdmissionIssuePrefix + code).Append(IssueAdmissionInvalid));
            }

            var admitted = admission.RequireAdmission();
            var publication = SupportClusterPlacementPublicationPlanner.Build(new SupportClusterPlacementPublicationInput(
                admitted,
                snapshot.Source.ExactBoardBytes.AsMemory(),
                new QualitySettings { Profile = QualityProfile.BoardGenerated with { } }));

            if (publication.Outcome != SupportClusterPlacementPublicationOutcome.Qualified)
            {
                return NotPrepared(
                    scheduled,
                    SupportClusterPlacementSequencePrepareOutcome.Indeterminate,
                    publication.IssueCodes.Select(code => PublicationIssuePrefix + code).Append(IssuePublicationInvalid));
            }

            var bundle = publication.RequireBundle();
            // Refuses a bundle that would write over any file an earlier accepted step produced in
            // this session.
            if (bundle.Files.Any(file => _acceptedOutputPaths.Contains(file.Artifact.RelativePath)))
            {
                return Indeterminate(scheduled, IssueOutputPathCollision);
            }

            // The successor source is built before the transaction but is applied only on accept.
            // The history gains the current root, e.g. history [r0] with current r1 becomes [r0,
            // r1].
            var nextSource = new SupportClusterPlacementSequenceSource(
                bundle.SuccessorRoot,
                bundle.SuccessorRevisionHash,
                [.. snapshot.Source.CurrentRootHistory, snapshot.Source.CurrentRoot],
                bundle.PlacedBoard.Artifact.RelativePath,
                bundle.PlacedBoard.ExactBytes.AsMemory(),
                bundle.SuccessorRevisionRoot.Artifact.RelativePath,
                bundle.SuccessorRevisionRoot.ExactBytes.AsMemory());

            SupportClusterPlacementPreparedTransaction transaction;
            try
            {
                // The root provider closes over the snapshot root, so the transaction compares
                // against the root as read for this prepare.
                transaction = await SupportClusterPlacementTransactionPublisher.PrepareOnAiBranchAsync(
                    bundle,
                    _input.ProjectRootPath,
                    snapshot.Source.BoardRelativePath,
                    snapshot.Source.RootRelativePath,
                    snapshot.Source.ExactRootBytes.AsMemory(),
                    () => snapshot.Source.CurrentRoot,
                    _input.BranchManager,
                    _input.FaultInjector,
                    cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown unchanged and is never turned into an issue code.
                throw;
            }
            catch (Exception exception) when (IsExpectedFailure(exception))
            {
                return Indeterminate(scheduled, IssueTransactionInvalid);
            }

            if (!transaction.CanAccept)
            {
                // Uses CancellationToken.None so an unverified transaction is still rejected even
                // if the caller's token has been cancelled.
                await transaction.RejectAsync(CancellationToken.None).ConfigureAwait(false);
                return Indeterminate(scheduled, IssueTransactionInvalid);
            }

            var preparedStep = new SupportClusterPlacementPreparedSequenceStep(
                this,
                scheduled,
                snapshot.Source,
                bundle,
                transaction);
            // Storing the step and its successor together is what lets accept advance and reject
            // discard as a pair.
            _pending = preparedStep;
            _pendingNextSource = nextSource;
            return SupportClusterPlacementSequencePrepareResult.Prepared(scheduled, preparedStep);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Accepts one prepared step and advances the cursor/source/output paths
    /// only after the transaction accepts. A failure while the step is still
    /// verified keeps it pending; any other failure releases the pending step
    /// without advancing the cursor.
    /// </summary>
    internal async Task<SupportClusterPlacementSequenceAcceptedStep> AcceptAsync(
        SupportClusterPlacementPreparedSequenceStep step,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(step);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Steps from an earlier prepare, or from another session, fail this reference check.
            RequirePending(step);
            SupportClusterPlacementAcceptedState accepted;
            try
            {
                accepted = await step.AcceptTransactionAsync(cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                // A step that is still verified stays pending; otherwise
                // release the pending slot without advancing the cursor.
                if (step.State != DesignTransactionState.Verified)
                {
                    _pending = null;
                    _pendingNextSource = null;
                }

                throw;
            }

            // If the successor were missing, this throws before the cursor moves, leaving index
            // and source unchanged.
            _currentSource = _pendingNextSource ?? throw new InvalidOperationException("The prepared placement cursor is unavailable.");
            _nextConstraintIndex++;
            _pending = null;
            _pendingNextSource = null;
            // Output paths are recorded only after a successful accept, so a rejected or failed
            // step never blocks a retry that writes the same files.
            foreach (var file in step.Publication.Files)
            {
                _acceptedOutputPaths.Add(file.Artifact.RelativePath);
            }

            // Branch name and head commit are read after the transaction accepted, so they
            // describe the state after this step.
            return new SupportClusterPlacementSequenceAcceptedStep(
                accepted,
                _currentSource,
                step.Publication,
                _nextConstraintIndex,
                _input.BranchManager.CurrentBranch,
                _input.BranchManager.HeadCommitSha);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Rejects one prepared step; it never advances the cursor, root/hash, or
    /// output path set. The sequence can prepare a retry afterwards.
    /// </summary>
    internal async Task RejectAsync(
        SupportClusterPlacementPreparedSequenceStep step,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(step);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            RequirePending(step);
            try
            {
                // The finally runs even if rejection throws; a transaction still Verified stays
                // pending, so the caller can try to reject or accept it again.
                await step.RejectTransactionAsync(cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                if (step.State != DesignTransactionState.Verified)
                {
                    // The attempt ended from the session's point of view, so
                    // reset pending state and leave the cursor/source/output set
                    // untouched.
                    _pending = null;
                    _pendingNextSource = null;
                }
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<SequenceSnapshot?> ReadCurrentSnapshotAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Both paths are resolved under the project root from the relative paths of the
            // current source.
            var boardPath = SupportClusterPlacementSequenceInput.ResolveContained(
                _input.ProjectRootPath,
                _currentSource.BoardRelativePath);
            var rootPath = SupportClusterPlacementSequenceInput.ResolveContained(
                _input.ProjectRootPath,
                _currentSource.RootRelativePath);
            // Board and root are read fresh on every prepare and compared with the stored exact
            // bytes below.
            var boardBytes = await File.ReadAllBytesAsync(boardPath, cancellationToken).ConfigureAwait(false);
            var rootBytes = await File.ReadAllBytesAsync(rootPath, cancellationToken).ConfigureAwait(false);
            // Any byte change between prepares is fail-closed source drift
            // rather than a silent reuse.
            if (!boardBytes.AsSpan().SequenceEqual(_currentSource.ExactBoardBytes.AsSpan())
                || !rootBytes.AsSpan().SequenceEqual(_currentSource.ExactRootBytes.AsSpan()))
            {
                return null;
            }

            // Only bytes are compared, so the revision hash and history are carried over from the
            // current source, and root and board are re-parsed strictly from the bytes just read.
            var root = SupportClusterPlacementSequenceSource.ParseStrictRoot(rootBytes);
            var source = new SupportClusterPlacementSequenceSource(
                root,
                _currentSource.CurrentRevisionHash,
                _currentSource.CurrentRootHistory,
                _currentSource.BoardRelativePath,
                boardBytes,
                _currentSource.RootRelativePath,
                rootBytes);
            var board = SupportClusterPlacementSequenceSource.ParseStrictBoard(boardBytes);
            return new SequenceSnapshot(source, board);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception) when (IsExpectedFailure(exception))
        {
            // Expected read or parse failures map to null, which the caller reports as source
            // drift.
            return null;
        }
    }

    private void RequirePending(SupportClusterPlacementPreparedSequenceStep step)
    {
        // Identity is by reference, not value, so a structurally equal step object would still be
        // refused.
        if (!ReferenceEquals(_pending, step))
        {
            throw new InvalidOperationException("The prepared placement step is not current for this sequence.");
        }
    }

    private static SupportClusterPlacementSequencePrepareResult Indeterminate(
        SupportClusterPlacementScheduledConstraint scheduled, string issueCode) =>
        NotPrepared(scheduled, SupportClusterPlacementSequencePrepareOutcome.Indeterminate, new[] { issueCode });

    private static SupportClusterPlacementSequencePrepareResult NotPrepared(
        SupportClusterPlacementScheduledConstraint scheduled,
        SupportClusterPlacementSequencePrepareOutcome outcome,
        IEnumerable<string> issueCodes) =>
        SupportClusterPlacementSequencePrepareResult.NotPrepared(outcome, scheduled, issueCodes);

    /// <summary>
    /// Exceptions outside this list, including cancellation, propagate to the caller instead of
    /// becoming structured outcomes.
    /// </summary>
    private static bool IsExpectedFailure(Exception exception) =>
        exception is ArgumentException
            or InvalidDataException
            or InvalidOperationException
            or IOException
            or UnauthorizedAccessException
            or System.Text.Json.JsonException
            or FormatException
            or OverflowException
            or NotSupportedException
            or ParseException;

    /// <summary>
    /// Pairs the refreshed source with its parsed board so one read feeds the compiler input, the
    /// hash and the publication.
    /// </summary>
    private sealed record SequenceSnapshot(
        SupportClusterPlacementSequenceSource Source,
        TorlaVo.Core.Model.Board Board);
}

/// <summary>
/// Inputs for publishing a placement bundle through
/// <see cref="DesignTransactionCoordinator"/> against the caller's source
/// board/root paths and exact source root bytes.
/// </summary>
internal sealed class SupportClusterPlacementTransactionPublisherInput
{
    /// <summary>
    /// A null fault injector falls back to the no-op instance; bundle, root provider and
    /// coordinator throw on null.
    /// </summary>
    internal SupportClusterPlacementTransactionPublisherInput(
        SupportClusterPlacementPublicationBundle bundle,
        string projectRootPath,
        string sourceBoardRelativePath,
        string sourceRootRelativePath,
        ReadOnlyMemory<byte> exactSourceRootBytes,
        Func<DesignRevisionRoot> currentRootProvider,
        DesignTransactionCoordinator coordinator,
        IDesignTransactionFaultInjector? faultInjector = null)
    {
        Bundle = bundle ?? throw new ArgumentNullException(nameof(bundle));
        ProjectRootPath = projectRootPath;
        SourceBoardRelativePath = sourceBoardRelativePath;
        SourceRootRelativePath = sourceRootRelativePath;
        // Copies the caller's memory into an immutable array so later changes to the caller's
        // buffer do not alter the stored root bytes.
        ExactSourceRootBytes = [.. exactSourceRootBytes.Span.ToArray()];
        CurrentRootProvider = currentRootProvider ?? throw new ArgumentNullException(nameof(currentRootProvider));
        Coordinator = coordinator ?? throw new ArgumentNullException(nameof(coordinator));
        FaultInjector = faultInjector ?? NoOpDesignTransactionFaultInjector.Instance;
    }

    internal SupportClusterPlacementPublicationBundle Bundle { get; }

    internal string ProjectRootPath { get; }

    internal string SourceBoardRelativePath { get; }

    internal string SourceRootRelativePath { get; }

    internal ImmutableArray<byte> ExactSourceRootBytes { get; }

    internal Func<DesignRevisionRoot> CurrentRootProvider { get; }

    internal DesignTransactionCoordinator Coordinator { get; }

    internal IDesignTransactionFaultInjector FaultInjector { get; }
}
