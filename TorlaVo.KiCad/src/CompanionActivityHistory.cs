/*
 * Turns a task's ordered event log into a conversation timeline. User, assistant, question and
 * manifest events pass through as plain entries, while AI activity events and other receipts are
 * folded into ActivityGroup objects that are built into activity snapshots. Structured activity is
 * grouped by turn id. Stray receipts collect into a fallback group that the next user or assistant
 * event detaches. When the task is running, at most one non-terminal group is built as live; any
 * other non-terminal group is closed at its latest timestamp.
 */
using TorlaVo.KiCad.Core.Companion;

namespace TorlaVo.KiCad;

internal static partial class CompanionActivityHistory
{
    private const int MaxActivitySummaryCharacters = 300;
    private const int MaxActivityDetailCharacters = 500;
    private const int MaxActivityDetailsCharacters = 4000;
    private const string InterruptedTurnSummary =
        "No completion receipt was saved for this turn. It is no longer running. Review saved changes before retrying.";

    public static IReadOnlyList<CompanionConversationEntry> Project(Guid taskId,
        IReadOnlyList<CompanionTaskEvent> events, bool isRunning)
    {
        // Holds raw events and groups together in order of first appearance, so each group sits
        // where its first event occurred.
        var items = new List<object>();
        var groups = new Dictionary<Guid, ActivityGroup>();
        // Receipts attach to this group; it can be a structured turn group, so receipts that
        // follow AI activity join that turn.
        ActivityGroup? fallback = null;
        // True between a user message and the next assistant reply; it decides whether an
        // unfinished group counts as live or interrupted.
        var afterUser = false;
        var fallbackSequence = 0;
        foreach (var entry in events)
        {
            if (CompanionAiActivity.TryParse(entry, out var activity) && activity is not null)
            {
                if (!groups.TryGetValue(activity.TurnId, out var group))
                {
                    // The "N" format gives the turn id as 32 hex digits with no dashes, which
                    // becomes the snapshot key.
                    group = new ActivityGroup(activity.TurnId.ToString("N"), entry.Timestamp, true, afterUser);
                    groups.Add(activity.TurnId, group);
                    items.Add(group);
                }
                group.Add(entry, activity);
                fallback = group;
                continue;
            }

            if (entry.Kind is "user" or "assistant" or "issue_reference_manifest"
                || entry.Kind.StartsWith("question_", StringComparison.Ordinal))
            {
                if (entry.Kind == "user")
                {
                    fallback = null;
                    afterUser = true;
                }
                if (entry.Kind == "assistant")
                {
                    // An assistant reply closes an unstructured group as Completed; structured
                    // groups keep the state their own turn events set.
                    if (fallback is not null && !fallback.Structured) fallback.Finish(CompanionActivityState.Completed, entry.Timestamp);
                    fallback = null;
                    afterUser = false;
                }
                items.Add(entry);
                continue;
            }

            // The sequence suffix keeps keys distinct when two fallback groups start at the same
            // timestamp, e.g. ":0" then ":1".
            fallback ??= new ActivityGroup("history:" + entry.Timestamp.UtcTicks + ":" + fallbackSequence++,
                entry.Timestamp, false, afterUser);
            // The Contains check stops a reused fallback group from being listed twice; structured
            // groups were already listed when created.
            if (fallback.Structured is false && !items.Contains(fallback)) items.Add(fallback);
            fallback.AddReceipt(entry);
        }
        // Only the last non-terminal group that is structured or follows a user message can be
        // live, and only while the task runs.
        var live = isRunning
            ? items.OfType<ActivityGroup>().LastOrDefault(group => !group.IsTerminal && (group.Structured || group.AfterUser))
            : null;
        return items.Select(item => item is CompanionTaskEvent entry
            ? new CompanionConversationEntry(entry, null)
            : new CompanionConversationEntry(null, ((ActivityGroup)item).Build(taskId, ReferenceEquals(item, live))))
            .ToArray();
    }

    private sealed partial class ActivityGroup
    {
        private readonly string _key;
        private readonly Dictionary<string, CompanionActivityStep> _steps = new();
        private readonly DateTimeOffset _started;
        private DateTimeOffset _latest;
        private DateTimeOffset? _finished;
        private CompanionActivityState _state;
        private string _summary = "Task activity";

        public ActivityGroup(string key, DateTimeOffset started, bool structured, bool afterUser)
        {
            _key = key;
            _started = started;
            _latest = started;
            Structured = structured;
            AfterUser = afterUser;
        }
        public bool Structured { get; }
        public bool AfterUser { get; }

