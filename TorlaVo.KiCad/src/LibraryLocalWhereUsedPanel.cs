/*
 * Avalonia panel that counts and lists where one library component is used in the saved files of a
 * chosen local KiCad source, keeping these local figures apart from cloud usage. SelectComponent
 * binds the panel to the current context selection, context revision and normalized endpoint, and
 * BoundContext rechecks all three before any read or page change. RefreshAsync captures a target
 * for the chosen source, validates it, reads a snapshot, then validates the target again, and
 * accepts the snapshot only if it is complete and echoes its target and query. After every await
 * it checks a sequence number and the context revision, so TargetChanged, ContextChanged or
 * Dispose make late results be dropped. ShowPage displays the accepted snapshot's occurrences in
 * pages of 100.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using TorlaVo.KiCad.Core;
using TorlaVo.KiCad.Engineering;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TorlaVo.KiCad;

/// <summary>
/// Separate, short-lived where-used reader for one explicitly selected local source.
/// It reads nothing after cancellation or context movement and never reports a cloud-side
/// use as a local fact.
/// </summary>
public sealed partial class LibraryLocalWhereUsedPanel : UserControl, IDisposable
{
    /// <summary>
    /// Page size for ShowPage: page n covers occurrence indexes n*100 through n*100+99.
    /// </summary>
    private const int OccurrencesPerPage = 100;
    private readonly LibraryContextSession _context;
    private readonly Func<string> _endpoint;
    /// <summary>
    /// Turns the chosen source into a target; RefreshAsync rejects a result whose Source differs
    /// from the one requested.
    /// </summary>
    private readonly Func<LibraryLocalUsageSource, CancellationToken, Task<LibraryLocalUsageTarget>> _capture;
    /// <summary>
    /// Called twice per read, before and after _read, so a target that changes during the read is
    /// caught; any exception it throws is reported by RefreshAsync.
    /// </summary>
    private readonly Func<LibraryLocalUsageTarget, CancellationToken, Task> _validateTarget;
    private readonly Func<LocalComponentUsageTarget, LocalComponentUsageQuery, CancellationToken, Task<LocalComponentUsageSnapshot>> _read;
    private readonly Action<string> _status;
    private readonly ComboBox _source;
    private readonly CheckBox _allRevisions;
    private readonly TextBlock _summary, _target, _result;
    private readonly ListBox _rows;
    private readonly TextBlock _range;
    private readonly Button _refresh, _cancel, _previous, _next;
    /// <summary>
    /// Zero-based index of the page on screen, clamped by ShowPage.
    /// </summary>
    private int _rowPage;
    /// <summary>
    /// Binding captured by SelectComponent; BoundContext compares these to the live selection,
    /// context revision and endpoint.
    /// </summary>
    private LibraryContextSelection? _boundSelection;
    private long _boundRevision;
    private string? _boundEndpoint;
    private Guid _componentId;
    private Guid? _revisionId;
    private string _componentName = "Selected component",
        _revisionLabel = "Selected revision";
    /// <summary>
    /// Token source of the read in flight, or null when idle; only the read that still owns it
    /// clears it.
    /// </summary>
    private CancellationTokenSource? _operation;
    /// <summary>
    /// Incremented by TargetChanged and by each RefreshAsync start; a read compares its captured
    /// value to learn whether it was superseded.
    /// </summary>
    private long _sequence;
    /// <summary>
    /// _changing mutes the control handlers while ContextChanged resets the controls, since it has
    /// already called TargetChanged.
    /// </summary>
    private bool _changing, _disposed;
    public bool IsBusy { get; private set; }
    public LocalComponentUsageSnapshot? CurrentSnapshot { get; private set; }
    public LibraryLocalWhereUsedPanel(LibraryContextSession context, Func<string> endpoint,
        Func<LibraryLocalUsageSource, CancellationToken, Task<LibraryLocalUsageTarget>> capture,
        Func<LibraryLocalUsageTarget, CancellationToken, Task> validateTarget,
        Func<LocalComponentUsageTarget, LocalComponentUsageQuery, CancellationToken, Task<LocalComponentUsageSnapshot>>? read = null,
        Action<string>? status = null)
    {
        // Index 0 and 1 map to source values in Source(); the starting index -1 maps to null,
        // which blocks RefreshAsync until a source is chosen.
        _source = new ComboBox { Name = "LibraryLocalWhereUsedSource",
            ItemsSource = new[] { "Selected saved task", "Launching KiCad editor" },
            SelectedIndex = -1, PlaceholderText = "Choose a saved local source", MinWidth = 180 };
        _allRevisions = new CheckBox { Name = "LibraryLocalWhereUsedAllRevisions",
            Content = "Include all local revisions of this component", IsChecked = true };
        _summary = Label("Choose a source, then read its saved local files."); _target = Label(""); _result = Label("");
        _rows = new ListBox { Name = "LibraryLocalWhereUsedRows", Height = 180 };
        _range = new TextBlock { Name = "LibraryLocalWhereUsedRange", TextWrapping = TextWrapping.Wrap };
        _context = context; _endpoint = endpoint; _capture = capture; _validateTarget = validateTarget;
        _read = read ?? new LocalComponentUsageService().ReadAsync; _status = status ?? (_ => { });
        _refresh = ActionButton("Read saved local usage", "LibraryLocalWhereUsedRefresh", RefreshAsync);
        // Cancel goes through TargetChanged, so the read in flight sees its token cancelled, its
        // cancellation catch stays silent, and its finally leaves state alone because _operation
        // no longer refers to it.
        _cancel = ActionButton("Cancel local read", "LibraryLocalWhereUsedCancel", () =>
        { TargetChanged(); Report("Local read cancelled."); return Task.CompletedTask; });
        _previous = ActionButton("Previous local occurrences", "LibraryLocalWhereUsedPrevious", () => ChangePageAsync(-1));
        _next = ActionButton("Next local occurrences", "LibraryLocalWhereUsedNext", () => ChangePageAsync(1));
        var buttons = new WrapPanel { Orientation = Orientation.Horizontal };
        buttons.Children.Add(_refresh); buttons.Children.Add(_cancel);
        Content = new StackPanel { Spacing = 8, Margin = new Thickness(0, 12, 0, 0), Children =
        {
            Label("Local, not synchronized", 17),
            Label("Reads saved files from your chosen local source. Unsaved editor changes are excluded. Local quantities remain separate from cloud usage."),
            _source, _allRevisions, buttons, _target, _summary, _rows,
            new WrapPanel { Orientation = Orientation.Horizontal, Children = { _previous, _next } },
            _range, _result } };
        AutomationProperties.SetName(_source, "Saved local usage source");
        AutomationProperties.SetName(_allRevisions, "Include all local component revisions");
        AutomationProperties.SetName(_rows, "Local saved component occurrences");
        AutomationProperties.SetName(_range, "Local saved occurrence range");
        // Changing the source or the revision scope invalidates any loaded result.
        _source.SelectionChanged += (_, _) => { if (!_changing) TargetChanged(); };
        _allRevisions.IsCheckedChanged += (_, _) => { if (!_changing) TargetChanged(); };
        RefreshControls();
    }
    public void SelectComponent(LibraryContext context, Guid componentId, Guid? revisionId,
        string? componentName = null, string? revisionLabel = null)
    {
        // Clears any earlier binding first, so a rejected request leaves the panel unbound instead
        // of showing a previous component.
        ContextChanged();
        // A null revisionId is accepted but Guid.Empty is not; a missing selection or one whose
        // account, organization or project differs from the given context also leaves the panel
        // unbound.
        if (_disposed || componentId == Guid.Empty ||
            revisionId == Guid.Empty || _context.Selection is not { } selected ||
            selected.AccountId != context.AccountId ||
            selected.OrganizationId != context.OrganizationId ||
            selected.ProjectId != context.ProjectId) return;
        _boundSelection = selected; _boundRevision = _context.Revision;
        // Stored normalized so BoundContext can compare it with a freshly normalized endpoint.
        _boundEndpoint = ServerUrl.Normalize(_endpoint(), allowInsecureLoopback: true);
        _componentId = componentId; _revisionId = revisionId;
        // Names are trimmed, so "  R12 " becomes "R12"; null or whitespace falls back to the
        // default label.
        _componentName = string.IsNullOrWhiteSpace(componentName) ? "Selected component" : componentName!.Trim();
        _revisionLabel = string.IsNullOrWhiteSpace(revisionLabel) ? "Selected revision" : revisionLabel!.Trim();
        RefreshControls();
    }
    public void ContextChanged()
    {
        TargetChanged();
        _boundSelection = null; _boundEndpoint = null; _componentId = Guid.Empty; _revisionId = null;
        _componentName = "Selected component"; _revisionLabel = "Selected revision";
        _changing = true; _source.SelectedIndex = -1; _allRevisions.IsChecked = true; _changing = false;
        RefreshControls();
    }
    public void ContextAuthorityChanged()
    {
        // Keeps the binding when selection, revision and endpoint still match; otherwise resets
        // everything.
        if (!BoundContext()) { ContextChanged(); return; }
        RefreshControls();
    }
    /// <summary>
    /// Invalidates the current result: bumps the sequence, cancels any read in flight and clears
    /// the rows, without dropping the component binding.
    /// </summary>
    public void TargetChanged()
    { _sequence++; _operation?.Cancel(); _operation = null; IsBusy = false; ClearRows(); _result.Text = ""; RefreshControls(); }

    public async Task RefreshAsync()
    {
        if (!BoundContext() || IsBusy || Source() is not { } source) return;
        var endpoint = _boundEndpoint!; var component = _componentId;
        // A checked box gives a null revision filter (all revisions); otherwise _revisionId is
        // used, which may itself be null.
        var query = new LocalComponentUsageQuery(endpoint, component, _allRevisions.IsChecked == true ? null : _revisionId);
        var cancellation = new CancellationTokenSource(); _operation = cancellation;
        // The sequence and context revision captured here are what RequireCurrent and Current test
        // after each await.
        var sequence = ++_sequence; var contextRevision = _context.Revision;
        IsBusy = true; ClearRows(); RefreshControls();
        Report("Reading saved local component usage…");
        try
        {
            var target = await _capture(source, cancellation.Token);
            RequireCurrent(sequence, contextRevision, cancellation);
            // Guards against a capture that answered for a different source than requested.
            if (target.Source != source) throw InvalidTarget();
            await _validateTarget(target, cancellation.Token);
            RequireCurrent(sequence, contextRevision, cancellation);
            var snapshot = await _read(target.SavedSource, query, cancellation.Token);
            RequireCurrent(sequence, contextRevision, cancellation);
            await _validateTarget(target, cancellation.Token);
            RequireCurrent(sequence, contextRevision, cancellation);
            // The snapshot must echo exactly this target and query, so a result for another
            // source, component or revision scope is never shown.
            if (!snapshot.IsComplete || snapshot.Target != target.SavedSource || snapshot.Query != query)
                throw new PluginException("The local result does not match the selected saved source and component.", errorCode: "local_usage_invalid");
            CurrentSnapshot = snapshot;
            _target.Text = target.Label + "\n" + target.SavedSource.SavedProjectPath;
            _summary.Text = $"{_componentName}{(_allRevisions.IsChecked == true ? " · all revisions" : " · " + _revisionLabel)}\n" +
                $"Local saved occurrences {snapshot.TotalOccurrenceCount} · design quantity {snapshot.DesignQuantity} · populated quantity {snapshot.PopulatedQuantity}\n" +
                $"Incomplete annotations for this component {snapshot.AnnotationIncompleteCount}\n" +
                $"{snapshot.SchematicFileCount} saved schematic files · {snapshot.SheetInstanceCount} sheet instances\n" +
                $"Unmapped saved symbols in this hierarchy {snapshot.UnmappedOccurrenceCount}; excluded from these component quantities.\n" +
                $"Saved evidence captured {snapshot.CapturedAtUtc:u}. Refresh after saving changes.";
            // Starts at page 0; ShowPage clamps and fills the list and range text.
            ShowPage(0);
            Report("Complete saved local usage loaded. These rows have not been synchronized or published.");
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        catch (PluginException ex) { if (Current(sequence, contextRevision)) { ClearRows(); Report(ex.Message); } }
        catch (Exception) { if (Current(sequence, contextRevision)) { ClearRows(); Report("Could not read complete local usage. Save the design and select its source again."); } }
        finally
        {
            // If a newer read or TargetChanged replaced _operation, that owner handles busy state
            // and this read only disposes its own token source.
            if (ReferenceEquals(_operation, cancellation))
            {
                _operation = null; IsBusy = false;
                // When the context moved during the read, the full reset runs here instead of
                // leaving a stale binding.
                if (!BoundContext()) ContextChanged(); else RefreshControls();
            }
            cancellation.Dispose();
        }
    }
    private void RequireCurrent(long sequence, long revision, CancellationTokenSource cancellation)
    { if (!Current(sequence, revision)) cancellation.Cancel(); cancellation.Token.ThrowIfCancellationRequested(); }
    private bool Current(long sequence, long revision) => !_disposed && sequence == _sequence && revision == _context.Revision && BoundContext();
    private bool BoundContext()
    {
        if (_disposed || _componentId == Guid.Empty || _boundSelection is null || _boundRevision != _context.Revision ||
            _boundSelection != _context.Selection) return false;
        // An endpoint that can no longer be normalized counts as unbound instead of throwing.
        try { return _boundEndpoint == ServerUrl.Normalize(_endpoint(), allowInsecureLoopback: true); }
        catch (PluginException) { return false; }
    }
    private LibraryLocalUsageSource? Source() => _source.SelectedIndex switch
    { 0 => LibraryLocalUsageSource.SelectedSavedTask, 1 => LibraryLocalUsageSource.LaunchingEditor, _ => null };
    private void ClearRows()
    { CurrentSnapshot = null; _rowPage = 0; _target.Text = ""; _summary.Text = "Choose a source, then read its saved local files."; _rows.ItemsSource = null; _range.Text = ""; }
    private Task ChangePageAsync(int delta)
    { if (!BoundContext()) { ContextChanged(); return Task.CompletedTask; } if (!IsBusy && CurrentSnapshot is not null) ShowPage(_rowPage + delta); return Task.CompletedTask; }
    private void ShowPage(int page)
    {
        var snapshot = CurrentSnapshot; if (snapshot is null) return;
        // pages is the last page index: 250 occurrences give (250-1)/100 = 2, so pages 0 to 2;
        // page 2 starts at 200 and shows 50 rows, and the range reads "Occurrences 201–250 of 250
        // · page 3 of 3". With 0 occurrences, pages and count are 0.
        int total = snapshot.Occurrences.Count, pages = total == 0 ? 0 : (total - 1) / OccurrencesPerPage;
        _rowPage = Math.Clamp(page, 0, pages);
        int first = _rowPage * OccurrencesPerPage, count = Math.Min(OccurrencesPerPage, total - first);
        // Controls are built only for the visible slice, at most 100 rows.
        _rows.ItemsSource = Enumerable.Range(first, count).Select(index =>
        {
            var occurrence = snapshot.Occurrences[index];
            return new StackPanel { Spacing = 4, Children =
            {
                Label($"{occurrence.Reference} · unit {occurrence.Unit} · {occurrence.MappingStatus}\n{occurrence.SchematicPath}\n" +
                    (occurrence.RevisionId is null ? "Revision identity unavailable\n" : "") +
                    $"Design {occurrence.DesignQuantity} · populated {occurrence.PopulatedQuantity}" +
                    (occurrence.IsDnp ? " · DNP" : "") + (occurrence.IsNonPhysical ? " · nonphysical" : "") +
                    (occurrence.AnnotationIncomplete ? " · annotation incomplete" : "")),
                new Expander { Header = "Technical details", IsExpanded = false, HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Content = Label($"Component {occurrence.ComponentId?.ToString("D") ?? "identity missing or invalid"}\n" +
                        $"Revision {occurrence.RevisionId?.ToString("D") ?? "identity missing or invalid"}\n" +
                        $"Symbol UUID {occurrence.SymbolUuid:D}\nSheet instance {occurrence.SheetInstancePath}\n{occurrence.MappingCode}") }
            } };
        }).ToArray();
        _range.Text = total == 0 ? "No local saved occurrences." : $"Occurrences {first + 1}–{first + count} of {total} · page {_rowPage + 1} of {pages + 1}";
        RefreshControls();
    }
    /// <summary>
    /// Every message goes both to the panel's result line and to the host's status callback.
    /// </summary>
    private void Report(string text) { _result.Text = text; _status(text); }
    private static PluginException InvalidTarget() => new("Select the saved local source again.", errorCode: "local_usage_target_changed");
    private static TextBlock Label(string text, double size = 13) => new() { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap };
    private static Button ActionButton(string label, string name, Func<Task> action)
    {
        var button = new Button { Name = name, Content = label, Margin = new Thickness(0, 0, 8, 4) };
        AutomationProperties.SetName(button, label);
        button.Click += async (_, _) => await action();
        return button;
    }
    /// <summary>
    /// Repeat calls do nothing; setting _disposed before ContextChanged makes BoundContext and
    /// Current return false from then on, and SelectComponent refuses new bindings.
    /// </summary>
    public void Dispose() { if (_disposed) return; _disposed = true; ContextChanged(); }
}
