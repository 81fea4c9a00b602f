using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.SemanticKernel;
using Microsoft.SemanticKernel.ChatCompletion;
using TorlaVo.AI.Models;
using TorlaVo.AI.Telemetry;

namespace TorlaVo.AI.Specialists;

/// <summary>
/// A live conversation with one specialist over its own scoped kernel: the chat history starts
/// with the specialist's system prompt, every model call is accounted in the session's token
/// ledger (and transcript, when recording), and a tool loop that would overrun the budget stops
/// with an exhaustion message as the reply.
/// </summary>
public sealed class SpecialistSession : ISpecialistSession
{
    private readonly PromptExecutionSettings _settings;
    private readonly ChatHistory _history = new();
    private readonly RecordingChatCompletionService _chat;
    private readonly SessionBudgetStop _budgetStop = new();
    private bool _disposed;

    internal SpecialistSession(Kernel kernel, PromptExecutionSettings settings, string systemPrompt,
        TokenLedger ledger, LlmTranscriptRecorder? recorder, string specialistId, string route,
        string sessionId, bool editCapable)
    {
        Kernel = kernel ?? throw new ArgumentNullException(nameof(kernel));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        Ledger = ledger ?? throw new ArgumentNullException(nameof(ledger));
        SpecialistId = specialistId;
        Route = route;
        SessionId = sessionId;
        EditCapable = editCapable;
        if (!string.IsNullOrWhiteSpace(systemPrompt))
            _history.AddSystemMessage(systemPrompt);
        _chat = new RecordingChatCompletionService(Kernel.GetRequiredService<IChatCompletionService>(),
            ledger, recorder, specialistId, route);
        // Budget first: a round the session cannot afford is stopped before any tool of it runs.
        Kernel.AutoFunctionInvocationFilters.Add(new SessionAutoInvocationFilter(ledger, recorder, specialistId, route,
            RecordingChatCompletionService.MaxTokens(settings), _budgetStop));
        Kernel.AutoFunctionInvocationFilters.Add(new DelegateAutoFunctionInvocationFilter(
            detail => ToolCallStarted?.Invoke(detail),
            detail => ToolCallCompleted?.Invoke(detail)));
    }

    public Kernel Kernel { get; }
    public TokenLedger Ledger { get; }
    public string SpecialistId { get; }
    public string Route { get; }
    public string SessionId { get; }
    public bool EditCapable { get; }
    public bool IsEditCapable => EditCapable;
    public long TokensSpent => Ledger.SpentTokens;

    /// <summary>The conversation so far, system prompt first.</summary>
    public IReadOnlyList<ChatMessageContent> History => _history;

    public event Action<ToolCallDetail>? ToolCallStarted;
    public event Action<ToolCallDetail>? ToolCallCompleted;

    public async Task<string> SendAsync(string userMessage, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(userMessage);
        ObjectDisposedException.ThrowIf(_disposed, this);
        int mark = _history.Count;
        _history.AddUserMessage(userMessage);
        try
        {
            var reply = await _chat.GetChatMessageContentAsync(_history, _settings, Kernel, cancellationToken).ConfigureAwait(false);
            string text = _budgetStop.Consume() ?? reply.Content ?? string.Empty;
            _history.AddAssistantMessage(text);
            return text;
        }
        catch
        {
            Rewind(mark);
            throw;
        }
    }

    public async IAsyncEnumerable<string> StreamAsync(string userMessage,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(userMessage);
        ObjectDisposedException.ThrowIf(_disposed, this);
        int mark = _history.Count;
        _history.AddUserMessage(userMessage);
        var text = new StringBuilder();
        bool completed = false;
        try
        {
            await foreach (var chunk in _chat.GetStreamingChatMessageContentsAsync(_history, _settings, Kernel, cancellationToken).ConfigureAwait(false))
            {
                if (string.IsNullOrEmpty(chunk.Content))
                    continue;
                text.Append(chunk.Content);
                yield return chunk.Content;
            }
            completed = true;
        }
        finally
        {
            if (!completed)
                Rewind(mark);
        }

        if (_budgetStop.Consume() is { } stopped)
        {
            text.Append(stopped);
            yield return stopped;
        }
        _history.AddAssistantMessage(text.ToString());
    }

    private void Rewind(int count)
    {
        // A failed turn leaves no half-turn behind: the user message and any tool traffic go.
        while (_history.Count > count)
            _history.RemoveAt(_history.Count - 1);
    }

    public void Dispose() => _disposed = true;
}

/// <summary>
/// The live specialist sessions of a process, by session id, capped: when a new session would
/// exceed the cap, the least recently used one is dropped and disposed.
/// </summary>
public sealed class SpecialistSessionRegistry
{
    private readonly object _gate = new();
    private readonly int _capacity;
    private readonly LinkedList<(string SessionId, SpecialistDefinition Definition, ISpecialistSession Session)> _byUse = new();

    public SpecialistSessionRegistry(int capacity = 8)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
        _capacity = capacity;
    }

    public int Count { get { lock (_gate) return _byUse.Count; } }

    public void Add(SpecialistDefinition definition, ISpecialistSession session)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(session);
        ISpecialistSession? evicted = null;
        lock (_gate)
        {
            _byUse.AddFirst((session.SessionId, definition, session));
            if (_byUse.Count > _capacity)
            {
                evicted = _byUse.Last!.Value.Session;
                _byUse.RemoveLast();
            }
        }
        evicted?.Dispose();
    }

    public bool TryGet(string sessionId, out SpecialistDefinition? definition, out ISpecialistSession? session)
    {
        lock (_gate)
        {
            for (var node = _byUse.First; node is not null; node = node.Next)
            {
                if (!string.Equals(node.Value.SessionId, sessionId, StringComparison.Ordinal))
                    continue;
                _byUse.Remove(node);
                _byUse.AddFirst(node);
                (definition, session) = (node.Value.Definition, node.Value.Session);
                return true;
            }
        }
        (definition, session) = (null, null);
        return false;
    }
}

/// <summary>The outcome of one interactive specialist turn: which session, whose answer, the tools it
/// called (in completion order) and the session's token spend so far.</summary>
public sealed record SpecialistSessionTurnResult(
    string SessionId,
    string SpecialistId,
    string Title,
    string Answer,
    IReadOnlyList<string> ToolCalls,
    long TokensSpent);
