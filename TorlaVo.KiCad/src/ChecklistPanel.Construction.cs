/*
 * Builds every control of a checklist panel with three tabs (checklist editing, run results and a
 * library), fills fixed option lists and wires control events either to panel methods or to public
 * events that the host handles. Run, fix, stop and float clicks only raise events, so the host
 * does the actual execution, editing and window work, while save and reload run asynchronously
 * inside the panel. Shared flags such as _updating, _refreshingResultRows, _running and
 * _resultsStale gate those handlers. The content is a four-row grid holding a header, a
 * run-progress block, the tabs and a status line. The constructor ends by calling RefreshControls
 * once every field and handler is in place.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using TorlaVo.KiCad.Core.Checklists;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;

namespace TorlaVo.KiCad;

/// <summary>Dedicated checklist workflow with separate checklist, results and library tabs.</summary>
public sealed partial class ChecklistPanel : UserControl
{
    //--- Header and navigation fields ---
    private readonly ComboBox _projectChoice;
    private readonly TextBox _title;
    private readonly TextBox _version;
    private readonly ListBox _checks;
    /// <summary>
    /// Starts with a prompt to choose a task and sits in the header beside the float button,
    /// filling the width that button leaves.
    /// </summary>
    private readonly TextBlock _context;
    private readonly TextBlock _status;
    private readonly TabControl _tabs;
    //--- Execution and results fields ---
    private readonly ListBox _results;
    private readonly StackPanel _resultDetails;
    private readonly ScrollViewer _resultEvidence;
    private readonly Expander _resultSources;
    /// <summary>
    /// Starts with a prompt to run the checklist, so the results area shows guidance before any
    /// result is bound.
    /// </summary>
    private readonly TextBlock _resultStatus;
    private readonly Button _run;
    private readonly Button _stop;
    private readonly Button _fix;
    private readonly Button _save;
    private readonly Button _reload;
    /// <summary>
    /// Its click calls ReloadAsync(true), while _reload passes false; that flag is the only
    /// difference between the two buttons in this constructor.
    /// </summary>
    private readonly Button _discardReload;
    private readonly Button _float;
    //--- Check editor fields ---
    private readonly Border _editor;
    private readonly TextBox _checkId;
    private readonly TextBox _checkTitle;
    private readonly ComboBox _checkCategory;
    private readonly ComboBox _checkSeverity;
    private readonly ComboBox _checkKind;
    private readonly ComboBox _checkRunner;
    private readonly TextBox _checkParameters;
    private readonly TextBox _checkInstructions;
    private readonly TextBox _checkInputs;
    /// <summary>
    /// Created checked and disabled, so the user sees evidence as required but cannot toggle it
    /// from this control.
    /// </summary>
    private readonly CheckBox _checkEvidence;
    /// <summary>
    /// Both field groups start empty here, and _checkKind offers the matching "static" and "ai"
    /// choices.
    /// </summary>
    private readonly StackPanel _staticFields;
    private readonly StackPanel _aiFields;
    private readonly Button _removeCheck;
    //--- Issue workbench fields ---
    private readonly TextBox _issueSearch;
    private readonly ComboBox _issueSeverity;
    private readonly ComboBox _issueCategory;
    private readonly TextBlock _issuePageStatus;
    private readonly Button _issuePrevious;
    private readonly Button _issueNext;
    private readonly StackPanel _issueCards;
    //--- Library and update fields ---
    private readonly TabControl _libraryScopes;
    private readonly ListBox _libraryList;
    private readonly TextBlock _libraryDetails;
    private readonly TextBlock _updateDetails;
    private readonly TextBox _templateId;
    private readonly TextBox _templateVersion;
    private readonly TextBox _organizationFolder;
    private readonly Button _applyUpdate;
    private readonly Button _inspectUpdate;
    //--- Timed run progress fields ---
    private readonly StackPanel _runProgressPanel;
    private readonly TextBlock _runProgressTitle;
    private readonly TextBlock _runElapsed;
    private readonly TextBlock _runCurrent;
    private readonly ProgressBar _runProgressBar;
    private readonly ListBox _runProgressChecks;
    private readonly Button _runProgressStop;
    /// <summary>
    /// Set to a one-second interval but neither started nor given a Tick handler in the
    /// constructor, so elapsed-time updates need both of those to happen first.
    /// </summary>
    private readonly DispatcherTimer _runProgressTimer;
    //--- Optional resolutions and missing-AI reasons ---
    private readonly Dictionary<(string CheckId, int Occurrence), IssueResolutionState> _issueResolutions;
    /// <summary>
    /// The constructor sets neither flag, so both start false.
    /// </summary>
    private bool _resolutionsAvailable, _resolutionUnavailable;
    /// <summary>
    /// Both reason strings get default prompts near the end of the constructor, so they are never
    /// null after construction.
    /// </summary>
    private string _resolutionUnavailableReason;
    private string _issueFixUnavailableReason;
    //--- State and cancellation ---
    private ChecklistDefinition? _definition;
    /// <summary>
    /// _updating stops check-list selection from opening the editor, _refreshingResultRows stops
    /// result selection from reaching ShowResult, and _running and _resultsStale gate the run and
    /// fix buttons; _loaded is not read here.
    /// </summary>
    private bool _loaded, _updating, _running, _resultsStale, _refreshingResultRows;

    /// <summary>Creates the checklist presentation controls.</summary>
    public ChecklistPanel(ChecklistStore? store = null)
    {
        // A null argument gets a fresh ChecklistStore, so Store is never null once construction
        // finishes.
        Store = store ?? new ChecklistStore();
        Name = "ChecklistPanel";
        _projectChoice = new ComboBox { Name = "ChecklistProjectChoice",
            HorizontalAlignment = HorizontalAlignment.Stretch };
        _title = new TextBox { Name = "ChecklistTitle", PlaceholderText = "Checklist name" };
        _version = new TextBox { Name = "ChecklistVersion", Width = 100,
            PlaceholderText = "Version" };
        _checks = new ListBox { Name = "ChecklistChecks" };
        // Name and foreground are set after the Text helper returns, because the helper only takes
        // the text and font size.
        _status = Text("", 12); _status.Name = "ChecklistStatus";
        _status.Foreground = Brush.Parse("#66716F");
        _context = Text("Choose a task to review its saved design.", 11); _context.Name = "ChecklistContext";
        _tabs = new TabControl { Name = "ChecklistTabs" };
        _results = new() { Name = "ChecklistResults" };
        _resultDetails = new() { Name = "ChecklistResultDetails", Spacing = 6,
            Margin = new(6) };
        _resultEvidence = new()
        {
            Name = "ChecklistResultEvidenceScroll",
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        _resultSources = new()
        {
            Name = "ChecklistResultSources",
            Header = "Sources and review scope",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        _resultStatus = Text("Run the checklist to review findings.", 12);
        _run = Action("Run checklist", "ChecklistRun", UiIcon.Analyze, true);
        _stop = Action("Stop review", "ChecklistStop", UiIcon.Stop, false);
        // The label starts with a count of zero because no checks are selected for fixing when the
        // panel is built.
        _fix = Action("Prepare fixes (0)", "ChecklistPrepareFixes", UiIcon.Edit, true);
        _save = Action("Save", "ChecklistSave", UiIcon.Check, false);
        _reload = Action("Reload", "ChecklistReload", UiIcon.Refresh, false);
        _discardReload = Action("Discard draft and reload", "ChecklistDiscardReload",
            UiIcon.Refresh, false);
        _float = Action("Float review", "ChecklistFloat", UiIcon.Float, false);
        // Drafts match keys case-insensitively while _fixChecks compares ordinally, so the ids
        // "Power-1" and "power-1" share one draft but count as two separate fix selections.
        _drafts = new(StringComparer.OrdinalIgnoreCase);
        _fixChecks = new(StringComparer.Ordinal);
        _projects = [];
        _libraries = [];
        _boundResults = [];
        _bindingCancellation = new CancellationTokenSource();
        // The check editor starts hidden, so no check fields are shown before a check is chosen.
        _editor = new Border { Name = "ChecklistEditor", IsVisible = false };
        _checkId = Input("ChecklistCheckId");
        _checkTitle = Input("ChecklistCheckTitle");
        _checkCategory = new ComboBox
        {
            Name = "ChecklistCheckCategory",
            ItemsSource = (string[])["Schematic", "Power", "Interfaces", "Layout",
                "Manufacturing", "Release"],
            SelectedIndex = 0
        };
        // Index 2 picks "review", so a new check defaults to the mildest of the three severities.
        _checkSeverity = new ComboBox
        {
            Name = "ChecklistCheckSeverity",
            ItemsSource = (string[])["error", "warning", "review"],
            SelectedIndex = 2
        };
        // Index 0 picks "static", matching the first runner in _checkRunner below.
        _checkKind = new ComboBox
        {
            Name = "ChecklistCheckKind",
            ItemsSource = (string[])["static", "ai"],
            SelectedIndex = 0
        };
        // Index 0 is "kicad.native_erc", the first entry of the six runner ids.
        _checkRunner = new ComboBox
        {
            Name = "ChecklistCheckRunner",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            SelectedIndex = 0,
            ItemsSource = (string[])["kicad.native_erc", "kicad.native_drc",
                "torlavo.schematic_pcb_consistency", "torlavo.fabrication_constraints",
                "torlavo.assembly_metadata", "torlavo.release_evidence"]
        };
        // Starts with the text {} and accepts newlines, so multi-line parameter text can be typed
        // in the fixed 80-pixel box.
        _checkParameters = new TextBox
        {
            Name = "ChecklistCheckParameters", Text = "{}", AcceptsReturn = true,
            Height = 80, FontSize = 12
        };
        _checkInstructions = new TextBox
        {
            Name = "ChecklistCheckInstructions", AcceptsReturn = true,
            Height = 90, FontSize = 12, TextWrapping = TextWrapping.Wrap
        };
        _checkInputs = Input("ChecklistCheckInputs");
        _checkEvidence = new CheckBox
        {
            Name = "ChecklistCheckEvidence", Content = "Evidence required",
            IsChecked = true, IsEnabled = false, FontSize = 12
        };
        _staticFields = new StackPanel { Spacing = 4 };
        _aiFields = new StackPanel { Spacing = 4 };
        _removeCheck = Action("Remove check", "ChecklistRemoveCheck", UiIcon.Clear, false);
        _issueSearch = new TextBox
        {
            Name = "ChecklistIssueSearch",
            PlaceholderText = "Filter issues…"
        };
        // These four filter labels are shown in a fixed order, with index 0 showing every
        // severity.
        _issueSeverity = new ComboBox
        {
            Name = "ChecklistIssueSeverity",
            ItemsSource = (string[])["All severities", "Errors", "Warnings", "Excluded"],
            SelectedIndex = 0,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // Index 0 shows every group; the other three choices narrow the issue cards to one group
        // each.
        _issueCategory = new ComboBox
        {
            Name = "ChecklistIssueCategory",
            ItemsSource = (string[])["All groups", "Rule violations", "Unconnected", "Schematic/PCB"],
            SelectedIndex = 0,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        _issuePageStatus = Text("", 11);
        _issuePrevious = new Button { Name = "ChecklistIssuePrevious", Content = "Previous",
            FontSize = 11, Padding = new(6, 3) };
        _issueNext = new Button { Name = "ChecklistIssueNext", Content = "Next",
            FontSize = 11, Padding = new(6, 3) };
        _issueCards = new StackPanel { Name = "ChecklistIssueCards", Spacing = 6 };
        _libraryScopes = new TabControl
        {
            Name = "ChecklistLibraryScopes",
            Height = 36,
            SelectedIndex = 0
        };
        _libraryList = new ListBox { Name = "ChecklistLibraryList" };
        _libraryDetails = Text("Select a library checklist. Import creates a complete independent project copy.", 12);
        _updateDetails = Text("", 12);
        // The placeholder only hints at an id format, while the version box below starts with real
        // text "1.0.0" that is used unless it is edited.
        _templateId = new TextBox { Name = "ChecklistTemplateId", PlaceholderText = "hobby.general", FontSize = 12 };
        _templateVersion = new TextBox { Name = "ChecklistTemplateVersion", Text = "1.0.0", Width = 100, FontSize = 12 };
        // Backs the OrganizationDirectory property directly, so setting that property and typing
        // here change the same text.
        _organizationFolder = new TextBox { Name = "ChecklistOrganizationFolder", PlaceholderText = "Configured organization library folder", FontSize = 12 };
        _applyUpdate = Action("Replace with reviewed version", "ChecklistApplyUpdate",
            UiIcon.Check, false);
        _inspectUpdate = Action("Inspect proposed checklist", "ChecklistInspectUpdate",
            UiIcon.Info, false);
        _runProgressPanel = new StackPanel { Name = "ChecklistRunProgressPanel", Spacing = 5,
            IsVisible = false };
        _runProgressTitle = Text("", 12);
        _runElapsed = Text("", 11);
        _runCurrent = Text("", 12);
        // The 0 to 100 range means progress values must be given as percentages, for example 3 of
        // 4 checks done is 75.
        _runProgressBar = new ProgressBar { Name = "ChecklistRunProgress", Height = 5,
            Minimum = 0, Maximum = 100 };
        _runProgressChecks = new ListBox { Name = "ChecklistRunProgressChecks",
            MaxHeight = 180 };
        _runProgressStop = Action("Stop review", "ChecklistProgressStop", UiIcon.Stop, false);
        _runProgressTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _issueResolutions = new();
        _resolutionUnavailableReason = "Connect an AI provider to request a tailored proposal.";
        _issueFixUnavailableReason = "Connect an AI provider and enable edits for this task to fix an issue.";
        // A null item yields an empty panel; otherwise the dropdown row shows the title with a
        // smaller second line of "id · version".
        _projectChoice.ItemTemplate = new FuncDataTemplate<StoredChecklist>((item, _) =>
        {
            StackPanel panel = new() { Spacing = 1 };
            if (item is null) return panel;
            panel.Children.Add(Text(item.Definition.Title, 12));
            TextBlock id = Text($"{item.Definition.Id} · {item.Definition.Version}", 11);
            id.Foreground = Brush.Parse("#66716F");
            panel.Children.Add(id);
            return panel;
        });
        // The closed box shows a single trimmed line of "title · id" without the version, so long
        // titles end in an ellipsis instead of wrapping.
        _projectChoice.SelectionBoxItemTemplate = new FuncDataTemplate<StoredChecklist>((item, _) =>
            new TextBlock { Text = item is null ? "" : $"{item.Definition.Title} · {item.Definition.Id}",
                FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.NoWrap });
        _projectChoice.SelectionChanged += (_, _) => SelectProject();
        _title.TextChanged += (_, _) => ChangeHeader();
        _version.TextChanged += (_, _) => ChangeHeader();
        _checks.ItemTemplate = new FuncDataTemplate<CheckDefinition>((check, _) => BuildCheckRow(check));
        // Programmatic selection changes made while _updating is true do not open the editor, and
        // a selection that is not a CheckDefinition, such as null, is ignored.
        _checks.SelectionChanged += (_, _) =>
        { if (!_updating && _checks.SelectedItem is CheckDefinition check) EditCheck(check); };
        _results.ItemTemplate = new FuncDataTemplate<CheckResult>((result, _) => BuildResultRow(result));
        // Result rows and their issue text are constrained to the available width
        // instead of being clipped by the panel.
        ScrollViewer.SetHorizontalScrollBarVisibility(_results, ScrollBarVisibility.Disabled);
        // Stretching each item's content lets result rows take the full list width instead of
        // shrinking to their text.
        _results.Styles.Add(new Style(selector => selector.OfType<ListBoxItem>())
        { Setters = { new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch), new Setter(TemplatedControl.PaddingProperty, new Thickness(4)) } });
        _results.Styles.Add(new Style(selector => selector.OfType<ListBoxItem>().Class(":selected"))
        { Setters = {
            new Setter(TemplatedControl.BackgroundProperty, Brush.Parse("#E4EEEB")),
            new Setter(TemplatedControl.ForegroundProperty, Brush.Parse("#354044"))
        } });
        // While rows are being refreshed the handler is skipped; otherwise a cleared selection
        // passes null to ShowResult.
        _results.SelectionChanged += (_, _) =>
        { if (!_refreshingResultRows) ShowResult(_results.SelectedItem as CheckResult); };
        // Running needs no active run, a loaded definition and a task id; the handler gets
        // Clone(_definition) instead of the edited field itself.
        _run.Click += (_, _) => { if (!_running && _definition is not null && TaskId is not null) RunRequested?.Invoke(Clone(_definition)); };
        // Fixes need no active run, results that still match the checklist and at least one
        // selected finding; SelectedFixes builds a new array each time it is read.
        _fix.Click += (_, _) => { if (!_running && !_resultsStale && SelectedFixes.Count > 0) FixRequested?.Invoke(SelectedFixes); };
        // Stop raises CancelRequested without checking _running, so the host decides what
        // cancelling means.
        _stop.Click += (_, _) => CancelRequested?.Invoke();
        // These handlers are async lambdas on events, so an exception thrown inside SaveAsync or
        // ReloadAsync is not returned to the caller that raised Click.
        _save.Click += async (_, _) => await SaveAsync();
        _reload.Click += async (_, _) => await ReloadAsync(false);
        _discardReload.Click += async (_, _) => await ReloadAsync(true);
        _float.Click += (_, _) => FloatRequested?.Invoke();
        // Tab order fixes the indices: 0 is Checklist, 1 is Results and 2 is Library.
        _tabs.ItemsSource = new[]
        {
            new TabItem { Header = "Checklist", FontSize = 13,
                Content = BuildChecklistPage() },
            new TabItem { Header = "Results", FontSize = 13, Content = BuildResultsPage() },
            new TabItem { Header = "Library", FontSize = 13, Content = BuildLibraryPage() }
        };
        // Rows are header, run progress, tabs and status; only the tabs row takes the remaining
        // height.
        Grid content = new()
        { Margin = new(8), RowSpacing = 8, RowDefinitions = new("Auto,Auto,*,Auto") };
        // The float button is docked right and added before _context, because a DockPanel lets its
        // last child fill the leftover space by default.
        DockPanel folderHeader = new(); DockPanel.SetDock(_float, Dock.Right);
        folderHeader.Children.Add(_float); folderHeader.Children.Add(_context);
        content.Children.Add(folderHeader);
        // The run-progress block gets row 1 even while hidden, so the tabs stay in row 2 and the
        // status line in row 3.
        Add(content, BuildRunProgress(), 1); Add(content, _tabs, 2); Add(content, _status, 3);
        Content = content;
        // Called last so that it can read every control and field assigned above.
        RefreshControls();
    }

    /// <summary>Gets or sets the checklist store.</summary>
    public ChecklistStore Store { get; set; }

    /// <summary>Gets or sets the folder that stores independent project checklist libraries.</summary>
    public string? OrganizationDirectory { get => _organizationFolder.Text; set => _organizationFolder.Text = value; }

    /// <summary>Gets the loaded task identifier.</summary>
    public Guid? TaskId { get; private set; }

    /// <summary>Gets the loaded project folder.</summary>
    public string? ProjectFolder { get; private set; }

    /// <summary>Gets the editable checklist shown by the panel.</summary>
    public ChecklistDefinition? CurrentDefinition => _definition;

    /// <summary>Gets whether edits differ from the saved checklist.</summary>
    public bool IsDirty { get; private set; }

    /// <summary>Gets the current status text.</summary>
    public string LastStatus => _status.Text ?? "";

    /// <summary>Gets the latest results.</summary>
    public IReadOnlyList<CheckResult> CurrentResults => _boundResults;

    /// <summary>Gets whether results are retained but no longer match the checklist.</summary>
    public bool AreResultsStale => _resultsStale;

    /// <summary>Gets checks selected for the next edit turn.</summary>
    public IReadOnlyList<CheckResult> SelectedFixes =>
        _boundResults.Where(result => _fixChecks.Contains(result.CheckId)).ToArray();

    /// <summary>Fires when a snapshot is approved for execution.</summary>
    public event Action<ChecklistDefinition>? RunRequested;

    /// <summary>Fires when selected findings are approved for an edit turn.</summary>
    public event Action<IReadOnlyList<CheckResult>>? FixRequested;

    /// <summary>Fires when a result target is selected.</summary>
    public event Action<CrossProbeTarget>? TargetSelected;

    /// <summary>Fires when a definition changes; the host owns task persistence.</summary>
    public event Action? DefinitionChanged;

    /// <summary>Fires when a concise status change should be shown by the host.</summary>
    public event Action<string>? StatusChanged;

    /// <summary>Fires when the floating review window should be opened.</summary>
    public event Action? FloatRequested;

    /// <summary>Fires when cancellation is requested.</summary>
    public event Action? CancelRequested;

    /// <summary>Updates presentation for the single or detached finding surface.</summary>
    public void SetDetached(bool detached)
    {
        // A detached view hides the float button, since the review is already in its own window;
        // passing false shows it again.
        _float.IsVisible = !detached;
    }
}
