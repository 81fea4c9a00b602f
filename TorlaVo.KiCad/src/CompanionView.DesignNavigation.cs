/*
 * Builds the component inspector panel and moves between a task's saved schematic sheets and
 * board. Each task's navigation index is loaded through `_navigationService` and cached in
 * `_navigation`, while `_navigationLoads` lets overlapping requests for the same task share one
 * in-flight load. Methods that await capture the selected task id and `_selectionVersion` first,
 * and drop their result if either has changed since. `ShowNavigation` sets the view selectors and
 * the viewer's snapshot and components, and `InspectComponent` fills the inspector and enables
 * cross-probe buttons only when a counterpart exists.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using TorlaVo.AI;
using TorlaVo.KiCad.AI;
using TorlaVo.KiCad.Core;
using TorlaVo.KiCad.Core.Companion;
using TorlaVo.KiCad.Engineering;
using System.Collections.Concurrent;
using System.Text.Json;

namespace TorlaVo.KiCad;

public sealed partial class CompanionView : UserControl, IAsyncDisposable
{
    /// <summary>
    /// Lays out a three-row grid: a header with the title and action buttons, then the location
    /// text, then the parameter list. Every button handler runs through SafeAsync. The final
    /// InspectComponent(null) sets the empty title and starts all three buttons disabled.
    /// </summary>
    private Control BuildComponentInspector()
    {
        var root = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,*"),
            Margin = new Thickness(0, 6, 0, 0)
        };
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        _componentTitle.FontWeight = FontWeight.SemiBold;
        header.Children.Add(_componentTitle);
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal
        };
        _probeSchematic = UiIcons.Button(
            "Show in schematic", UiIcon.Schematic);
        _probeBoard = UiIcons.Button(
            "Show in PCB", UiIcon.Board);
        _copyParameters = UiIcons.Button(
            "Copy component parameters", UiIcon.Copy);
        _probeSchematic.Click += async (_, _) => await SafeAsync(() =>
            CrossProbeAsync(DesignKind.Schematic));
        _probeBoard.Click += async (_, _) => await SafeAsync(() =>
            CrossProbeAsync(DesignKind.Board));
        _copyParameters.Click += async (_, _) => await SafeAsync(async () =>
        {
            // A missing selection or clipboard surfaces as a PluginException rather than as a
            // silent no-op.
            var selected = _viewer.SelectedComponent ?? throw new PluginException("Select a component first.");
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard
                ?? throw new PluginException("Clipboard unavailable.");
            // Writes one "Name: Value" line per parameter, joined with the platform newline.
            await clipboard.SetTextAsync(string.Join(
                Environment.NewLine,
                selected.Parameters.Select(parameter => $"{parameter.Name}: {parameter.Value}")));
            _status("Component parameters copied.");
        });
        actions.Children.Add(_probeSchematic);
        actions.Children.Add(_probeBoard);
        actions.Children.Add(_copyParameters);
        Add(header, actions, 1, 0);
        root.Children.Add(header);
        Add(root, _componentLocation, 0, 1);
        Add(root, _parameters, 0, 2);
        InspectComponent(null);
        return root;
    }

    /// <summary>
    /// An in-flight load is checked before the cache, even when refresh is true, so a refresh joins
    /// a running load instead of starting a second one. Otherwise a cached index is returned unless
    /// refresh is set. A new load is recorded, then removed in finally, so a failed load is never
    /// handed to later callers.
    /// </summary>
    private async Task<DesignNavigationIndex> GetNavigationAsync(
        CompanionTaskRecord task,
        bool refresh = false)
    {
        if (_navigationLoads.TryGetValue(task.Id, out var loading))
            return await loading;
        if (!refresh && _navigation.TryGetValue(task.Id, out var loaded))
            return loaded;
        var load = RefreshNavigationCoreAsync(task);
        _navigationLoads[task.Id] = load;
        try
        {
            return await load;
        }
        finally
        {
            _navigationLoads.Remove(task.Id);
        }
    }

    /// <summary>
    /// Keeps the cached index only when the service reports it is still current for the workspace
    /// and project path. Otherwise, including when the task has no project path, the design is
    /// fully reloaded.
    /// </summary>
    private async Task<DesignNavigationIndex> RefreshNavigationCoreAsync(CompanionTaskRecord task)
    {
        if (_navigation.TryGetValue(task.Id, out var saved) &&
            task.ProjectPath is { } project &&
            await _navigationService.IsCurrentAsync(
                saved, task.WorkspacePath, project, _closing.Token))
        {
            await _tasks.GetAsync(task.Id, _closing.Token);
            return saved;
        }
        return await LoadNavigationCoreAsync(task);
    }

    /// <summary>
    /// Throws if the task has no project path. On success it replaces the cached index and rebuilds
    /// the task's reference context with a case-insensitive set of every component reference.
    /// </summary>
    private async Task<DesignNavigationIndex> LoadNavigationCoreAsync(CompanionTaskRecord task)
    {
        var indexed = await _navigationService.LoadAsync(
            task.WorkspacePath,
            task.ProjectPath ?? throw new PluginException("Task has no saved design."),
            _closing.Token);
        await _tasks.GetAsync(task.Id, _closing.Token);
        _navigation[task.Id] = indexed;
        _referenceContexts[task.Id] = new CompanionReferenceContext(
            task.Id,
            indexed.Components.Select(component => component.Reference)
                .ToHashSet(StringComparer.OrdinalIgnoreCase),
            (id, reference, kind) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                if (id == _selected)
                    NavigateReference(id, reference, kind);
            }));
        return indexed;
    }

    /// <summary>
    /// Document index 0 is the board and 1 is the schematic. When the tracked component belongs to
    /// the other kind, the method tries to follow it across by cross-probing. It falls through to a
    /// plain view switch only when there is no selection, the selection is already this kind, or no
    /// counterpart exists.
    /// </summary>
    private async Task ChangeDocumentAsync()
    {
        var id = SelectedId();
        var version = _selectionVersion;
        var kind = _document.SelectedIndex == 0 ? DesignKind.Board : DesignKind.Schematic;
        var selected = _viewer.SelectedComponent;
        using var progress = BeginTaskActivity(id, "Switching design view");
        var task = await _tasks.GetAsync(id, _closing.Token);
        var index = await GetNavigationAsync(task);
        // Abandons the switch if the user picked another task or another navigation began during
        // the awaits.
        if (_selected != id || version != _selectionVersion)
            return;
        if (selected is not null && selected.Kind != kind)
        {
            var matches = index.CrossProbe(selected).Where(component => component.Kind == kind).ToArray();
            if (matches.Length > 0)
            {
                var target = await ChooseComponentAsync(matches);
                if (target is not null && _selected == id && version == _selectionVersion)
                {
                    ShowComponent(index, target);
                    return;
                }
                if (_selected == id && version == _selectionVersion)
                {
                    // A dismissed choice keeps the tracked component but moves
                    // the cached schematic/board view back with it.
                    _changingNavigation = true;
                    try
                    {
                        _document.SelectedIndex = selected.Kind == DesignKind.Board ? 0 : 1;
                    }
                    finally
                    {
                        _changingNavigation = false;
                    }
                }
                return;
            }
        }
        ShowNavigation(index, kind);
    }

    /// <summary>
    /// Corrects the requested kind when its view is missing. A board request with no board snapshot
    /// but some sheets becomes schematic, and the reverse also applies. The sheet is the given key,
    /// else the task's remembered key, else the first sheet when no key matches.
    /// </summary>
    private void ShowNavigation(
        DesignNavigationIndex index, DesignKind kind, string? sheetKey = null)
    {
        var id = SelectedId();
        if (kind == DesignKind.Board && index.BoardSnapshot is null && index.Sheets.Count > 0)
            kind = DesignKind.Schematic;
        if (kind == DesignKind.Schematic && index.Sheets.Count == 0 && index.BoardSnapshot is not null)
            kind = DesignKind.Board;
        sheetKey ??= _selectedSheets.GetValueOrDefault(id);
        var sheet = index.Sheets.FirstOrDefault(item => item.Key == sheetKey) ?? index.Sheets.FirstOrDefault();
        // `_changingNavigation` stays raised while the selectors are set from code, and finally
        // clears it even if an assignment throws.
        _changingNavigation = true;
        try
        {
            _document.SelectedIndex = kind == DesignKind.Board ? 0 : 1;
            _sheets.ItemsSource = index.Sheets;
            _sheets.SelectedItem = sheet;
        }
        finally
        {
            _changingNavigation = false;
        }
        // Remembers the shown sheet per task, so later calls without a key return to it.
        if (sheet is not null)
            _selectedSheets[id] = sheet.Key;
        if (_sheetBar is not null)
            _sheetBar.IsVisible = kind == DesignKind.Schematic;
        if (_parentSheet is not null)
            _parentSheet.IsEnabled = sheet?.ParentKey is not null;
        _viewer.Snapshot = kind == DesignKind.Board ? index.BoardSnapshot : sheet?.Snapshot;
        _viewer.SheetInstancePath = kind == DesignKind.Schematic ? sheet?.Key : null;
        RefreshDisplayedComponents(id);
        InspectComponent(null);
        _findingList.ItemsSource = null;
        // Falls back from the snapshot summary, to the sheet's problem, to a fixed message when
        // nothing can be shown.
        _findings.Text = _viewer.Snapshot?.Summary
            ?? sheet?.Problem
            ?? "The selected saved design is unavailable.";
        // A schematic sheet's problem outranks index warnings. With three warnings the note reads
        // "3 navigation warning(s): " followed by the first warning, and the tooltip lists all of
        // them. An empty note hides the label.
        var note = kind == DesignKind.Schematic && sheet?.Problem is not null
            ? sheet.Problem
            : index.Warnings.Count > 0
                ? $"{index.Warnings.Count} navigation warning(s): {index.Warnings[0]}"
                : "";
        _navigationNote.Text = note;
        _navigationNote.IsVisible = note.Length > 0;
        ToolTip.SetTip(_navigationNote, string.Join(Environment.NewLine, index.Warnings));
    }

    /// <summary>
    /// Clears the viewer's components when the task has no index or the viewer has no snapshot.
    /// Otherwise it keeps components of the snapshot's kind and file. For schematics it also
    /// requires the remembered sheet key, so a sheet file used by several instances shows only the
    /// current instance's components.
    /// </summary>
    private void RefreshDisplayedComponents(Guid id)
    {
        if (!_navigation.TryGetValue(id, out var index) || _viewer.Snapshot is not { } snapshot)
        {
            _viewer.Components = Array.Empty<DesignComponent>();
            return;
        }
        var sheetKey = _selectedSheets.GetValueOrDefault(id);
        _viewer.Components = index.Components.Where(component =>
            component.Kind == snapshot.Kind &&
            Files.SamePath(component.FilePath, snapshot.Path) &&
            (snapshot.Kind == DesignKind.Board || component.SheetKey == sheetKey)).ToArray();
    }

    /// <summary>
    /// In schematic view with a remembered sheet found in the index, it returns that sheet's file,
    /// or throws the sheet's problem. Otherwise it swaps the project file's extension. For example,
    /// "amp.kicad_pro" becomes "amp.kicad_pcb" in board view and "amp.kicad_sch" in schematic view.
    /// </summary>
    private string SelectedDesignPath(CompanionTaskRecord task)
    {
        if (_document.SelectedIndex == 1 &&
            _selectedSheets.TryGetValue(task.Id, out var sheetKey) &&
            _navigation.TryGetValue(task.Id, out var index) &&
            index.Sheets.FirstOrDefault(sheet => sheet.Key == sheetKey) is { } sheet)
        {
            if (sheet.Problem is not null)
                throw new PluginException(sheet.Problem);
            return sheet.FilePath;
        }
        return System.IO.Path.ChangeExtension(
            task.ProjectPath ?? throw new PluginException("Task has no design."),
            _document.SelectedIndex == 0 ? ".kicad_pcb" : ".kicad_sch");
    }

    /// <summary>
    /// Coordinates show up to three decimals, so 12.5 prints as "12.5". A counterpart of any kind
    /// enables the button for the opposite view only. Selecting a component switches the details
    /// tabs to the first tab.
    /// </summary>
    private void InspectComponent(DesignComponent? component)
    {
        _componentTitle.Text = component is null ? "No component selected" : component.Reference;
        _componentLocation.Text = component is null ? "" :
            $"{component.Kind} - {component.SheetPath}\n{component.XMillimeters:0.###}, {component.YMillimeters:0.###} mm";
        _parameters.ShowParameters(component?.Parameters);
        if (_copyParameters is not null)
            _copyParameters.IsEnabled = component is not null;
        var hasCounterpart = component is not null &&
            _selected is { } id && _navigation.TryGetValue(id, out var index) &&
            index.CrossProbe(component).Count > 0;
        if (_probeBoard is not null)
            _probeBoard.IsEnabled = hasCounterpart && component!.Kind != DesignKind.Board;
        if (_probeSchematic is not null)
            _probeSchematic.IsEnabled = hasCounterpart && component!.Kind != DesignKind.Schematic;
        if (component is not null)
            _designDetails.SelectedIndex = 0;
    }

    /// <summary>
    /// Loads the task first. If it is not the selected task, the task list is rebuilt with
    /// `_suppressTaskSelection` raised and the task is selected explicitly. The version is checked
    /// after each await so a newer selection wins.
    /// </summary>
    private async Task NavigateReferenceAsync(
        Guid taskId, string reference, DesignKind? preferred)
    {
        var entryVersion = _selectionVersion;
        var task = await _tasks.GetAsync(taskId, _closing.Token);
        if (entryVersion != _selectionVersion)
            return; // The user switched tasks while the archive was loading.
        if (_selected != taskId)
        {
            var tasks = await _tasks.ListAsync(_closing.Token);
            if (entryVersion != _selectionVersion)
                return;
            _suppressTaskSelection = true;
            try
            {
                _taskRows.Clear();
                BindTaskGroups(tasks);
                _taskList.SelectedItem = tasks.FirstOrDefault(item => item.Id == taskId);
            }
            finally
            {
                _suppressTaskSelection = false;
            }
            await SelectTaskAsync(task, false);
        }
        // Incrementing the version claims the selection, so any older pending navigation fails its
        // version check.
        var version = ++_selectionVersion;
        using var progress = BeginTaskActivity(taskId, "Locating " + reference);
        // Forces a currency check so the lookup sees the latest saved design.
        var index = await GetNavigationAsync(task, true);
        if (_selected != taskId || version != _selectionVersion)
            return;
        var matches = index.FindComponents(reference);
        if (matches.Count == 0)
            throw new PluginException(reference + " is not present in this task's saved design.");
        // Prefers the requested kind, else the currently shown view. If no match has that kind,
        // every match is offered.
        var kind = preferred
            ?? (_document.SelectedIndex == 0 ? DesignKind.Board : DesignKind.Schematic);
        var preferredMatches = matches.Where(component => component.Kind == kind).ToArray();
        var component = await ChooseComponentAsync(preferredMatches.Length == 0 ? matches : preferredMatches);
        if (component is null)
            return;
        if (_selected != taskId || version != _selectionVersion)
            return;
        await ShowTaskComponentAsync(index, component);
        var refreshed = await _tasks.GetAsync(taskId, _closing.Token);
        if (_selected == taskId && version == _selectionVersion)
            ShowMessages(refreshed);
    }

    /// <summary>
    /// Needs a selected component and an already cached index; it never loads one. Only
    /// counterparts of the requested kind are offered.
    /// </summary>
    private async Task CrossProbeAsync(DesignKind kind)
    {
        var id = SelectedId();
        var version = ++_selectionVersion;
        var source = _viewer.SelectedComponent ?? throw new PluginException("Select a component first.");
        if (!_navigation.TryGetValue(id, out var index))
            throw new PluginException("Load the saved design first.");
        var matches = index.CrossProbe(source).Where(component => component.Kind == kind).ToArray();
        if (matches.Length == 0)
            throw new PluginException("No matching component is present in the other saved design.");
        var target = await ChooseComponentAsync(matches);
        if (target is null)
            return;
        if (_selected != id || version != _selectionVersion)
            return;
        await ShowTaskComponentAsync(index, target);
        // Reports a path match only when the source has a non-empty symbol path equal, ignoring
        // case, to the target's. Any other result is reported as a reference match.
        var exact = source.SymbolPath.Length > 0 &&
                    string.Equals(source.SymbolPath, target.SymbolPath, StringComparison.OrdinalIgnoreCase);
        _status($"{target.Reference}: {(exact ? "KiCad path match" : "reference match")} in {target.Kind} - {target.SheetPath}.");
    }

    /// <summary>
    /// Rebuilds the navigation only when the viewer shows a different snapshot object or sheet
    /// instance. This keeps the current view when the component is already on screen.
    /// </summary>
    private void ShowComponent(DesignNavigationIndex index, DesignComponent component)
    {
        var snapshot = index.GetSnapshot(component)
            ?? throw new PluginException("This component's saved sheet is unavailable.");
        var sheet = component.Kind == DesignKind.Schematic ? component.SheetKey : null;
        if (!ReferenceEquals(_viewer.Snapshot, snapshot) ||
            _viewer.SheetInstancePath != sheet)
        {
            ShowNavigation(index, component.Kind, component.SheetKey);
        }
        _reviewTabs.SelectedIndex = 0;
        ShowCompactInspector();
        _viewer.FocusComponent(component);
        InspectComponent(component);
        _status($"Located {component.Reference} in {component.Kind} - {component.SheetPath}.");
    }

    /// <summary>
    /// Non-review tasks go straight to ShowComponent. Review tasks close the changes pane and
    /// rebuild the checklist graphics. The selection is reflected only if the same task and version
    /// are still current and the graphics were built for this task and an index that matches.
    /// </summary>
    private async Task ShowTaskComponentAsync(
        DesignNavigationIndex index, DesignComponent component)
    {
        if (!IsDesignReviewTask)
        {
            ShowComponent(index, component);
            return;
        }
        var taskId = SelectedId();
        var version = _selectionVersion;
        _reviewChangesOpen = false;
        ShowCompactInspector();
        _refreshWorkspaceLayout?.Invoke();
        await RefreshChecklistGraphicsAsync(taskId, index);
        if (_selected != taskId || version != _selectionVersion ||
            _checklistGraphicsTask != taskId ||
            _checklistGraphicsIndex is not { } ready ||
            !ChecklistGraphicsMatch(ready, index))
        {
            return;
        }
        // `_crossProbingChecklist` marks selections pushed into the checklists by this code, and
        // finally clears it even if a view throws.
        _crossProbingChecklist = true;
        try
        {
            foreach (var checklist in _checklistViews)
                checklist.ReflectSelection(component);
        }
        finally
        {
            _crossProbingChecklist = false;
        }
        _status($"Located {component.Reference} in {component.Kind} - {component.SheetPath}.");
    }
}
