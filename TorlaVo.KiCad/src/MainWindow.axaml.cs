/*
 * Builds the settings panel and runs the cloud connection lifecycle for the main window: browser
 * sign-in, restoring a stored key, switching environment profiles, signing out and tearing state
 * down. ConnectAsync installs a new transport, client and workspace store only after an access
 * check succeeds, and ClearConnection undoes all of them. UpdateConnectionStatus then repaints the
 * badge, tooltip, card and buttons from whether a transport and a non-empty key exist. Project
 * actions (open, create, import, refresh) call Connected first and fail with a PluginException
 * when no client or store exists. RunAsync runs one operation at a time, disables inputs while it
 * runs and turns exceptions into status text.
 */
namespace TorlaVo.KiCad;

using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using TorlaVo.KiCad.Core;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Stacks the connection card, add-in updates, local path fields, a save action and the
    /// companion settings. With horizontal scrolling disabled, the panel is held to the viewport
    /// width (at most 800) instead of growing sideways.
    /// </summary>
    Control BuildSettings()
    {
        StackPanel panel = new()
        {
            Spacing = 18,
            Margin = new(4, 4, 16, 16),
            MaxWidth = 800,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        panel.Children.Add(BuildConnection());
        panel.Children.Add(new Separator());
        panel.Children.Add(BuildAddInUpdates());
        panel.Children.Add(new Separator());
        panel.Children.Add(new TextBlock { Text = "Local settings", FontSize = 18, FontWeight = FontWeight.SemiBold });
        Field(panel, "Local project workspace", _workspace);
        Field(panel, "KiCad executable (optional)", _executable);
        panel.Children.Add(Action("Save local settings", () =>
        {
            // The store is rebuilt only when a client exists, so a new workspace path applies to
            // the live connection at once. Without a connection the store stays null until
            // ConnectAsync builds one.
            ReadSettings();
            _connections.SaveSettings(_settings);
            if (_client is not null) _store = new Workspace(_settings.Workspace, _client, _key);
            _status.Text = "Local settings saved.";
            return Task.CompletedTask;
        }));
        panel.Children.Add(new Separator());
        panel.Children.Add(_companion.BuildSettings());
        ScrollViewer settingsScroll = new()
        {
            Name = "CompanionSettingsScroll",
            Content = panel,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
        };
        return settingsScroll;
    }

    private void UpdateConnectionStatus(string? pending = null)
    {
        // Connected means both a transport and a non-empty key. A pending text replaces the first
        // half of the tip, giving for example "Signing in… · " followed by the profile name.
        ConnectionProfile profile = ConnectionProfiles.GetActive(_settings, _debugEnvironmentsEnabled);
        bool connected = _transport is not null && _key.Length > 0;
        _companion.SetIssueResolutionConnectionAvailable(connected);
        string tip = (pending ?? (connected ? "Connected" : "Not connected")) + " · " + profile.DisplayName;
        Control badge = UiIcons.Icon(connected ? UiIcon.Link : UiIcon.Unlink, Avalonia.Media.Brush.Parse(connected ? "#16734D" : "#66716F"), 18);
        badge.HorizontalAlignment = HorizontalAlignment.Center;
        _connectionBadge.Content = badge;
        ToolTip.SetTip(_connectionBadge, tip);
        AutomationProperties.SetName(_connectionBadge, tip);
        _connectionCardStatus.Child = UiIcons.ConnectionStatus(connected, tip);
        _connectionDescription.Text = connected
            ? "Your account is connected. Projects, the component library and AI use this connection."
            : "Sign in in your browser to use cloud projects, components and AI assistance. Local design review is available without signing in.";
        // Both buttons are nullable fields and are checked before use. When they exist, exactly
        // one of them is visible.
        if (_signInButton is not null) _signInButton.IsVisible = !connected;
        if (_disconnectButton is not null) _disconnectButton.IsVisible = connected;
        RefreshRailConnection(connected, tip);
    }

    /// <summary>
    /// The finally block repaints the status even if sign-in or connecting throws, which removes
    /// the "Signing in…" text. The exception still reaches the caller.
    /// </summary>
    private async Task SignInAsync()
    {
        ResetLibraryCloudConnection();
        UpdateConnectionStatus("Signing in…");
        _status.Text = "Complete sign-in in your browser, then return here.";
        try
        {
            string key = await _connections.SignIn(_settings.WebUrl, _closing.Token);
            await ConnectAsync(key);
        }
        finally { UpdateConnectionStatus(); }
    }

    private async Task RestoreConnectionAsync()
    {
        UpdateConnectionStatus("Connecting…");
        try
        {
            // The credential lookup runs on the thread pool. The token is checked afterwards so a
            // window that closed during the lookup does not go on to connect. An empty key means
            // nothing was stored for this endpoint.
            string key = await Task.Run(() => _connections.Credentials.Get(_settings.ApiUrl));
            _closing.Token.ThrowIfCancellationRequested();
            if (key.Length > 0) await ConnectAsync(key);
            else _status.Text = "Not connected";
        }
        finally { UpdateConnectionStatus(); }
    }

    /// <summary>
    /// Resets project browsing, repository and library state, then disposes the transport and nulls
    /// the client, store and key. The empty key and null transport make UpdateConnectionStatus
    /// report "not connected". Stored credentials are left untouched; SignOutAsync is what deletes
    /// them.
    /// </summary>
    private void ClearConnection()
    {
        ResetLibraryCloudConnection();
        _companion.ConnectionChanged();
        CancelProjectFileBrowse();
        _projectFiles.Clear("Select a cloud project to browse its repository, releases and saved drafts.");
        ResetProjectRepository();
        _transport?.Dispose();
        _transport = null;
        _client = null;
        _store = null;
        _key = "";
        _allProjects.Clear();
        ClearLibrary();
        Filter();
        UpdateConnectionStatus();
    }

    private async Task ChangeEnvironmentAsync()
    {
        // Returns early when the selection is not a profile or is already the active one.
        if (_environment.SelectedItem is not ConnectionProfile selected ||
            selected.Id == ConnectionProfiles.GetActive(_settings, _debugEnvironmentsEnabled).Id) return;
        try
        {
            // Changing the destination is refused while an add-in update is being prepared.
            if (_addInUpdates?.InstallationPending == true) throw new PluginException(
                "Wait for update preparation to finish before changing the destination.");
            // The record is copied with `with { }` so Select changes only the copy. _settings is
            // replaced after ClearConnection has torn down the old connection, and if Select
            // throws, the old settings remain in force.
            Settings changed = _settings with { };
            ConnectionProfiles.Select(changed, selected.Id, _debugEnvironmentsEnabled);
            ClearConnection();
            _settings = changed;
            _connections.SaveSettings(_settings);
            _addInUpdates?.ContextChanged();
            UpdateConnectionStatus();
            await RestoreConnectionAsync();
        }
        finally
        {
            // Restore the active (possibly cancelled, re-selected) selection.
            string activeId = ConnectionProfiles.GetActive(_settings, _debugEnvironmentsEnabled).Id;
            // Resyncs the combo box to whichever profile is active, so a failed or refused change
            // snaps the selection back. First throws if the active id is missing from Available.
            _environment.SelectedItem = ConnectionProfiles.Available.First(candidate => candidate.Id == activeId);
        }
    }

    private async Task SignOutAsync()
    {
        // The endpoint is captured before clearing, so only this environment's stored and native
        // credentials are deleted.
        string endpoint = _settings.ApiUrl;
        ClearConnection();
        await Task.Run(() =>
        {
            _connections.Credentials.Delete(endpoint);
            _connections.ForgetNativeCredentials(endpoint);
        });
        // RememberKey is turned off and saved, so nothing marks the key as stored any more.
        _settings.RememberKey = false;
        _connections.SaveSettings(_settings);
        _status.Text = "Signed out of this environment. Other environment sign-ins were kept.";
    }

    internal static void Field(StackPanel panel, string label, Control input)
    { panel.Children.Add(new TextBlock { Text = label, FontWeight = FontWeight.Medium }); panel.Children.Add(input); }

    void ReadSettings()
    {
        // Relative paths resolve against the current directory. An empty box makes
        // Path.GetFullPath throw, so nothing gets saved.
        _settings.Workspace = Path.GetFullPath(_workspace.Text ?? "");
        _settings.KicadExecutable = _executable.Text?.Trim() ?? "";
    }

    async Task ConnectAsync(string key)
    {
        CancelProjectFileBrowse();
        _projectFiles.Clear("Select a cloud project to browse its repository, releases and saved drafts.");
        ResetLibraryCloudConnection();
        CloudTransport transport = new(_settings.ApiUrl, key);
        ProjectClient client = new(transport);
        ConnectionAccess access;
        // Access is checked before any state is committed. If the check fails or the window is
        // closing, the new transport is disposed and the old transport, client and key are kept.
        try { access = await _connections.CheckAccess(transport, _closing.Token); _closing.Token.ThrowIfCancellationRequested(); }
        catch { transport.Dispose(); throw; }
        // The previous transport is disposed only once the new one has proved usable.
        _transport?.Dispose();
        _companion.ConnectionChanged();
        _transport = transport;
        ClearLibrary();
        _client = client;
        _key = key;
        ResetProjectRepository(client, key);
        _store = new Workspace(_settings.Workspace, client, key);
        _allProjects = access.Projects;
        SetLibraryCloudConnection(!access.AiOnly);
        string note = "";
        try
        {
            // Storing the key runs off the UI thread. A PluginException here means secure storage
            // is unavailable, so the key lives only in memory for this session and RememberKey is
            // saved as false.
            await Task.Run(() => { _connections.Credentials.Set(client.Endpoint, key); _connections.RefreshNativeCredentials(client.Endpoint, key); });
            _settings.RememberKey = true;
        }
        catch (PluginException)
        {
            _settings.RememberKey = false;
            note = " Sign-in is available for this session; secure device storage is unavailable.";
        }
        _connections.SaveSettings(_settings);
        UpdateConnectionStatus();
        Filter();
        // The message checks AiOnly first, then LibraryOnly, and otherwise shows a count, for
        // example "Connected · 3 projects.". The storage note is appended in every case.
        _status.Text = (access.AiOnly ? "Connected for AI assistance. Project and component-library access are unavailable for this account."
            : access.LibraryOnly ? "Connected to the component library. Project access is unavailable for this account."
            : $"Connected · {access.Projects.Count} projects.") + note;
    }

    void Connected()
    { if (_client is null || _store is null) throw new PluginException("Sign in under Settings / Connection first."); }

    CloudProject Selected()
    { Connected(); if (_projects.SelectedItem is not CloudProject project) throw new PluginException("Select a project first."); return project; }

    void Filter()
    {
        CloudProject? selected = _projects.SelectedItem as CloudProject;
        string query = _filter.Text ?? "";
        // Matches the name or description as a case-insensitive substring; a null description
        // counts as empty. An empty query matches every project because Contains("") is true.
        List<CloudProject> visible = _allProjects.Where(p => p.Name.Contains(query, StringComparison.OrdinalIgnoreCase) || (p.Description ?? "").Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();
        _projects.ItemsSource = visible;
        // The selection is kept by PublicId across the new list. If the filter hides the selected
        // project, the selection becomes null.
        _projects.SelectedItem = visible.FirstOrDefault(p => p.PublicId == selected?.PublicId);
    }

    async Task RefreshAsync()
    {
        Connected();
        // Replaces the whole project list from the server, then refreshes library choices and
        // re-applies the filter.
        _allProjects = await _client!.ListAsync(_closing.Token);
        RefreshLibraryProjectChoices();
        Filter();
        _status.Text = $"{_allProjects.Count} projects.";
    }

    Task OpenSelectedAsync() => OpenAsync(Selected());

    async Task OpenAsync(CloudProject project)
    {
        Connected();
        // Checks out the project first. A pending starter is initialized before designs are
        // searched, so its files are included.
        string root = await Task.Run(() => new ProjectPublisher(_store!).CheckoutAsync(project));
        if (Workspace.HasPendingStarter(root))
            await Task.Run(() => _store!.InitializeAsync(project, root));
        List<string> designs = await Task.Run(() => Workspace.DesignFiles(root));
        if (designs.Count == 0)
        {
            // The repository counts as empty only when it has no HEAD commit and no entries other
            // than .git. Only then is publishing starter files offered; any other case throws and
            // leaves existing files alone.
            bool emptyRepository = await _store!.GitFor(project).HeadAsync(root) is null
                && !Directory.EnumerateFileSystemEntries(root).Any(p => Path.GetFileName(p) != ".git");
            if (emptyRepository)
                emptyRepository = await ConfirmAsync("Initialize empty repository", "Publish a blank KiCad project, PCB and schematic to this empty repository?", "Publish starter files");
            if (emptyRepository)
            {
                await Task.Run(() => _store!.InitializeAsync(project, root));
                designs = Workspace.DesignFiles(root);
            }
            else
                throw new PluginException("No KiCad designs found. Existing files were preserved.");
        }
        // A single design opens directly; several designs prompt the user to choose. A null choice
        // means the dialog was cancelled, and the method returns quietly.
        string? document = designs.Count == 1 ? designs[0] : await ChooseDesignAsync(root, designs);
        if (document is null) return;
        string note = "";
        // Git credentials for the checkout are configured only when the key is remembered. Their
        // note is appended to the status.
        if (_settings.RememberKey)
            note = await Task.Run(() => new NativeGitCredentials().ConfigureAsync(root, document, _client!.Endpoint, _client.GitUrl(project), _key));
        await Task.Run(() => KicadLauncher.Open(document, _settings.KicadExecutable));
        _status.Text = "Opened " + Path.GetFileName(document) + ". " + note;
    }

    async Task CreateAsync()
    {
        Connected();
        StackPanel panel = new() { Spacing = 12, Margin = new(24) };
        panel.Children.Add(new TextBlock { Text = "Create a cloud project and publish a blank KiCad design.", TextWrapping = TextWrapping.Wrap });
        TextBox name = new();
        TextBox description = new() { AcceptsReturn = true, Height = 80 };
        Field(panel, "Project name", name);
        Field(panel, "Description", description);
        if (!await FormAsync("Create project", panel, "Create & publish")) return;
        CloudProject project = await _client!.CreateAsync(name.Text ?? "", description.Text ?? "");
        // The new project is added to the local list and the filter re-run, so selecting it works
        // without a server refresh.
        _allProjects.Add(project);
        RefreshLibraryProjectChoices();
        Filter();
        _projects.SelectedItem = project;
        try
        {
            string root = await Task.Run(() => _store!.CheckoutAsync(project));
            await Task.Run(() => _store!.InitializeAsync(project, root));
            // The files were listed while the repository was still empty: they are listed again.
            await BrowseSelectedProjectAsync();
            await OpenAsync(project);
        }
        catch (PluginException failure)
        { throw new PluginException("Project created. Open it to retry; do not create another project. " + failure.Message); }
    }

    async Task ImportAsync()
    {
        Connected();
        string? source = null;
        // First asks the running KiCad editor for its current project. On failure the message is
        // shown and the file picker is used instead.
        try { source = await Task.Run(() => new KicadIpc(_settings.KicadExecutable).CurrentProject(_editor)); }
        catch (PluginException failure) { _status.Text = failure.Message; }
        if (source is null)
        {
            IReadOnlyList<IStorageFile> files = await StorageProvider.OpenFilePickerAsync(new()
            {
                Title = "Choose the saved KiCad project",
                AllowMultiple = false,
                FileTypeFilter = [new("KiCad project") { Patterns = ["*.kicad_pro"] }]
            });
            source = files.FirstOrDefault()?.TryGetLocalPath();
            if (source is null) return;
        }
        ProjectPublisher publisher = new(_store!);
        CloudProject? existing = publisher.Existing(source);
        // A source that is already published opens its existing project instead of importing
        // again.
        if (existing is not null) { await OpenAsync(existing); return; }
        ProjectReview review = await Task.Run(() => ProjectScanner.ScanAsync(source));
        ImportChoice? choice = await new ImportWindow(review, _allProjects).ShowDialog<ImportChoice?>(this);
        if (choice is null) return;
        Publication result = await Task.Run(() => publisher.AddAsync(review, choice.Files, choice.Mode, choice.Name, choice.Description, choice.Folder, choice.Project, choice.PublishHistory));
        // Refreshing before selecting puts a newly created project in the list. Any error is
        // thrown after selection, so the affected project stays selected.
        await RefreshAsync();
        _projects.SelectedItem = _allProjects.FirstOrDefault(p => p.PublicId == result.Project.PublicId);
        if (result.Error.Length > 0) throw new PluginException(result.Error);
        await OpenAsync(result.Project);
    }

    async Task<string?> ChooseDesignAsync(string root, List<string> designs)
    {
        StackPanel panel = new() { Spacing = 12, Margin = new(24) };
        ListBox list = new()
        {
            ItemsSource = designs.Select(p => Path.GetRelativePath(root, p)).ToList(),
            SelectedIndex = 0,
            Height = 240
        };
        panel.Children.Add(new TextBlock { Text = "Choose a design from this repository." });
        panel.Children.Add(list);
        return await FormAsync("Open design", panel, "Open") && list.SelectedIndex >= 0 ? designs[list.SelectedIndex] : null;
    }

    Task<bool> ConfirmAsync(string title, string message, string accept)
    {
        StackPanel panel = new() { Spacing = 16, Margin = new(24) };
        panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap });
        // Reuses FormAsync with only a message, so the result is true when the accept button is
        // pressed.
        return FormAsync(title, panel, accept);
    }

    /// <summary>
    /// Appends Cancel and accept buttons to the given panel, so a panel should go through here only
    /// once. Closing the window by other means yields false, the default bool.
    /// </summary>
    Task<bool> FormAsync(string title, StackPanel form, string accept)
    {
        Window dialog = new()
        {
            Title = title,
            Width = 560,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        StackPanel buttons = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 12 };
        Button cancel = new() { Content = "Cancel" };
        Button ok = new() { Content = accept };
        cancel.Click += (_, _) => dialog.Close(false);
        ok.Click += (_, _) => dialog.Close(true);
        buttons.Children.Add(cancel);
        buttons.Children.Add(ok);
        form.Children.Add(buttons);
        dialog.Content = form;
        return dialog.ShowDialog<bool>(this);
    }

    async Task RunAsync(Func<Task> operation)
    {
        // While another operation runs, a new call returns at once without doing anything.
        if (_busy) return;
        _busy = true;
        foreach (Control c in _actions) c.IsEnabled = false;
        foreach (Control c in new Control[] { _environment, _workspace, _executable }) c.IsEnabled = false;
        _status.Text = "Working…";
        try { await operation(); }
        catch (PluginException failure)
        {
            // A 401 drops the connection so the UI shows "signed out". The failure message is
            // still displayed.
            if (failure.StatusCode == 401) ClearConnection();
            _status.Text = failure.Message;
        }
        catch (OperationCanceledException) { _status.Text = "Sign-in cancelled or timed out. Try again."; }
        catch (Exception) { _status.Text = "The operation could not finish. Check local files and settings. Existing files were preserved."; }
        finally
        {
            // Always re-enables the actions and inputs, whether the operation succeeded, failed or
            // was cancelled.
            _busy = false;
            foreach (Control c in _actions) c.IsEnabled = true;
            foreach (Control c in new Control[] { _environment, _workspace, _executable }) c.IsEnabled = true;
        }
    }

    /// <summary>The active library context.</summary>
    public Core.LibraryContext CurrentLibraryContext => _libraryContext.Current;

    /// <summary>True while the library context is resolving.</summary>
    public bool IsLibraryContextBusy => _libraryContextBusy;
}
