using System.Collections.Immutable;
using System.Text;
using TorlaVo.AI.Design.Transactions;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Serialization;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model;
using TorlaVo.Git;

namespace TorlaVo.AI.Ir.Placement;

/// <summary>
/// The admitted source one placement step prepares against: the current root with its revision
/// hash and history, and the exact board and root files (relative to the project root) with
/// their bytes.
/// </summary>
internal sealed class SupportClusterPlacementSequenceSource
{
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    internal SupportClusterPlacementSequenceSource(
        DesignRevisionRoot currentRoot,
        DesignRevisionHash currentRevisionHash,
        IReadOnlyList<DesignRevisionRoot> currentRootHistory,
        string boardRelativePath,
        ReadOnlyMemory<byte> exactBoardBytes,
        string rootRelativePath,
        ReadOnlyMemory<byte> exactRootBytes)
    {
        CurrentRoot = currentRoot ?? throw new ArgumentNullException(nameof(currentRoot));
        CurrentRevisionHash = currentRevisionHash;
        ArgumentNullException.ThrowIfNull(currentRootHistory);
        CurrentRootHistory = Array.AsReadOnly(currentRootHistory.ToArray());
        BoardRelativePath = SupportClusterContractGuards.RequireText(boardRelativePath, nameof(boardRelativePath));
        ExactBoardBytes = [.. exactBoardBytes.Span];
        RootRelativePath = SupportClusterContractGuards.RequireText(rootRelativePath, nameof(rootRelativePath));
        ExactRootBytes = [.. exactRootBytes.Span];
    }

    internal DesignRevisionRoot CurrentRoot { get; }
    internal DesignRevisionHash CurrentRevisionHash { get; }
    internal IReadOnlyList<DesignRevisionRoot> CurrentRootHistory { get; }
    internal string BoardRelativePath { get; }
    internal ImmutableArray<byte> ExactBoardBytes { get; }
    internal string RootRelativePath { get; }
    internal ImmutableArray<byte> ExactRootBytes { get; }

    /// <summary>Reads a revision root from strict UTF-8 canonical JSON.</summary>
    internal static DesignRevisionRoot ParseStrictRoot(byte[] exactBytes) =>
        CanonicalDesignJson.Deserialize<DesignRevisionRoot>(StrictUtf8.GetString(exactBytes));

    /// <summary>Reads a board from strict UTF-8; a board the parser had to repair is refused.</summary>
    internal static Board ParseStrictBoard(byte[] exactBytes)
    {
        var board = KicadPcbParser.Parse(StrictUtf8.GetString(exactBytes));
        if (board.SourceRecoveries.Count != 0)
            throw new InvalidDataException("The placement source board required parser recovery.");
        return board;
    }
}

/// <summary>One constraint of a sequence and the search policy it is placed with.</summary>
internal sealed record SupportClusterPlacementScheduledConstraint(
    DesignConstraintId ConstraintId,
    SupportClusterPlacementSearchPolicy SearchPolicy);

/// <summary>
/// What a placement sequence runs on: the first source, the constraints in the order they are
/// placed, the explicit relationships and materialization crosswalk, the project root the files
/// live under, the AI task branch manager and an optional transaction fault injector.
/// </summary>
internal sealed class SupportClusterPlacementSequenceInput
{
    internal SupportClusterPlacementSequenceInput(
        SupportClusterPlacementSequenceSource source,
        IReadOnlyList<SupportClusterPlacementScheduledConstraint> orderedConstraints,
        IReadOnlyList<SupportClusterLogicalRelationship> relationships,
        SupportClusterMaterializationCrosswalk crosswalk,
        string projectRootPath,
        AiTaskBranchManager branchManager,
        IDesignTransactionFaultInjector? faultInjector = null)
    {
        Source = source ?? throw new ArgumentNullException(nameof(source));
        ArgumentNullException.ThrowIfNull(orderedConstraints);
        if (orderedConstraints.Any(value => value is null)
            || orderedConstraints.Select(value => value.ConstraintId).Distinct().Count() != orderedConstraints.Count)
            throw new ArgumentException("Scheduled constraints must be present and unique.", nameof(orderedConstraints));
        OrderedConstraints = Array.AsReadOnly(orderedConstraints.ToArray());
        ArgumentNullException.ThrowIfNull(relationships);
        Relationships = Array.AsReadOnly(relationships.ToArray());
        Crosswalk = crosswalk ?? throw new ArgumentNullException(nameof(crosswalk));
        ProjectRootPath = Path.GetFullPath(SupportClusterContractGuards.RequireText(projectRootPath, nameof(projectRootPath)));
        BranchManager = branchManager ?? throw new ArgumentNullException(nameof(branchManager));
        FaultInjector = faultInjector;
    }

