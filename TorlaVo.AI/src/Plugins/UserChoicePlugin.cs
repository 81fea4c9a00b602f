using System.ComponentModel;
using Microsoft.SemanticKernel;

namespace TorlaVo.AI.Plugins;

/// <summary>
/// AI plugin that presents clickable buttons to the user and waits for a selection.
/// In GUI mode, buttons are shown in the chat. In CLI mode, text choices are shown.
/// </summary>
public sealed class UserChoicePlugin
{
    private TaskCompletionSource<string>? _pendingChoice;
    // Serializes the check-and-install of _pendingChoice. Two concurrent present_choices calls would
    // otherwise both observe "no pending choice" and install their own TCS — the second install
    // silently overwrites the first, orphaning one task awaiting the cancellation registration.
    private readonly object _pendingGate = new();
    private string? _pendingQuestion;

    /// <summary>
    /// Fired when the AI wants to show choices to the user.
    /// The UI layer subscribes to this and renders clickable buttons.
    /// </summary>
    public event EventHandler<UserChoiceRequest>? ChoicesPresented;

    [KernelFunction("present_choices")]
    [Description("Present a question with clickable buttons to the user and wait for their selection. Use this whenever you need the user to choose between options. The options parameter is pipe-separated (e.g., 'Option A | Option B | Option C'). Returns the exact text of the option the user clicked. Pass recommendedOption (0-based index) to highlight the option you have already determined is most appropriate based on prior tool calls (e.g., run_drc showed clearance errors → recommend the 'Fix DRC' option). Use -1 for no recommendation.")]
    public async Task<string> PresentChoicesAsync(
        [Description("The question to ask the user")] string question,
        [Description("Pipe-separated list of options (e.g., 'Fix A | Fix B | Skip')")] string options,
        [Description("0-based index of the recommended option, or -1 for none. When you have evidence (DRC errors, ERC issues, current selection state) that favors one option, set this so the UI can pre-highlight it.")] int recommendedOption = -1)
    {
        // Checked before the no-subscriber path, so a headless run resolves at once even when no
        // UI is attached; it never touches _pendingChoice, so HasPendingChoice stays false.
        if (AutoSelectRecommended)
        {
            var choices = options.Split('|').Select(o => o.Trim()).Where(o => o.Length > 0).ToArray();
            // An out-of-range or negative recommendation falls back to the first non-empty option
            // rather than throwing.
            int index = recommendedOption >= 0 && recommendedOption < choices.Length ? recommendedOption : 0;
            // When every segment is blank after trimming, the raw options string is returned
            // unchanged.
            return choices.Length != 0 ? choices[index] : options;
        }

        // Text-chat mode (no UI subscribed): print the options and return immediately. The user
        // answers by typing their next message instead of clicking a button.
        if (ChoicesPresented == null)
        {
            string recLine = recommendedOption >= 0 ? $"\nRecommended: option {recommendedOption}" : string.Empty;
            return $"[WAITING FOR USER] {question}\nOptions: {options}{recLine}\n" +
                   "Note: present the choices as [buttons: " + options + "] at the end of your response.";
        }
        // Continuations run asynchronously so SubmitChoice, called from the UI thread, does not
        // run the awaiting model code inline while the click handler is still on the stack.
        var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_pendingGate)
        {
            // Reject reentrance: only one choice in flight at a time. A second present_choices call from
            // the model while the user is still on the first (e.g. split into two parallel tool calls)
            // would otherwise install a new TCS, fire the new event, and orphan the first — the first's
            // future never resolves and its 5-minute timeout eventually fires a confusing error.
            if (_pendingChoice?.Task is { IsCompleted: false })
            {
                // Returned as a normal string result rather than thrown, so the model reads the
                // refusal as tool output and can retry after the user answers.
                return SingleFlightError(_pendingQuestion);
            }
            _pendingChoice = tcs;
            _pendingQuestion = question;
        }

        // Raised outside the lock so a subscriber that calls SubmitChoice or CancelPending
        // synchronously can take _pendingGate without deadlocking.
        ChoicesPresented?.Invoke(this, new UserChoiceRequest(question, options, recommendedOption));

        // Wait for the user to select an option (with timeout).
        using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(5));
        // On timeout the task is cancelled and the await throws; _pendingChoice is not cleared
        // here, but HasPendingChoice and the reentrance check treat a completed task as free.
        cts.Token.Register(() => tcs.TrySetCanceled());

        // The CancellationTokenSource is disposed when this method returns, which also drops the
        // timeout registration.
        return await tcs.Task;
    }

    /// <summary>
    /// Called by the UI layer when the user clicks a button.
    /// Resolves the pending choice task.
    /// </summary>
    public void SubmitChoice(string selectedOption)
    {
        var tcs = ClearPending();
        tcs?.TrySetResult(selectedOption);
    }

    /// <summary>
    /// Called when the UI needs to cancel a pending choice (e.g., user dismissed).
    /// </summary>
    public void CancelPending()
    {
        var tcs = ClearPending();
        tcs?.TrySetCanceled();
    }

    /// <summary>
    /// Takes and clears the slot under the lock so a click and a dismiss racing each other complete
    /// the task at most once; the loser gets null.
    /// </summary>
    private TaskCompletionSource<string>? ClearPending()
    {
        lock (_pendingGate)
        {
            var tcs = _pendingChoice;
            _pendingChoice = null;
            _pendingQuestion = null;
            return tcs;
        }
    }

    /// <summary>
    /// True when the choice pipeline is live and a present_choices call is currently blocked.
    /// Composers can read this to surface a helpful error when a user submits a free-text reply while
    /// the UI is still rendering buttons.
    /// </summary>
    public bool HasPendingChoice
    {
        get
        {
            lock (_pendingGate)
            {
                // A cancelled or already-resolved task counts as no pending choice, so a stale
                // timed-out entry does not block the next question.
                return _pendingChoice?.Task is { IsCompleted: false };
            }
        }
    }

    /// <summary>
    /// Headless testing / regression hook: when set before any choice prompt, PresentChoicesAsync auto-resolves
    /// with the recommended option (defaulting to the first option) instead of blocking on the UI. Production leaves
    /// this at its default.
    /// </summary>
    public bool AutoSelectRecommended { get; set; }

    private static string SingleFlightError(string? pendingQuestion)
    {
        // Names the blocked question so the model can see which prompt is still open.
        string blocked = string.IsNullOrEmpty(pendingQuestion) ? "a choice" : "the choice \"" + pendingQuestion + "\"";
        return
            "Error: " + blocked + " is already awaiting the user's answer. " +
            "present_choices handles one question at a time and does not queue — wait for the user to " +
            "answer the current question before presenting another.";
    }
}

/// <summary>A question the model asks with its pipe-separated options and the recommended option's
/// index (-1 for none), raised to the UI by <see cref="UserChoicePlugin.ChoicesPresented"/>.</summary>
public sealed record UserChoiceRequest(string Question, string Options, int RecommendedOption);
