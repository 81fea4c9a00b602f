/*
 * Places this process's own window beside a chosen editor window on one monitor, keeps the editor
 * following when that window is resized, and later puts both windows back. The public async
 * methods check platform support, and all but GetEditorsAsync then wait on a one-permit semaphore
 * and run the native work on the thread pool inside a physical-coordinate scope from the platform.
 * Each successful arrange or align stores an ArrangementState under a new Guid, holding the window
 * states from before the first arrangement and the monitor snapshot. Follow and Restore look that
 * entry up and refuse to act if either window is no longer within 2 pixels of the stored bounds.
 * Mutating steps record what they moved, so a failure rolls back only the windows that still sit
 * where they were put.
 */
using System.Runtime.CompilerServices;

namespace TorlaVo.KiCad.Core;

public sealed partial class CompanionWindowArrangementService : ICompanionWindowArrangementService
{
    /// <summary>
    /// Every capture, move, restore and monitor query goes through this abstraction; the internal
    /// constructor lets another implementation be supplied.
    /// </summary>
    private readonly IWindowArrangementPlatform _platform;
    /// <summary>
    /// One permit serializes Arrange, AlignEditor, Follow and Restore, so the plain dictionary
    /// below and the window moves never interleave; GetEditorsAsync does not take it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Keyed by arrangement Id; a successful arrange or align first removes every entry whose
    /// companion has the same handle, so normally one entry per companion remains.
    /// </summary>
    private readonly Dictionary<Guid, ArrangementState> _arrangements = [];

    public CompanionWindowArrangementService()
        : this(new WindowsWindowArrangementPlatform())
    {
    }

    internal CompanionWindowArrangementService(IWindowArrangementPlatform platform) => _platform = platform;

    public bool IsSupported => _platform.IsSupported;

    /// <summary>
    /// Runs on the thread pool without the gate; the coordinate scope is disposed when the lambda
    /// returns the enumerated editors.
    /// </summary>
    public Task<IReadOnlyList<KicadEditorWindow>> GetEditorsAsync(CancellationToken cancellationToken = default) =>
        Task.Run(() =>
        {
            RequireSupported();
            using var coordinates = _platform.EnterPhysicalCoordinates();
            return _platform.GetEditors(cancellationToken);
        }, cancellationToken);

