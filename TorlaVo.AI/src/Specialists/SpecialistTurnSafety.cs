using TorlaVo.AI.Orchestration;

namespace TorlaVo.AI.Specialists;

/// <summary>
/// Edit-safety policy for specialist turns: a git safety branch named <c>ai/{taskId}</c> is created
/// before an edit-capable turn and left open for the user to accept/reject.
/// <para>
/// An edit-capable specialist's model turn runs inside a safety git branch whenever the host has git
/// support; the resulting diff is the user's to accept or reject through the review surface.
/// </para>
/// </summary>
public static class SpecialistTurnSafety
{
    /// <summary>
    /// Runs a specialist model turn. If the session is edit-capable and the task manager
    /// has git support, the turn runs inside a <c>ai/{taskId}</c> safety branch. Otherwise — no edit
    /// capability, or no git to isolate it — the turn runs directly.
    /// </summary>
    public static Task<AiTaskResult> RunTurnWithSafetyAsync(
        ISpecialistSession session,
        AiTaskManager? taskManager,
        string title,
        string userMessage,
        CancellationToken cancellationToken = default)
    {
        System.ArgumentNullException.ThrowIfNull(session);
        System.ArgumentNullException.ThrowIfNull(title);
        System.ArgumentNullException.ThrowIfNull(userMessage);

        // All three conditions are needed for a branch; a session that is not edit-capable never
        // gets one, even with git present.
        if (session.IsEditCapable && taskManager is not null && taskManager.HasGitSupport)
        {
            return taskManager.ExecuteWithSafetyAsync(
                token => session.SendAsync(userMessage, token),
                title + ": " + userMessage,
                cancellationToken);
        }

        // Both paths return an AiTaskResult, so callers read the answer the same way whether or
        // not a branch was made.
        return RunTurnDirectAsync(session, userMessage, cancellationToken);
    }

    private static async Task<AiTaskResult> RunTurnDirectAsync(
        ISpecialistSession session,
        string userMessage,
        CancellationToken cancellationToken)
    {
        string answer = await session.SendAsync(userMessage, cancellationToken).ConfigureAwait(false);

        return new AiTaskResult
        {
            Messages =
            [
                new Models.AiChatMessage(Models.ChatRole.Assistant, answer, System.DateTime.UtcNow),
            ],
        };
    }
}