    internal SupportClusterPlacementSequenceSource Source { get; }
    internal IReadOnlyList<SupportClusterPlacementScheduledConstraint> OrderedConstraints { get; }
    internal IReadOnlyList<SupportClusterLogicalRelationship> Relationships { get; }
    internal SupportClusterMaterializationCrosswalk Crosswalk { get; }
    internal string ProjectRootPath { get; }
    internal AiTaskBranchManager BranchManager { get; }
    internal IDesignTransactionFaultInjector? FaultInjector { get; }

    /// <summary>
    /// Resolves a project-relative path to a full path inside the project root; a rooted path or
    /// one that climbs out of the root is refused.
    /// </summary>
    internal static string ResolveContained(string projectRootPath, string relativePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectRootPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(relativePath);
        if (Path.IsPathRooted(relativePath))
            throw new ArgumentException("A project file path must be relative.", nameof(relativePath));
        var root = Path.GetFullPath(projectRootPath);
        var full = Path.GetFullPath(Path.Combine(root, relativePath));
        var prefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        if (!full.StartsWith(prefix, StringComparison.Ordinal))
            throw new ArgumentException("A project file path must stay inside the project root.", nameof(relativePath));
        return full;
    }
}

/// <summary>The board, root and revision hash read back from disk after a step was accepted.</summary>
internal sealed record SupportClusterPlacementAcceptedState(
    Board Board,
    DesignRevisionRoot Root,
    DesignRevisionHash RevisionHash);

/// <summary>One accepted step: the state read back, the source the next step prepares against,
/// the publication, the next constraint index and the branch and commit it landed on.</summary>
internal sealed record SupportClusterPlacementSequenceAcceptedStep(
    SupportClusterPlacementAcceptedState AcceptedState,
    SupportClusterPlacementSequenceSource NextSource,
    SupportClusterPlacementPublicationBundle Publication,
    int NextConstraintIndex,
    string? Branch,
    string? HeadCommitSha);

/// <summary>What preparing the next step gave: a prepared step, completion, or why nothing was
/// prepared.</summary>
internal sealed class SupportClusterPlacementSequencePrepareResult
{
    private SupportClusterPlacementSequencePrepareResult(
        SupportClusterPlacementSequencePrepareOutcome outcome,
        SupportClusterPlacementScheduledConstraint? scheduledConstraint,
        SupportClusterPlacementPreparedSequenceStep? step,
        IEnumerable<string> issueCodes)
    {
        Outcome = outcome;
        ScheduledConstraint = scheduledConstraint;
        Step = step;
        IssueCodes = [.. issueCodes.Distinct(StringComparer.Ordinal)];
    }

    internal SupportClusterPlacementSequencePrepareOutcome Outcome { get; }
    internal SupportClusterPlacementScheduledConstraint? ScheduledConstraint { get; }
    internal SupportClusterPlacementPreparedSequenceStep? Step { get; }
    internal IReadOnlyList<string> IssueCodes { get; }

    internal SupportClusterPlacementPreparedSequenceStep RequireStep() => Step ?? throw new InvalidOperationException(
        "No placement step was prepared: " + string.Join(';', IssueCodes));

    internal static SupportClusterPlacementSequencePrepareResult Complete() =>
        new(SupportClusterPlacementSequencePrepareOutcome.Complete, null, null, []);

    internal static SupportClusterPlacementSequencePrepareResult Prepared(
        SupportClusterPlacementScheduledConstraint scheduledConstraint,
        SupportClusterPlacementPreparedSequenceStep step) =>
        new(SupportClusterPlacementSequencePrepareOutcome.Prepared,
            scheduledConstraint ?? throw new ArgumentNullException(nameof(scheduledConstraint)),
            step ?? throw new ArgumentNullException(nameof(step)), []);