    /// <summary>
    /// Moves and resizes both windows into the layout for the given side; Enum.IsDefined rejects
    /// integer values cast to the enum.
    /// </summary>
    public async Task<CompanionWindowArrangement> ArrangeAsync(nint companionHandle, KicadEditorWindow editor,
        CompanionWindowSide side, CancellationToken cancellationToken = default)
    {
        RequireSupported();
        if (editor is null || !Enum.IsDefined(side))
            throw new PluginException("Choose an editor and arrangement side.");

        // If cancellation fires while waiting, the wait throws before the try, so Release is only
        // called for a permit actually taken.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await Task.Run(() => Arrange(companionHandle, editor, side, cancellationToken), cancellationToken)
                .ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Moves only the editor next to the companion's current bounds; a null preferredSide leaves
    /// the choice of side to the layout calculator.
    /// </summary>
    public async Task<CompanionWindowArrangement> AlignEditorAsync(nint companionHandle, KicadEditorWindow editor,
        CompanionWindowSide? preferredSide = null, CancellationToken cancellationToken = default)
    {
        RequireSupported();
        // && binds tighter than ||, so this throws for a null editor, or for a supplied side that
        // is not a defined value.
        if (editor is null || preferredSide is { } value && !Enum.IsDefined(value))
            throw new PluginException("Choose an editor and a valid arrangement side.");

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await Task.Run(() => AlignEditor(companionHandle, editor, preferredSide, cancellationToken),
                cancellationToken).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    private CompanionWindowArrangement AlignEditor(nint companionHandle, KicadEditorWindow editor,
        CompanionWindowSide? preferredSide, CancellationToken cancellationToken)
    {
        NativeWindowState companion;
        NativeWindowState target;
        // All captures, moves and the checks below run in one physical-coordinate scope so bounds
        // from different calls are comparable.
        using (_platform.EnterPhysicalCoordinates())
        {
            RequireEditor(editor);
            companion = _platform.Capture(companionHandle);
            target = _platform.Capture(editor.Identity.Handle);
            // The companion must belong to the running process and must not be the editor itself.
            if (companion.Identity.ProcessId != Environment.ProcessId || companionHandle == editor.Identity.Handle)
                throw new PluginException("The Companion window handle is unavailable or belongs to a different process.");
            RequireIdentity(target, editor.Identity);
            // The companion's current bounds are the anchor for placement, so it is not normalized
            // here and must already be a normal window.
            if (companion.IsMinimized || companion.IsMaximized)
                throw new PluginException("Restore Companion to a normal window before aligning an editor beside it.");

            // Unlike Arrange, the monitor is taken from the companion, since the editor is brought
            // to the companion.
            var monitor = _platform.GetMonitor(companionHandle);
            var originalCompanion = companion;
            var originalTarget = target;
            // When the same pair is still on the same monitor and both windows are still at the
            // stored bounds, the states from before the first arrangement are carried over, so
            // Restore returns to that placement rather than to an intermediate arranged one.
            var existing = _arrangements.Values.LastOrDefault(state => state.Companion.Identity == companion.Identity &&
                state.Target.Identity == target.Identity);
            if (existing is not null && existing.Monitor == monitor &&
                Matches(companion, existing.Result.CompanionBounds) && Matches(target, existing.Result.EditorBounds))
            {
                originalCompanion = existing.Companion;
                originalTarget = existing.Target;
            }

            // Each entry pairs the state to restore with the bounds the window should have while
            // it is still untouched since this call changed it.
            var changed = new List<(NativeWindowState State, WindowPixelRect? RestoreBounds)>();
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The recorded bounds are those after normalizing, so a rollback reverts the state
                // change only if nothing moved the window since.
                if (target.IsMinimized || target.IsMaximized)
                {
                    _platform.MakeNormal(target.Identity, cancellationToken);
                    target = _platform.Capture(target.Identity.Handle);
                    changed.Add((originalTarget, target.VisibleBounds));
                }

                RequireEditor(editor);
                RequireIdentity(target, editor.Identity);
                // The editor minimum is raised to a 640×480 DIP floor at the monitor's DPI before
                // the calculator picks side and rectangle.
                var placement = CompanionWindowLayoutCalculator.CalculateAlongside(monitor.WorkArea,
                    companion.VisibleBounds, Floor(target.Limits, target.Dpi, monitor.Dpi, 640, 480), preferredSide);
                var side = placement.Side;
                var editorBounds = placement.EditorRect;

                // Re-captures both windows to detect a move between the first capture and the
                // editor move; either case aborts before anything is moved.
                var currentCompanion = _platform.Capture(companionHandle);
                RequireIdentity(currentCompanion, companion.Identity);
                if (!Matches(currentCompanion, companion.VisibleBounds) || _platform.GetMonitor(companionHandle) != monitor)
                    throw new PluginException("Companion changed placement while the editor was being aligned. Try selecting the editor again.");
                var currentTarget = _platform.Capture(target.Identity.Handle);
                RequireIdentity(currentTarget, target.Identity);
                if (!Matches(currentTarget, target.VisibleBounds))
                    throw new PluginException("The selected editor moved while alignment was being prepared. Select it again to retry.");

                cancellationToken.ThrowIfCancellationRequested();
                Move(target, editorBounds, changed, cancellationToken);
                // Both windows are brought forward only after the move, so a failed move never
                // raises them.
                _platform.RaisePair(companion.Identity, target.Identity, cancellationToken);
                RequireEditor(editor);

                var finalCompanion = _platform.Capture(companionHandle);
                var finalTarget = _platform.Capture(target.Identity.Handle);
                RequireIdentity(finalCompanion, companion.Identity);
                RequireIdentity(finalTarget, target.Identity);
                // Besides bounds, both windows must report the monitor's DPI and still be on the
                // same monitor; an editor left on a monitor with another scale fails here and is
                // rolled back.
                if (!Matches(finalCompanion, companion.VisibleBounds) || !Matches(finalTarget, editorBounds) ||
                    finalCompanion.Dpi != monitor.Dpi || finalTarget.Dpi != monitor.Dpi ||
                    _platform.GetMonitor(companionHandle) != monitor || _platform.GetMonitor(target.Identity.Handle) != monitor)
                    throw new PluginException("A window changed placement during alignment. The selected editor was restored where safe.");

                cancellationToken.ThrowIfCancellationRequested();
                // The companion bounds stored are the ones it already had, as this path never
                // moves it.
                var result = new CompanionWindowArrangement(Guid.NewGuid(), editor, side, companion.VisibleBounds, editorBounds);
                // Keys are copied with ToArray before removal, because removing from a Dictionary
                // while enumerating it throws.
                foreach (var key in _arrangements.Where(pair => pair.Value.Companion.Identity.Handle == companionHandle).Select(pair => pair.Key).ToArray())
                    _arrangements.Remove(key);
                _arrangements[result.Id] = new ArrangementState(result, originalCompanion, originalTarget, monitor);
                return result;
            }
            catch
            {
                // Runs for every failure, including cancellation, then rethrows the original
                // exception.
                RollBack(changed);
                throw;
            }
        }
    }

    /// <summary>
    /// Normalizes and moves both windows, placing them on the editor's monitor.
    /// </summary>
    private CompanionWindowArrangement Arrange(nint companionHandle, KicadEditorWindow editor, CompanionWindowSide side,
        CancellationToken cancellationToken)
    {
        NativeWindowState companion;
        NativeWindowState target;
        using (_platform.EnterPhysicalCoordinates())
        {
            RequireEditor(editor);
            companion = _platform.Capture(companionHandle);
            target = _platform.Capture(editor.Identity.Handle);
            if (companion.Identity.ProcessId != Environment.ProcessId || companionHandle == editor.Identity.Handle)
                throw new PluginException("The Companion window handle is unavailable or belongs to a different process.");
            RequireIdentity(target, editor.Identity);

            // The layout uses the editor's monitor, so the companion is brought to the editor.
            var monitor = _platform.GetMonitor(target.Identity.Handle);
            var originalCompanion = companion;
            var originalTarget = target;
            var existing = _arrangements.Values.LastOrDefault(state => state.Companion.Identity == companion.Identity &&
                state.Target.Identity == target.Identity);
            if (existing is not null && existing.Monitor == monitor &&
                Matches(companion, existing.Result.CompanionBounds) && Matches(target, existing.Result.EditorBounds))
            {
                originalCompanion = existing.Companion;
                originalTarget = existing.Target;
            }

            var changed = new List<(NativeWindowState State, WindowPixelRect? RestoreBounds)>();
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (companion.IsMinimized || companion.IsMaximized)
                {
                    _platform.MakeNormal(companion.Identity, cancellationToken);
                    companion = _platform.Capture(companionHandle);
                    // The restore state is the original (possibly minimized or maximized) state;
                    // the expected bounds are those after normalizing.
                    changed.Add((originalCompanion, companion.VisibleBounds));
                }

                if (target.IsMinimized || target.IsMaximized)
                {
                    _platform.MakeNormal(target.Identity, cancellationToken);
                    target = _platform.Capture(target.Identity.Handle);
                    changed.Add((originalTarget, target.VisibleBounds));
                }

                RequireEditor(editor);
                // Confirms normalizing did not swap either window for another with a different
                // identity.
                RequireIdentity(companion, originalCompanion.Identity);
                RequireIdentity(target, originalTarget.Identity);

                // The companion gets a 560×600 DIP minimum and the editor 640×480, each raised
                // further if the window's own scaled minimum is larger.
                var companionLimits = Floor(companion.Limits, companion.Dpi, monitor.Dpi, 560, 600);
                var editorLimits = Floor(target.Limits, target.Dpi, monitor.Dpi, 640, 480);
                var layout = CompanionWindowLayoutCalculator.Calculate(monitor.WorkArea, companionLimits, editorLimits, side);

                cancellationToken.ThrowIfCancellationRequested();
                // The editor is recorded and moved before the companion, so RollBack, walking in
                // reverse, undoes the companion first.
                Move(target, layout.EditorBounds, changed, cancellationToken);
                Move(companion, layout.CompanionBounds, changed, cancellationToken);
                _platform.RaisePair(companion.Identity, target.Identity, cancellationToken);

                RequireEditor(editor);
                var companionAfter = _platform.Capture(companionHandle);
                var targetAfter = _platform.Capture(target.Identity.Handle);
                // Only bounds within 2 pixels are checked here; there is no DPI or monitor check
                // as in AlignEditor.
                if (!Matches(companionAfter, layout.CompanionBounds) || !Matches(targetAfter, layout.EditorBounds))
                    throw new PluginException("A window did not accept the requested placement. Its previous placement was restored where safe.");

                cancellationToken.ThrowIfCancellationRequested();
                var result = new CompanionWindowArrangement(Guid.NewGuid(), editor, side,
                    layout.CompanionBounds, layout.EditorBounds);
                foreach (var key in _arrangements.Where(pair => pair.Value.Companion.Identity.Handle == companionHandle).Select(pair => pair.Key).ToArray())
                    _arrangements.Remove(key);
                _arrangements[result.Id] = new ArrangementState(result, originalCompanion, originalTarget, monitor);
                return result;
            }
            catch
            {
                RollBack(changed);
                throw;
            }
        }
    }

