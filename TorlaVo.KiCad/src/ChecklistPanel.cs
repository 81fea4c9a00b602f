/*
 * Holds the state of an Avalonia UserControl: case-insensitive draft and check lookups, checklist
 * and result lists that start empty, binding cancellation and version, issue paging, update
 * preview and fix-run flags.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using TorlaVo.KiCad.Core.Checklists;

namespace TorlaVo.KiCad;

public sealed partial class ChecklistPanel : UserControl
{
    /// <summary>
    /// Keys compare ordinally ignoring case, so two keys differing only in letter case map to the
    /// same draft.
    /// </summary>
    private readonly Dictionary<string, DraftState> _drafts = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _fixChecks = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Starts as an empty list rather than null, as do the next two lists.
    /// </summary>
    private IReadOnlyList<StoredChecklist> _projects = [];
    private IReadOnlyList<StoredChecklist> _libraries = [];
    private IReadOnlyList<CheckResult> _boundResults = [];
    private StoredChecklist _selectedProject;
    private CancellationTokenSource _bindingCancellation;
    private int _bindingVersion;
    private string _editingId;
    private const int IssuePageSize = 25;
    private StackPanel _issueBrowser;
    private CheckResult _issueResult;
    private int _issuePage;
    private bool _updatingIssueFilters;
    private ChecklistUpdatePreview _pendingUpdate;
    private string _previewDraftHash;
    private string _templateOwnerKey;
    private Expander _runProgressDetails;
    private ChecklistRunViewState _runViewState;
    private string _resolutionReportHash;
    private bool _resolutionAvailable;
    private bool _issueFixAvailable;
    private bool _issueFixRunning;
    private ChecklistIssueFixRequest _issueFixDispatchPending;
    private LocateSelection _selectedLocate;
}
