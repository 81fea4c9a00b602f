/*
 * Handles the main window's lifecycle, navigation and layout events, and holds small accessors
 * over the window's shared fields. On load it refreshes the editor windows, then starts update
 * checks and reconnects if those settings are on. Each of those later steps checks the `_closing`
 * token, so a close during the first await stops them. Closing takes two passes: the first cancels
 * the close and runs async cleanup, then the second close goes through. The `_closeStarted` and
 * `_closeCleanupCompleted` flags carry state between the passes. The layout handlers switch grids
 * between narrow and wide forms as sizes change.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.Media;
using TorlaVo.KiCad.Core;

namespace TorlaVo.KiCad;

public sealed partial class MainWindow : Window
{
    private sealed partial record ExpandedWindowGeometry(
        double Width,
        double Height,
        double MinWidth,
        double MaxWidth,
        WindowDecorations Decorations,
        bool CanResize,
        WindowState State,
        PixelPoint Position,
        PixelRect? WorkArea
    );

    private sealed record CollapsedWindowGeometry(
        PixelPoint Position,
        Size Frame,
        double Scaling
    );

    /// <summary>
    /// Returns 0 when no platform handle is available, so callers must treat 0 as having no native
    /// window.
    /// </summary>
    private nint Handle() => TryGetPlatformHandle()?.Handle ?? 0;
    /// <summary>
    /// Prefers the working area of the screen showing this window, falls back to the primary
    /// screen, and is null when neither is known.
    /// </summary>
    private PixelRect? ScreenArea() => Screens.ScreenFromWindow(this)?.WorkingArea ?? Screens.Primary?.WorkingArea;

    private void OnAddInUpdates(object? sender, RoutedEventArgs e)
    {
        OpenAddInUpdates();
    }

    private void OnConnection(object? sender, RoutedEventArgs e)
    {
        NavigateToConnection();
    }

    private Task ToggleCollapsed()
    {
        return SetRailCollapsedAsync(true);
    }

    private async void Directory_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        await BrowseSelectedProjectAsync();
    }

    private async void OpenDashboard()
    {
        await RunAsync(() =>
        {
            // An injected opener takes precedence; `BrowserSignIn.OpenBrowser` is used only when
            // none is set.
            var openBrowser = _libraryOpenBrowser;
            openBrowser ??= BrowserSignIn.OpenBrowser;
            // `TrimEnd('/')` keeps a single slash when `WebUrl` already ends with one.
            openBrowser(_settings.WebUrl.TrimEnd('/') + "/app/dashboard");
            return Task.CompletedTask;
        });
    }

    private Settings Settings() => _settings;
    private string? Key() => _key;
    private void Status(string message) => _status.Text = message;
    private void Save() => _connections.SaveSettings(_settings);
    private CloudTransport Transport() => _transport;

    private void Search_TextChanged(object? sender, TextChangedEventArgs e)
    {
        Filter();
    }

    private async void Window_Loaded(object? sender, System.EventArgs e)
    {
        await RefreshEditorWindowsAsync();
        if (_automaticUpdateChecks && !_closing.IsCancellationRequested)
        {
            _updateTimer.Start();
            // The returned task is not awaited, so the load handler continues without waiting for
            // the check.
            _addInUpdates.CheckForUpdatesAsync();
        }
        if (_autoConnect && !_closing.IsCancellationRequested)
        {
            await RunAsync(RestoreConnectionAsync);
        }
    }

    private void Window_Closing(object? sender, WindowClosingEventArgs e)
    {
        // This is the second pass, after cleanup has finished, so the close is allowed to proceed.
        if (_closeCleanupCompleted)
        {
            return;
        }

        // Every earlier pass cancels the OS close; the window closes only after the posted cleanup
        // calls `Close` again.
        e.Cancel = true;
        if (_closeStarted)
        {
            // Closes requested while cleanup is already running keep their initial outcome.
            return;
        }

        // Busy work that has a store and is not a project download blocks closing. The user is
        // told to wait and the close stays cancelled.
        if (_busy && _store is not null && _projectDownload is null)
        {
            _status.Text = "Wait for the operation to finish before closing.";
            return;
        }

        // Set before cleanup starts, so repeated close requests take the early return above.
        _closeStarted = true;
        RefreshRailActions();
        StopWindowResizeFollowing(allowRelink: false);
        _companion.IsEnabled = false;
        _connectionBadge.IsEnabled = false;
        if (_arrangementToolbar is not null)
        {
            _arrangementToolbar.IsEnabled = false;
        }
        _status.Text = "Closing connections and stopping active work...";

        // The shared token is cancelled before the disposals are awaited, so active work can stop
        // while cleanup waits on it.
        _closing.Cancel();
        CancelProjectFileBrowse();
        DisposeLibraryCloudContext();

        // Let Avalonia deliver the same OS close instead of recursively issuing a
        // second close request from the close handler.
        Dispatcher.UIThread.Post(async () =>
        {
            try
            {
                // All four cleanups run concurrently. A failure in any of them is only traced, and
                // the `finally` block still closes the window.
                await Task.WhenAll(
                    _companion.DisposeAsync().AsTask(),
                    DrainWindowArrangementAsync(),
                    DrainProjectFilesAsync(),
                    _addInUpdates.DisposeAsync().AsTask());
            }
            catch (Exception)
            {
                System.Diagnostics.Trace.TraceWarning("Companion shutdown cleanup failed.");
            }
            finally
            {
                // Close the same window instance after cleanup, preserving the OS-requested close behavior.
                _closeCleanupCompleted = true;
                Close();
            }
        });
    }

    /// <summary>
    /// `_transport` may be null here, hence the conditional dispose.
    /// </summary>
    private void Window_Closed(object? sender, System.EventArgs e)
    {
        _updateTimer.Stop();
        _transport?.Dispose();
    }

    private void EnsureChrome(Grid layout)
    {
        layout.SizeChanged += (_, _) =>
        {
            // Uses the window's width, not the grid's. At a width of 850, the margin becomes 12
            // and the status is capped at 3 lines; at 900 or more, `MaxLines` 0 removes the cap.
            var narrow = Bounds.Width < 900;
            layout.Margin = new Avalonia.Thickness(narrow ? 12 : 24);
            _status.MaxLines = narrow ? 3 : 0;
            _status.TextTrimming = TextTrimming.WordEllipsis;
        };
    }

    private void BrowserLayout(Grid browser, GridSplitter splitter, ScrollViewer scroll, Grid panel)
    {
        browser.SizeChanged += (_, _) =>
        {
            var narrow = browser.Bounds.Width < 680;
            // Having row definitions means the stacked layout is active. When the wanted mode is
            // already in place, the grid is left untouched instead of being rebuilt on every
            // resize.
            if (narrow == (browser.RowDefinitions.Count > 0))
            {
                return;
            }
            // At a width of 600, the grid stacks into a 180-pixel row over the rest. Files move to
            // row 1, column 0, and the splitter is hidden.
            browser.RowDefinitions = narrow ? new RowDefinitions("180,*") : new RowDefinitions();
            browser.ColumnDefinitions = narrow ? new ColumnDefinitions("*") : new ColumnDefinitions("280,6,*");
            _projects.MinHeight = narrow ? 150 : 220;
            Grid.SetColumn(_projectFiles, narrow ? 0 : 2);
            Grid.SetRow(_projectFiles, narrow ? 1 : 0);
            splitter.IsVisible = !narrow;
        };
        void Resize()
        {
            // Skips the update while the viewport has not been measured yet.
            if (scroll.Viewport.Height <= 0)
            {
                return;
            }
            // The panel is at least as tall as the viewport, with a floor of 760 below a 680
            // viewport width and 600 otherwise. For example, a 500×400 viewport gives a height of
            // 760.
            panel.Height = Math.Max(scroll.Viewport.Height, scroll.Viewport.Width < 680 ? 760 : 600);
        }
        scroll.SizeChanged += (_, _) => Resize();
        // Also reacts to Viewport changes, which can happen without the ScrollViewer's own size
        // changing.
        scroll.PropertyChanged += (_, args) =>
        {
            if (args.Property == ScrollViewer.ViewportProperty)
            {
                Resize();
            }
        };
    }

    private void BrowseFileSource(CloudProjectFileSource source)
    {
        // The task is discarded and not routed through `RunAsync`, unlike the download below.
        _ = BrowseProjectSourceAsync(source);
    }

    private void StartProjectFileDownload(CloudProjectFileSnapshot snapshot, CloudProjectFile file)
    {
        _ = RunAsync(() => DownloadProjectFileAsync(snapshot, file));
    }

    private void CancelFileDownload()
    {
        // Does nothing when no download is in progress.
        _projectDownload?.Cancel();
    }

    private Task OpenSelectedProjectWeb()
    {
        var project = Selected();
        BrowserSignIn.OpenBrowser(_settings.WebUrl.TrimEnd('/') + "/app/projects/" + project.PublicId.ToString());
        return Task.CompletedTask;
    }

    private bool IsCurrentProjectFileBrowse(int version, ProjectClient client, CloudProject project, System.Threading.CancellationTokenSource cancellation)
    {
        // A browse result is current only if all four hold: the version is unchanged, the client
        // is the same instance, the same project is still selected, and the browse was not
        // cancelled. Otherwise the result can be dropped.
        return version == _projectFileBrowseVersion
            && ReferenceEquals(_client, client)
            && (_projects.SelectedItem as CloudProject)?.PublicId == project.PublicId
            && !cancellation.IsCancellationRequested;
    }
}
