using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using TorlaVo.KiCad.AI;
using TorlaVo.KiCad.Core.Companion;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace TorlaVo.KiCad;

/// <summary>Renders the shared durable companion log without widening what the model sees.</summary>
public sealed class CompanionConversationView : UserControl
{
    private readonly ScrollViewer _scroll;
    private readonly StackPanel _messages = new() { Spacing = 20 };
    private readonly Action<string> _status;
    private readonly Func<CompanionAttachment, Task>? _openAttachment;
    private Guid? _taskId;
    private CompanionTaskEvent[] _events = Array.Empty<CompanionTaskEvent>();
    private CompanionMessageView? _streaming;
    private bool _scrollPending;
    private CompanionReferenceContext? _references;
    private Guid? _pendingQuestion;
    private bool _isRunning;
    private bool _followEnd = true;
    private readonly Dictionary<(Guid TaskId, string ActivityKey), CompanionActivityView> _activityViews = new();
    private readonly Dictionary<FixPromptKey, CompanionFixPromptView> _fixPromptViews = new();
    private readonly Dictionary<FixPromptKey, CompanionIssueReferenceView> _issueReferenceViews = new();

    /// <summary>Creates a conversation with a caller-supplied status action.</summary>
    public CompanionConversationView(
        Action<string> status,
        Func<CompanionAttachment, Task>? openAttachment = null)
    {
        _status = status;
        _openAttachment = openAttachment;
        _scroll = new ScrollViewer { Content = _messages, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        // A form growing above the latest response must not be confused with
        // the result itself. Once the reader moves away, keep their place.
        _scroll.ScrollChanged += (_, args) =>
        {
            // Size changes (new content or a resized window) come with zero offset movement, so
            // they only re-follow the end if the reader was already there. Changes that move only
            // the offset come from the reader and decide whether following continues.
            if (args.ExtentDelta.Y != 0 || args.ViewportDelta.Y != 0)
            {
                if (_followEnd) QueueScrollToEnd();
                return;
            }
            if (args.OffsetDelta.Y != 0)
                _followEnd = _scroll.Extent.Height - _scroll.Viewport.Height - _scroll.Offset.Y < 48;
        };
        Content = _scroll;
    }

    /// <summary>Shows the retained events of a task and the response still being written.</summary>
    public void Update(
        CompanionTaskRecord task,
        string? streaming,
        CompanionReferenceContext? references = null,
        Guid? pendingQuestion = null,
        bool isRunning = false)
    {
        // A reference context for a different task is never shown against this one.
        if (references?.TaskId != task.Id) references = null;
        var rebuild = _taskId != task.Id;
        // Switching tasks always starts at the latest reply, whatever the previous task's scroll
        // state was.
        if (rebuild) _followEnd = true;

        // Only the newest 400 events are rendered. FixPromptOccurrences counts the older events
        // that were dropped, so occurrence numbers stay stable.
        var events = task.Events.TakeLast(400).ToArray();
        var lastUser = Array.FindLastIndex(events, entry => entry.Kind == "user");
        var lastAssistant = Array.FindLastIndex(events, entry => entry.Kind == "assistant");
        // Once the streamed text has been saved as the last assistant event after the last user
        // event, showing it again as the working bubble would duplicate it.
        if (streaming != null && lastAssistant > lastUser && events[lastAssistant].Message == streaming)
            streaming = null;
        // An identical snapshot skips the rebuild. Only a changed reference context is pushed into
        // the existing message views.
        if (!rebuild && SameEvents(_events, events) &&
            _pendingQuestion == pendingQuestion && _isRunning == isRunning)
        {
            if (!ReferenceEquals(_references, references))
                foreach (var message in _messages.Children.OfType<CompanionMessageView>())
                    message.UpdateReferenceContext(references);
        }
        else
        {
            // Clearing only detaches the views. Cached activity, fix-prompt and reference views
            // are re-added below, so their expansion state survives the redraw.
            _messages.Children.Clear();
            _streaming = null;
            // Bridge records are persisted before their Question form, so an
            // older log can contain both. Compare whole confirmed event
            // identities so a forwarded ID cannot hide an unfamiliar form.
            var formIds = new HashSet<Guid>(events
                .Where(entry => entry.Kind != "question_requested" &&
                    CompanionQuestionHistory.IsQuestionEvent(entry.Kind))
                .Select(entry => CompanionQuestionHistory.TryGetRequestId(entry, out var id) ? id : Guid.Empty));
            // Every currently visible row has exactly one identity. A retry
            // can reuse a prompt, and a bridge failure can then be retried,
            // so map contiguous rows by their durable occurrence order.
            var currentActivityKeys = new HashSet<string>(StringComparer.Ordinal);
            var currentFixKeys = new HashSet<FixPromptKey>();
            var currentReferenceKeys = new HashSet<FixPromptKey>();
            var occurrences = FixPromptOccurrences(task, events);
            foreach (var projected in CompanionActivityHistory.Project(task.Id, events, isRunning))
            {
                if (projected.Activity is { } activity)
                {
                    currentActivityKeys.Add(activity.Key);
                    var key = (task.Id, activity.Key);
                    if (!_activityViews.TryGetValue(key, out var view))
                    {
                        view = new CompanionActivityView(activity);
                        view.ExpansionChanged += DetailsExpansionChanged;
                        _activityViews.Add(key, view);
                    }
                    else
                    {
                        view.Update(activity);
                    }
                    _messages.Children.Add(view);
                    continue;
                }
                var entry = projected.Message;
                // A requested question is hidden while it is pending, or once a confirmed form
                // event with the same request ID exists.
                if (entry.Kind == "question_requested" &&
                    CompanionQuestionHistory.TryGetRequestId(entry, out var answeredQuestion) &&
                    (pendingQuestion == answeredQuestion || formIds.Contains(answeredQuestion))) continue;
                var label = entry.Kind switch { "assistant" => "TorlaVo", "user" => "You", _ => entry.Kind.Replace('_', ' ') };
                _messages.Children.Add(CreateMessageView(task.Id, entry, $"{label} - {entry.Timestamp.ToLocalTime():HH:mm}", references,
                    occurrences, currentFixKeys, currentReferenceKeys));
                if (entry.Kind == "user" && entry.Attachments is { Count: > 0 })
                    _messages.Children.Add(BuildAttachments(task.Id, entry.Attachments));
            }
            _events = events;
            _taskId = task.Id;
            _pendingQuestion = pendingQuestion;
            _isRunning = isRunning;
            // Activity views of this task that are not in the current projection are dropped.
            // Views of other tasks are kept for switching back.
            foreach (var key in _activityViews.Keys
                .Where(key => key.TaskId == task.Id && !currentActivityKeys.Contains(key.ActivityKey))
                .ToArray())
                _activityViews.Remove(key);
            // This cache only protects the concrete current event snapshot.
            // Bound it only after the loop, because removing a repeated prompt
            // earlier in the same snapshot would shift every same occurrence.
            foreach (var key in _activityViews.Keys.Where(key => key.TaskId != task.Id).Take(
                Math.Max(0, _activityViews.Count - 200)).ToArray())
                _activityViews.Remove(key);
            // Fix-prompt views whose key was not produced by this rebuild are dropped.
            // currentFixKeys holds only prompts that parsed successfully.
            foreach (var key in _fixPromptViews.Keys.Where(key => key.TaskId == task.Id &&
                !currentFixKeys.Contains(key)).ToArray())
                _fixPromptViews.Remove(key);
            // Only other tasks' entries are trimmed. With 250 cached views, the first 50 keys
            // belonging to other tasks are removed, so the current task can stay above 200.
            foreach (var key in _fixPromptViews.Keys.Where(key => key.TaskId != task.Id).Take(
                Math.Max(0, _fixPromptViews.Count - 200)).ToArray())
                _fixPromptViews.Remove(key);
            foreach (var key in _issueReferenceViews.Keys.Where(key => key.TaskId == task.Id &&
                !currentReferenceKeys.Contains(key)).ToArray())
                _issueReferenceViews.Remove(key);

            // The same bound applies to reference-source views, applied after the loop for the
            // same reason.
            foreach (var key in _issueReferenceViews.Keys.Where(key => key.TaskId != task.Id).Take(
                Math.Max(0, _issueReferenceViews.Count - 200)).ToArray())
                _issueReferenceViews.Remove(key);
        }

        // The reference context is stored on both paths, so the next call only compares it for
        // reference identity.
        _references = references;

        if (streaming == null)
        {
            if (_streaming != null)
            {
                _messages.Children.Remove(_streaming);
                _streaming = null;
            }
        }
        else if (_streaming == null)
        {
            // The working bubble is added last, so it stays below every retained event until the
            // saved reply replaces it.
            _streaming = new CompanionMessageView("TorlaVo - working", streaming, true, _status, references);
            _messages.Children.Add(_streaming);
        }
        else
        {
            _streaming.UpdateText(streaming);
        }
        if (_followEnd) QueueScrollToEnd();
    }

    /// <summary>Durable "paste this into Codex" fix-prompt events render as a
    /// distinct review block; everything else stays a plain message.</summary>
    /// <remarks>
    /// Occurrences are keyed from the beginning of the durable retained log.
    /// Appending an answer or new question must not replace an expanded issue
    /// inspector with a fresh collapsed presentation.
    /// </remarks>
    private Control CreateMessageView(
        Guid taskId,
        CompanionTaskEvent entry,
        string label,
        CompanionReferenceContext? references,
        Dictionary<(DateTimeOffset Timestamp, string Text), int> occurrences,
        HashSet<FixPromptKey> currentFixKeys,
        HashSet<FixPromptKey> currentReferenceKeys)
    {
        if (entry.Kind is "user" or "issue_reference_manifest")
        {
            var key = (entry.Timestamp, entry.Message);
            // Start from the number of identical entries already counted, including ones trimmed
            // from the front of the log. The second same-second copy gets occurrence 1.
            var occurrence = occurrences.GetValueOrDefault(key);
            occurrences[key] = occurrence + 1;
            var identity = new FixPromptKey(taskId, entry.Timestamp, entry.Message, occurrence);
            if (entry.Kind == "issue_reference_manifest")
            {
                if (!_issueReferenceViews.TryGetValue(identity, out var manifestView))
                {
                    manifestView = new CompanionIssueReferenceView(
                        $"Reference sources - {entry.Timestamp.ToLocalTime():HH:mm}",
                        entry.Message,
                        _status);
                    manifestView.ExpansionChanged += DetailsExpansionChanged;
                    _issueReferenceViews.Add(identity, manifestView);
                }
                currentReferenceKeys.Add(identity);
                return manifestView;
            }
            // If the text does not parse as a fix prompt, no view is cached. The entry falls
            // through and renders as a plain message.
            if (!_fixPromptViews.TryGetValue(identity, out var durablePromptView) &&
                CompanionFixPromptPresentation.TryCreate(entry.Message, out var durablePresentation) &&
                durablePresentation is not null)
            {
                durablePromptView = new CompanionFixPromptView(label, entry.Message, durablePresentation, _status);
                durablePromptView.ExpansionChanged += DetailsExpansionChanged;
                _fixPromptViews.Add(identity, durablePromptView);
            }
            if (durablePromptView is not null)
            {
                currentFixKeys.Add(identity);
                return durablePromptView;
            }
        }

        // A model can quote answer JSON, but only a durable question event is
        // shown as a risk form. Malformed saved events stay readable text.
        return new CompanionMessageView(label,
            CompanionQuestionHistory.IsQuestionEvent(entry.Kind)
                ? CompanionQuestionHistory.Format(entry)
                : entry.Message,
            entry.Kind == "assistant", _status, references);
    }

    private static Dictionary<(DateTimeOffset Timestamp, string Text), int> FixPromptOccurrences(
        CompanionTaskRecord task, CompanionTaskEvent[] retained)
    {
        // Daily board and issue fixes can reuse one second-resolution stamp
        // with exactly the same text. Repeat confirmed content in retained
        // order so retries after a bridge failure open their own review.
        var occurrences = retained
            .Where(entry => entry.Kind is "user" or "issue_reference_manifest")
            .Select(entry => (entry.Timestamp, entry.Message))
            .Distinct()
            .ToDictionary(identity => identity, _ => 0);
        // Events beyond the retained window were cut from the front. With 450 events and 400
        // retained, the first 50 are counted, but only for identities that still appear in the
        // window.
        foreach (var skipped in task.Events.Take(Math.Max(0, task.Events.Count - retained.Length)))
        {
            var identity = (skipped.Timestamp, skipped.Message);
            if (skipped.Kind is "user" or "issue_reference_manifest" &&
                occurrences.TryGetValue(identity, out var known)) occurrences[identity] = known + 1;
        }
        return occurrences;
    }

    /// <remarks>Cancels stale viewport follow when an expansion is opened for reading.</remarks>
    private void DetailsExpansionChanged(bool expanded)
    {
        // Collapsing does not restore following. Only the reader returning near the bottom does.
        if (!expanded) return;
        // This notification belongs to the control the reader selected. Later
        // background or conversation redraws must not turn them into a redirect.
        _followEnd = false;
        // Setting the offset to its current value pins the position, even if a scroll-to-end was
        // already queued before this point.
        var locked = _scroll.Offset;
        _scroll.Offset = locked;
    }

    /// <summary>
    /// Lists the attachments of one user message, each with an open button.
    /// </summary>
    /// <remarks>
    /// Treat invalid information as unavailable rather than as a send failure.
    /// </remarks>
    private Control BuildAttachments(Guid taskId, IReadOnlyList<CompanionAttachment> attachments)
    {
        // A failed check replaces the whole list with one line, instead of showing names or sizes
        // that did not validate.
        try { CompanionAttachmentLimits.Validate(taskId, attachments); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return new TextBlock { Text = "Attachment details unavailable.", FontSize = 12 };
        }
        var panel = new StackPanel { Spacing = 4 };
        foreach (var attachment in attachments)
        {
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            row.Children.Add(new TextBlock { Text = CompanionAttachmentLimits.FormatMetadata(attachment), FontSize = 12, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
            var open = UiIcons.Button($"Open attachment {attachment.Name}", UiIcon.Folder, true, false);
            // Without an open handler, the button is shown but disabled.
            open.IsEnabled = _openAttachment is not null;
            open.Click += async (_, _) =>
            {
                // A failure when opening is reported through the status action and is not rethrown
                // from the click handler.
                try { if (_openAttachment is not null) await _openAttachment(attachment); }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    _status("This attachment is unavailable. Attach the original file again.");
                }
            };
            Grid.SetColumn(open, 1);
            row.Children.Add(open);
            panel.Children.Add(row);
        }
        return panel;
    }

    /// <remarks>Comparing timestamps and metadata lets retry events heal a stale viewer.</remarks>
    private static bool SameEvents(CompanionTaskEvent[] first, CompanionTaskEvent[] second) => first.Length == second.Length && first.Zip(second).All(pair =>
        pair.First.Timestamp == pair.Second.Timestamp && pair.First.Kind == pair.Second.Kind && pair.First.Message == pair.Second.Message &&
        (pair.First.Attachments ?? Array.Empty<CompanionAttachment>()).SequenceEqual(pair.Second.Attachments ?? Array.Empty<CompanionAttachment>()));

    /// <remarks>Coalesces bursts of content growth into one layout-aware scroll request.</remarks>
    private void QueueScrollToEnd()
    {
        // One request is queued at a time. Further growth before it runs is covered by the same
        // request.
        if (_scrollPending) return;
        _scrollPending = true;
        // Loaded priority runs after layout, so ScrollToEnd sees the new extent. _followEnd is
        // checked again because the reader may have scrolled away in the meantime.
        Dispatcher.UIThread.Post(() => { _scrollPending = false; if (_followEnd) _scroll.ScrollToEnd(); }, DispatcherPriority.Loaded);
    }

    /// <summary>Names one durable prompt occurrence, not every retry of its text.</summary>
    private sealed record FixPromptKey(Guid TaskId, DateTimeOffset Timestamp, string Text, int Occurrence);
}
