namespace TorlaVo.AI.Models;

/// <summary>
/// User-selected authority envelope for one agent session.
/// </summary>
public enum AgentPermissionMode
{
    /// <summary>New tool families require an explicit user checkpoint.</summary>
    Checkpointed,
    /// <summary>Interactive mechanical edits are automatic; design meaning remains deliberate.</summary>
    Guided,
    /// <summary>Capabilities authorized by preceding selections can continue automatically.</summary>
    Autonomous
}