    internal static SupportClusterPlacementSequencePrepareResult NotPrepared(
        SupportClusterPlacementSequencePrepareOutcome outcome,
        SupportClusterPlacementScheduledConstraint scheduledConstraint,
        IEnumerable<string> issueCodes)
    {
        if (outcome is SupportClusterPlacementSequencePrepareOutcome.Prepared or SupportClusterPlacementSequencePrepareOutcome.Complete)
            throw new ArgumentException("A step that was not prepared needs a failure outcome.", nameof(outcome));
        return new(outcome, scheduledConstraint, null, issueCodes ?? []);
    }
}

/// <summary>
/// The project root and the source board and root paths of one placement transaction, each
/// checked to stay inside the project, with every publication path checked the same way.
/// </summary>
internal sealed class SupportClusterPlacementTransactionLayout
{
    private SupportClusterPlacementTransactionLayout(string projectRootPath, string sourceBoardRelativePath, string sourceRootRelativePath)
    {
        ProjectRootPath = projectRootPath;
        SourceBoardRelativePath = sourceBoardRelativePath;
        SourceRootRelativePath = sourceRootRelativePath;
    }

    internal string ProjectRootPath { get; }
    internal string SourceBoardRelativePath { get; }
    internal string SourceRootRelativePath { get; }

    internal string Resolve(string relativePath) =>
        SupportClusterPlacementSequenceInput.ResolveContained(ProjectRootPath, relativePath);

    internal static SupportClusterPlacementTransactionLayout Create(
        SupportClusterPlacementPublicationBundle bundle,
        string projectRootPath,
        string sourceBoardRelativePath,
        string sourceRootRelativePath)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        var layout = new SupportClusterPlacementTransactionLayout(
            Path.GetFullPath(SupportClusterContractGuards.RequireText(projectRootPath, nameof(projectRootPath))),
            sourceBoardRelativePath,
            sourceRootRelativePath);
        var sources = new[] { layout.Resolve(sourceBoardRelativePath), layout.Resolve(sourceRootRelativePath) };
        // Outputs never overwrite the sources they are checked against.
        foreach (var file in bundle.Files)
        {
            if (sources.Contains(layout.Resolve(file.Artifact.RelativePath), StringComparer.OrdinalIgnoreCase))
                throw new ArgumentException($"Placement output '{file.Artifact.RelativePath}' collides with a source file.");
        }
        return layout;
    }
}

/// <summary>
/// A placement transaction prepared and verified on the AI branch: its preview and verification,
/// and accept (which reads the accepted state back from disk) or reject.
/// </summary>
internal sealed class SupportClusterPlacementPreparedTransaction
{
    private readonly DesignTransaction _transaction;
    private readonly SupportClusterPlacementTransactionPlan _plan;

    internal SupportClusterPlacementPreparedTransaction(DesignTransaction transaction, SupportClusterPlacementTransactionPlan plan)
    {
        _transaction = transaction ?? throw new ArgumentNullException(nameof(transaction));
        _plan = plan ?? throw new ArgumentNullException(nameof(plan));
    }

    internal DesignTransactionPreview Preview => _transaction.Preview
        ?? throw new InvalidOperationException("The placement transaction has no preview.");

    internal DesignTransactionVerification Verification => _transaction.Verification
        ?? throw new InvalidOperationException("The placement transaction has not been verified.");

    internal DesignTransactionState State => _transaction.State;

    internal bool CanAccept => _transaction.State == DesignTransactionState.Verified
        && _transaction.Verification?.CanAccept == true;

    internal async Task<SupportClusterPlacementAcceptedState> AcceptAsync(CancellationToken cancellationToken)
    {
        await _transaction.AcceptAsync(cancellationToken).ConfigureAwait(false);
        return await _plan.ReadAcceptedStateAsync(cancellationToken).ConfigureAwait(false);
    }

    internal Task RejectAsync(CancellationToken cancellationToken) => _transaction.RejectAsync(cancellationToken);
}

