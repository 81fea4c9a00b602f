/*
 * Prepares a design transaction for a schematic artifact package, then runs its preview and
 * verification and returns them with the transaction. The Git-branch entry points turn the package
 * layout's allowed files into repository-relative paths. They give those paths to a branch-backed
 * isolation backend and pass a coordinator built on it to the general preparation path. That path
 * reads the current root once and builds a layout, authorization and plan from it. It then asks
 * the coordinator for a transaction made from the authorization's change set and executor registry
 * and the plan's precondition evaluator, participant and verifier. Overloads without a root
 * history pass an empty list.
 */
namespace TorlaVo.AI.Services.Workflow;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorlaVo.AI.Design.Transactions;
using TorlaVo.AI.Ir;
using TorlaVo.AI.Models.Workflow;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Git;

/// <summary>
/// Links the accepted schematic execution artifact package to a Git-backed
/// design transaction.  Preparation deliberately stops before canonical promotion:
/// callers must review the preview and verification, then explicitly invoke commit.
/// </summary>
internal static class SchematicQualifiedArtifactPublisher
{
    /// <summary>
    /// Convenience overload for callers with no earlier roots: it forwards an empty history to the
    /// full Git-branch overload.
    /// </summary>
    internal static Task<SchematicQualifiedArtifactPublicationResult> PrepareOnAiBranchAsync(
        SchematicQualifiedArtifactPackage package,
        DesignWorkflow workflow,
        Func<DesignRevisionRoot> currentRootProvider,
        AiTaskBranchManager branchManager,
        CancellationToken cancellationToken = default)
        => PrepareOnAiBranchAsync(
            package,
            workflow,
            currentRootProvider,
            branchManager,
            Array.Empty<DesignRevisionRoot>(),
            cancellationToken);

    internal static Task<SchematicQualifiedArtifactPublicationResult> PrepareOnAiBranchAsync(
        SchematicQualifiedArtifactPackage package,
        DesignWorkflow workflow,
        Func<DesignRevisionRoot> currentRootProvider,
        AiTaskBranchManager branchManager,
        IReadOnlyList<DesignRevisionRoot> currentRootHistory,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(package);
        ArgumentNullException.ThrowIfNull(workflow);
        ArgumentNullException.ThrowIfNull(currentRootProvider);
        ArgumentNullException.ThrowIfNull(branchManager);

        // A branch manager without a working directory is rejected here, before any layout or path
        // work is done.
        var repositoryPath = branchManager.WorkingDirectory
            ?? throw new InvalidOperationException("Qualified publication requires an open Git repository.");
        var layout = SchematicQualifiedArtifactPublicationLayout.Create(workflow, package);
        // Each allowed file path is made relative to the repository working directory, and both
        // separator kinds become '/'. For example, on Windows "C:\repo\out\a.json" under "C:\repo"
        // becomes "out/a.json".
        var repositoryRelativePaths = layout.AllowedRelativePaths
            .Select(layout.AllowedFilePath)
            .Select(path => Path.GetRelativePath(repositoryPath, path)
                .Replace(Path.DirectorySeparatorChar, '/')
                .Replace(Path.AltDirectorySeparatorChar, '/'))
            .ToArray();

        // The backend receives only the repository-relative paths computed above, not the absolute
        // layout paths.
        var backend = new AiTaskBranchGitIsolationBackend(branchManager, repositoryRelativePaths);
        // The coordinator is built with the Git isolation provider as its only provider.
        var coordinator = new DesignTransactionCoordinator(new[] { new GitDesignTransactionIsolationProvider(backend) });
        return PrepareAsync(
            package,
            workflow,
            currentRootProvider,
            coordinator,
            currentRootHistory,
            cancellationToken);
    }

    /// <summary>
    /// Convenience overload that forwards an empty root history to the full preparation overload.
    /// </summary>
    internal static Task<SchematicQualifiedArtifactPublicationResult> PrepareAsync(
        SchematicQualifiedArtifactPackage package,
        DesignWorkflow workflow,
        Func<DesignRevisionRoot> currentRootProvider,
        DesignTransactionCoordinator coordinator,
        CancellationToken cancellationToken = default)
        => PrepareAsync(
            package,
            workflow,
            currentRootProvider,
            coordinator,
            Array.Empty<DesignRevisionRoot>(),
            cancellationToken);

    internal static async Task<SchematicQualifiedArtifactPublicationResult> PrepareAsync(
        SchematicQualifiedArtifactPackage package,
        DesignWorkflow workflow,
        Func<DesignRevisionRoot> currentRootProvider,
        DesignTransactionCoordinator coordinator,
        IReadOnlyList<DesignRevisionRoot> currentRootHistory,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(package);
        ArgumentNullException.ThrowIfNull(workflow);
        ArgumentNullException.ThrowIfNull(currentRootProvider);
        ArgumentNullException.ThrowIfNull(coordinator);

        // Cancellation is checked before the root provider is called, so a cancelled call never
        // reads the current root.
        cancellationToken.ThrowIfCancellationRequested();
        // A null root is treated as an error rather than an empty design.
        var baseRoot = currentRootProvider()
            ?? throw new InvalidOperationException("The current qualified design root is unavailable.");

        // On the Git-branch path this layout is built a second time from the same workflow and
        // package.
        var layout = SchematicQualifiedArtifactPublicationLayout.Create(workflow, package);
        var authorization = SchematicQualifiedArtifactPublicationAuthorization.Create(
            baseRoot,
            workflow,
            package,
            layout,
            currentRootHistory);
        var plan = new SchematicQualifiedArtifactPublicationPlan(
            package,
            workflow,
            currentRootProvider,
            authorization,
            layout,
            currentRootHistory);

        // The request gets the root provider itself rather than the captured baseRoot, along with
        // the same history used for authorization.
        var request = new DesignTransactionRequest(
            authorization.ChangeSet,
            currentRootProvider,
            authorization.ExecutorRegistry,
            plan.PreconditionEvaluator,
            new[] { plan.Participant },
            new[] { plan.Verifier },
            currentRootHistory: currentRootHistory);

        // Prepare, preview and verify run one after another, each awaited before the next; nothing
        // here commits the transaction.
        var transaction = await coordinator.PrepareAsync(request, cancellationToken).ConfigureAwait(false);
        var preview = await transaction.PreviewAsync(cancellationToken).ConfigureAwait(false);
        var verification = await transaction.VerifyAsync(cancellationToken).ConfigureAwait(false);
        // The authorization and plan are returned alongside the transaction so the caller has the
        // inputs behind the preview and verification.
        return new SchematicQualifiedArtifactPublicationResult(
            transaction,
            preview,
            verification,
            authorization,
            plan);
    }
}