    /// <summary>
    /// Undoes recorded changes newest first, for example the companion move before the editor move.
    /// Restore gets CancellationToken.None so the cancellation that caused the rollback cannot stop
    /// it. Each window is handled on its own, and exceptions other than OutOfMemoryException are
    /// swallowed so one failure does not skip the rest.
    /// </summary>
    private void RollBack(List<(NativeWindowState State, WindowPixelRect? RestoreBounds)> changed)
    {
        // LINQ Reverse yields a reversed sequence and leaves the list itself unchanged.
        foreach (var item in changed.AsEnumerable().Reverse())
        {
            try
            {
                // A window that has closed may make the capture throw; that entry is then skipped
                // by the catch below.
                var current = _platform.Capture(item.State.Identity.Handle);
                // Only undo exactly the placement Companion changed. A later user or application move is left intact.
                if (current.Identity == item.State.Identity && item.RestoreBounds is { } expected && Matches(current, expected))
                    _platform.Restore(item.State, CancellationToken.None);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
            }
        }
    }

    /// <summary>
    /// Verifies identity just before moving, and records the change before calling Move, so a move
    /// that throws after partly applying is still rolled back when the window reached the target
    /// bounds.
    /// </summary>
    private void Move(NativeWindowState current, WindowPixelRect bounds,
        List<(NativeWindowState State, WindowPixelRect? RestoreBounds)> changed, CancellationToken cancellationToken)
    {
        var verified = _platform.Capture(current.Identity.Handle);
        RequireIdentity(verified, current.Identity);
        changed.Add((current, bounds));
        _platform.Move(current.Identity, bounds, cancellationToken);
    }

