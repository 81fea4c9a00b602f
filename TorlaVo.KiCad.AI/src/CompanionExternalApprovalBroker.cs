using TorlaVo.KiCad.Core;

namespace TorlaVo.KiCad.AI;

/// <summary>
/// Holds the one external MCP approval a task may be waiting on, until the engineer allows or
/// denies it in the approval panel. Cancelling the waiting turn withdraws the request.
/// </summary>
public sealed class CompanionExternalApprovalBroker
{
    private readonly object _gate = new();
    private readonly Dictionary<Guid, (CompanionExternalApprovalRequest Request, TaskCompletionSource<bool> Decision)> _pending = [];

    /// <summary>Raised with the task's id when a request is published and when it ends.</summary>
    public event Action<Guid>? Changed;

    /// <summary>The request the task is waiting on, or null.</summary>
    public CompanionExternalApprovalRequest? GetPending(Guid taskId)
    {
        lock (_gate) return _pending.TryGetValue(taskId, out var pending) ? pending.Request : null;
    }

    /// <summary>Waits for the engineer's decision on <paramref name="invocation"/>: true only when allowed.</summary>
    public async Task<bool> RequestAsync(ExternalMcpInvocation invocation, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(invocation);
        cancellationToken.ThrowIfCancellationRequested();
        var request = new CompanionExternalApprovalRequest(Guid.NewGuid(), invocation);
        var decision = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_gate)
        {
            if (_pending.ContainsKey(invocation.TaskId))
                throw new PluginException("Another external tool approval is already waiting for this task.");
            _pending[invocation.TaskId] = (request, decision);
        }
        try
        {
            using var registration = cancellationToken.Register(() => decision.TrySetCanceled(cancellationToken));
            Changed?.Invoke(invocation.TaskId);
            return await decision.Task.ConfigureAwait(false);
        }
        finally
        {
            lock (_gate)
            {
                if (_pending.TryGetValue(invocation.TaskId, out var pending) && pending.Request.RequestId == request.RequestId)
                    _pending.Remove(invocation.TaskId);
            }
            Changed?.Invoke(invocation.TaskId);
        }
    }

    /// <summary>Records the engineer's decision for the task's pending request.</summary>
    public Task ResolveAsync(Guid taskId, Guid requestId, bool allow, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        TaskCompletionSource<bool> decision;
        lock (_gate)
        {
            if (!_pending.TryGetValue(taskId, out var pending) || pending.Request.RequestId != requestId)
                throw new PluginException("This external tool approval is no longer pending.");
            _pending.Remove(taskId);
            decision = pending.Decision;
        }
        decision.TrySetResult(allow);
        return Task.CompletedTask;
    }
}
