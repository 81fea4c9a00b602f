using System.Linq;
using TorlaVo.AI.Models;
using TorlaVo.AI.Orchestration;

namespace TorlaVo.AI.Specialists;

/// <summary>
/// The interactive, multi-turn vehicle for the user-facing <see cref="SpecialistKind.Designer"/>
/// specialists (<c>layout</c> / <c>schematic</c> / <c>firmware</c>), mirroring the in-app specialist chat:
/// <list type="bullet">
///   <item><description>A FRESH session starts for the requested specialist. For an edit-capable one,
///   its turn is wrapped in the <c>ai/{taskId}</c> safety branch. The caller gets a summary now and
///   the <c>sessionId</c> to continue it later.</description></item>
///   <item><description>A CONTINUING call passes that <c>sessionId</c>. The stored specialist handles the
///   follow-up with its transcript intact. If it is edit-capable, the turn again runs in a safety
///   branch.</description></item>
/// </list>
/// This type owns the pure resolution/lifecycle logic (start vs continue and the edit-capable safety
/// wrap) so it can be unit-tested without an MCP transport.
/// </summary>
public static class SpecialistSessionRunner
{
    /// <summary>
    /// Runs one multi-turn interactive turn.
    /// <para>Pass <paramref name="sessionId"/> to CONTINUE a live session (the <paramref name="id"/> must
    /// match the session's specialist); omit it to START a fresh session for that specialist. An
    /// edit-capable specialist's turn runs in an <c>ai/{taskId}</c> safety branch when git is
    /// available.</para>
    /// </summary>
    public static async Task<SpecialistSessionTurnResult> RunTurnAsync(
        SpecialistCatalog catalog,
        SpecialistSessionRegistry sessions,
        Func<SpecialistDefinition, ISpecialistSession> sessionFactory,
        string id,
        string message,
        string? sessionId,
        AiTaskManager? taskManager = null,
        CancellationToken cancellationToken = default)
    {
        System.ArgumentNullException.ThrowIfNull(catalog);
        System.ArgumentNullException.ThrowIfNull(sessions);
        System.ArgumentNullException.ThrowIfNull(sessionFactory);
        System.ArgumentNullException.ThrowIfNull(id);
        System.ArgumentNullException.ThrowIfNull(message);

        // Computed once per turn from the task manager's current state; a null task manager means
        // no git safety.
        bool hasGitSafety = taskManager is not null && taskManager.HasGitSupport;

        // Resolve the existing session or create a new one.
        SpecialistDefinition definition;
        ISpecialistSession session;
        // An empty sessionId counts as absent and starts a fresh session, the same as null.
        if (!string.IsNullOrEmpty(sessionId))
        {
            (definition, session) = ContinueSession(sessions, id, sessionId!, hasGitSafety);
        }
        else
        {
            (definition, session) = StartNewSession(catalog, sessions, sessionFactory, id, hasGitSafety);
        }

        // Tool names are gathered only while this turn runs, in completion order, with duplicates
        // kept, so the result lists every call this turn made.
        var toolCalls = new List<string>();
        void OnToolCall(ToolCallDetail detail) => toolCalls.Add(detail.FunctionName);
        session.ToolCallCompleted += OnToolCall;

        string answer;
        try
        {
            // Edit-capable turns run inside an ai/{taskId} safety branch, a fresh task per turn even
            // within one session.
            var result = await SpecialistTurnSafety.RunTurnWithSafetyAsync(
                session, taskManager, definition.Title, message, cancellationToken).ConfigureAwait(false);
            // Only the last message counts as the answer; an empty message list gives an empty
            // answer rather than an exception.
            answer = result.Messages.Count > 0 ? result.Messages[^1].Content : string.Empty;
        }
        finally
        {
            // Detach even when the turn throws, so a session kept in the registry never holds a
            // handler that would write into this call's tool list on a later turn.
            session.ToolCallCompleted -= OnToolCall;
        }

        return new SpecialistSessionTurnResult(
            session.SessionId,
            definition.Id,
            definition.Title,
            answer,
            toolCalls,
            session.TokensSpent);
    }

