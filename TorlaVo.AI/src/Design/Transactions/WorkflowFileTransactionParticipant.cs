/*
 * Tracks a single workflow file as a transaction participant by handing all of its work to a
 * FileTreeTransactionParticipant. That inner participant is rooted at the file's parent directory
 * and is given the file name as its only entry. The constructor resolves the absolute path once
 * and wraps the apply and read-back callbacks so that they receive that path. Every interface
 * member forwards to the inner participant unchanged, and FilePath is the only thing added.
 */
using TorlaVo.Core.Design.Changes;

namespace TorlaVo.AI.Design.Transactions;

public sealed class WorkflowFileTransactionParticipant : IDesignTransactionParticipant
{
    private readonly FileTreeTransactionParticipant _inner;

    public WorkflowFileTransactionParticipant(
        string id,
        string filePath,
        DesignImpactSet impact,
        Func<DesignTransactionContext, string, CancellationToken, ValueTask> apply,
        Func<DesignTransactionContext, string, CancellationToken, ValueTask> validateReadBack)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        ArgumentNullException.ThrowIfNull(apply);
        ArgumentNullException.ThrowIfNull(validateReadBack);

        // The path is resolved against the current directory at construction. For example,
        // "flows/a.yml" with /repo as the current directory becomes /repo/flows/a.yml, which gives
        // the directory /repo/flows and the entry "a.yml".
        var fullPath = Path.GetFullPath(filePath);
        // GetDirectoryName returns null for a root path, which cannot serve as the inner
        // participant's root, so such a path is rejected here.
        var directory = Path.GetDirectoryName(fullPath)
            ?? throw new ArgumentException("Workflow file requires a parent directory.", nameof(filePath));
        var relativePath = Path.GetFileName(fullPath);
        FilePath = fullPath;
        // The lambdas capture fullPath, so the callbacks always get the absolute path resolved
        // here, whatever the current directory is later.
        _inner = new FileTreeTransactionParticipant(
            id,
            directory,
            [relativePath],
            impact,
            (context, ct) => apply(context, fullPath, ct),
            null,
            (context, ct) => validateReadBack(context, fullPath, ct));
    }

    public string FilePath { get; }
    public string Id => _inner.Id;
    public DesignImpactSet Impact => _inner.Impact;
    public bool SupportsLocalRollback => _inner.SupportsLocalRollback;

    public ValueTask SnapshotAsync(DesignTransactionContext context, CancellationToken cancellationToken)
        => _inner.SnapshotAsync(context, cancellationToken);

    public ValueTask ApplyAsync(DesignTransactionContext context, CancellationToken cancellationToken)
        => _inner.ApplyAsync(context, cancellationToken);

    public ValueTask MaterializeAsync(DesignTransactionContext context, CancellationToken cancellationToken)
        => _inner.MaterializeAsync(context, cancellationToken);

    public ValueTask ValidateReadBackAsync(DesignTransactionContext context, CancellationToken cancellationToken)
        => _inner.ValidateReadBackAsync(context, cancellationToken);

    public ValueTask<DesignImpactSet> GetObservedImpactAsync(DesignTransactionContext context, CancellationToken cancellationToken)
        => _inner.GetObservedImpactAsync(context, cancellationToken);

    public ValueTask<DesignTransactionParticipantPreview> PreviewAsync(DesignTransactionContext context, CancellationToken cancellationToken)
        => _inner.PreviewAsync(context, cancellationToken);

    public ValueTask AcceptAsync(DesignTransactionContext context, CancellationToken cancellationToken)
        => _inner.AcceptAsync(context, cancellationToken);

    public ValueTask RestoreAsync(DesignTransactionContext context, CancellationToken cancellationToken)
        => _inner.RestoreAsync(context, cancellationToken);

    public ValueTask CleanupAsync(DesignTransactionContext context, CancellationToken cancellationToken)
        => _inner.CleanupAsync(context, cancellationToken);
}
