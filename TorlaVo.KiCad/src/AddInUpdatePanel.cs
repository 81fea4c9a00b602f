/*
 * Lets the user check the selected connection and channel for a newer add-in release, download and
 * verify it, then prepare an installation that finishes after KiCad closes. Each action runs
 * through RunAsync, which captures the context version, connection and channel, marks the panel
 * busy and drops any result whose context has changed. ContextChanged bumps that version and
 * cancels the running operation. RefreshAvailability derives button states and the reason text
 * from the shared fields. A one-second timer reruns it while the panel is attached, because the
 * connection and canClose come from callers and can change without any event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using TorlaVo.KiCad.Core;

namespace TorlaVo.KiCad;

/// <summary>
/// Hosts the update workflow; DisposeAsync cancels and awaits every operation still running.
/// </summary>
public sealed class AddInUpdatePanel : UserControl, IAsyncDisposable
{
    private readonly AddInUpdateUiServices _services;
    private readonly Func<AddInUpdateConnection> _connection;
    private readonly Action<string> _saveChannel;
    private readonly Func<bool> _canClose;
    private readonly Func<AddInRelease, CancellationToken, Task<bool>> _confirm;
    private readonly Action _close;
    private readonly ComboBox _channel = new()
    {
        Name = "AddInUpdateChannel",
        ItemsSource = new[] { "Stable", "Testing" },
        MinWidth = 180,
    };
    private readonly TextBlock _version = Text("", "AddInInstalledVersion");
    private readonly TextBlock _status = Text("Check for new versions.", "AddInUpdateStatus");
    private readonly TextBlock _reason = Text("", "AddInInstallReason");
    private readonly TextBlock _notes = Text("", "AddInReleaseNotes");
    private readonly TextBlock _lastInstallation = Text("", "AddInLastInstallationStatus");
    private readonly Button _check = UiIcons.Button("Check for updates", UiIcon.Refresh);
    private readonly Button _download = UiIcons.Button("Download update", UiIcon.Download);
    private readonly Button _install = UiIcons.Button("Install after closing KiCad", UiIcon.Check, primary: true);
    private readonly Button _folder = UiIcons.QuietButton("Show download folder", UiIcon.Folder);
    /// <summary>
    /// Polls RefreshAvailability because _connection() and _canClose() are caller callbacks with no
    /// change notification.
    /// </summary>
    private readonly DispatcherTimer _availabilityTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Cancellation source of the running operation; ContextChanged and DisposeAsync cancel it
    /// through this field.
    /// </summary>
    private CancellationTokenSource? _operation;
    /// <summary>
    /// Tasks started by RunAsync and not yet finished; DisposeAsync awaits them.
    /// </summary>
    private readonly HashSet<Task> _activeOperations = [];
    private AddInRelease? _release;
    private AddInUpdateConnection? _releaseConnection;
    private VerifiedAddInPackage? _package;
    private string? _installationBlocker;
    /// <summary>
    /// Incremented by ContextChanged and DisposeAsync; an operation whose captured value no longer
    /// matches has its results ignored.
    /// </summary>
    private long _contextVersion;
    private bool _busy;
    private bool _disposed;
    private bool _installStarted;
    private bool _preparingInstallation;
    private bool _anotherInstallPending;
    /// <summary>
    /// Set when the last installation state is "recoveryRequired"; that state also sets
    /// _anotherInstallPending.
    /// </summary>
    private bool _recoveryRequired;

    public event Action? AvailabilityChanged;

    /// <summary>
    /// The stored release counts only while it came from the current connection and matches the
    /// selected channel and this platform, so switching destination hides it at once.
    /// </summary>
    public bool NewVersionAvailable =>
        _release is not null &&
        _releaseConnection == _connection() &&
        _release.Channel == UpdateChannel &&
        _release.Platform == _services.Platform &&
        AddInReleaseClient.IsNewerThan(_release, _services.CurrentVersion);

    public bool InstallationPending => _preparingInstallation || _installStarted;

    /// <summary>
    /// Index 0 is stable; any other index, including no selection (-1), reports testing.
    /// </summary>
    public string UpdateChannel => _channel.SelectedIndex == 0 ? "stable" : "testing";

    public AddInUpdatePanel(
        AddInUpdateUiServices services, Func<AddInUpdateConnection> connection, string channel,
        Action<string> saveChannel, Func<bool> canClose,
        Func<AddInRelease, CancellationToken, Task<bool>> confirm, Action close)
    {
        _services = services;
        _connection = connection;
        _saveChannel = saveChannel;
        _canClose = canClose;
        _confirm = confirm;
        _close = close;
        Name = "AddInUpdates";
        // Any value other than "stable" selects Testing.
        _channel.SelectedIndex = channel == "stable" ? 0 : 1;
        _check.Name = "CheckAddInUpdates";
        _download.Name = "DownloadAddInUpdate";
        _install.Name = "InstallAddInUpdate";
        _folder.Name = "ShowAddInDownloadFolder";

        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(new TextBlock
        {
            Text = "Add-in updates",
            FontSize = 18,
            FontWeight = FontWeight.SemiBold
        });
        panel.Children.Add(_version);
        panel.Children.Add(Text(
            "Checks use your selected TorlaVoWeb destination. Downloads and installation require your choice.",
            "AddInUpdateHelp"));
        panel.Children.Add(_channel);
        panel.Children.Add(Text(
            "Testing releases provide the latest features and are identified separately from stable releases.",
            "AddInChannelHelp"));
        var actions = new WrapPanel { Orientation = Orientation.Horizontal };
        foreach (var button in new[] { _check, _download, _install, _folder })
        {
            button.Margin = new Thickness(0, 0, 8, 8);
            actions.Children.Add(button);
        }
        panel.Children.Add(actions);
        panel.Children.Add(_status);
        panel.Children.Add(_reason);
        panel.Children.Add(_lastInstallation);
        panel.Children.Add(new Expander
        {
            Header = "Release notes",
            Content = new ScrollViewer { Content = _notes, MaxHeight = 180 },
            HorizontalAlignment = HorizontalAlignment.Stretch
        });
        Content = panel;

        _channel.SelectionChanged += (_, _) =>
        {
            // Resets the context first, so a save failure message set below is not overwritten by
            // the reset status text.
            ContextChanged();
            try { _saveChannel(UpdateChannel); }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            { _status.Text = "Cannot save update preferences: " + ex.Message; }
        };
        _check.Click += async (_, _) => await CheckForUpdatesAsync();
        _download.Click += async (_, _) => await DownloadAsync();
        _install.Click += async (_, _) => await InstallAsync();
        _folder.Click += (_, _) =>
        {
            // The button is hidden without a package, but the click handler still guards.
            if (_package is null) return;
            try { _services.ShowDownloadFolder(_package.ArchivePath); }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            { _status.Text = "Cannot open the download folder: " + ex.Message; }
        };
        _availabilityTimer.Tick += (_, _) => RefreshAvailability();
        AttachedToVisualTree += (_, _) => _availabilityTimer.Start();
        DetachedFromVisualTree += (_, _) => _availabilityTimer.Stop();
        // Sets the initial texts and button states.
        ContextChanged();
    }

    public void ContextChanged()
    {
        _contextVersion++;
        _operation?.Cancel();
        // Clears busy even if the old operation is still running; that operation's finally then
        // skips its own reset because Current fails. _preparingInstallation and _installStarted
        // are not touched here.
        _busy = false;
        _release = null; _releaseConnection = null; _package = null;
        _installationBlocker = null;
        _anotherInstallPending = false; _recoveryRequired = false;
        _lastInstallation.Text = "";
        _status.Text = "Check for new versions.";
        _notes.Text = "No release selected.";
        RefreshAvailability();
        AvailabilityChanged?.Invoke();
    }

    public Task CheckForUpdatesAsync() => RunAsync(async (version, connection, channel, ct) =>
    {
        _status.Text = "Checking " + connection.DisplayName + " for " + channel + " releases…";
        // Clears the previous release and package so download and install stay disabled while the
        // check runs.
        _release = null; _package = null; _notes.Text = "No release selected.";
        AvailabilityChanged?.Invoke();
        var release = await _services.Check(connection, _services.Platform, channel, ct);
        var blocker = await _services.InstallationBlocker(_services.CurrentVersion, ct);
        var installation = await _services.InstallationStatus(Path.Combine(_services.StorageDirectory, "installations"), ct);
        // All three awaits may take long; results are dropped if the destination, channel or
        // context changed meanwhile.
        if (!Current(version, connection, channel)) return;
        _release = release; _releaseConnection = connection; _installationBlocker = blocker;
        _recoveryRequired = installation?.State == "recoveryRequired";
        // A recovery-required state counts as a pending installation, which blocks installing.
        _anotherInstallPending = _recoveryRequired || installation?.State is "preparing" or "waiting" or "installing";
        _lastInstallation.Text = installation is null ? ""
            : "Last update to " + installation.Version + ": " + installation.Message;
        // NewVersionAvailable is evaluated after _release and _releaseConnection are assigned
        // above.
        _status.Text = release is null
            ? "No active " + channel + " release is available for this platform."
            : NewVersionAvailable ? "Version " + release.Version + " is available. Download it to review and install."
            : "You are up to date. Active version: " + release.Version + ".";
        _notes.Text = string.IsNullOrEmpty(release?.ReleaseNotes) ? "No release notes provided." : release.ReleaseNotes!;
        AvailabilityChanged?.Invoke();
    });

    public Task DownloadAsync() => RunAsync(async (version, connection, channel, ct) =>
    {
        if (_release is null || !NewVersionAvailable) return;
        var release = _release;
        _status.Text = "Downloading version " + release.Version + "…";
        // Progress reports are posted to the UI thread and shown only while this operation is
        // still current and busy. Example: 5242880 bytes of a 20971520-byte release shows "5.0 /
        // 20.0 MB".
        var progress = new Progress<long>(bytes => Dispatcher.UIThread.Post(() =>
        {
            if (Current(version, connection, channel) && _busy)
                _status.Text = "Downloading version " + release.Version +
                    ": " + $"{bytes / 1048576d:0.0} / {release.SizeBytes / 1048576d:0.0} MB";
        }));
        // Each download gets its own folder named by a GUID of 32 hex digits without hyphens.
        var target = Path.Combine(_services.StorageDirectory, "downloads", Guid.NewGuid().ToString("N"));
        var package = await _services.Download(connection, release, target, progress, ct);
        // The package is kept only if the release it was downloaded for is still the stored one.
        if (!Current(version, connection, channel) || release != _release) return;
        _package = package;
        _status.Text = "Version " + release.Version + " downloaded and verified.";
    });

    public Task InstallAsync() => RunAsync(async (version, connection, channel, ct) =>
    {
        var package = _package;
        // Repeats the install button's conditions because InstallAsync is public and can be called
        // while the button is disabled.
        if (package is null || !NewVersionAvailable || package.Release != _release ||
            _installationBlocker is not null || _anotherInstallPending || !_canClose()) return;
        // The confirmation waits for the user, so the context is checked again afterwards.
        if (!await _confirm(package.Release, ct) || !Current(version, connection, channel)) return;
        // The throw is caught in RunAsync and shown as "Update unavailable: ..." in the status.
        if (!_canClose())
            throw new PluginException("Wait for active work to finish before installing.");
        // Setting this before awaiting makes InstallationPending true, which disables the channel
        // box during preparation.
        _preparingInstallation = true;
        RefreshAvailability();
        AvailabilityChanged?.Invoke();
        _status.Text = "Preparing the verified update…";
        await _services.PrepareInstallation(
            connection, package, _services.CurrentVersion,
            Path.Combine(_services.StorageDirectory, "installations", Guid.NewGuid().ToString("N")), ct);
        if (!Current(version, connection, channel)) return;
        // Once set, RunAsync refuses further operations and the check, download and install
        // buttons stay disabled.
        _installStarted = true;
        _status.Text = "Update prepared. Save your designs and close all KiCad and Companion windows. Reopen Companion after installation.";
        RefreshAvailability();
        _close();
    });

    public void RefreshAvailability()
    {
        // Check, download, install and folder buttons need a live panel with no operation running
        // and no installation started.
        var interactive = !_disposed && !_busy && !_installStarted;
        _check.IsEnabled = interactive;
        _channel.IsEnabled = !_disposed && !InstallationPending;
        _download.IsEnabled = interactive && NewVersionAvailable && _package is null;
        _install.IsEnabled = interactive && _package is not null && _package.Release == _release && NewVersionAvailable && _installationBlocker is null && !_anotherInstallPending && _canClose();
        _folder.IsVisible = _package is not null; _folder.IsEnabled = interactive;
        _version.Text = "Installed version " + _services.CurrentVersion + " · " + _services.Platform + " · " + _connection().DisplayName;
        // The conditions are tested in order and the first match wins, so a started install or
        // running operation hides every other reason.
        _reason.Text = _installStarted ? "Installation waits for KiCad and every Companion instance to close."
            : _busy ? "Wait for the update operation to finish."
            : _package is not null && (!NewVersionAvailable || _package.Release != _release) ? "The destination or channel changed. Check for updates again."
            : _package is null ? "Download and verify a newer release before installing."
            : _recoveryRequired ? "The previous installation needs recovery. Keep its rollback backup and use KiCad’s Plugin and Content Manager to reinstall the verified package."
            : _anotherInstallPending ? "An update is already waiting or installing. Close KiCad and every Companion instance to let it finish."
            : _installationBlocker is not null ? _installationBlocker + " Use Show download folder and KiCad’s Plugin and Content Manager → Install from File."
            : !_canClose() ? "Wait for active work to finish before installing."
            : "Installation will close Companion and wait for all KiCad windows to close.";
    }

    /// <summary>
    /// An operation is current only while the panel is not disposed and the context version,
    /// connection and selected channel all equal the values captured when it started.
    /// </summary>
    private bool Current(long version, AddInUpdateConnection connection, string channel)
        => !_disposed && version == _contextVersion && connection == _connection() && channel == UpdateChannel;

    private Task RunAsync(Func<long, AddInUpdateConnection, string, CancellationToken, Task> action)
    {
        // Busy, disposed or installing panels ignore new requests and return a finished task.
        if (_busy || _disposed || _installStarted) return Task.CompletedTask;
        var version = _contextVersion;
        var connection = _connection();
        var channel = UpdateChannel;
        // Each operation gets its own cancellation source, replacing the field's previous value.
        var cancellation = new CancellationTokenSource();
        _operation = cancellation;
        _busy = true;
        RefreshAvailability();
        var task = Run();
        _activeOperations.Add(task);
        // Removes the task from _activeOperations once it completes; the discard keeps the
        // tracking task unawaited.
        _ = TrackAsync(task);
        return task;

        async Task TrackAsync(Task completed)
        {
            await completed;
            _activeOperations.Remove(completed);
        }

        async Task Run()
        {
            try
            { await action(version, connection, channel, cancellation.Token); }
            catch (OperationCanceledException)
            {
                // Cancellation from ContextChanged makes Current false, so only a timeout or other
                // cancellation shows this message.
                if (Current(version, connection, channel)) _status.Text = "Update operation cancelled or timed out. You can try again.";
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                if (Current(version, connection, channel)) _status.Text = "Update unavailable: " + ex.Message;
            }
            finally
            {
                // Clears the field only if no newer operation has replaced it.
                if (_operation == cancellation) _operation = null;
                cancellation.Dispose();
                // A stale operation leaves busy alone, since ContextChanged already reset it and a
                // newer operation may now own it.
                if (Current(version, connection, channel))
                {
                    _busy = false;
                    // Cleared after success too; InstallationPending then rests on
                    // _installStarted.
                    _preparingInstallation = false;
                    RefreshAvailability();
                    AvailabilityChanged?.Invoke();
                }
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;
        // Makes Current false for every in-flight operation, so none writes results after
        // disposal.
        _contextVersion++;
        _availabilityTimer.Stop();
        _operation?.Cancel();
        // Takes a snapshot because TrackAsync removes entries from the set as tasks finish.
        await Task.WhenAll(_activeOperations.ToArray());
    }

    /// <summary>
    /// Builds a wrapping, named text block in the panel's text colour.
    /// </summary>
    private static TextBlock Text(string value, string name) => new()
    {
        Text = value,
        Name = name,
        TextWrapping = TextWrapping.Wrap,
        Foreground = Brush.Parse("#354044"),
    };
}
