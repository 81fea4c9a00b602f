using TorlaVo.AI.Models;

namespace TorlaVo.AI.Orchestration;

/// <summary>
/// The decision on one tool invocation: allow it, deny it, or stop.
/// </summary>
public enum AgentToolInvocationDecision
{
    /// <summary>
    /// Deny refuses only this call, while Stop ends the run.
    /// </summary>
    Allow,
    Deny,
    Stop
}
