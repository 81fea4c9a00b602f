using System.Collections.Concurrent;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using TorlaVo.KiCad.AI;
using TorlaVo.KiCad.Core;
using TorlaVo.KiCad.Core.Checklists;
using TorlaVo.KiCad.Core.Companion;
using TorlaVo.KiCad.Engineering;

namespace TorlaVo.KiCad;

public sealed partial class CompanionView
{
    /// <summary>
    /// Builds the companion over the window's settings, account key, status line and settings
    /// saver. Tasks are read from the given store (the user's store when none is given); the
    /// editor connection is attempted on first attach when asked; taskStateReset runs whenever the
    /// task list is left with no task selected, so the host can drop what it keeps for the
    /// previously selected task; the library transport is the window's configured cloud connection.
    /// </summary>
    public CompanionView(EditorKind editor, Func<Settings> settings, Func<string?> key, Action<string> status,
        Action saveSettings, CompanionTaskStore? tasks, bool connectEditorOnAttach, Action taskStateReset,
        Func<CloudTransport>? cloudTransport = null)
    {
        var hooks = new ViewHooks { view = this, libraryTransport = cloudTransport };
        _editor = editor;
        _settings = settings;
        _key = () => key() ?? "";
        _status = status;
        _saveSettings = saveSettings;
        _libraryTransport = hooks.GetLibraryTransport;
        _connectEditorOnAttach = connectEditorOnAttach;
        _closing = new();
        _tasks = tasks ?? new CompanionTaskStore();
        _engineering = new EngineeringReviewService();
        _tools = new CompanionToolRouter(_tasks, _engineering);
        _attachments = new CompanionAttachmentService(_tasks);
        _mentions = new CompanionMentionService(_tasks, hooks.ListExternalMcpServers);
        _questions = new CompanionQuestionBroker(_tasks);
        _externalApprovals = new CompanionExternalApprovalBroker();
        _externalMcp = new ExternalMcpClientService(new ExternalMcpCredentialStore(), hooks.GetExternalMcpServers);
        _navigationService = new DesignNavigationService();

        _accessModes = []; _attachmentDrafts = []; _attachmentImports = []; _attachmentBitmaps = [];
        _changeApprovals = []; _changeApprovalViews = []; _changeApprovalActions = []; _expiredChangeViews = [];
        _issueFixRuns = []; _issueFixFinishes = []; _checklistRunViews = []; _issueResolutionRuns = []; _issueResolutionFinishes = [];
        _checklistRuns = []; _checklistFinishes = []; _checklistReports = []; _checklistViews = [];
        _childChatCreations = []; _conversations = []; _running = []; _turnFinishes = []; _drafts = []; _streaming = new();
        _floatingDesigns = []; _mentionDrafts = []; _navigation = []; _navigationLoads = []; _referenceContexts = []; _selectedSheets = [];
        _railUnread = []; _pageButtons = []; _proposalComparisons = new(); _approvalViews = []; _questionViews = [];
        _inspectorPages = []; _taskKindChanges = []; _taskRows = []; _activities = [];

        _taskAccess = new ComboBox
        {
            Name = "TaskAccess", HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemsSource = Enum.GetValues<CompanionAccessMode>().Distinct().Select(mode => mode.ToString()).ToArray()
        };
        _attachmentTray = new StackPanel { Name = "AttachmentTray", Spacing = 4 };
        _proposalApprovalReason = Label("", 12);
        _checklistPanel = new ChecklistPanel(CreateChecklistStore()) { OrganizationDirectory = settings().ChecklistOrganizationLibraryDirectory };
        _checklistScroll = new ScrollViewer { Content = _checklistPanel, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        _checklistHost = new ContentControl { Content = _checklistScroll };
        _checklistPanel.FloatRequested += () => _ = SafeAsync(FloatChecklistAsync);
        _checklistPanel.CancelRequested += () => { if (_checklistPanel.TaskId is { } id && _checklistRuns.TryGetValue(id, out var run)) run.Cancel(); };
        _checklistPanel.RunRequested += definition => _ = SafeAsync(() => RunChecklistAsync(definition));
        _checklistPanel.FixRequested += selected => _ = SafeAsync(() => StartReviewFixAsync(selected));
        _checklistPanel.IssueFixRequested += request => _ = SafeAsync(() => StartIssueFixAsync(request));
        _checklistGraphics = new ContentControl();
        _checklistWorkspace = new Grid { Name = "ChecklistWorkspace", ColumnDefinitions = new("*,6,*"), IsVisible = false };
        _taskList = new CompanionProjectTaskList();
        _binding = Label("Saved-design mode", 12);
        _taskContext = Label("Choose or create a task.", 13);
        _messages = new CompanionConversationView(status, OpenAttachmentAsync);
        _findings = Label("", 12);
        _findingList = new ListBox { Name = "Findings" };
        _proposalSummary = Label("", 12);
        _source = new TextBox { Name = "TaskSource", PlaceholderText = "Saved KiCad project, board or schematic" };
        _prompt = new TextBox { Name = "CompanionPrompt", AcceptsReturn = true, TextWrapping = Avalonia.Media.TextWrapping.Wrap, MinHeight = 60, PlaceholderText = "Ask TorlaVo…" };
        _mcpEnabled = new ToggleSwitch { Name = "McpEnabled", IsChecked = settings().McpEnabled };
        _mcpStatus = Label("MCP server off", 12);
        _document = new ComboBox { Name = "DesignDocument", ItemsSource = new[] { "PCB", "Schematic" }, SelectedIndex = editor == EditorKind.Schematic ? 1 : 0 };
        _proposalList = new ComboBox { Name = "Proposals", HorizontalAlignment = HorizontalAlignment.Stretch };
        _before = new DesignReviewControl();
        _after = new DesignReviewControl();
        _viewer = new DesignReviewControl();
        _reviewTabs = new TabControl { Name = "ReviewTabs" };
        _sheets = new ComboBox { Name = "DesignSheets" };
        _navigationNote = Label("", 11);
        _componentTitle = Label("No component selected", 14);
        _componentLocation = Label("", 12);
        _parameters = new ComponentPropertiesTable();
        _designDetails = new TabControl { Name = "DesignDetails" };
        // Opaque in the window's colour, so the page covers the task panes beneath it.
        _pageHost = new Grid { Name = "CompanionPageHost", RowDefinitions = new("Auto,*"), IsVisible = false,
            Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#FAFBF9")) };
        _pageContent = new ContentControl();
        _pageTitle = Label("", 16);
        _sidebarNewTask = UiIcons.Button("New task", UiIcon.Plus);
        _proposalPinFocus = new ComboBox { Name = "ProposalPinFocus", HorizontalAlignment = HorizontalAlignment.Stretch };
        _proposalPinBefore = Label("", 12);
        _proposalPinAfter = Label("", 12);
        _proposalPinNote = Label("", 11);
        _questionHost = new ContentControl { Name = "QuestionHost" };
        _workspaceModes = new TabControl
        {
            Name = "CompactWorkspaceModes", IsVisible = false,
            ItemsSource = new[] { new TabItem { Header = "Conversation" }, new TabItem { Header = "Design and review" } }
        };
        _reviewContainer = new Grid { Name = "ReviewContainer", RowDefinitions = new("Auto,*,Auto") };
        _reviewChatDrawer = new Expander { Name = "ReviewChatDrawer", Header = "Chat", HorizontalAlignment = HorizontalAlignment.Stretch };
        _activityTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };

        _document.SelectionChanged += hooks.OnDocumentSelectionChanged;
        _tools.ProposalPrepared += hooks.OnProposalReceived;
        _tools.ApplyRequested += hooks.OnProposalUpdated;
        _tools.ProposalApplied += hooks.OnTaskChanged;
        _questions.Changed += QuestionsChanged;
        _externalApprovals.Changed += QuestionsChanged;
        _activityTimer.Tick += hooks.OnActivityTimerTick;
        AttachedToVisualTree += hooks.StartActivityTimer;
        AttachedToVisualTree += hooks.InitializeOnAttach;
        DetachedFromVisualTree += hooks.StopActivityTimer;
        Content = Build();
        _taskList.SelectionChanged += (_, _) => { if (_taskList.SelectedItem is null) taskStateReset(); };
    }

    /// <summary>A runner over this companion's task store (runs, staleness checks, reports).</summary>
    private ChecklistRunner CreateChecklistRunner() => new(_tasks);

    /// <summary>The checklist store with the user's library and the configured organization folder, if any.</summary>
    private ChecklistStore CreateChecklistStore()
    {
        var organization = _settings().ChecklistOrganizationLibraryDirectory;
        return new ChecklistStore(null, string.IsNullOrWhiteSpace(organization) ? null : [organization]);
    }
}
