/*
 * Prepares a design transaction that publishes a placement bundle and leaves it previewed and
 * verified but not yet accepted. PrepareOnAiBranchAsync checks the bundle's output paths against
 * the project layout and turns them into repository-relative paths. It then builds a coordinator
 * whose only isolation provider is a Git backend limited to those paths, and hands everything to
 * PrepareAsync. PrepareAsync builds the plan, binds its parts into a request, and runs prepare,
 * preview and verify in that order before wrapping the transaction with its plan.
 */
using TorlaVo.AI.Design.Transactions;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Git;

namespace TorlaVo.AI.Ir.Placement;

/// <summary>
/// Publishes a qualified placement bundle through a design transaction: the plan guards the exact
/// source pair and writes the five artifacts, the transaction is prepared, previewed and verified,
/// and the caller accepts or rejects it. On the AI task branch the Git isolation may touch only
/// the bundle's files.
/// </summary>
internal static class SupportClusterPlacementTransactionPublisher
{
    internal static Task<SupportClusterPlacementPreparedTransaction> PrepareOnAiBranchAsync(
        SupportClusterPlacementPublicationBundle bundle,
        string projectRootPath,
        string sourceBoardRelativePath,
        string sourceRootRelativePath,
        ReadOnlyMemory<byte> exactSourceRootBytes,
        Func<DesignRevisionRoot> currentRootProvider,
        AiTaskBranchManager branchManager,
        IDesignTransactionFaultInjector? faultInjector,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        ArgumentNullException.ThrowIfNull(branchManager);
        // A manager without a working directory has no repository to isolate against, so
        // preparation stops here before any path is resolved.
        var repositoryPath = branchManager.WorkingDirectory
            ?? throw new InvalidOperationException("Placement publication requires an open Git repository.");
        // Create throws if any path leaves the project root, or if an output resolves, ignoring
        // case, to the source board or source root file.
        var layout = SupportClusterPlacementTransactionLayout.Create(
            bundle, projectRootPath, sourceBoardRelativePath, sourceRootRelativePath);
        // Git records paths relative to its working directory with '/' separators.
        var repositoryRelativePaths = bundle.Files
            .Select(file => Path.GetRelativePath(repositoryPath, layout.Resolve(file.Artifact.RelativePath))
                .Replace(Path.DirectorySeparatorChar, '/')
                .Replace(Path.AltDirectorySeparatorChar, '/'))
            .ToArray();
        // The backend gets only these paths; for example, repository /r, project root /r/p and
        // artifact out/a.json give p/out/a.json.
        var backend = new AiTaskBranchGitIsolationBackend(branchManager, repositoryRelativePaths);
        var coordinator = new DesignTransactionCoordinator([new GitDesignTransactionIsolationProvider(backend)]);
        return PrepareAsync(new SupportClusterPlacementTransactionPublisherInput(
            bundle,
            projectRootPath,
            sourceBoardRelativePath,
            sourceRootRelativePath,
            exactSourceRootBytes,
            currentRootProvider,
            coordinator,
            faultInjector), cancellationToken);
    }

    internal static async Task<SupportClusterPlacementPreparedTransaction> PrepareAsync(
        SupportClusterPlacementTransactionPublisherInput input,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(input);
        cancellationToken.ThrowIfCancellationRequested();
        // The plan supplies the executors, evaluator, participants, verifier and resolver the
        // request needs, and the returned wrapper keeps it to read the accepted state back after
        // acceptance.
        var plan = new SupportClusterPlacementTransactionPlan(input);
        var request = new DesignTransactionRequest(
            input.Bundle.Admission.ChangeSet,
            input.CurrentRootProvider,
            plan.ExecutorRegistry,
            plan.PreconditionEvaluator,
            [plan.SourceGuardParticipant, plan.OutputParticipant],
            [plan.Verifier],
            plan.CreationResolver,
            input.FaultInjector,
            input.Bundle.Admission.CurrentRootHistory);
        // Preview and verification run on the prepared transaction in this order, and the
        // wrapper's CanAccept is true only once the state is Verified and the verification allows
        // acceptance.
        var transaction = await input.Coordinator.PrepareAsync(request, cancellationToken).ConfigureAwait(false);
        await transaction.PreviewAsync(cancellationToken).ConfigureAwait(false);
        await transaction.VerifyAsync(cancellationToken).ConfigureAwait(false);
        return new SupportClusterPlacementPreparedTransaction(transaction, plan);
    }
}
