/*
 * Builds and runs the companion window for one KiCad editor. The constructor fills each missing
 * service with a default and loads settings; a load failure leaves default settings, shows the
 * error and turns off auto-connect. It then assembles the header, the companion control with its
 * Projects, Components and Settings pages, and the status line, and hooks the close handlers.
 * NavigateTo is the single route between pages and also starts a lazy library-context refresh.
 * Buttons made through Action run their work via RunAsync and are collected in _actions.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using TorlaVo.KiCad.Core;
using TorlaVo.KiCad.Core.Companion;

namespace TorlaVo.KiCad;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Every optional parameter is replaced by a default when null, so callers inject only the
    /// services they need to substitute.
    /// </summary>
    public MainWindow(EditorKind editor, Settings? settings = null, bool autoConnect = true,
        ConnectionServices? connections = null, bool? debugEnvironmentsEnabled = null,
        global::TorlaVo.KiCad.Core.Companion.CompanionTaskStore? taskStore = null,
        bool connectEditorOnAttach = true, ICompanionWindowArrangementService? windowArrangement = null,
        Func<nint>? companionWindowHandle = null, Func<PixelRect?>? companionWorkingArea = null, Action<string>? openBrowser = null,
        AddInUpdateUiServices? addInUpdateServices = null)
    {
        _editor = editor;
        _libraryOpenBrowser = openBrowser ?? BrowserSignIn.OpenBrowser;
        // Pairs the lowercased editor name with a GUID in "N" format (32 hex digits, no dashes),
        // e.g. "schematic:<32 hex>", so each window instance gets its own identity.
        _libraryReceivingEditorIdentity = $"{editor.ToString().ToLowerInvariant()}:{Guid.NewGuid():N}";
        _connections = connections ?? new();
        _windowArrangement = windowArrangement ?? new CompanionWindowArrangementService();
        // Yields 0 when the window has no platform handle yet.
        _companionWindowHandle = companionWindowHandle ?? (() => TryGetPlatformHandle()?.Handle ?? 0);
        // Returns null when there is no nonzero handle or the arrangement service reports no
        // working area; otherwise its rectangle is copied into a PixelRect.
        _companionWorkingArea = companionWorkingArea ?? (() => TryGetPlatformHandle()?.Handle is { } handle && handle != 0
            && _windowArrangement.WorkingAreaContaining(handle) is { } area ? new PixelRect(area.X, area.Y, area.Width, area.Height) : null);
        _debugEnvironmentsEnabled = debugEnvironmentsEnabled ?? ConnectionProfiles.DebugEnvironmentsEnabled;
        string? startupError = null;
        try
        {
            _settings = settings ?? Core.Settings.Load(debugConnectionEnvironmentsEnabled: _debugEnvironmentsEnabled);
            ConnectionProfiles.ApplyActive(_settings, _debugEnvironmentsEnabled);
        }
        catch (PluginException error)
        {
            // On failure the window still opens, with default settings. The message replaces
            // "Ready" in the status line further down, and auto-connect is turned off so nothing
            // connects with the defaults.
            _settings = new();
            startupError = error.Message;
            autoConnect = false;
        }
        _updateServices = addInUpdateServices ?? new AddInUpdateUiServices();
        // Automatic checks need auto-connect still on, plus either settings loaded here or update
        // services passed in explicitly. For example, injected settings with no update services
        // give false.
        _automaticUpdateChecks = autoConnect && (settings is null || addInUpdateServices is not null);
        _autoConnect = autoConnect;
        Title = $"TorlaVo Companion · {(editor == EditorKind.Schematic ? "Schematic" : "PCB")}";
        Width = 1440; Height = 940; MinWidth = 560; MinHeight = 600;
        Background = new SolidColorBrush(Color.Parse("#FAFBF9"));
        RequestedThemeVariant = ThemeVariant.Light;
        Grid layout = new() { Name = "CompanionFullLayout", RowDefinitions = new("Auto,*,Auto"), Margin = new(24) };
        Grid header = new()
        {
            Name = "CompanionHeader",
            ColumnDefinitions = new("*,Auto,Auto,Auto"), ColumnSpacing = 4, Height = 34, Margin = new(0, 0, 0, 8)
        };
        header.Children.Add(BuildWindowArrangementToolbar());
        _updateBadge.Name = "AddInUpdatesIndicator";
        _updateBadge.Click += OnAddInUpdates;
        Grid.SetColumn(_updateBadge, 1);
        header.Children.Add(_updateBadge);
        _connectionBadge.Name = "ConnectionIndicator";
        // Setting min and max to the same value pins the badge at 34 by 34 whatever the column
        // offers.
        _connectionBadge.Width = _connectionBadge.MinWidth = _connectionBadge.MaxWidth = 34;
        _connectionBadge.Height = _connectionBadge.MinHeight = _connectionBadge.MaxHeight = 34;
        _connectionBadge.Background = Brushes.Transparent;
        _connectionBadge.Click += (_, _) => NavigateToConnection();
        Grid.SetColumn(_connectionBadge, 2);
        header.Children.Add(_connectionBadge);
        _collapseCompanion = ArrangementButton("Collapse Companion to icon rail", "CollapseCompanion",
            UiIcon.DockLeft, ToggleCollapsed);
        Grid.SetColumn(_collapseCompanion, 3);
        header.Children.Add(_collapseCompanion);
        layout.Children.Add(header);
        // The cloud transport lambda reads _settings and _key each time it is called, so it picks
        // up later changes to them.
        _companion = new(editor, Settings, Key, Status, Save,
            taskStore, connectEditorOnAttach, () => _ = ResetTaskStateAsync(),
            cloudTransport: () => ConfiguredCloudTransport.Create(_settings, _key));
        // Tasks gets no entry here because the companion control shows that page itself;
        // NavigateTo depends on this.
        _pages[CompanionPage.Projects] = BuildProjects();
        _pages[CompanionPage.Components] = BuildLibrary();
        _pages[CompanionPage.Settings] = BuildSettings();
        _companion.NavigationRequested += NavigateTo;
        _companion.DashboardRequested += () => NavigateTo(CompanionPage.Tasks);
        Grid.SetRow(_companion, 1);
        layout.Children.Add(_companion);
        Grid.SetRow(_status, 2); layout.Children.Add(_status);
        EnsureChrome(layout);
        // The finished layout is wrapped in the rail shell, and that shell becomes the window
        // content.
        Content = BuildRailShell(layout);
        SizeChanged += (_, _) => WindowArrangementGeometryChanged();
        _workspace.Text = _settings.Workspace; _executable.Text = _settings.KicadExecutable;
        UpdateConnectionStatus();
        _status.Text = startupError ?? "Ready";
        // The window always opens on the Tasks page.
        NavigateTo(CompanionPage.Tasks);
        _filter.TextChanged += Search_TextChanged;
        _projects.SelectionChanged += Directory_SelectionChanged;
        Opened += Window_Loaded;
        // Timers stop and _closeStarted is set first, so later navigation calls return early.
        // Settings are then saved with the current workspace and executable text, using empty
        // strings for null.
        Closing += (_, _) => { _updateTimer.Stop(); _resizeFollowTimer.Stop(); _closeStarted = true; _closing.Cancel(); _companion.Dispose(); SaveWindowState(); _settings.Workspace = _workspace.Text ?? ""; _settings.KicadExecutable = _executable.Text ?? ""; _settings.Save(); };
        // Runs after Closing. It cancels and disposes library work and project files, then starts
        // draining project files without awaiting it.
        Closed += (_, _) => { _libraryScopeCancellation.Cancel(); _libraryScopeCancellation.Dispose(); _libraryContext.Dispose(); _projectFiles.Dispose(); _companion.Dispose(); _closing.Dispose(); _ = DrainProjectFilesAsync(); };
    }

    public CompanionPage CurrentPage => _companion.CurrentPage;

    /// <summary>
    /// VerifyAccess throws when called off the UI thread.
    /// </summary>
    public void NavigateTo(CompanionPage page)
    {
        Dispatcher.UIThread.VerifyAccess();
        if (_closeStarted) return;
        // Any page other than Tasks must be registered in _pages; Tasks passes with null content
        // from GetValueOrDefault.
        if (page != CompanionPage.Tasks && !_pages.ContainsKey(page)) throw new ArgumentOutOfRangeException(nameof(page));
        _companion.ShowPage(page, _pages.GetValueOrDefault(page));
        _companion.SetRailCollapsed(_railCollapsed, page == CompanionPage.Tasks);
        // Library context is loaded lazily: only on a Components visit, and only when a reader
        // exists, nothing is loaded and no load is running. Posting defers it until the current
        // navigation finishes.
        if (page == CompanionPage.Components && _libraryContextReader is not null
            && _libraryContext.Current is null && !_libraryContextBusy)
            Dispatcher.UIThread.Post(async () => await RefreshLibraryContextAsync());
    }

    /// <summary>
    /// The connection controls live on the Settings page, so this shows that page and scrolls it
    /// back to the top.
    /// </summary>
    private void NavigateToConnection()
    {
        NavigateTo(CompanionPage.Settings);
        // After close starts, NavigateTo has already returned early, so the scroll is skipped too.
        if (_closeStarted) return;
        if (_pages[CompanionPage.Settings] is ScrollViewer settings) settings.Offset = default;
    }

    /// <summary>
    /// Each click awaits the action through RunAsync, and every button is kept in _actions.
    /// </summary>
    private Button Action(string title, Func<Task> action)
    {
        var button = UiIcons.Button(title);
        button.Click += async (_, _) => await RunAsync(action);
        _actions.Add(button);
        return button;
    }

    /// <summary>
    /// Three rows: the search filter, the project browser, then the action buttons.
    /// </summary>
    private Control BuildProjects()
    {
        Grid panel = new() { RowDefinitions = new("Auto,*,Auto"), Margin = new(0, 16, 0, 0) };
        panel.Children.Add(_filter);
        _projects.Name = "CloudProjects";
        _projects.Margin = new(0, 12, 8, 12);
        // Cloud projects and their downloadable files sit side by side.
        Grid browser = new() { Name = "CloudProjectBrowser", ColumnDefinitions = new("280,6,*"), Margin = new(0, 12) };
        browser.Children.Add(_projects);
        // Columns "280,6,*" give the project list 280 pixels and the splitter 6, and the file list
        // takes the rest.
        Grid.SetColumn(_projectFiles, 2);
        browser.Children.Add(_projectFiles);
        GridSplitter splitter = new() { ResizeDirection = GridResizeDirection.Columns, HorizontalAlignment = HorizontalAlignment.Stretch };
        Grid.SetColumn(splitter, 1);
        browser.Children.Add(splitter);
        _projectFiles.SourceRequested += BrowseFileSource;
        // The download task is discarded, so the handler returns at once.
        _projectFiles.DownloadRequested += (snapshot, file) => _ = DownloadProjectFileAsync(snapshot, file);
        _projectFiles.CancelDownloadRequested += CancelFileDownload;
        Grid.SetRow(browser, 1);
        panel.Children.Add(browser);
        WrapPanel actions = new() { Orientation = Orientation.Horizontal };
        actions.Children.Add(Action("Refresh", RefreshAsync));
        actions.Children.Add(Action("Open in KiCad", OpenSelectedAsync));
        actions.Children.Add(Action("Create project…", CreateAsync));
        actions.Children.Add(Action("Add current project…", ImportAsync));
        // The page address is the configured web URL followed by "/manage-projects".
        actions.Children.Add(Action("Open web page", () => UiOperations.RunBrowser($"{_settings.WebUrl}/manage-projects")));
        // Margins go on after all buttons are added, so every button gets the same right and
        // bottom spacing.
        foreach (var child in actions.Children) child.Margin = new(0, 0, 8, 8);
        Grid.SetRow(actions, 2);
        panel.Children.Add(actions);
        // With horizontal scrolling disabled, the panel width follows the viewport and only
        // vertical scrolling occurs.
        ScrollViewer browserScroll = new()
        {
            Name = "CloudProjectBrowserScroll",
            Content = panel,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
        };
        BrowserLayout(browser, splitter, browserScroll, panel);
        return browserScroll;
    }

    private Control BuildConnection()
    {
        StackPanel connection = new() { Name = "ConnectionSection", Spacing = 14 };
        AutomationProperties.SetName(connection, "Connection");
        connection.Children.Add(new TextBlock { Text = "Connection", FontSize = 18, FontWeight = FontWeight.SemiBold });
        connection.Children.Add(_connectionCardStatus);
        connection.Children.Add(_connectionDescription);
        // The environment picker appears only when debug environments are enabled.
        if (_debugEnvironmentsEnabled)
        {
            _environment.ItemsSource = ConnectionProfiles.Available;
            _environment.ItemTemplate = new FuncDataTemplate<ConnectionProfile>((p, _) => new TextBlock { Text = p?.DisplayName });
            // Preselects the listed profile whose Id matches the active profile for the current
            // settings.
            _environment.SelectedItem = ConnectionProfiles.Available.First(p => p.Id == ConnectionProfiles.GetActive(_settings, _debugEnvironmentsEnabled).Id);
            Field(connection, "Environment", _environment);
            // The handler is attached after the initial selection is set, so showing the current
            // environment does not run ChangeEnvironmentAsync.
            _environment.SelectionChanged += async (_, _) => await RunAsync(ChangeEnvironmentAsync);
        }
        WrapPanel actions = new();
        // Both buttons are kept in fields as well as going through Action, so they land in
        // _actions like the others.
        _signInButton = Action("Sign in with browser", SignInAsync);
        _disconnectButton = Action("Sign out", SignOutAsync);
        actions.Children.Add(_signInButton);
        actions.Children.Add(_disconnectButton);
        connection.Children.Add(actions);
        return connection;
    }
}
