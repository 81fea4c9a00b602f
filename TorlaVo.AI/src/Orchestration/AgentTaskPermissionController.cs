/*
 * Returns Stop, Allow or Deny for each tool call before it runs. A ForbiddenAuthority effect stops
 * the call in every mode. In Autonomous mode, each call consumes one attempt from the tracker. In
 * Guided mode, only mutating calls wait on the confirmation callback. Other modes allow every
 * call.
 */
using TorlaVo.AI.Design.Safety;
using TorlaVo.AI.Models;

namespace TorlaVo.AI.Orchestration;

/// <summary>
/// Mode-specific pre-execution authority for agent tools. Guided preserves
/// form-controlled mutations; Autonomous uses typed undo/ERC/DRC/budget gates.
/// </summary>
public sealed class AgentTaskPermissionController
{
    /// <summary>
    /// Receives the pending call and returns true to allow the mutation or false to deny it.
    /// </summary>
    private readonly Func<ToolCallDetail, CancellationToken, Task<bool>>? _confirmMutation;

    public AgentTaskPermissionController(
        AgentPermissionMode mode,
        AgentTaskBudgetTracker? budget = null,
        Func<ToolCallDetail, CancellationToken, Task<bool>>? confirmMutation = null)
    {
        Mode = mode;
        Budget = budget;
        _confirmMutation = confirmMutation;
    }

    public AgentPermissionMode Mode { get; }
    public AgentTaskBudgetTracker? Budget { get; }

    public async Task<AgentToolInvocationDecision> AuthorizeAsync(
        ToolCallDetail detail, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(detail);
        cancellationToken.ThrowIfCancellationRequested();

        var effect = ToolEffectManifest.ResolveKernelFunctionEffect(detail.FunctionName);
        if (effect == ToolEffectKind.ForbiddenAuthority)
            return AgentToolInvocationDecision.Stop;

        if (Mode == AgentPermissionMode.Autonomous)
        {
            // A missing tracker or a refused reservation ends the run, and the budget's reason is
            // discarded here.
            if (Budget is null ||
                !Budget.TryStartAttempt(out _))
                return AgentToolInvocationDecision.Stop;
            return AgentToolInvocationDecision.Allow;
        }

        // Non-mutating calls in Guided mode, and every call in any mode other than Guided or
        // Autonomous, pass with no prompt.
        if (Mode != AgentPermissionMode.Guided ||
            effect != ToolEffectKind.Mutating)
            return AgentToolInvocationDecision.Allow;

        // With no callback, a Guided mutation is denied, which refuses only this call and does not
        // stop the run.
        if (_confirmMutation is null)
            return AgentToolInvocationDecision.Deny;

        var confirmed = await _confirmMutation(detail, cancellationToken)
            .ConfigureAwait(false);
        return confirmed
            ? AgentToolInvocationDecision.Allow
            : AgentToolInvocationDecision.Deny;
    }
}