        public void Add(CompanionTaskEvent entry, CompanionAiActivity activity)
        {
            _latest = entry.Timestamp;
            var state = ParseState(activity.Status);
            _summary = Bounded(activity.Summary, MaxActivitySummaryCharacters);
            // A step id equal to the turn id marks the turn-level event, which sets the group
            // state instead of adding a step.
            if (activity.StepId == activity.TurnId && activity.Operation == "turn")
            {
                _state = state;
                if (IsFinal(state)) _finished = entry.Timestamp;
                if (IsFinal(state))
                {
                    // ToArray copies the entries because the loop rewrites the dictionary; steps
                    // still open when the turn completes become Interrupted, not Completed.
                    foreach (var (id, step) in _steps.ToArray())
                        if (!IsFinal(step.State)) _steps[id] = step with { State = state == CompanionActivityState.Completed ? CompanionActivityState.Interrupted : state, Finished = entry.Timestamp };
                }
                return;
            }
            var key = activity.StepId.ToString("N");
            // A repeated step id keeps its first start time while every other field takes the
            // newest event's values.
            var started = _steps.TryGetValue(key, out var previous) ? previous.Started : entry.Timestamp;
            _steps[key] = new CompanionActivityStep(key, OperationLabel(activity.Operation),
                Bounded(activity.Summary, MaxActivityDetailCharacters), Bounded(activity.Details, MaxActivityDetailsCharacters),
                state, started, IsFinal(state) ? entry.Timestamp : null);
            // The group stays Running even when a step completes; only a turn-level event or a
            // failing receipt ends it.
            if (!IsTerminal) _state = state == CompanionActivityState.Waiting ? CompanionActivityState.Waiting : CompanionActivityState.Running;
        }

        public void AddReceipt(CompanionTaskEvent entry)
        {
            _latest = entry.Timestamp;
            var state = entry.Kind is "ai_error" or "failed" ? CompanionActivityState.Failed
                : entry.Kind == "cancelled" ? CompanionActivityState.Cancelled
                : entry.Kind == "interrupted" ? CompanionActivityState.Interrupted : CompanionActivityState.Completed;
            // The step count only grows, so receipt keys stay unique; after two structured steps
            // the next receipt is "receipt:2".
            var key = "receipt:" + _steps.Count;
            _steps[key] = new CompanionActivityStep(key, OperationLabel(entry.Kind),
                Bounded(entry.Message, MaxActivityDetailsCharacters), null, state, entry.Timestamp, entry.Timestamp);
            // Completed receipts do not close the group; the other three kinds end it and replace
            // its summary with the receipt message.
            if (state is CompanionActivityState.Failed or CompanionActivityState.Cancelled or CompanionActivityState.Interrupted)
            { _summary = Bounded(entry.Message, MaxActivitySummaryCharacters); Finish(state, entry.Timestamp); }
        }

        public void Finish(CompanionActivityState state, DateTimeOffset timestamp) { _state = state; _finished = timestamp; }

        public CompanionActivitySnapshot Build(Guid taskId, bool live)
        {
            var state = _state; var finished = _finished; var summary = _summary;
            // A group that is neither terminal nor live is closed at its last event, as
            // Interrupted if it was structured or followed a user message.
            if (!IsTerminal && !live)
            {
                state = Structured || AfterUser ? CompanionActivityState.Interrupted : CompanionActivityState.Completed;
                finished = _latest;
                if (state == CompanionActivityState.Interrupted) summary = InterruptedTurnSummary;
            }
            // Unfinished steps take the group's closing state and time, with Completed again
            // mapped to Interrupted; live groups keep their steps as they are.
            var steps = _steps.Values.Select(step => live || IsFinal(step.State) ? step
                : step with { State = state == CompanionActivityState.Completed ? CompanionActivityState.Interrupted : state, Finished = finished }).ToArray();
            return new CompanionActivitySnapshot(taskId, _key, state, summary, _started, finished, steps);
        }
    }

    private static bool IsFinal(CompanionActivityState state) => state is not (CompanionActivityState.Running or CompanionActivityState.Waiting);
    /// <summary>
    /// Any unrecognised status maps to Interrupted, which IsFinal treats as final.
    /// </summary>
    private static CompanionActivityState ParseState(string state) => state switch
    {
        "running" => CompanionActivityState.Running,
        "waiting" => CompanionActivityState.Waiting,
        "completed" => CompanionActivityState.Completed,
        "failed" => CompanionActivityState.Failed,
        "cancelled" => CompanionActivityState.Cancelled,
        _ => CompanionActivityState.Interrupted
    };
    /// <summary>
    /// Text longer than the limit is cut and marked, so a 350-character summary becomes its first
    /// 300 characters plus "...".
    /// </summary>
    private static string Bounded(string? value, int limit) => string.IsNullOrEmpty(value) ? "" :
        value.Length > limit ? value[..limit] + "..." : value;
    private static string OperationLabel(string value)
    {
        // Underscores become spaces and the first letter is capitalised, so "ai_error" becomes "Ai
        // error"; an empty value yields "Activity".
        var label = Bounded(value.Replace('_', ' '), 80);
        return label.Length == 0 ? "Activity" : char.ToUpperInvariant(label[0]) + label[1..];
    }
}
