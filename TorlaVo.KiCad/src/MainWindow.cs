/*
 * Builds the public-corpus component catalogue page and the add-in update panel, together with the
 * window state they share. A search fills the results list. Picking a different result throws away
 * any loaded placement. Loading a result downloads the file, builds a LibraryPlacement and saves
 * the source off the UI thread, then records the library scope generation it was read under.
 * Copying writes clipboard text only while that placement still matches the selection, the same
 * scope generation and a cloud context that has no organisation or project. The update panel
 * drives the download badge, a 24-hour check timer and whether the companion and environment
 * picker are enabled.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using TorlaVo.KiCad.AI;
using TorlaVo.KiCad.Core;
using TorlaVo.KiCad.Core.Companion;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TorlaVo.KiCad;

public sealed partial class MainWindow : Window
{
    readonly TextBox _componentQuery = new() { Watermark = "Search components (language default is en)" };
    /// <summary>
    /// Each result shows name and library, followed by the release when it is non-empty and the
    /// source id otherwise; a null item renders as empty text.
    /// </summary>
    readonly ListBox _components = new() { ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<LibraryComponent>((c, _) => new TextBlock { Text = c is null ? "" : $"{c.Name} — {c.LibraryName} {(c.Release.Length > 0 ? c.Release : c.SourceId)}", TextWrapping = TextWrapping.Wrap }) };
    readonly TextBlock _componentDetails = new() { Text = "Search the library and select a component. Sign in with an account that has component-library access.", TextWrapping = TextWrapping.Wrap };
    readonly ComboBox _componentUnit = new() { DisplayMemberBinding = new Avalonia.Data.Binding("Label"), IsVisible = false };
    /// <summary>
    /// Set together with _placement only after both of LoadComponentAsync's staleness checks pass,
    /// and cleared together by ClearLoadedComponent, so CopyComponentAsync sees both or neither.
    /// </summary>
    LibraryComponent? _loadedComponent;
    LibraryPlacement? _placement;
    readonly AddInUpdateUiServices _updateServices = AddInUpdateUiServices.CreateNoop();
    readonly bool _automaticUpdateChecks;
    readonly Button _updateBadge = new() { Width = 36, Height = 36 };
    /// <summary>
    /// Its Tick handler is attached in BuildAddInUpdates and skips the check once closing has
    /// started.
    /// </summary>
    readonly DispatcherTimer _updateTimer = new() { Interval = TimeSpan.FromHours(24) };
    AddInUpdatePanel? _addInUpdates;
    const string EditorWindowSelectionHint =
        "Choosing another editor brings it alongside Companion without changing the connected editing session.";
    const string NoEditorWindowsHint =
        "Open a KiCad schematic or PCB editor (English window titles).";

    readonly ICompanionWindowArrangementService? _windowArrangement;
    readonly Func<nint> _companionWindowHandle;
    readonly ComboBox _editorWindows = new()
    {
        Width = 220,
        MinWidth = 180,
        MaxWidth = 280,
        VerticalAlignment = VerticalAlignment.Center,
        PlaceholderText = NoEditorWindowsHint
    };
    Control? _arrangementToolbar;
    Button? _refreshEditorWindows;
    Button? _dockLeft;
    Button? _dockRight;
    Button? _restoreArrangement;
    ToggleButton? _linkWindowResizing;
    CompanionWindowArrangement? _lastArrangement;
    CompanionWindowSide? _preferredWindowSide;
    NativeWindowIdentity? _selectedEditorIdentity;
    bool _requiresExplicitEditorSelection;
    long _editorSelectionVersion;
    CancellationTokenSource? _selectionArrangementCancellation;
    bool _arrangingWindows;
    Task _arrangementCompletion = Task.CompletedTask;
    readonly DispatcherTimer _resizeFollowTimer = new() { Interval = TimeSpan.FromMilliseconds(120) };
    bool _resizeLinked = true;
    bool _canRelinkWindows;
    bool _updatingResizeLink;
    bool _refreshingEditorSelection;
    bool _followingWindows;
    bool _changingNativeArrangement;
    bool _resizeFollowPending;
    long _resizeFollowGeneration;
    CancellationTokenSource? _resizeFollowCancellation;
    Task _resizeFollowCompletion = Task.CompletedTask;
    readonly EditorKind _editor;
    Settings _settings;
    readonly TextBox _workspace = new();
    readonly TextBox _executable = new();
    readonly TextBox _filter = new();
    readonly ComboBox _environment = new();
    readonly Button _connectionBadge = new();
    readonly Border _connectionCardStatus = new();
    readonly TextBlock _connectionDescription = new();
    Button? _signInButton;
    Button? _disconnectButton;
    readonly ConnectionServices _connections;
    readonly bool _debugEnvironmentsEnabled;
    readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap };
    readonly ListBox _projects = new() { SelectionMode = SelectionMode.Multiple };
    readonly Dictionary<CompanionPage, Control> _pages = new();
    readonly List<Control> _actions = new();
    readonly CancellationTokenSource _closing = new();
    CloudTransport? _transport;
    ProjectClient? _client;
    Workspace _store;
    string _key = "";
    List<CloudProject> _allProjects = new();
    /// <summary>
    /// _busy gates the Enter and double-tap shortcuts and the environment picker; _closeStarted
    /// stops update checks, update navigation and re-enabling of the companion.
    /// </summary>
    bool _busy, _closeStarted, _closeCleanupCompleted;

    readonly CompanionView _companion;
    readonly LibraryContextSession _libraryContext = new();
    readonly TextBox _libraryOrganization = new()
    {
        MinWidth = 240,
        Watermark = "Cloud organisation ID"
    };
    readonly ComboBox _libraryProject = new()
    {
        DisplayMemberBinding = new Avalonia.Data.Binding("Name"),
        MinWidth = 260
    };
    readonly TextBlock _libraryContextSummary = new() { TextWrapping = TextWrapping.Wrap };
    readonly TextBlock _libraryContextTechnicalText = new()
    {
        TextWrapping = TextWrapping.Wrap,
        Foreground = Brushes.DimGray,
        FontSize = 12,
        IsVisible = false
    };
    readonly Expander _libraryContextTechnicalDetails = new()
    {
        Header = "Technical diagnostics",
        IsExpanded = false,
        Content = null
    };
    readonly Button _libraryContextRefresh = new() { Content = "Refresh context" };
    readonly Expander _libraryContextPicker = new()
    {
        Header = "Change cloud organisation or project",
        IsExpanded = false
    };
    readonly string _libraryReceivingEditorIdentity;
    readonly Action<string> _libraryOpenBrowser;
    CancellationTokenSource? _libraryScopeCancellation = new();
    CancellationTokenSource? _libraryContextOperation;
    ILibraryContextReader? _libraryContextReader;
    ILibraryGovernanceClient? _libraryGovernance;
    ILibraryCatalogClient? _libraryCatalog;
    ILibraryComponentDetailClient? _libraryDetail;
    ILibraryDiscoveryClient? _libraryDiscovery;
    ILibraryReviewClient? _libraryReview;
    ILibraryReviewRequestClient? _libraryReviewRequests;
    ILibraryLifecycleClient? _libraryLifecycle;
    ILibraryLifecycleBindingCandidateClient? _libraryLifecycleCandidates;
    ILibraryPackageClient? _libraryPackage;
    ILibraryHistoricalIdentityClient? _libraryHistorical;
    ILibraryProjectSourceIdentityClient? _librarySourceIdentity;
    CompanionRevisionUpdateService? _libraryRevisionService;
    LibraryRevisionUpdatePanel? _libraryRevisionPanel;
    ILibraryNativeConnectionClient? _libraryNative;
    ILibraryWhereUsedClient? _libraryUsage;
    LibraryLocalWhereUsedPanel? _libraryLocalUsagePanel;
    ILibraryFootprintSelectionClient? _libraryFootprint;
    LibraryOfflineAuthorizationClient? _libraryOfflineClient;
    LibraryPackagePanel? _libraryPackagePanel;
    LibraryNativeSetupPanel? _libraryNativePanel;
    CloudComponentCataloguePanel? _libraryCataloguePanel;
    LibraryPolicyPanel? _libraryPolicyPanel;
    TabControl? _libraryTabs;
    string _libraryAccountId = "";
    string? _libraryContextError;
    PluginException? _libraryLastContextFailure;
    long _libraryScopeGeneration;
    long _libraryRefreshSequence;
    /// <summary>
    /// -1 marks that no component is loaded; otherwise it holds the scope generation the loaded
    /// component was read under, which CopyComponentAsync compares with _libraryScopeGeneration.
    /// </summary>
    long _loadedLibraryScopeGeneration = -1;
    bool _libraryContextBusy;
    bool _suppressLibrarySelection;

    readonly ProjectFilesBrowser _projectFiles = new();
    CancellationTokenSource? _projectFileBrowse;
    int _projectFileBrowseVersion;
    ProjectRepositoryFiles? _repositoryFiles;
    CancellationTokenSource? _projectDownload;
    TaskCompletionSource? _projectDownloadFinished;
    readonly List<Task> _projectRepositoryCleanups = new();

    const double RailWidth = 72;
    Grid? _fullLayout;
    Border? _iconRail;
    Button? _collapseCompanion;
    Button? _expandCompanion;
    Button? _railConnection;
    Button? _railActivity;
    Button? _railNotifications;
    readonly List<Button> _railActions = new();
    TextBlock? _railActivityCount;
    TextBlock? _railNotificationCount;
    bool _railCollapsed;
    bool _railTransition;
    bool _openingRailNotification;
    readonly Func<PixelRect?> _companionWorkingArea;
    ExpandedWindowGeometry? _expandedGeometry;
    CollapsedWindowGeometry? _collapsedGeometry;

    Control BuildLibraryCatalogue()
    {
        // Rows: intro text, search bar, results list taking the remaining height, then the
        // selection details and commands.
        var page = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto"),
            Margin = new Thickness(0, 16, 0, 0)
        };
        // The intro wording follows the editor: schematic editors search symbols, PCB editors
        // footprints.
        var typeLabel = _editor == EditorKind.Schematic ? "symbols" : "footprints";

        page.Children.Add(new TextBlock
        {
            Text = $"Public corpus assets: search raw {typeLabel} and load a result. " +
                   "Governed component packages are required for organization and project placement.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10)
        });
        var search = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        search.Children.Add(_componentQuery);
        var searchButton = Action("Search", LoadSymbolsAsync);
        searchButton.Margin = new Thickness(8, 0, 0, 0);
        Grid.SetColumn(searchButton, 1);
        search.Children.Add(searchButton);
        Grid.SetRow(search, 1);
        page.Children.Add(search);
        Grid.SetRow(_components, 2);
        page.Children.Add(_components);

        var selection = new StackPanel { Spacing = 10 };
        selection.Children.Add(new Border
        {
            Background = Brushes.White,
            Padding = new Thickness(12),
            Child = new ScrollViewer { MaxHeight = 135, Content = _componentDetails }
        });
        selection.Children.Add(_componentUnit);
        var commands = new WrapPanel { Orientation = Orientation.Horizontal };
        commands.Children.Add(Action("Load selected component", LoadComponentAsync));
        commands.Children.Add(Action("Copy for placement", CopyComponentAsync));
        // Gives each command button an 8-pixel right gap inside the wrap panel.
        foreach (var command in commands.Children)
        {
            command.Margin = new Thickness(0, 0, 8, 0);
        }

        selection.Children.Add(commands);
        selection.Children.Add(new TextBlock
        {
            Text = "After copying, return to the KiCad canvas, press Ctrl+V (⌘V on macOS) and click to place. Esc cancels placement; Undo removes it.",
            TextWrapping = TextWrapping.Wrap
        });
        Grid.SetRow(selection, 3);
        page.Children.Add(selection);
        // Enter starts a search only when no other operation is running; marking it handled keeps
        // the text box from processing the key further.
        _componentQuery.KeyDown += async (_, e) => { if (e.Key == Avalonia.Input.Key.Enter && !_busy) { e.Handled = true; await RunAsync(LoadSymbolsAsync); } };
        // Any selection change drops the loaded placement, so Copy cannot paste a component loaded
        // for an earlier selection.
        _components.SelectionChanged += (_, _) => ClearLoadedComponent();
        // Double-tap loads the selected result, skipped while busy or when nothing is selected.
        _components.DoubleTapped += async (_, _) => { if (!_busy && _components.SelectedItem is not null) await RunAsync(LoadComponentAsync); };
        // Sets the initial prompt text before any search has run.
        ClearLoadedComponent();
        return page;
    }

    /// <summary>
    /// Resets every piece of loaded-component state, including the scope-generation sentinel and
    /// the unit picker, then rewrites the details text. It shows a summary of the current selection
    /// when there is one, and the sign-in prompt otherwise.
    /// </summary>
    void ClearLoadedComponent()
    {
        _loadedComponent = null;
        _placement = null;
        _loadedLibraryScopeGeneration = -1;
        _componentUnit.ItemsSource = null;
        _componentUnit.IsVisible = false;
        // Missing pin or pad counts appear as an em dash, for example "8 pins · — pads".
        _componentDetails.Text = _components.SelectedItem is not LibraryComponent selected
            ? "Search the library and select a component. Sign in with an account that has component-library access."
            : $"{selected.Name}\n{selected.LibraryName} · {selected.SourceId} · {selected.Release}\n{selected.PinCount?.ToString() ?? "—"} pins · {selected.PadCount?.ToString() ?? "—"} pads\nLoad this component to prepare it for placement.";
    }

    void ClearLibrary()
    {
        _components.ItemsSource = null;
        ClearLoadedComponent();
    }

    /// <summary>
    /// Downloads the selected component and turns it into a placement. After each await it confirms
    /// that both the library read and the selection are still current before recording any state.
    /// </summary>
    async Task LoadComponentAsync()
    {
        Connected();
        if (_components.SelectedItem is not LibraryComponent component) throw new PluginException("Select a component first.");
        // Cleared up front so a failed or abandoned load never leaves the previous placement
        // usable.
        ClearLoadedComponent();
        var context = await EnsureLibraryContextAsync();
        var read = CaptureLibraryRead(context);
        // Either window closing or the read's own token cancels the download.
        using var link = CancellationTokenSource.CreateLinkedTokenSource(
            _closing.Token,
            read.CancellationToken);
        LibraryFile file;
        try
        {
            file = await new LibraryClient(read.Transport).DownloadAsync(
                component,
                link.Token);
        }
        catch (OperationCanceledException) when (read.CancellationToken.IsCancellationRequested)
        {
            // A cancellation caused by the read's token is dropped silently. One caused only by
            // the window closing does not match this filter and propagates.
            return;
        }
        // The scope or selection may have changed during the download; the result is then
        // discarded without touching state.
        if (!LibraryReadCurrent(read)
            || _components.SelectedItem as LibraryComponent != component)
        {
            return;
        }
        // Parsing and saving run on the thread pool; SaveSource returns the location shown to the
        // user as the saved original.
        var placement = await Task.Run(() => new LibraryPlacement(component, file, _editor));
        var original = await Task.Run(() => LibraryClient.SaveSource(Core.Settings.DirectoryPath, _transport!.Endpoint, component, file));
        // Checked again because the two background steps give the user another chance to change
        // the selection or scope.
        if (!LibraryReadCurrent(read)
            || _components.SelectedItem as LibraryComponent != component)
        {
            return;
        }
        _loadedComponent = component;
        _placement = placement;
        _loadedLibraryScopeGeneration = read.Generation;
        // The unit picker is shown only in the schematic editor.
        _componentUnit.IsVisible = _editor == EditorKind.Schematic;
        // With several units an "All" entry numbered 0 is prepended. Units 1, 2 and 3, for
        // example, give "All 3 units", "Unit 1", "Unit 2" and "Unit 3". A single unit is offered
        // on its own.
        _componentUnit.ItemsSource = placement.Units.Count > 1
            ? new[] { new UnitChoice(0, $"All {placement.Units.Count} units") }.Concat(placement.Units.Select(u => new UnitChoice(u, $"Unit {u}"))).ToArray()
            : placement.Units.Select(u => new UnitChoice(u, $"Unit {u}")).ToArray();
        // The default is therefore "all units" when there are several, and the only unit
        // otherwise.
        _componentUnit.SelectedIndex = 0;
        // A missing license header is reported explicitly, share-alike is appended when flagged,
        // and attribution gets its own line only when present.
        _componentDetails.Text = $"{component.Name} · {component.LibraryName} · {component.Release}\n" +
            (placement.Footprint.Length > 0 ? $"Assigned footprint: {placement.Footprint}\n" : "") +
            $"License: {file.License ?? "No license header supplied"}{(file.ShareAlike ? " · Share Alike" : "")}\n" +
            $"{(string.IsNullOrEmpty(file.Attribution) ? "" : file.Attribution + "\n")}Original download and attribution saved in: {original}";
        _status.Text = "Ready to copy for placement. Symbols retain their footprint assignment; footprint files and 3D models are separate library assets.";
    }

    /// <summary>
    /// Puts the loaded placement on the clipboard after three guards pass: it must belong to the
    /// current selection, it must be in a context without an organisation or project, and that
    /// context must grant library:prepare under the generation it was loaded in.
    /// </summary>
    async Task CopyComponentAsync()
    {
        if (_placement is null || _loadedComponent is null || _loadedComponent != _components.SelectedItem as LibraryComponent)
        {
            throw new PluginException("Load the selected component first.");
        }
        var context = await EnsureLibraryContextAsync();
        // Raw corpus assets are refused as soon as either an organisation or a project is set.
        if (context.OrganizationId is not null || context.ProjectId is not null)
        {
            throw new PluginException(
                "Organization and project placement requires a governed component package. " +
                "Raw public corpus assets cannot be copied for this cloud context.");
        }
        // A scope change since loading leaves the generations unequal, so the user must reload
        // first.
        if (!context.HasCapability("library:prepare")
            || _loadedLibraryScopeGeneration != _libraryScopeGeneration)
        {
            throw new PluginException(
                "Reload the component in a cloud context with placement access.");
        }
        var read = CaptureLibraryRead(context);
        var clipboard = Clipboard ?? throw new PluginException("The system clipboard is unavailable.");
        // Local copies keep the background lambda and the status message working on the values
        // validated above.
        var placement = _placement;
        var component = _loadedComponent;
        // Falls back to 0 when no unit entry is selected, the same number used by the "All units"
        // entry.
        var unit = (_componentUnit.SelectedItem as UnitChoice)?.Number ?? 0;
        var text = await Task.Run(() => placement.ClipboardText(unit));
        // The scope may have changed while the text was built; in that case the clipboard is left
        // untouched.
        if (!LibraryReadCurrent(read))
        {
            return;
        }
        await clipboard.SetTextAsync(text);
        _status.Text = $"Copied {component.Name}. Return to the {(_editor == EditorKind.Schematic ? "schematic" : "PCB")} canvas, paste and click to place. The design has not changed yet.";
    }

    /// <summary>
    /// Creates the update panel and wires it to settings persistence, the update badge and the
    /// daily timer.
    /// </summary>
    Control BuildAddInUpdates()
    {
        _addInUpdates = new AddInUpdatePanel(
            _updateServices,
            CurrentUpdateConnection,
            _settings.AddInUpdateChannel,
            channel =>
            {
                // A changed update channel is persisted immediately.
                _settings.AddInUpdateChannel = channel;
                _connections.SaveSettings(_settings);
            },
            () => !_busy && !_closeStarted && !_companion.HasActiveWork,
            ConfirmInstallAsync,
            Close);
        _addInUpdates.AvailabilityChanged += RefreshUpdateBadge;
        _updateTimer.Tick += async (_, _) =>
        {
            if (!_closeStarted) await _addInUpdates.CheckForUpdatesAsync();
        };
        RefreshUpdateBadge();
        return _addInUpdates;
    }

    /// <summary>
    /// Describes the active connection profile to the update panel, flagging the profile whose id
    /// is "dev".
    /// </summary>
    AddInUpdateConnection CurrentUpdateConnection()
    {
        var profile = ConnectionProfiles.GetActive(_settings, _debugEnvironmentsEnabled);
        return new AddInUpdateConnection(
            profile.WebUrl,
            profile.DisplayName,
            profile.Id == "dev");
    }

    /// <summary>
    /// Recolours the badge, teal when a new version exists and grey otherwise. The same label is
    /// used as tooltip and automation name so screen readers hear it too.
    /// </summary>
    void RefreshUpdateBadge()
    {
        var available = _addInUpdates?.NewVersionAvailable == true;
        _updateBadge.Content = UiIcons.Icon(
            UiIcon.Download,
            Brush.Parse(available ? "#14786D" : "#66716F"),
            18);
        var label = available
            ? "A new add-in version is available. Open Add-in updates."
            : "Add-in updates";
        ToolTip.SetTip(_updateBadge, label);
        AutomationProperties.SetName(_updateBadge, label);
        // A pending installation locks the companion and environment picker. Once closing has
        // started, neither branch runs and the enabled state is left as it is.
        if (_addInUpdates?.InstallationPending == true)
        {
            _companion.IsEnabled = false;
            _environment.IsEnabled = false;
        }
        else if (!_closeStarted)
        {
            _companion.IsEnabled = true;
            // The environment picker stays disabled while another operation is busy.
            _environment.IsEnabled = !_busy;
        }
    }

    /// <summary>
    /// Does nothing once closing has started.
    /// </summary>
    void OpenAddInUpdates()
    {
        if (_closeStarted) return;
        NavigateTo(CompanionPage.Settings);
        // Posted to the UI dispatcher so BringIntoView runs later on the dispatcher queue rather
        // than directly inside this call.
        Dispatcher.UIThread.Post(() =>
        {
            var panel = _addInUpdates;
            panel?.BringIntoView();
        });
    }
}
