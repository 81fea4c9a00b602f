/*
 * Builds the toolbar that lets the user pick a KiCad editor window, dock Companion beside it, keep
 * the pair aligned while Companion moves or resizes, and restore the earlier layout. Every native
 * operation goes through RunWindowArrangementAsync, which runs only one at a time behind
 * _arrangingWindows and publishes a completion task that other operations and shutdown can wait
 * on. Two counters mark results as stale: _editorSelectionVersion moves when the chosen editor
 * changes, and _resizeFollowGeneration moves whenever following stops. When the pair is linked,
 * Companion geometry changes set a pending flag and restart a timer, and its tick runs
 * FollowWindowResizeAsync to move the editor to match. RefreshArrangementActions recomputes which
 * controls are enabled after each change to this shared state.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using TorlaVo.KiCad.Core;

namespace TorlaVo.KiCad;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Besides laying out the selector and buttons, this attaches the handlers that drive
    /// following: the timer tick and Companion's size, position and window-state changes.
    /// </summary>
    private Control BuildWindowArrangementToolbar()
    {
        var toolbar = new Grid
        {
            Name = "WindowArrangementToolbar",
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto,Auto,Auto"),
            ColumnSpacing = 4,
            Height = 34,
            IsVisible = _windowArrangement.IsSupported
        };
        // Caps the selector so that long window titles cannot push the buttons off the toolbar.
        toolbar.ColumnDefinitions[0].MaxWidth = 520;
        AutomationProperties.SetName(_editorWindows, "KiCad window for arrangement");
        ToolTip.SetTip(_editorWindows, EditorWindowSelectionHint);
        // The closed box shows only the title, trimmed to one line; the null check covers an empty
        // selection.
        _editorWindows.SelectionBoxItemTemplate = new FuncDataTemplate<KicadEditorWindow>((editor, _) =>
            new TextBlock
            {
                Text = editor?.Title,
                FontSize = 12,
                MaxLines = 1,
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.NoWrap,
                VerticalAlignment = VerticalAlignment.Center
            });
        // Dropdown rows show the title over a smaller line giving the kind and process id; a null
        // item yields an empty panel.
        _editorWindows.ItemTemplate = new FuncDataTemplate<KicadEditorWindow>((editor, _) =>
        {
            var row = new StackPanel { Spacing = 1 };
            if (editor is null)
            {
                return row;
            }
            row.Children.Add(new TextBlock
            {
                Text = editor.Title,
                FontSize = 12,
                MaxLines = 1,
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.NoWrap
            });
            // Any kind other than Schematic is labelled PCB, so a schematic editor in process 4120
            // reads "Schematic - PID 4120".
            row.Children.Add(new TextBlock
            {
                Text = (editor.Kind == EditorKind.Schematic ? "Schematic" : "PCB") + " - PID " +
                       editor.Identity.ProcessId,
                FontSize = 10,
                Opacity = 0.7
            });
            var description = EditorWindowDescription(editor);
            ToolTip.SetTip(row, description);
            AutomationProperties.SetName(row, description);
            return row;
        });
        _editorWindows.SelectionChanged += async (_, _) =>
        {
            // RefreshEditorWindowsAsync sets this flag while it repopulates the list, so replacing
            // the items never triggers an alignment.
            if (_refreshingEditorSelection)
            {
                return;
            }
            var editor = _editorWindows.SelectedItem as KicadEditorWindow;
            RefreshEditorWindowDescription();
            // A refresh can hand back a new object for the same window; an unchanged identity only
            // updates the tooltip.
            if (editor?.Identity == _selectedEditorIdentity)
            {
                return;
            }
            _selectedEditorIdentity = editor?.Identity;
            // Clearing the choice stops later refreshes from selecting the first editor on their
            // own.
            _requiresExplicitEditorSelection = editor is null;
            // Bumping the version makes any operation that captured the old value drop its result
            // through CurrentEditorSelection or IsStale.
            var version = ++_editorSelectionVersion;
            _selectionArrangementCancellation?.Cancel();
            // Captured before stopping so the check below can tell a follow pass, which is being
            // cancelled here, apart from a real arrangement that must not be interrupted.
            var followingWindows = _followingWindows;
            StopWindowResizeFollowing();
            RefreshArrangementActions();
            // Alignment proceeds only for a real selection while the window is open, and, if
            // something is running, only when it is a follow pass.
            if (editor is null || _closeStarted || (_arrangingWindows && !followingWindows))
            {
                return;
            }
            // AlignSelectedEditorAsync first waits for the cancelled follow pass to drain before
            // moving any window.
            await AlignSelectedEditorAsync(editor, version);
        };
        toolbar.Children.Add(_editorWindows);

        _refreshEditorWindows = ArrangementButton("Refresh KiCad windows", "RefreshKicadWindows",
            UiIcon.Refresh,
            () => RefreshEditorWindowsAsync());
        _dockLeft = ArrangementButton("Dock Companion left", "DockCompanionLeft", UiIcon.DockLeft,
            () => ArrangeWindowsAsync(CompanionWindowSide.Left));
        _dockRight = ArrangementButton("Dock Companion right", "DockCompanionRight", UiIcon.DockRight,
            () => ArrangeWindowsAsync(CompanionWindowSide.Right));
        _restoreArrangement = ArrangementButton("Restore window arrangement", "RestoreWindowArrangement",
            UiIcon.RestoreWindow,
            () => RestoreWindowArrangementAsync());
        // A toggle is used rather than ArrangementButton because it must show whether the pair is
        // linked.
        _linkWindowResizing = new ToggleButton
        {
            Name = "LinkWindowResizing",
            Content = UiIcons.Icon(UiIcon.Link, size: 18),
            Width = 34,
            Height = 34,
            MinWidth = 34,
            MinHeight = 34,
            Padding = new Thickness(6),
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center
        };
        AutomationProperties.SetName(_linkWindowResizing, "Keep windows aligned");
        _linkWindowResizing.IsCheckedChanged += async (_, _) =>
        {
            // SetWindowResizeLinked raises this flag while it sets IsChecked, so programmatic
            // changes do not run this handler.
            if (_updatingResizeLink)
            {
                return;
            }
            // Relinking is allowed only when turning on, after an earlier arrangement that belongs
            // to the selected editor, and while no other operation runs.
            if (_linkWindowResizing.IsChecked == true &&
                _canRelinkWindows &&
                SelectedArrangementMatches() &&
                !_arrangingWindows)
            {
                // The link stays off, and the toggle unchecked, until FollowAsync confirms the
                // pair; the follow pass with relinking true sets it back on when it succeeds.
                SetWindowResizeLinked(false);
                // Blocks a second relink from a repeated click while this one is pending.
                _canRelinkWindows = false;
                _resizeFollowCompletion = FollowWindowResizeAsync(relinking: true);
                await _resizeFollowCompletion;
            }
            else
            {
                // Turning off, or a turn-on that is not allowed, stops following and unchecks the
                // toggle; relinking is kept available only if the pair was linked and no follow
                // pass was queued or running.
                StopWindowResizeFollowing(allowRelink: _resizeLinked && !_resizeFollowPending && !_followingWindows);
            }
        };
        foreach (var button in new Control[]
                 {
                     _refreshEditorWindows, _dockLeft, _dockRight, _linkWindowResizing,
                     _restoreArrangement
                 })
        {
            // Children.Count is already 1 for the selector, so the buttons land in columns 1 to 5
            // in array order.
            Grid.SetColumn(button, toolbar.Children.Count);
            toolbar.Children.Add(button);
        }
        _arrangementToolbar = toolbar;
        _resizeFollowTimer.Tick += async (_, _) =>
        {
            // Stopping first makes the timer fire once per quiet period, as a debounce.
            _resizeFollowTimer.Stop();
            if (!_resizeLinked || _closeStarted || _railTransition || !_resizeFollowPending)
            {
                return;
            }
            if (_arrangingWindows)
            {
                // The pending flag stays set, and RunWindowArrangementAsync restarts the timer in
                // its finally block once the running operation ends.
                return;
            }
            // Cleared before the pass so geometry changes made during it set the flag again and
            // schedule another pass.
            _resizeFollowPending = false;
            _resizeFollowCompletion = FollowWindowResizeAsync();
            await _resizeFollowCompletion;
        };
        SizeChanged += (_, _) =>
        {
            WindowArrangementGeometryChanged();
        };
        PositionChanged += (_, _) =>
        {
            WindowArrangementGeometryChanged();
        };
        PropertyChanged += (_, change) =>
        {
            // A maximize, minimize or restore by the user breaks the link, while state changes
            // made by an arrangement itself are ignored.
            if (change.Property == WindowStateProperty && !_changingNativeArrangement)
            {
                StopWindowResizeFollowing();
            }
        };
        // Sets the initial enabled state before anything is selected.
        RefreshArrangementActions();
        return toolbar;
    }

    /// <summary>
    /// Click awaits the action; failures inside arrangement operations are caught and reported by
    /// RunWindowArrangementAsync.
    /// </summary>
    private Button ArrangementButton(string label, string name, UiIcon icon, Func<Task> action)
    {
        var button = UiIcons.Button(label, icon);
        button.Name = name;
        button.Width = button.Height = 34;
        button.Padding = new Thickness(6);
        button.Click += async (_, _) => await action();
        return button;
    }

    private async Task RefreshEditorWindowsAsync()
    {
        if (_railTransition)
        {
            return;
        }
        // If the selection changes while the window list is being fetched, the version check below
        // discards the fetched list.
        var version = _editorSelectionVersion;
        await RunWindowArrangementAsync(async () =>
        {
            // The previous identity lets the same window stay selected across the new list
            // objects.
            var previous = (_editorWindows.SelectedItem as KicadEditorWindow)?.Identity;
            var editors = await _windowArrangement.GetEditorsAsync(_closing.Token);
            _closing.Token.ThrowIfCancellationRequested();
            if (version != _editorSelectionVersion)
            {
                return;
            }
            _refreshingEditorSelection = true;
            try
            {
                _editorWindows.ItemsSource = editors;
                // With no earlier choice the first editor is picked unless the user cleared the
                // selection; otherwise the matching identity is chosen, or none if that window is
                // gone.
                _editorWindows.SelectedItem = previous is null
                    ? !_requiresExplicitEditorSelection && editors.Count > 0 ? editors[0] : null
                    : editors.FirstOrDefault(editor => editor.Identity == previous);
            }
            finally
            {
                _refreshingEditorSelection = false;
            }
            _selectedEditorIdentity = (_editorWindows.SelectedItem as KicadEditorWindow)?.Identity;
            if (previous != _selectedEditorIdentity)
            {
                // A changed identity, such as a selected window that has closed, invalidates
                // operations tied to the old selection.
                _editorSelectionVersion++;
            }
            if (previous is not null && _selectedEditorIdentity is null)
            {
                // Once the chosen window disappears, later refreshes wait for the user to pick
                // again.
                _requiresExplicitEditorSelection = true;
            }
            // Following stops if the remembered arrangement no longer belongs to the selected
            // editor.
            if (!SelectedArrangementMatches())
            {
                StopWindowResizeFollowing();
            }
            _editorWindows.PlaceholderText = editors.Count == 0
                ? "No KiCad editor windows found"
                : "Choose a KiCad editor window";
            RefreshEditorWindowDescription();
            if (editors.Count == 0)
            {
                _status.Text = NoEditorWindowsHint;
            }
        }, selectionVersion: version);
    }

    private static string EditorWindowDescription(KicadEditorWindow editor) =>
        editor.Title + Environment.NewLine +
        (editor.Kind == EditorKind.Schematic ? "Schematic" : "PCB") +
        " - PID " + editor.Identity.ProcessId;

    private void RefreshEditorWindowDescription()
    {
        // A selected editor shows its details plus the hint; with nothing selected an empty list
        // shows the no-windows hint.
        var description = _editorWindows.SelectedItem is KicadEditorWindow editor
            ? EditorWindowDescription(editor) + Environment.NewLine + EditorWindowSelectionHint
            : _editorWindows.ItemCount == 0 ? NoEditorWindowsHint : EditorWindowSelectionHint;
        ToolTip.SetTip(_editorWindows, description);
        AutomationProperties.SetHelpText(_editorWindows, description);
    }

    private async Task ArrangeWindowsAsync(CompanionWindowSide side)
    {
        if (_railTransition)
        {
            return;
        }
        // Docking needs both a selected editor and a nonzero Companion window handle.
        if (_editorWindows.SelectedItem is not KicadEditorWindow editor ||
            _companionWindowHandle() == 0)
        {
            return;
        }
        // Draining awaits, so the selection is checked again afterwards and the call stops if it
        // changed.
        if (!await StopAndDrainWindowFollowingAsync() ||
            (_editorWindows.SelectedItem as KicadEditorWindow)?.Identity != editor.Identity)
        {
            return;
        }
        var version = _editorSelectionVersion;
        // Linked to _closing so that either closing the window or a new selection, which cancels
        // the stored source, stops the call.
        using var cancellation =
            CancellationTokenSource.CreateLinkedTokenSource(_closing.Token);
        _selectionArrangementCancellation = cancellation;
        try
        {
            await RunWindowArrangementAsync(async () =>
            {
                CompanionWindowArrangement arrangement;
                // While set, geometry and window-state handlers ignore the moves made by the
                // arrangement itself.
                _changingNativeArrangement = true;
                try
                {
                    arrangement = await _windowArrangement.ArrangeAsync(
                        _companionWindowHandle(), editor, side, cancellation.Token);
                }
                finally
                {
                    _changingNativeArrangement = false;
                }
                // A result that arrives after the selection changed or the call was cancelled is
                // dropped unpublished.
                if (!CurrentEditorSelection(editor, version) || cancellation.IsCancellationRequested)
                {
                    return;
                }
                PublishWindowArrangement(arrangement);
                _status.Text = "Companion arranged on the " + (side == CompanionWindowSide.Left ? "left" : "right") +
                               ". The connected editing session is unchanged.";
            }, clearStaleSelection: true, selectionVersion: version);
        }
        finally
        {
            // A newer operation may already have replaced the field, so it is cleared only when it
            // still holds this source.
            if (ReferenceEquals(_selectionArrangementCancellation, cancellation))
            {
                _selectionArrangementCancellation = null;
            }
        }
    }

    /// <summary>
    /// Runs after a selection change and reuses _preferredWindowSide, the side of the last
    /// published arrangement.
    /// </summary>
    private async Task AlignSelectedEditorAsync(KicadEditorWindow editor, long version)
    {
        if (_railTransition)
        {
            return;
        }
        if (_companionWindowHandle() == 0 || !await StopAndDrainWindowFollowingAsync() ||
            !CurrentEditorSelection(editor, version))
        {
            return;
        }
        using var cancellation =
            CancellationTokenSource.CreateLinkedTokenSource(_closing.Token);
        _selectionArrangementCancellation = cancellation;
        try
        {
            await RunWindowArrangementAsync(async () =>
            {
                CompanionWindowArrangement arrangement;
                _changingNativeArrangement = true;
                try
                {
                    arrangement = await _windowArrangement.AlignEditorAsync(
                        _companionWindowHandle(), editor, _preferredWindowSide, cancellation.Token);
                }
                finally
                {
                    _changingNativeArrangement = false;
                }
                if (!CurrentEditorSelection(editor, version) || cancellation.IsCancellationRequested)
                {
                    return;
                }
                PublishWindowArrangement(arrangement);
                _status.Text = "Selected KiCad editor aligned alongside Companion. The connected editing session is unchanged.";
            }, selectionVersion: version);
        }
        finally
        {
            if (ReferenceEquals(_selectionArrangementCancellation, cancellation))
            {
                _selectionArrangementCancellation = null;
            }
        }
    }

    /// <summary>
    /// True only while open, with the version unchanged and the same editor identity still
    /// selected.
    /// </summary>
    private bool CurrentEditorSelection(KicadEditorWindow editor, long version) =>
        !_closeStarted && version == _editorSelectionVersion &&
        (_editorWindows.SelectedItem as KicadEditorWindow)?.Identity == editor.Identity;

    /// <summary>
    /// Remembers the arrangement for restore and following, keeps its side for later alignments,
    /// and links the pair.
    /// </summary>
    private void PublishWindowArrangement(CompanionWindowArrangement arrangement)
    {
        _lastArrangement = arrangement;
        _preferredWindowSide = arrangement.Side;
        _canRelinkWindows = true;
        SetWindowResizeLinked(true);
    }

    private async Task RestoreWindowArrangementAsync()
    {
        if (_railTransition)
        {
            return;
        }
        // The match is checked both before and after draining because a follow pass finishing
        // during the wait can change or clear _lastArrangement.
        if (!SelectedArrangementMatches() || !await StopAndDrainWindowFollowingAsync() ||
            _lastArrangement is not { } arrangement || !SelectedArrangementMatches())
        {
            return;
        }
        var version = _editorSelectionVersion;
        using var cancellation =
            CancellationTokenSource.CreateLinkedTokenSource(_closing.Token);
        _selectionArrangementCancellation = cancellation;
        try
        {
            await RunWindowArrangementAsync(async () =>
            {
                _changingNativeArrangement = true;
                try
                {
                    await _windowArrangement.RestoreAsync(arrangement, cancellation.Token);
                }
                finally
                {
                    _changingNativeArrangement = false;
                }
                if (!CurrentEditorSelection(arrangement.Editor, version) || cancellation.IsCancellationRequested)
                {
                    return;
                }
                // Clearing it disables restore and relinking until the pair is docked again.
                _lastArrangement = null;
                _status.Text = "Original window arrangement restored.";
            }, selectionVersion: version);
        }
        finally
        {
            if (ReferenceEquals(_selectionArrangementCancellation, cancellation))
            {
                _selectionArrangementCancellation = null;
            }
        }
    }

    /// <summary>
    /// Runs one native operation at a time; while another runs or the window is closing, the call
    /// returns without running the action.
    /// </summary>
    private async Task RunWindowArrangementAsync(
        Func<Task> action,
        bool clearStaleSelection = false,
        long? followGeneration = null,
        long? selectionVersion = null)
    {
        if (_arrangingWindows || _closeStarted || !_windowArrangement.IsSupported)
        {
            return;
        }
        // Continuations run asynchronously so code awaiting _arrangementCompletion does not resume
        // inside this finally block.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _arrangementCompletion = completion.Task;
        _arrangingWindows = true;
        // Marks follow passes so the selector stays usable and a selection change may interrupt
        // them.
        _followingWindows = followGeneration is not null;
        RefreshArrangementActions();
        try
        {
            await action();
        }
        catch (OperationCanceledException) when (_closing.IsCancellationRequested || IsStale())
        {
        }
        catch (PluginException exception)
        {
            // A failure from an operation already superseded is not reported, so it cannot
            // overwrite newer state.
            if (IsStale())
            {
                return;
            }
            StopWindowResizeFollowing();
            if (clearStaleSelection)
            {
                _editorWindows.SelectedItem = null;
            }
            // Plugin errors show their own message instead of the generic text used below.
            _status.Text = exception.Message;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            if (IsStale())
            {
                return;
            }
            StopWindowResizeFollowing();
            if (clearStaleSelection)
            {
                _editorWindows.SelectedItem = null;
            }
            _status.Text = "Window arrangement failed. Refresh the KiCad window list and try again.";
        }
        finally
        {
            _arrangingWindows = false;
            _followingWindows = false;
            RefreshArrangementActions();
            // Signalled after the flags are cleared, so waiters see an idle state.
            completion.TrySetResult();
            // Geometry changes queued during the operation get a follow pass now that the gate is
            // free.
            if (_resizeLinked && _resizeFollowPending && !_closeStarted && !_railTransition)
            {
                RestartResizeFollowTimer();
            }
        }

        // For example, a follow pass captured at generation 3 is stale once
        // StopWindowResizeFollowing has moved the counter to 4.
        bool IsStale() =>
            (followGeneration is { } generation && generation != _resizeFollowGeneration) ||
            (selectionVersion is { } version && version != _editorSelectionVersion);
    }

    /// <summary>
    /// True only when an arrangement exists and its editor is the one currently selected.
    /// </summary>
    private bool SelectedArrangementMatches() => _lastArrangement is not null &&
        (_editorWindows.SelectedItem as KicadEditorWindow)?.Identity == _lastArrangement.Editor.Identity;

    private void SetWindowResizeLinked(bool linked)
    {
        _resizeLinked = linked;
        _updatingResizeLink = true;
        try
        {
            // Null until the toolbar is built, which makes the field update safe to call earlier.
            if (_linkWindowResizing is not null)
            {
                _linkWindowResizing.IsChecked = linked;
            }
        }
        finally
        {
            _updatingResizeLink = false;
        }
        RefreshArrangementActions();
    }

    /// <summary>
    /// Bumping the generation marks any running follow pass stale, and cancelling its token ends
    /// its native call.
    /// </summary>
    private void StopWindowResizeFollowing(bool allowRelink = false)
    {
        _resizeFollowGeneration++;
        _resizeFollowTimer.Stop();
        _resizeFollowPending = false;
        _resizeFollowCancellation?.Cancel();
        // Relinking stays possible only when the caller permits it and the remembered arrangement
        // still matches the selection.
        _canRelinkWindows = allowRelink && SelectedArrangementMatches();
        SetWindowResizeLinked(false);
    }

    /// <summary>
    /// Returns false if the running follow pass outlasts 20 seconds, the window is closing, or
    /// another arrangement is still running.
    /// </summary>
    private async Task<bool> StopAndDrainWindowFollowingAsync()
    {
        StopWindowResizeFollowing();
        var completion = _resizeFollowCompletion;
        if (completion is not null && !completion.IsCompleted)
        {
            try
            {
                await completion.WaitAsync(TimeSpan.FromSeconds(20));
            }
            catch (TimeoutException)
            {
                _status.Text = "Window resize cleanup is still finishing. Wait before arranging again.";
                return false;
            }
        }
        return !_closeStarted && !_arrangingWindows;
    }

    private void WindowArrangementGeometryChanged()
    {
        if (_changingNativeArrangement || _railTransition || _closeStarted)
        {
            return;
        }
        // Moving Companion while unlinked also clears any chance to relink, so the pair must be
        // docked again.
        if (!_resizeLinked)
        {
            StopWindowResizeFollowing();
            return;
        }
        _resizeFollowPending = true;
        RestartResizeFollowTimer();
    }

    /// <summary>
    /// Restarting on each change pushes the tick back, so a drag produces one follow pass after it
    /// stops.
    /// </summary>
    private void RestartResizeFollowTimer()
    {
        _resizeFollowTimer.Stop();
        _resizeFollowTimer.Start();
    }

    private async Task FollowWindowResizeAsync(bool relinking = false)
    {
        // relinking bypasses the link check because the toggle handler turned the link off before
        // calling.
        if ((!_resizeLinked && !relinking) || !SelectedArrangementMatches() || _lastArrangement is not { } arrangement)
        {
            return;
        }
        // Captured so a stop that happens during FollowAsync makes this pass discard its result.
        var generation = _resizeFollowGeneration;
        using var cancellation =
            CancellationTokenSource.CreateLinkedTokenSource(_closing.Token);
        _resizeFollowCancellation = cancellation;
        try
        {
            await RunWindowArrangementAsync(async () =>
            {
                var result = await _windowArrangement.FollowAsync(arrangement, cancellation.Token);
                if (generation != _resizeFollowGeneration || cancellation.IsCancellationRequested ||
                (!_resizeLinked && !relinking))
                {
                    return;
                }
                // A detached result forgets the pair, so restore and relink are disabled and the
                // reason or a default hint is shown.
                if (!result.IsAttached)
                {
                    _lastArrangement = null;
                    StopWindowResizeFollowing();
                    _status.Text = result.DetachedReason ??
                        "Window resizing was unlinked. Dock Companion again to align the pair.";
                    return;
                }
                // The returned arrangement becomes the base for the next pass and for restore.
                _lastArrangement = result.Arrangement;
                _canRelinkWindows = true;
                if (relinking)
                {
                    SetWindowResizeLinked(true);
                }
            }, followGeneration: generation);
        }
        finally
        {
            if (ReferenceEquals(_resizeFollowCancellation, cancellation))
            {
                _resizeFollowCancellation = null;
            }
        }
    }

    /// <summary>
    /// Waits up to 20 seconds for the last arrangement to finish; on timeout it only traces a
    /// warning and returns.
    /// </summary>
    private async Task DrainWindowArrangementAsync()
    {
        var completion = _arrangementCompletion;
        if (completion is null)
        {
            return;
        }
        try
        {
            await completion.WaitAsync(TimeSpan.FromSeconds(20));
        }
        catch (TimeoutException)
        {
            System.Diagnostics.Trace.TraceWarning(
                "Window arrangement shutdown cleanup timed out.");
        }
    }

    private void RefreshArrangementActions()
    {
        RefreshRailActions();
        // Docking, refresh and restore need an idle, open window with no rail transition in
        // progress.
        var arrangementEnabled = _windowArrangement.IsSupported && !_arrangingWindows &&
                                 !_closeStarted && !_railTransition;
        // The selector stays enabled during follow-only passes so a new choice can interrupt them.
        _editorWindows.IsEnabled = _windowArrangement.IsSupported && !_closeStarted && !_railTransition &&
                                   (!_arrangingWindows || _followingWindows);
        if (_refreshEditorWindows is not null)
        {
            _refreshEditorWindows.IsEnabled = arrangementEnabled;
        }
        var editorSelected = arrangementEnabled && _editorWindows.SelectedItem is KicadEditorWindow &&
                             _companionWindowHandle() != 0;
        if (_dockLeft is not null)
        {
            _dockLeft.IsEnabled = editorSelected;
        }
        if (_dockRight is not null)
        {
            _dockRight.IsEnabled = editorSelected;
        }
        if (_linkWindowResizing is not null)
        {
            // The toggle is enabled while linked so it can be turned off, or when relinking the
            // selected editor's arrangement is possible.
            _linkWindowResizing.IsEnabled = _windowArrangement.IsSupported && !_closeStarted && !_railTransition &&
                                            (_resizeLinked || !_arrangingWindows && _canRelinkWindows &&
                                             SelectedArrangementMatches());
            ToolTip.SetTip(_linkWindowResizing, _resizeLinked
                ? "Keep windows aligned. Turn off to resize Companion independently."
                : _canRelinkWindows ? "Keep windows aligned."
                : "Dock Companion left or right to link window resizing.");
        }
        if (_restoreArrangement is not null)
        {
            _restoreArrangement.IsEnabled = arrangementEnabled && _lastArrangement is not null &&
                                            (SelectedArrangementMatches());
        }
    }
}
