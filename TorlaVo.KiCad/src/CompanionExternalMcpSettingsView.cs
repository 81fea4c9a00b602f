/*
 * Avalonia settings panel that lists the external MCP servers held in the injected settings and
 * lets the user add, edit, enable, remove and connection-test them. Each change is written back
 * through the save callback and then reported through the changed callback. Save, remove, toggle
 * and test all run through RunAsync, which sets a busy flag, disables the controls through
 * RefreshState and rebuilds the list when it finishes. The server list is replaced with a new copy
 * instead of being edited in place, so a failed save can put the previous list back. Bearer tokens
 * live in a separate credential store and are written only after the settings save succeeds.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using TorlaVo.KiCad.AI;
using TorlaVo.KiCad.Core;
using System.Collections.Generic;

namespace TorlaVo.KiCad;

/// <summary>Manages individually trusted external MCP servers.</summary>
public sealed class CompanionExternalMcpSettingsView : UserControl, IAsyncDisposable
{
    /// <summary>
    /// Called on every read and write, so each operation works on whatever Settings object the host
    /// currently returns.
    /// </summary>
    private readonly Func<Settings> _settings;
    private readonly Action _saveSettings;
    private readonly Action _changed;
    private readonly Action<string> _status;
    /// <summary>
    /// Tool lists from the last successful connection test, keyed by server Id. RefreshList renders
    /// them, and saving or removing a server drops its entry so old results are not shown for a
    /// changed configuration.
    /// </summary>
    private readonly Dictionary<Guid, IReadOnlyList<ExternalMcpToolInfo>> _discovered = [];
    private readonly IExternalMcpCredentialStore _credentials;
    /// <summary>
    /// The default is ListToolsAsync on a client service built over the same credential store, so a
    /// test uses whatever token is stored for the server.
    /// </summary>
    private readonly Func<ExternalMcpServerConfig, CancellationToken, Task<IReadOnlyList<ExternalMcpToolInfo>>> _discover;
    private readonly Func<CompanionTestServerLaunch> _testServerLaunch;
    private readonly StackPanel _servers = new() { Spacing = 8 };
    private readonly StackPanel _editor = new() { Spacing = 8, IsVisible = false };
    private readonly TextBlock _result = Label("");
    private readonly TextBlock _editorHeading = Label("Add server", 15);
    private readonly TextBox _name = Input("ExternalMcpName", "Server name");
    /// <summary>
    /// Index 0 means HTTP and index 1 means a local command (Stdio). Edit, SaveAsync and
    /// RefreshTransport compare SelectedIndex against these numbers, so reordering the items would
    /// change which transport gets saved.
    /// </summary>
    private readonly ComboBox _transport = new()
    {
        Name = "ExternalMcpTransport", ItemsSource = new[] { "HTTP", "Local command" }, SelectedIndex = 0,
        HorizontalAlignment = HorizontalAlignment.Stretch
    };
    private readonly TextBox _url = Input("ExternalMcpUrl", "https://example.com/mcp");
    private readonly TextBox _command = Input("ExternalMcpCommand", "Executable path");
    private readonly TextBox _arguments = Input("ExternalMcpArguments", "Arguments");
    /// <summary>
    /// Takes only a replacement token. Edit always blanks it, so a stored token is never loaded
    /// back into the UI.
    /// </summary>
    private readonly TextBox _token = Input("ExternalMcpToken", "New token");
    private readonly CheckBox _clearToken = new() { Name = "ExternalMcpClearToken", Content = "Clear stored token" };
    private readonly ToggleSwitch _enabled = new() { Name = "ExternalMcpEditorEnabled", Content = "Enabled" };
    /// <summary>
    /// Reset to unchecked every time the editor opens. Save stays disabled until it is ticked, and
    /// SaveAsync always stores the server as trusted.
    /// </summary>
    private readonly CheckBox _trust = new()
        { Name = "ExternalMcpTrust", HorizontalContentAlignment = HorizontalAlignment.Stretch };
    private readonly StackPanel _http = new() { Spacing = 8 };
    private readonly StackPanel _stdio = new() { Spacing = 8 };
    private readonly Button _add;
    private readonly Button _addTest;
    private readonly Button _save;
    private readonly Button _cancelOperation;
    /// <summary>
    /// Server being edited, or null when adding. Its Id is reused on save, and its old transport
    /// and endpoint decide whether the previous token is deleted.
    /// </summary>
    private ExternalMcpServerConfig? _editing;
    /// <summary>
    /// Id of the server whose removal confirmation is showing. RefreshList adds the confirm and
    /// keep buttons under that entry only.
    /// </summary>
    private Guid? _removing;
    /// <summary>
    /// Set only by RunAsync. Most entry points return early while it is true, so only one operation
    /// runs at a time.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Stops the row toggle handler from reacting when the code resets a toggle itself.
    /// </summary>
    private bool _changingToggle;
    private bool _disposed;
    /// <summary>
    /// Cancellation source of the running connection test. The cancel button, DisposeAsync and
    /// detaching from the visual tree all cancel through it.
    /// </summary>
    private CancellationTokenSource? _operation;
    /// <summary>
    /// Task that RunAsync is awaiting, kept so DisposeAsync can wait for it.
    /// </summary>
    private Task? _activeOperation;

    public CompanionExternalMcpSettingsView(Func<Settings> settings, Action save, Action changed, Action<string> status,
        IExternalMcpCredentialStore? credentials = null,
        Func<ExternalMcpServerConfig, CancellationToken, Task<IReadOnlyList<ExternalMcpToolInfo>>>? discover = null,
        Func<CompanionTestServerLaunch>? testServerLaunch = null)
    {
        _settings = settings;
        _saveSettings = save;
        _changed = changed;
        _status = status;
        // Each optional dependency falls back to a concrete default. Tests can inject fakes for
        // the store, discovery and test-server launch.
        _credentials = credentials ?? new ExternalMcpCredentialStore();
        _discover = discover ?? new ExternalMcpClientService(_credentials).ListToolsAsync;
        _testServerLaunch = testServerLaunch ?? CompanionTestServerLaunch.Locate;
        _name.MaxLength = 100;
        _url.MaxLength = _command.MaxLength = 2048;
        _token.MaxLength = 8192;
        var root = new StackPanel { Margin = new Avalonia.Thickness(14), Spacing = 10 };
        root.Children.Add(Label("External MCP servers", 18));
        root.Children.Add(Label(
            "External tool requests follow the task's Access setting. Requests may disclose task data to the selected server.", 12));
        root.Children.Add(_servers);
        _add = Button("Add MCP server", UiIcon.Plus, () =>
        {
            Edit(null);
            return Task.CompletedTask;
        });
        _addTest = Button("Add test server", UiIcon.Server, AddTestServerAsync);
        _addTest.Name = "AddMcpTestServer";
        var addActions = new WrapPanel();
        addActions.Children.Add(_add);
        addActions.Children.Add(_addTest);
        root.Children.Add(addActions);
        BuildEditor();
        root.Children.Add(_editor);
        // Shown only while TestAsync runs. Cancelling makes the discovery call throw
        // OperationCanceledException, which RunAsync reports.
        _cancelOperation = Button("Cancel connection test", UiIcon.Cancel, () =>
        {
            _operation?.Cancel();
            return Task.CompletedTask;
        });
        _cancelOperation.IsVisible = false;
        root.Children.Add(_cancelOperation);
        _result.IsVisible = false;
        root.Children.Add(_result);
        _save = Button("Save server", UiIcon.Check, SaveAsync, primary: true);
        var editorActions = new WrapPanel();
        editorActions.Children.Add(_save);
        editorActions.Children.Add(Button("Cancel server edit", UiIcon.Cancel, () =>
        {
            CloseEditor();
            return Task.CompletedTask;
        }));
        _editor.Children.Add(editorActions);
        // Ticking trust re-evaluates whether Save is enabled.
        _trust.IsCheckedChanged += (_, _) => RefreshState();
        _transport.SelectionChanged += (_, _) => RefreshTransport();
        // Applies the same rule as RefreshState: the token box is disabled while "clear" is
        // ticked, so a clear and a new token cannot both be entered.
        _clearToken.IsCheckedChanged += (_, _) => _token.IsEnabled =
            !_busy && !_disposed && _clearToken.IsChecked != true;
        // Leaving the visual tree cancels a running test but does not dispose the view.
        DetachedFromVisualTree += (_, _) => _operation?.Cancel();
        Content = root;
        // _add, _addTest and _save are all assigned before this point, which matters because
        // RefreshState touches them.
        RefreshList();
        RefreshState();
    }

    /// <summary>
    /// HTTP-only and command-only fields go into separate panels that RefreshTransport shows or
    /// hides. The constructor appends the save and cancel row later, so it sits below the trust
    /// checkbox.
    /// </summary>
    private void BuildEditor()
    {
        _editor.Children.Add(new Separator());
        _editor.Children.Add(_editorHeading);
        Field(_editor, "Name", _name);
        Field(_editor, "Transport", _transport);
        Field(_http, "Server URL", _url);
        _token.PasswordChar = '*';
        Field(_http, "Bearer token (blank keeps the existing token)", _token);
        _http.Children.Add(_clearToken);
        Field(_stdio, "Command", _command);
        _arguments.AcceptsReturn = true;
        _arguments.Height = 86;
        _arguments.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
        ScrollViewer.SetHorizontalScrollBarVisibility(_arguments, Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled);
        Field(_stdio, "Arguments (one per line)", _arguments);
        _editor.Children.Add(_http);
        _editor.Children.Add(_stdio);
        _editor.Children.Add(_enabled);
        _trust.Content = Label("I trust this server. Local programs run with my user permissions, without a sandbox. " +
            "Approved requests may send task data.", 12);
        Avalonia.Automation.AutomationProperties.SetName(_trust, "Trust this external MCP server");
        _editor.Children.Add(_trust);
    }

    private void Edit(ExternalMcpServerConfig? server)
    {
        if (_busy || _disposed)
        {
            return;
        }
        _editing = server;
        _removing = null;
        _editorHeading.Text = server is null ? "Add server" : "Edit server";
        _name.Text = server?.Name ?? "";
        // Any transport other than Stdio, and a new server, both select HTTP.
        _transport.SelectedIndex = server?.Transport == ExternalMcpTransport.Stdio ? 1 : 0;
        _url.Text = server?.Url ?? "";
        _command.Text = server?.Command ?? "";
        // Arguments are joined one per line, which matches the line splitting in SaveAsync.
        _arguments.Text = server is null ? "" : string.Join(Environment.NewLine, server.Arguments);
        _token.Text = "";
        _clearToken.IsChecked = false;
        _enabled.IsChecked = server?.Enabled == true;
        // Trust is unchecked even for an already trusted server, so every save needs fresh
        // confirmation.
        _trust.IsChecked = false;
        _editor.IsVisible = true;
        // Edit has just cleared _removing, so rebuilding the list hides any open removal
        // confirmation.
        RefreshList();
        RefreshTransport();
        RefreshState();
        _name.Focus();
    }

    private Task AddTestServerAsync()
    {
        if (_busy || _disposed)
        {
            return Task.CompletedTask;
        }
        try
        {
            // The launch is located before Edit runs. If it throws PluginException, only the
            // message is shown and the editor is left as it was.
            var launch = _testServerLaunch();
            Edit(null);
            _name.Text = "Companion test server";
            _transport.SelectedIndex = 1;
            _command.Text = launch.Command;
            _arguments.Text = string.Join(Environment.NewLine, launch.Arguments);
            // The prefilled test server starts disabled and untrusted. The user must tick trust
            // before it can be saved.
            _enabled.IsChecked = false;
            _trust.IsChecked = false;
            RefreshTransport();
            RefreshState();
        }
        catch (PluginException error)
        {
            ShowResult(error.Message);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Only the token and trust are cleared here. The other fields stay as they are until the next
    /// Edit overwrites them.
    /// </summary>
    private void CloseEditor()
    {
        if (_busy || _disposed)
        {
            return;
        }
        _editor.IsVisible = false;
        _editing = null;
        _token.Text = "";
        _trust.IsChecked = false;
        RefreshState();
    }

    private void RefreshTransport()
    {
        _http.IsVisible = _transport.SelectedIndex == 0;
        _stdio.IsVisible = !_http.IsVisible;
    }

    /// <summary>
    /// Rebuilds the whole panel from settings. Row handlers capture the server record from this
    /// render, so the list must be rebuilt after every settings change; the finally block in
    /// RunAsync does this.
    /// </summary>
    private void RefreshList()
    {
        _servers.Children.Clear();
        var servers = _settings().ExternalMcpServers;
        if (servers.Count == 0)
        {
            _servers.Children.Add(Label("No external servers configured.", 12));
        }
        foreach (var server in servers)
        {
            var item = new StackPanel { Spacing = 5 };
            var top = new Grid { ColumnDefinitions = new("*,Auto") };
            top.Children.Add(Label(server.Name, 14));
            var enabled = new ToggleSwitch { IsChecked = server.Enabled, Content = "Enabled" };
            Avalonia.Automation.AutomationProperties.SetName(enabled, $"Enable MCP server {server.Name}");
            // Switching on an untrusted server is refused: the toggle is reverted and the editor
            // opens so the user can review and trust it.
            enabled.IsCheckedChanged += async (_, _) =>
            {
                if (_changingToggle || _busy)
                {
                    return;
                }
                if (enabled.IsChecked == true && !server.Trusted)
                {
                    // The flag wraps the revert so that setting IsChecked back to false does not
                    // re-enter this handler.
                    _changingToggle = true;
                    enabled.IsChecked = false;
                    _changingToggle = false;
                    Edit(server);
                    ShowResult("Review and trust the server before enabling it.");
                    return;
                }
                await RunAsync(() =>
                {
                    // Stores a copy of the captured record with only Enabled changed, replacing
                    // the entry with the same Id.
                    Replace(server with { Enabled = enabled.IsChecked == true });
                    return Task.CompletedTask;
                });
            };
            Grid.SetColumn(enabled, 1);
            top.Children.Add(enabled);
            item.Children.Add(top);
            item.Children.Add(Label(
                server.Transport == ExternalMcpTransport.Http ? server.Url : server.Command, 12));
            var actions = new WrapPanel();
            actions.Children.Add(Button($"Edit MCP server {server.Name}", UiIcon.Edit,
                () =>
                {
                    Edit(server);
                    return Task.CompletedTask;
                }, true));
            var test = Button($"Test MCP server {server.Name}", UiIcon.Link, () => TestAsync(server), true);
            // Untrusted servers cannot be tested. TestAsync checks Trusted again.
            test.IsEnabled = server.Trusted;
            actions.Children.Add(test);
            actions.Children.Add(Button($"Remove MCP server {server.Name}", UiIcon.Clear,
                () =>
                {
                    // Only marks the row. The actual removal happens through the confirm button in
                    // the rebuilt list.
                    _removing = server.Id;
                    RefreshList();
                    return Task.CompletedTask;
                }, true));
            item.Children.Add(actions);
            if (_removing == server.Id)
            {
                item.Children.Add(Label("Remove this server and its stored token?", 12));
                var confirm = new WrapPanel();
                confirm.Children.Add(Button("Remove server", UiIcon.Clear, () => RemoveAsync(server)));
                confirm.Children.Add(Button("Keep server", UiIcon.Cancel, () =>
                {
                    _removing = null;
                    RefreshList();
                    return Task.CompletedTask;
                }));
                item.Children.Add(confirm);
            }
            if (_discovered.TryGetValue(server.Id, out var tools))
            {
                // The count reflects every discovered tool, but only the first 100 are listed.
                // With 250 tools the label reads "Connected - 250 tools" and 100 names appear.
                item.Children.Add(Label($"Connected - {tools.Count} tools", 12));
                var toolList = new StackPanel { Spacing = 6 };
                foreach (var tool in tools.Take(100))
                {
                    toolList.Children.Add(Label(tool.Name, 12));
                    if (!string.IsNullOrWhiteSpace(tool.Description))
                    {
                        // Descriptions longer than 1000 characters are cut to their first 1000
                        // with "..." added.
                        toolList.Children.Add(Label(tool.Description.Length > 1000
                            ? string.Concat(tool.Description.AsSpan(0, 1000), "...")
                            : tool.Description, 12));
                    }
                }
                item.Children.Add(new ScrollViewer
                {
                    Content = toolList,
                    MaxHeight = 180,
                    HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                    VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
                });
            }
            item.Children.Add(new Separator());
            _servers.Children.Add(item);
        }
    }

    private async Task SaveAsync()
    {
        // Trust is checked here as well as through the disabled Save button.
        if (_busy || _disposed || _trust.IsChecked != true)
        {
            return;
        }
        await RunAsync(async () =>
        {
            var id = _editing?.Id ?? Guid.NewGuid();
            // Carriage returns are removed and the text is split on line feeds, dropping empty
            // lines. For example, "--port\r\n\r\n8080" becomes ["--port", "8080"]. Lines holding
            // only spaces are kept.
            var arguments = _transport.SelectedIndex == 1
                ? (_arguments.Text ?? "").Replace("\r", "", StringComparison.Ordinal)
                    .Split('\n', StringSplitOptions.None).Where(value => value.Length > 0).ToArray()
                : Array.Empty<string>();
            // Trusted is always true. Only the selected transport's URL or command is kept, and
            // the other is stored blank.
            var config = new ExternalMcpServerConfig(id, _name.Text?.Trim() ?? "", _enabled.IsChecked == true, true,
                _transport.SelectedIndex == 0 ? ExternalMcpTransport.Http : ExternalMcpTransport.Stdio,
                _transport.SelectedIndex == 0 ? _url.Text?.Trim() ?? "" : "",
                _transport.SelectedIndex == 1 ? _command.Text?.Trim() ?? "" : "", arguments);
            var servers = _settings().ExternalMcpServers;
            try
            {
                config = ExternalMcpConfiguration.Snapshot(config);
                // Validation runs on the full list with this server already swapped in. A
                // PluginException shows its message, leaves the editor open and saves nothing.
                ExternalMcpConfiguration.ValidateAll(WithServer(servers, config));
            }
            catch (PluginException error)
            {
                ShowResult(error.Message);
                return;
            }
            var replacement = _token.Text ?? "";
            var clear = _clearToken.IsChecked == true;
            // Tokens only exist for HTTP. Blank text with clear unticked leaves the stored token
            // as it is.
            var mutateToken = config.Transport == ExternalMcpTransport.Http && (clear || replacement.Length > 0);
            // Settings are updated and saved before the token store is touched. If either step
            // throws, the catch restores and resaves the old list.
            _settings().ExternalMcpServers = WithServer(servers, config);
            try
            {
                _saveSettings();
                if (mutateToken)
                {
                    await Task.Run(() =>
                    {
                        if (clear)
                        {
                            _credentials.Delete(config);
                        }
                        else
                        {
                            _credentials.Set(config, replacement);
                        }
                    });
                }
            }
            catch
            {
                _settings().ExternalMcpServers = servers;
                _saveSettings();
                // Rethrowing lets RunAsync show its generic failure message.
                throw;
            }
            _changed();
            var removalFailed = false;
            var oldServer = _editing;
            // The old token is deleted when the server moves away from HTTP or its endpoint's
            // absolute URI changes. A failure here does not undo the save; it only changes the
            // message shown.
            if (oldServer?.Transport == ExternalMcpTransport.Http &&
                (config.Transport != ExternalMcpTransport.Http ||
                 ExternalMcpConfiguration.Endpoint(oldServer).AbsoluteUri !=
                    ExternalMcpConfiguration.Endpoint(config).AbsoluteUri))
            {
                try
                {
                    await Task.Run(() => _credentials.Delete(oldServer));
                }
                catch (Exception error) when (error is not OutOfMemoryException)
                {
                    removalFailed = true;
                }
            }
            _token.Text = "";
            _editor.IsVisible = false;
            _editing = null;
            // Cached tool results belonged to the old configuration.
            _discovered.Remove(config.Id);
            ShowResult(removalFailed
                ? "MCP server saved. The previous stored token could not be removed."
                : "MCP server saved.");
        });
    }

    /// <summary>
    /// Used by the enable toggle. On a save failure only the in-memory list is restored before
    /// rethrowing; it is not saved again.
    /// </summary>
    private void Replace(ExternalMcpServerConfig server)
    {
        var previous = _settings().ExternalMcpServers;
        var servers = WithServer(previous, server);
        _settings().ExternalMcpServers = servers;
        try
        {
            _saveSettings();
        }
        catch
        {
            _settings().ExternalMcpServers = previous;
            throw;
        }
        _changed();
    }

    /// <summary>
    /// Returns a new list in which the entry with the same Id is replaced, or the server is
    /// appended. The caller's list is untouched, so it remains available for rollback.
    /// </summary>
    private static List<ExternalMcpServerConfig> WithServer(
        List<ExternalMcpServerConfig> servers, ExternalMcpServerConfig server)
    {
        var next = new List<ExternalMcpServerConfig>(servers);
        var index = next.FindIndex(item => item.Id == server.Id);
        if (index < 0)
        {
            next.Add(server);
        }
        else
        {
            next[index] = server;
        }
        return next;
    }

    /// <summary>
    /// Removes the server from settings, saves, then deletes the stored token for HTTP servers. Any
    /// failure restores and resaves the previous list.
    /// </summary>
    private async Task RemoveAsync(ExternalMcpServerConfig server)
    {
        await RunAsync(async () =>
        {
            var previous = _settings().ExternalMcpServers;
            _settings().ExternalMcpServers = previous.Where(item => item.Id != server.Id).ToList();
            try
            {
                _saveSettings();
                if (server.Transport == ExternalMcpTransport.Http)
                {
                    await Task.Run(() => _credentials.Delete(server));
                }
            }
            catch
            {
                _settings().ExternalMcpServers = previous;
                _saveSettings();
                throw;
            }
            _changed();
            // Clears the confirmation and cached tools. An open editor for this server is also
            // closed so it cannot save the server back.
            _removing = null;
            _discovered.Remove(server.Id);
            if (_editing?.Id == server.Id)
            {
                _editing = null;
                _editor.IsVisible = false;
                _token.Text = "";
            }
            ShowResult("MCP server removed.");
        });
    }

    private async Task TestAsync(ExternalMcpServerConfig server)
    {
        if (_busy || _disposed || !server.Trusted)
        {
            return;
        }
        await RunAsync(async () =>
        {
            // A test gives up after 30 seconds unless cancelled sooner. The source is disposed
            // only after the finally block has cleared _operation.
            using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            _operation = cancellation;
            _cancelOperation.IsVisible = true;
            ShowResult("Connecting and reading tool metadata...");
            try
            {
                // Discovery runs on the thread pool. A timeout or user cancellation reaches
                // RunAsync as OperationCanceledException.
                var tools = await Task.Run(() => _discover(server, cancellation.Token), cancellation.Token);
                _discovered[server.Id] = tools;
                // The discovery call only reads tool metadata; the message states that no tool was
                // invoked.
                ShowResult("Connection test complete. No tools were invoked.");
            }
            finally
            {
                _operation = null;
                _cancelOperation.IsVisible = false;
            }
        });
    }

    /// <summary>
    /// Gate for every state-changing operation. It disables the controls while the operation runs
    /// and always rebuilds the list and restores control state afterward.
    /// </summary>
    private async Task RunAsync(Func<Task> operation)
    {
        if (_busy || _disposed)
        {
            return;
        }
        _busy = true;
        RefreshState();
        try
        {
            // The task is stored before it is awaited, so DisposeAsync can wait for it.
            _activeOperation = operation();
            await _activeOperation;
        }
        catch (OperationCanceledException)
        {
            // Any cancellation lands here, whichever operation threw it.
            ShowResult("MCP connection test cancelled or timed out.");
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // Exception details are not shown. The user gets a fixed message.
            ShowResult("The MCP server operation failed. Check the configuration and secure credential storage.");
        }
        finally
        {
            _activeOperation = null;
            _busy = false;
            RefreshList();
            RefreshState();
        }
    }

    /// <summary>
    /// Marks the view disposed, cancels any test and disables the controls. It then waits up to 10
    /// seconds for the active operation, ignoring its errors and a timeout, before blanking the
    /// token box.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _operation?.Cancel();
        RefreshState();
        var active = _activeOperation;
        if (active is not null)
        {
            try { await active.WaitAsync(TimeSpan.FromSeconds(10)); }
            catch (Exception error) when (error is not OutOfMemoryException) { }
        }
        _token.Text = "";
    }

    private void RefreshState()
    {
        var enabled = !_busy && !_disposed;
        _servers.IsEnabled = enabled;
        _editor.IsEnabled = enabled;
        _add.IsEnabled = enabled;
        _addTest.IsEnabled = enabled;
        // Save needs both an idle, undisposed view and the trust checkbox ticked.
        _save.IsEnabled = enabled && _trust.IsChecked == true;
        _token.IsEnabled = enabled && _clearToken.IsChecked != true;
    }

    /// <summary>
    /// The message appears both inline and through the host's status callback.
    /// </summary>
    private void ShowResult(string message)
    {
        _result.Text = message;
        _result.IsVisible = true;
        _status(message);
    }

    private Button Button(string label, UiIcon icon, Func<Task> action, bool iconOnly = false, bool primary = false)
    {
        var button = UiIcons.Button(label, icon, iconOnly, primary);
        // The action's task is awaited inside the click handler. RunAsync handles non-OutOfMemory
        // exceptions for the operations that go through it.
        button.Click += async (_, _) => await action();
        return button;
    }

    private static TextBox Input(string name, string placeholder) =>
        new() { Name = name, PlaceholderText = placeholder, HorizontalAlignment = HorizontalAlignment.Stretch };

    private static TextBlock Label(string text, double size = 13) =>
        new() { Text = text, FontSize = size, TextWrapping = Avalonia.Media.TextWrapping.Wrap };

    /// <summary>
    /// The label text also becomes the input's automation name, so screen readers announce the same
    /// wording.
    /// </summary>
    private static void Field(Panel panel, string label, Control input)
    {
        panel.Children.Add(Label(label, 12));
        Avalonia.Automation.AutomationProperties.SetName(input, label);
        panel.Children.Add(input);
    }
}
