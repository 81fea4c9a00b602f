using Avalonia.Controls;
using Avalonia.Threading;
using TorlaVo.KiCad.Core.Checklists;

namespace TorlaVo.KiCad;

public sealed partial class ChecklistPanel : UserControl
{
    private readonly ComboBox _projectChoice;
    private readonly TextBox _title;
    private readonly TextBox _version;
    private readonly ListBox _checks;
    private readonly TextBlock _context;
    private readonly TextBlock _status;
    private readonly TabControl _tabs;
    private readonly ListBox _results;
    private readonly StackPanel _resultDetails;
    private readonly ScrollViewer _resultEvidence;
    private readonly Expander _resultSources;
    private readonly TextBlock _resultStatus;
    private readonly Button _run;
    private readonly Button _stop;
    private readonly Button _fix;
    private readonly Button _save;
    private readonly Button _reload;
    private readonly Button _discardReload;
    private readonly Button _float;
    /// <summary>
    /// Drafts are keyed by name ignoring case, so two names that differ only in letter case share
    /// one draft entry.
    /// </summary>
    private readonly Dictionary<string, DraftState> _drafts = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Matched ignoring case like the draft keys, so a check id added here in another letter case
    /// counts as the same check.
    /// </summary>
    private readonly HashSet<string> _fixChecks = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// These lists start empty rather than null, so code that enumerates them needs no null check
    /// before the first load.
    /// </summary>
    private IReadOnlyList<StoredChecklist> _projects = [];
    private IReadOnlyList<StoredChecklist> _libraries = [];
    private IReadOnlyList<CheckResult> _boundResults = [];
    private StoredChecklist _selectedProject;
    private ChecklistDefinition _definition;
    /// <summary>
    /// A new binding replaces this source, which lets an earlier unfinished binding be cancelled
    /// instead of overwriting newer state.
    /// </summary>
    private CancellationTokenSource _bindingCancellation;
    /// <summary>
    /// Increased per binding so that late results tagged with an older number can be recognised and
    /// dropped.
    /// </summary>
    private int _bindingVersion;
    /// <summary>
    /// Set while fields are filled from code, so change handlers can tell programmatic edits from
    /// user edits.
    /// </summary>
    private bool _updating;
    private bool _running;
    private bool _resultsStale;
    private bool _refreshingResultRows;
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
    private readonly CheckBox _checkEvidence;
    private readonly StackPanel _staticFields;
    private readonly StackPanel _aiFields;
    private readonly Button _removeCheck;
    private string _editingId;
    /// <summary>
    /// Issues are shown at most 25 at a time; _issuePage counts pages of this size.
    /// </summary>
    private const int IssuePageSize = 25;
    private readonly TextBox _issueSearch;
    private readonly ComboBox _issueSeverity;
    private readonly ComboBox _issueCategory;
    private readonly TextBlock _issuePageStatus;
    private readonly Button _issuePrevious;
    private readonly Button _issueNext;
    private readonly StackPanel _issueCards;
    private StackPanel _issueBrowser;
    private CheckResult _issueResult;
    private int _issuePage;
    private bool _updatingIssueFilters;
    private readonly TabControl _libraryScopes;
    private readonly ListBox _libraryList;
    private readonly TextBlock _libraryDetails;
    private readonly TextBlock _updateDetails;
    private readonly TextBox _templateId;
    private readonly TextBox _templateVersion;
    private readonly TextBox _organizationFolder;
    private readonly Button _applyUpdate;
    private readonly Button _inspectUpdate;
    private ChecklistUpdatePreview _pendingUpdate;
    /// <summary>
    /// Hash of the draft when the update preview was made; a different current hash means the
    /// preview no longer matches the draft.
    /// </summary>
    private string _previewDraftHash;
    private string _templateOwnerKey;
    private readonly StackPanel _runProgressPanel;
    private readonly TextBlock _runProgressTitle;
    private readonly TextBlock _runElapsed;
    private readonly TextBlock _runCurrent;
    private readonly ProgressBar _runProgressBar;
    private readonly ListBox _runProgressChecks;
    private readonly Button _runProgressStop;
    private Expander _runProgressDetails;
    private readonly DispatcherTimer _runProgressTimer;
    private ChecklistRunViewState _runViewState;
    /// <summary>
    /// Keyed by a name and a number together, so the same name may hold separate states for
    /// different numbers.
    /// </summary>
    private readonly Dictionary<(string, int), IssueResolutionState> _issueResolutions;
    private string _resolutionReportHash;
    private bool _resolutionAvailable;
    private string _resolutionUnavailableReason;
    private bool _issueFixAvailable;
    private bool _issueFixRunning;
    private string _issueFixUnavailableReason;
    private ChecklistIssueFixRequest _issueFixDispatchPending;
    private LocateSelection _selectedLocate;
}