    /// <summary>Opens a brand-new session for <paramref name="id"/>; an edit-capable one is refused
    /// outright without git (its changes could not be isolated for review).</summary>
    private static (SpecialistDefinition Definition, ISpecialistSession Session) StartNewSession(
        SpecialistCatalog catalog,
        SpecialistSessionRegistry sessions,
        Func<SpecialistDefinition, ISpecialistSession> sessionFactory,
        string id,
        bool hasGitSafety)
    {
        var definition = ResolveDesigner(catalog, id);
        var session = sessionFactory(definition);
        if (session.IsEditCapable && !hasGitSafety)
        {
            // The session was never registered, so it has to be disposed here or nothing else
            // would release it.
            session.Dispose();
            throw EditCapableRefused(id);
        }

        // Registration happens only after the edit-capable check passes, so a refused start leaves
        // nothing in the registry.
        sessions.Add(definition, session);
        return (definition, session);
    }

    /// <summary>Validates a continuation against the live session (the right specialist, and — if
    /// edit-capable — git available).</summary>
    private static (SpecialistDefinition Definition, ISpecialistSession Session) ContinueSession(
        SpecialistSessionRegistry sessions,
        string id,
        string sessionId,
        bool hasGitSafety)
    {
        // A successful lookup with a null definition or session is treated the same as an unknown
        // id.
        if (!sessions.TryGet(sessionId, out var definition, out var session)
            || definition is null || session is null)
        {
            throw new System.InvalidOperationException(
                $"No active specialist session with sessionId '{sessionId}'. It may never have " +
                "existed, or have ended/been evicted (sessions are capped and least-recently-used " +
                "ones are dropped when the cap is exceeded). Omit sessionId to start a new session.");
        }

        // Ordinal comparison, so an id that differs only by case is rejected rather than matched
        // to this session.
        if (!string.Equals(definition.Id, id, System.StringComparison.Ordinal))
        {
            throw new System.InvalidOperationException(
                $"Session '{sessionId}' belongs to specialist '{definition.Id}', not '{id}'. Pass the matching " +
                $"id ('{definition.Id}'), or omit sessionId to start a new session with '{id}'.");
        }

        // Git availability can change since the session was opened — the same guard as a start.
        if (session.IsEditCapable && !hasGitSafety)
        {
            // The session is not disposed here: it stays in the registry and can be continued once
            // git is available again.
            throw EditCapableRefused(id);
        }

        return (definition, session);
    }

    /// <summary>
    /// Builds the exception for an edit-capable Designer refused because no git repository
    /// is available to isolate its changes.
    /// </summary>
    private static System.InvalidOperationException EditCapableRefused(string id) =>
        new(
            $"Specialist '{id}' scopes edit-capable (mutating) tools, but no open git repository is " +
            "available to isolate its changes for review. Edit-capable specialist turns run on an " +
            "ai/{taskId} safety branch (accept/reject review, as in the in-app chat surface), which " +
            "requires a git repo. Open the project as a git repository and retry, or use the in-app " +
            "chat surface. No session was started.");

    /// <summary>Resolves a <see cref="SpecialistKind.Designer"/> definition by id, or throws with the
    /// list of registered interactive specialists.</summary>
    private static SpecialistDefinition ResolveDesigner(SpecialistCatalog catalog, string id)
    {
        // A known id whose kind is not Designer is refused the same as an unknown id.
        if (catalog.TryGet(id, out var definition) && definition is not null
            && definition.Kind == SpecialistKind.Designer)
        {
            return definition;
        }

        var available = catalog.All
            .Where(d => d.Kind == SpecialistKind.Designer)
            .Select(d => d.Id)
            .ToList();

        // An empty catalog still gives a readable message instead of a blank list.
        string list = available.Count == 0 ? "(none registered)" : string.Join(", ", available);
        throw new System.InvalidOperationException(
            $"'{id}' is not an available interactive (Designer) specialist. Available designers: {list}.");
    }
}
