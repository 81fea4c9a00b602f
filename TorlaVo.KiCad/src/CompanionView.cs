/*
 * Manages two parts of the companion composer: the per-task access-mode selector and the
 * attachment inputs fed by the file picker and the clipboard. The selected task id (_selected) is
 * shared by both. The access selector reads cached modes from _accessModes and disables itself,
 * send and resume while that task's id is in _accessChanges. Attachment imports are serialized per
 * task through _attachmentImports. Each path re-checks the owning task after every await before it
 * changes a draft. Late AI activity results are dropped by comparing captured _connectionVersion
 * and _selectionVersion values with the current ones, and every path stops publishing once
 * _closing is cancelled.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Collections;
using Avalonia.Layout;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using System.Collections.Concurrent;
using LiveMarkdown.Avalonia;
using TorlaVo.KiCad.AI;
using TorlaVo.KiCad.Core;
using TorlaVo.KiCad.Core.Companion;
using TorlaVo.KiCad.Engineering;
using System.Text.Json;

namespace TorlaVo.KiCad;

public sealed partial class CompanionView : UserControl, IAsyncDisposable
{
    // The task-access selector, mounted in the composer.
    private readonly ComboBox _taskAccess;

    // Tasks whose access change is in flight; sending is disabled for them.
    private readonly HashSet<Guid> _accessChanges = [];

    // Last known access mode per task.
    private readonly Dictionary<Guid, CompanionAccessMode> _accessModes = [];

    // The ComboBox fires SelectionChanged at bind time; while we set it, a
    // change must not start a commit.
    private bool _updatingTaskAccess;

    private readonly CompanionAttachmentService _attachments;
    private readonly Dictionary<Guid, List<CompanionAttachment>> _attachmentDrafts;
    /// <summary>
    /// Ids with an attachment import in flight; ImportAttachmentsAsync adds an id on entry and
    /// removes it in a finally block, so at most one import runs per id.
    /// </summary>
    private readonly HashSet<Guid> _attachmentImports;
    private readonly StackPanel _attachmentTray;
    private readonly List<Avalonia.Media.Imaging.Bitmap> _attachmentBitmaps;
    private Control _inputComposer;
    private Button _attachFiles;
    private Button _pasteImage;
    private int _attachmentViewVersion;
    private readonly Dictionary<Guid, PendingChangeApproval> _changeApprovals;
    private readonly Dictionary<Guid, CompanionChangeApprovalView> _changeApprovalViews;
    private readonly HashSet<Guid> _changeApprovalActions;
    private long _changeApprovalSequence;
    private readonly Dictionary<Guid, CompanionExpiredChangeApprovalView> _expiredChangeViews;
    private Button _reviewSelectedProposal;
    private Button _applyReviewedProposal;
    private readonly TextBlock _proposalApprovalReason;
    private readonly Dictionary<Guid, CancellationTokenSource> _issueFixRuns;
    private readonly Dictionary<Guid, TaskCompletionSource> _issueFixFinishes;
    private readonly Dictionary<Guid, ChecklistRunViewState> _checklistRunViews;
    private readonly Dictionary<Guid, CancellationTokenSource> _issueResolutionRuns;
    private readonly Dictionary<Guid, TaskCompletionSource> _issueResolutionFinishes;
    private readonly ChecklistPanel _checklistPanel;
    private readonly ContentControl _checklistHost;
    private readonly Grid _checklistWorkspace;
    private readonly ScrollViewer _checklistScroll;
    private readonly Dictionary<Guid, CancellationTokenSource> _checklistRuns;
    private readonly Dictionary<Guid, TaskCompletionSource> _checklistFinishes;
    private readonly Dictionary<(Guid, string), ChecklistRunReport> _checklistReports;
    private Window _checklistWindow;
    private readonly ContentControl _checklistGraphics;
    private IReadOnlyList<FloatingDesignNavigation> _checklistViews;
    private Guid? _checklistGraphicsTask;
    private DesignNavigationIndex _checklistGraphicsIndex;
    private Task _checklistGraphicsLoading;
    private Guid? _checklistGraphicsLoadingTask;
    private int _checklistGraphicsLoadingSelection;
    private int _checklistGraphicsVersion;
    private int _checklistTargetVersion;
    private bool _crossProbingChecklist;
    private readonly HashSet<Guid> _childChatCreations;
    private readonly Func<Settings> _settings;
    private readonly Func<string> _key;
    private readonly Func<CloudTransport> _libraryTransport;
    private readonly Action<string> _status;
    private readonly Action _saveSettings;
    private readonly EditorKind _editor;
    private readonly CompanionTaskStore _tasks;
    private readonly EngineeringReviewService _engineering;
    private readonly CompanionToolRouter _tools;
    /// <summary>
    /// Cancelled on shutdown; its token is passed to async reads and imports, and checked before
    /// results are published.
    /// </summary>
    private readonly CancellationTokenSource _closing;
    private readonly Dictionary<Guid, CompanionAiSession> _conversations;
    private readonly Dictionary<Guid, CancellationTokenSource> _running;
    private readonly Dictionary<Guid, TaskCompletionSource> _turnFinishes;
    private readonly Dictionary<Guid, string> _drafts;
    private readonly ConcurrentDictionary<Guid, string> _streaming;
    private readonly CompanionProjectTaskList _taskList;
    private readonly TextBlock _binding;
    private readonly TextBlock _taskContext;
    private readonly CompanionConversationView _messages;
    private readonly TextBlock _findings;
    private readonly ListBox _findingList;
    private readonly TextBlock _proposalSummary;
    private readonly TextBox _source;
    private readonly TextBox _prompt;
    private readonly ToggleSwitch _mcpEnabled;
    private readonly TextBlock _mcpStatus;
    private readonly ComboBox _document;
    private readonly ComboBox _proposalList;
    private readonly DesignReviewControl _before;
    private readonly DesignReviewControl _after;
    private readonly DesignReviewControl _viewer;
    private PcbLayerSelector _pcbLayers;
    private readonly TabControl _reviewTabs;
    private KicadSessionBridge _native;
    private CompanionMcpHost _mcp;
    private bool _mcpTransition;
    private string _connectionIdentity;
    /// <summary>
    /// Compared with a value captured at the start of RefreshAiActivityAsync; any mismatch means
    /// the activity belongs to an earlier connection and is ignored.
    /// </summary>
    private int _connectionVersion;
    private Control _settingsPage;
    private Button _copyMcp;
    private Guid? _selected;
    /// <summary>
    /// Captured before awaiting a task read; a different value afterwards means the user switched
    /// tasks, so the stale read is not shown.
    /// </summary>
    private int _selectionVersion;
    private int _taskSelectionVersion;
    private bool _initialized;
    private readonly bool _connectEditorOnAttach;
    private readonly List<(Guid, FloatingDesignNavigation, Window)> _floatingDesigns;
    private bool _synchronizingFloatingSelection;
    private readonly CompanionMentionService _mentions;
    private readonly Dictionary<Guid, List<CompanionMentionItem>> _mentionDrafts;
    private CompanionMentionPicker _mentionPicker;
    private Button _mentionButton;
    private readonly DesignNavigationService _navigationService;
    private readonly Dictionary<Guid, DesignNavigationIndex> _navigation;
    private readonly Dictionary<Guid, Task<DesignNavigationIndex>> _navigationLoads;
    private readonly Dictionary<Guid, CompanionReferenceContext> _referenceContexts;
    private readonly Dictionary<Guid, string> _selectedSheets;
    private readonly ComboBox _sheets;
    private readonly TextBlock _navigationNote;
    private readonly TextBlock _componentTitle;
    private readonly TextBlock _componentLocation;
    private readonly ComponentPropertiesTable _parameters;
    private readonly TabControl _designDetails;
    private Control _sheetBar;
    private Button _parentSheet;
    private Button _probeBoard;
    private Button _probeSchematic;
    private Button _copyParameters;
    private bool _changingNavigation;
    private bool _suppressTaskSelection;
    private readonly Dictionary<Guid, long> _railUnread;
    private long _railUnreadSequence;
    private bool _railCollapsed;
    private bool _railTaskViewVisible;
    private readonly Grid _pageHost;
    private readonly ContentControl _pageContent;
    private readonly TextBlock _pageTitle;
    private readonly Dictionary<CompanionPage, Button> _pageButtons;
    private readonly Button _sidebarNewTask;
    private Action _refreshWorkspaceLayout;
    private Control _taskHeader;
    private readonly ComboBox _proposalPinFocus;
    private readonly TextBlock _proposalPinBefore;
    private readonly TextBlock _proposalPinAfter;
    private readonly TextBlock _proposalPinNote;
    private Control _proposalPinStrip;
    private Button _proposalPinShowAll;
    private DesignProposalChangeComparison _proposalComparison;
    private CompanionProposal _graphicalProposal;
    private bool _changingProposalPinFocus;
    private readonly System.Runtime.CompilerServices.ConditionalWeakTable<CompanionProposal, Task<DesignProposalChangeComparison>> _proposalComparisons;
    private Task _proposalGraphicsReady;
    private long _proposalGraphicsVersion;
    private readonly CompanionQuestionBroker _questions;
    private readonly CompanionExternalApprovalBroker _externalApprovals;
    private readonly ExternalMcpClientService _externalMcp;
    private CompanionExternalMcpSettingsView _externalSettings;
    private readonly Dictionary<Guid, CompanionExternalApprovalView> _approvalViews;
    private readonly ContentControl _questionHost;
    private readonly Dictionary<Guid, CompanionQuestionView> _questionViews;
    private Button _sendMessage;
    private Button _resumeTask;
    private readonly TabControl _workspaceModes;
    private bool _compactWorkspace;
    private readonly Grid _reviewContainer;
    private readonly Expander _reviewChatDrawer;
    private string _selectedTaskKind;
    private bool _reviewChangesOpen;
    private Control _reviewTaskHeader;
    private Button _reviewTaskMode;
    private TextBlock _reviewTaskModeLabel;
    private readonly List<(Grid, ScrollViewer, DesignReviewControl[])> _inspectorPages;
    private readonly HashSet<Guid> _taskKindChanges;
    private readonly Dictionary<Guid, TaskRow> _taskRows;
    private readonly Dictionary<Guid, List<TaskActivity>> _activities;
    private readonly DispatcherTimer _activityTimer;

    // The task-access selector; a selection commits the selected task's mode
    // immediately.
    private Control BuildTaskAccess()
    {
        StackPanel panel = new() { Spacing = 8 };
        panel.Children.Add(_taskContext);
        Grid grid = new() { ColumnDefinitions = new("Auto,*") };
        grid.Children.Add(new TextBlock
        {
            Text = "Access",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new(0, 0, 8, 0)
        });
        _taskAccess.ItemTemplate = new FuncDataTemplate<string>((label, _) =>
            new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap });
        Avalonia.Automation.AutomationProperties.SetName(_taskAccess, "Task access");
        _taskAccess.SelectionChanged += async (_, _) =>
        {
            // Ignores changes made by RefreshTaskAccessSelection, changes when no task is
            // selected, and a cleared selection (index -1).
            if (_updatingTaskAccess
                || _selected is not { } id
                || _taskAccess.SelectedIndex < 0)
                return;
            // The item index is cast straight to the enum, so the selector's items must follow the
            // enum's value order; index 2, for example, becomes the mode whose value is 2.
            CompanionAccessMode mode = (CompanionAccessMode)_taskAccess.SelectedIndex;
            // Puts the visible selection back to the mode cached in _accessModes, which has not
            // changed yet. The id captured above keeps the commit on the original task even if the
            // selection moves during the await.
            RefreshTaskAccessSelection();
            await SafeAsync(() => ChangeTaskAccessAsync(id, mode));
        };
        Add(grid, _taskAccess, 1, 0);
        panel.Children.Add(grid);
        return panel;
    }

    // Syncs the selector with the current task and disables the access control,
    // send and resume while the selected task's access change is in flight.
    private void RefreshTaskAccess(CompanionTaskRecord? task = null)
    {
        // A passed record refreshes the cache; with null the cached mode is kept and only the
        // controls are resynced.
        if (task is not null)
            _accessModes[task.Id] = task.AccessMode;
        RefreshTaskAccessSelection();
        bool busy = _selected is { } s && _accessChanges.Contains(s);
        // Disabled when no task is selected, while that task's change is in flight, or once the
        // view is closing.
        _taskAccess.IsEnabled = _selected.HasValue && !busy && !_closing.IsCancellationRequested;
        // These buttons are non-readonly fields that may not be built yet, hence the null checks.
        if (_sendMessage is not null) _sendMessage.IsEnabled = !busy;
        if (_resumeTask is not null) _resumeTask.IsEnabled = !busy;
        RefreshIssueFixAvailability();
    }

    // Only changes the selector's selection; it must not fire a commit.
    private void RefreshTaskAccessSelection()
    {
        // Raises the guard that makes the SelectionChanged handler return. The finally block
        // clears it even if setting the index throws, so later user changes still commit.
        _updatingTaskAccess = true;
        try
        {
            // Falls back to -1, which clears the selection, when no task is selected or its mode
            // has not been cached yet.
            _taskAccess.SelectedIndex = _selected is { } id
                    && _accessModes.TryGetValue(id, out CompanionAccessMode mode)
                ? (int)mode
                : -1;
        }
        finally
        {
            _updatingTaskAccess = false;
        }
    }

    // Cancels the task's pending questions and approvals and removes their cards.
    private void RetireTaskQuestions(Guid taskId)
    {
        // Pending change approvals retire with the questions.
        RetireChangeApprovals(taskId);
        // ToArray snapshots the matching entries so the dictionary can be modified inside the loop
        // without breaking the enumeration.
        foreach ((Guid id, CompanionQuestionView card) in _questionViews.Where(pair => pair.Value.TaskId == taskId).ToArray())
        {
            card.Complete("cancelled");
            _ = _questionViews.Remove(id);
        }
        foreach ((Guid id, CompanionExternalApprovalView view) in _approvalViews
            .Where(pair => pair.Value.TaskId == taskId).ToArray())
        {
            view.Complete();
            _ = _approvalViews.Remove(id);
        }
        // Runs after the cards are removed, so the composer reflects that no question for this
        // task remains.
        RefreshQuestionComposer();
    }

    /// <summary>
    /// Parses an activity event into a summary and, for the selected task only, re-reads the task
    /// and redraws its messages.
    /// </summary>
    private async Task RefreshAiActivityAsync(Guid taskId, int connectionVersion, CompanionTaskEvent activity)
    {
        // Invariant (reproducibility): a late activity projection is discarded
        // rather than published.
        if (_closing.IsCancellationRequested || connectionVersion != _connectionVersion)
            return;
        // The summary is updated for any task, selected or not; only the conversation redraw below
        // is limited to the selected one.
        if (CompanionAiActivity.TryParse(activity, out CompanionAiActivity? parsed) && parsed is not null)
            UpdateAiActivity(taskId, parsed.Summary);
        // Only the selected task's conversation is refreshed.
        if (_selected != taskId)
            return;
        // Captured before the await so a task switch during the read can be detected afterwards.
        int selectionVersion = _selectionVersion;
        CompanionTaskRecord? task = await _tasks.GetAsync(taskId, _closing.Token);
        // Invariant: a late activity projection is discarded rather than published
        // over a task selected while the read was awaited.
        if (!_closing.IsCancellationRequested && _selected == taskId && selectionVersion == _selectionVersion
            && connectionVersion == _connectionVersion) ShowMessages(task);
    }

    // MARK: Composer attachments

    private Control BuildAttachmentComposer()
    {
        StackPanel panel = new() { Spacing = 6 };
        WrapPanel actions = new();
        _attachFiles = UiIcons.Button("Add files", UiIcon.Plus, false);
        _pasteImage = UiIcons.Button("Paste image", UiIcon.Copy, false);
        _attachFiles.Click += async (_, _) => await SafeAsync(AddAttachmentFilesAsync);
        _pasteImage.Click += async (_, _) => await SafeAsync(() => PasteInputAsync(true));
        actions.Children.Add(_attachFiles);
        actions.Children.Add(_pasteImage);
        actions.Children.Add(BuildMentionButton());
        panel.Children.Add(actions);
        // Horizontal scrolling is disabled so the tray wraps inside the composer width and scrolls
        // vertically past 150 pixels.
        panel.Children.Add(new ScrollViewer { Content = _attachmentTray, MaxHeight = 150, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled });
        panel.Children.Add(BuildMentionComposer());
        // Every paste is handled here, so images and text go through one path.
        _prompt.PastingFromClipboard += async (_, args) =>
        {
            // Marking the event handled stops the TextBox's own paste, so text is not inserted
            // twice; PasteInputAsync inserts it instead.
            args.Handled = true;
            await SafeAsync(() => PasteInputAsync(false));
        };
        RefreshAttachmentControls();
        return panel;
    }

    private async Task AddAttachmentFilesAsync()
    {
        // Invariant: every asynchronous boundary revalidates the draft owner before mutation.
        Guid taskId = SelectedId();
        // Checked before the picker opens so an invalid task fails without showing a dialog.
        EnsureAttachmentEditing(taskId);
        if (Avalonia.Controls.TopLevel.GetTopLevel(this)?.StorageProvider is not { } storage)
            throw new PluginException("File selection is unavailable.");
        var options = new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = "Attach AI input",
            AllowMultiple = true,
            FileTypeFilter =
            [
                new("Supported documents and images")
                {
                    Patterns = [..CompanionAttachmentService.SupportedExtensions.Select(ext => "*" + ext)]
                },
                Avalonia.Platform.Storage.FilePickerFileTypes.All
            ]
        };
        IReadOnlyList<Avalonia.Platform.Storage.IStorageFile> files = await storage.OpenFilePickerAsync(options);
        if (files.Count == 0) return;
        // Checked again because the picker await can last while the selection or the task's state
        // changes.
        EnsureAttachmentEditing(taskId);
        // The whole pick is rejected before any import: if MaxCount is four, as the message says,
        // three drafts plus two chosen files give 5 and nothing is added.
        if (DraftAttachments(taskId).Count + files.Count > CompanionAttachmentLimits.MaxCount)
            throw new PluginException("Attach at most four files per message.");
        await ImportAttachmentsAsync(taskId, async () =>
        {
            foreach (Avalonia.Platform.Storage.IStorageFile file in files)
            {
                // A throw here ends the loop; files earlier in the list have already been passed
                // to AddAttachmentDraft.
                if (file.TryGetLocalPath() is not { } path)
                    throw new PluginException("Choose a local file for this attachment.");
                CompanionAttachment attachment = await _attachments.ImportFileAsync(taskId, path, _closing.Token);
                AddAttachmentDraft(taskId, attachment);
            }
        });
    }

    private async Task PasteInputAsync(bool imagesOnly)
    {
        // The task id is captured before the clipboard awaits; the draft check before inserting
        // text uses it.
        Guid taskId = SelectedId();
        if (Avalonia.Controls.TopLevel.GetTopLevel(this)?.Clipboard is not { } clipboard)
            throw new PluginException("Clipboard unavailable.");
        // Snapshot of text and selection, used both to detect edits made during the awaits and to
        // splice in the pasted text.
        string original = _prompt.Text ?? "";
        // SelectionStart can exceed SelectionEnd after selecting backwards, so both ends are
        // ordered before slicing.
        int start = Math.Min(_prompt.SelectionStart, _prompt.SelectionEnd);
        int end = Math.Max(_prompt.SelectionStart, _prompt.SelectionEnd);
        // A clipboard image that cannot be read is treated as absent, so text
        // pasting continues instead of failing the command.
        Avalonia.Media.Imaging.Bitmap? bitmap;
        try { bitmap = await clipboard.TryGetBitmapAsync(); }
        catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
        {
            if (imagesOnly) throw new PluginException("The clipboard image could not be read. Attach an image file instead.");
            bitmap = null;
        }
        using Avalonia.Media.Imaging.Bitmap? ownedBitmap = bitmap;
        if (ownedBitmap is null)
        {
            if (imagesOnly) throw new PluginException("The clipboard does not contain an image.");
            string? text;
            try { text = await clipboard.TryGetTextAsync(); }
            catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
            { throw new PluginException("The clipboard could not be read. Try again or attach a file."); }
            // An empty or non-text clipboard leaves the draft unchanged without an error.
            if (text is null) return;
            if (_selected != taskId || (_prompt.Text ?? "") != original)
                throw new PluginException("The draft changed before paste completed. Paste again in the intended task.");
            // Replaces the selected range: original "abcdef" with selection 2..4 and pasted "XY"
            // gives "abXYef".
            _prompt.Text = original[..start] + text + original[end..];
            // The caret goes to the end of the inserted text, 2 + 2 = 4 in that example; Min
            // clamps it to the final text length.
            _prompt.CaretIndex = Math.Min(start + text.Length, (_prompt.Text ?? "").Length);
            // Collapses the selection onto the caret so the pasted text is not left selected.
            _prompt.SelectionStart = _prompt.SelectionEnd = _prompt.CaretIndex;
            return;
        }
        // Computed as long because width times height can exceed int.MaxValue; 50000 × 50000 = 2.5
        // billion.
        long pixels = (long)ownedBitmap.PixelSize.Width * ownedBitmap.PixelSize.Height;
        // Revalidated after the clipboard await and before the limit checks and import.
        EnsureAttachmentEditing(taskId);
        if (pixels > CompanionAttachmentLimits.MaxImagePixels)
            throw new PluginException("The pasted image exceeds the 16 megapixel limit. Resize it before attaching.");
        // Uses >= because a paste adds exactly one attachment; a full draft leaves no room.
        if (DraftAttachments(taskId).Count >= CompanionAttachmentLimits.MaxCount)
            throw new PluginException("Attach at most four files per message.");
        await ImportAttachmentsAsync(taskId, async () =>
        {
            await AttachPastedImageAsync(taskId, ownedBitmap);
        });
    }

    /// <summary>
    /// Wraps an import callback with the per-task busy flag, an activity indicator and a final
    /// attachment refresh.
    /// </summary>
    private async Task ImportAttachmentsAsync(Guid taskId, Func<Task> import)
    {
        // HashSet.Add returns false when the id is already present, so a second import for the
        // same task is refused rather than run in parallel.
        if (!_attachmentImports.Add(taskId))
            throw new PluginException("Wait for this task's file import to finish.");
        // Redraws the attachment controls so they reflect the busy state before the import starts.
        RefreshAttachmentControls();
        // The activity is ended by disposal when the method exits, whether the import succeeds or
        // throws.
        using var activity = BeginTaskActivity(taskId, "Reading attached input");
        try { await import(); }
        finally
        {
            // Cleared in finally so a failed import does not leave the task permanently blocked
            // from importing.
            _ = _attachmentImports.Remove(taskId);
            // Skipped during shutdown; otherwise the view redraws the attachments, including any
            // added before a failure.
            if (!_closing.IsCancellationRequested) await RefreshAttachmentsAsync();
        }
    }
}