    public async Task<CompanionWindowFollowResult> FollowAsync(CompanionWindowArrangement arrangement,
        CancellationToken cancellationToken = default)
    {
        RequireSupported();
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { return await Task.Run(() => Follow(arrangement, cancellationToken), cancellationToken).ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Called after the companion changes; moves the editor to stay alongside it. Verification
    /// failures do not throw: they detach the arrangement and return a reason, while cancellation
    /// is rethrown.
    /// </summary>
    private CompanionWindowFollowResult Follow(CompanionWindowArrangement arrangement, CancellationToken cancellationToken)
    {
        using var coordinates = _platform.EnterPhysicalCoordinates();
        // Record equality means only the latest arrangement value is accepted; after an update the
        // caller must pass the returned value. Entries already half-restored by RestoreAsync are
        // also refused. These cases return without removing the entry.
        if (arrangement is null || !_arrangements.TryGetValue(arrangement.Id, out var state) ||
            state.Result != arrangement || state.TargetRestored)
            return new CompanionWindowFollowResult(null, false,
                "Linked resizing stopped because this arrangement is no longer current.");

        // Both stay null until just before the move, so the catch knows whether there is an editor
        // move to undo.
        NativeWindowState? movedTarget = null;
        WindowPixelRect? movedTo = null;
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Title changes are tolerated here, unlike the arrange and align paths.
            RequireEditor(arrangement.Editor, false);
            var companion = _platform.Capture(state.Companion.Identity.Handle);
            var target = _platform.Capture(state.Target.Identity.Handle);
            RequireIdentity(companion, state.Companion.Identity);
            RequireIdentity(target, state.Target.Identity);
            if (companion.IsMinimized || companion.IsMaximized || !Matches(target, arrangement.EditorBounds))
                throw new PluginException("Linked resizing stopped because a window changed state or the editor was moved independently.");
            if (_platform.GetMonitor(companion.Identity.Handle) != state.Monitor ||
                _platform.GetMonitor(target.Identity.Handle) != state.Monitor ||
                companion.Dpi != state.Monitor.Dpi || target.Dpi != state.Monitor.Dpi)
                throw new PluginException("Linked resizing stopped because the monitor, work area or display scale changed.");
            // The companion is within 2 pixels of the stored bounds: nothing to do, and the same
            // arrangement is returned with the moved flag false.
            if (Near(companion.VisibleBounds, arrangement.CompanionBounds))
                return new CompanionWindowFollowResult(arrangement, false);
            // Size unchanged within 2 pixels but position not, e.g. dragged 100 pixels right at
            // the same width: this counts as a move, not a resize, and detaches.
            if (Math.Abs((long)companion.VisibleBounds.Width - arrangement.CompanionBounds.Width) <= 2 &&
                Math.Abs((long)companion.VisibleBounds.Height - arrangement.CompanionBounds.Height) <= 2)
                throw new PluginException("Linked resizing stopped because Companion was moved without being resized.");

            var limits = companion.Limits;
            // Limits are the companion's own, compared unscaled against its own pixel size.
            if (companion.VisibleBounds.Width < limits.MinimumWidth || companion.VisibleBounds.Height < limits.MinimumHeight ||
                companion.VisibleBounds.Width > limits.MaximumWidth || companion.VisibleBounds.Height > limits.MaximumHeight)
                throw new PluginException("Linked resizing stopped because Companion exceeded its window size limits.");

            // The new editor rectangle is computed from the companion's new bounds and the
            // editor's previous bounds, with the 640×480 DIP floor.
            var editorBounds = CompanionWindowLayoutCalculator.CalculateFollow(state.Monitor.WorkArea,
                companion.VisibleBounds, arrangement.EditorBounds, Floor(target.Limits, target.Dpi, state.Monitor.Dpi, 640, 480), arrangement.Side);
            cancellationToken.ThrowIfCancellationRequested();
            RequireEditor(arrangement.Editor, false);
            // Last check that the editor is still at the stored bounds immediately before it is
            // moved.
            var verifiedTarget = _platform.Capture(target.Identity.Handle);
            RequireIdentity(verifiedTarget, target.Identity);
            if (!Matches(verifiedTarget, arrangement.EditorBounds))
                throw new PluginException("Linked resizing stopped because the editor moved before the resize could begin.");

            movedTarget = target;
            movedTo = editorBounds;
            _platform.Move(target.Identity, editorBounds, cancellationToken);
            var companionAfter = _platform.Capture(companion.Identity.Handle);
            var targetAfter = _platform.Capture(target.Identity.Handle);
            RequireIdentity(companionAfter, companion.Identity);
            RequireIdentity(targetAfter, target.Identity);
            RequireEditor(arrangement.Editor, false);
            if (companionAfter.IsMinimized || companionAfter.IsMaximized || !Matches(targetAfter, editorBounds) ||
                _platform.GetMonitor(companion.Identity.Handle) != state.Monitor || _platform.GetMonitor(target.Identity.Handle) != state.Monitor)
                throw new PluginException("Linked resizing stopped because a window changed again during the resize.");

            cancellationToken.ThrowIfCancellationRequested();
            // The stored entry keeps its original states and monitor; only the arranged bounds
            // advance, so Restore still returns to the pre-arrangement placement.
            var updated = arrangement with { CompanionBounds = companion.VisibleBounds, EditorBounds = editorBounds };
            _arrangements[arrangement.Id] = state with { Result = updated };
            return new CompanionWindowFollowResult(updated, true);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // The editor is moved back to its pre-move bounds only if it still sits where this
            // call put it.
            if (movedTarget is not null && movedTo is { } expectedBounds)
            {
                try
                {
                    var current = _platform.Capture(movedTarget.Identity.Handle);
                    if (current.Identity == movedTarget.Identity && Matches(current, expectedBounds))
                        _platform.Move(movedTarget.Identity, movedTarget.VisibleBounds, CancellationToken.None);
                }
                catch (Exception rollbackEx) when (rollbackEx is not OutOfMemoryException)
                {
                }
            }

            // Cancellation propagates after the undo and leaves the arrangement stored, so a later
            // Follow can still use it.
            if (ex is OperationCanceledException) throw;
            // Any other failure removes the arrangement; PluginException messages are passed
            // through, other exceptions get a generic reason.
            return Detach(arrangement, ex is PluginException ? ex.Message :
                "Linked resizing stopped because the selected windows could not be verified.");
        }
    }

    /// <summary>
    /// Removes the entry if given and returns a result with no arrangement, so the caller stops
    /// following.
    /// </summary>
    private CompanionWindowFollowResult Detach(CompanionWindowArrangement? arrangement, string reason)
    {
        if (arrangement is not null) _arrangements.Remove(arrangement.Id);
        return new CompanionWindowFollowResult(null, false, reason);
    }

    /// <summary>
    /// Restores the editor first, then the companion. The TargetRestored flag is saved between the
    /// two, so a retry after a companion failure skips the editor and checks it against its
    /// original state instead.
    /// </summary>
    public async Task RestoreAsync(CompanionWindowArrangement arrangement, CancellationToken cancellationToken = default)
    {
        RequireSupported();
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await Task.Run(() =>
            {
                using var coordinates = _platform.EnterPhysicalCoordinates();
                // Side, editor identity and kind are compared instead of record equality, so an
                // arrangement value from before later Follow updates can still be restored.
                if (arrangement is null || !_arrangements.TryGetValue(arrangement.Id, out var state) ||
                    state.Result.Side != arrangement.Side || state.Result.Editor.Identity != arrangement.Editor.Identity ||
                    state.Result.Editor.Kind != arrangement.Editor.Kind)
                    throw new PluginException("This arrangement can no longer be restored. Arrange the current windows again first.");
                // Uses the stored bounds, which reflect any Follow updates, not the bounds in the
                // caller's value.
                var result = state.Result;

                // Do not write geometry back if the user or another application changed either window.
                RequireEditor(state.Result.Editor, false);
                var currentCompanion = _platform.Capture(state.Companion.Identity.Handle);
                var currentEditor = _platform.Capture(state.Target.Identity.Handle);
                RequireIdentity(currentCompanion, state.Companion.Identity);
                RequireIdentity(currentEditor, state.Target.Identity);
                // Before the editor is restored it must be at the arranged bounds; after, it must
                // match its original minimized, maximized or normal state.
                if (!Matches(currentCompanion, result.CompanionBounds) ||
                    !(state.TargetRestored ? OriginalMatches(currentEditor, state.Target) : Matches(currentEditor, result.EditorBounds)))
                    throw new PluginException("A window was moved, resized or changed state after arrangement. Its current placement will not be overwritten.");

                cancellationToken.ThrowIfCancellationRequested();
                if (!state.TargetRestored)
                {
                    // The editor returns to the state saved before the first arrangement.
                    _platform.Restore(state.Target, cancellationToken);
                    state = state with { TargetRestored = true };
                    // Persisted at once, so if the companion check below throws the entry stays
                    // marked and Follow refuses it.
                    _arrangements[arrangement.Id] = state;
                }

                // The companion is checked again because restoring the editor takes time and the
                // user may have moved it meanwhile.
                var finalCompanion = _platform.Capture(state.Companion.Identity.Handle);
                RequireIdentity(finalCompanion, state.Companion.Identity);
                if (!Matches(finalCompanion, result.CompanionBounds))
                    throw new PluginException("KiCad was restored, but Companion changed placement during restoration and was left unchanged.");
                _platform.Restore(state.Companion, cancellationToken);
                // The entry is removed only after both windows have been restored.
                _arrangements.Remove(arrangement.Id);
            }, cancellationToken).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    private void RequireSupported()
    {
        if (!IsSupported)
            throw new PluginException("Arranging Companion beside KiCad is supported on Windows only.");
    }

    /// <summary>
    /// Asks the platform for the editor at the stored handle; none, or one with another identity,
    /// kind or, when required, title, aborts the operation.
    /// </summary>
    private void RequireEditor(KicadEditorWindow expected, bool requireTitle = true)
    {
        var current = _platform.GetEditor(expected.Identity.Handle);
        if (current is null || current.Identity != expected.Identity || current.Kind != expected.Kind ||
            requireTitle && current.Title != expected.Title)
            throw new PluginException("The selected KiCad editor changed, closed or has a modal dialog. Refresh the editor list and select it again.");
    }

    /// <summary>
    /// Comparing the whole identity, which includes the process id, catches a reused handle
    /// belonging to another process.
    /// </summary>
    private static void RequireIdentity(NativeWindowState state, NativeWindowIdentity expected)
    {
        if (state.Identity != expected)
            throw new PluginException("A selected window was replaced or its process restarted. Refresh and select it again.");
    }

    /// <summary>
    /// Minimized or maximized windows never match, whatever their reported bounds.
    /// </summary>
    internal static bool Matches(NativeWindowState state, WindowPixelRect expected) =>
        !state.IsMinimized && !state.IsMaximized && Near(state.VisibleBounds, expected);

    /// <summary>
    /// The state flags must agree; bounds are compared only when the original was a normal window.
    /// </summary>
    private static bool OriginalMatches(NativeWindowState current, NativeWindowState original) =>
        current.IsMinimized == original.IsMinimized && current.IsMaximized == original.IsMaximized &&
        (original.IsMinimized || original.IsMaximized || Near(current.VisibleBounds, original.VisibleBounds));

    /// <summary>
    /// Each of X, Y, width and height may differ by at most 2 pixels, e.g. X 102 against 100 passes
    /// and 103 fails; the long casts keep subtraction from overflowing int.
    /// </summary>
    internal static bool Near(WindowPixelRect actual, WindowPixelRect expected) =>
        Math.Abs((long)actual.X - expected.X) <= 2 && Math.Abs((long)actual.Y - expected.Y) <= 2 &&
        Math.Abs((long)actual.Width - expected.Width) <= 2 && Math.Abs((long)actual.Height - expected.Height) <= 2;

    /// <summary>
    /// Converts a window's limits from its own DPI to the monitor's and raises each minimum to at
    /// least the DIP floor that ScaleDip scales to the monitor's DPI.
    /// </summary>
    private static WindowSizeLimits Floor(WindowSizeLimits limits, int sourceDpi, int dpi, int width, int height) => limits with
    {
        MinimumWidth = Math.Max(Scale(limits.MinimumWidth, sourceDpi, dpi),
            CompanionWindowLayoutCalculator.ScaleDip(width, dpi)),
        MinimumHeight = Math.Max(Scale(limits.MinimumHeight, sourceDpi, dpi),
            CompanionWindowLayoutCalculator.ScaleDip(height, dpi)),
        MaximumWidth = Scale(limits.MaximumWidth, sourceDpi, dpi),
        MaximumHeight = Scale(limits.MaximumHeight, sourceDpi, dpi)
    };

    /// <summary>
    /// int.MaxValue means no limit and passes through unchanged; otherwise the value is scaled and
    /// rounded up, e.g. 333 from 96 to 120 DPI gives 416.25, so 417, and a result outside int range
    /// throws OverflowException.
    /// </summary>
    private static int Scale(int value, int sourceDpi, int targetDpi) =>
        value == int.MaxValue ? value : checked((int)Math.Ceiling(value * (double)targetDpi / sourceDpi));

    /// <summary>
    /// Companion and Target hold the states from before the first arrangement of the pair;
    /// TargetRestored is set once RestoreAsync has put the editor back.
    /// </summary>
    private sealed record ArrangementState(CompanionWindowArrangement Result, NativeWindowState Companion,
        NativeWindowState Target, WindowMonitor Monitor, bool TargetRestored = false);
}
