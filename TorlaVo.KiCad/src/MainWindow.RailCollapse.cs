/*
 * Switches the window between a narrow icon rail and the full companion layout. The transition
 * guards against re-entry and waits for any running window-follow task, then stops following. When
 * collapsing it saves the expanded geometry, and when expanding it restores that geometry. The
 * window is then repositioned so that the edge nearer the companion side stays put, and clamped
 * inside the working area, with geometry settling after each native change. Following restarts
 * afterwards only if it was active and the selected arrangement still matches, and focus then
 * moves to the opposite toggle.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Markdig;
using Avalonia.Media;
using Avalonia;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Threading;
using System.Collections.Concurrent;
using LiveMarkdown.Avalonia;
using System.Runtime.CompilerServices;
using TorlaVo.KiCad.AI;
using TorlaVo.KiCad.Core;
using TorlaVo.KiCad.Engineering;
using TorlaVo.Core.Diagnostics;
using TorlaVo.Core.Persistence;
using TorlaVo.Core.Services;
using TorlaVo.KiCad.Http;
using System.Text.Json;
using TextMateSharp.Grammars;

namespace TorlaVo.KiCad;

public sealed partial class MainWindow : Window
{
    private async Task SetRailCollapsedAsync(bool collapsed)
    {
        // Ignores the request if a transition is running, the state already matches, the window is
        // closing, or an arrangement is active without following.
        if (_railTransition || _railCollapsed == collapsed || _closeStarted
            || (_arrangingWindows && !_followingWindows))
            return;
        // Setting the flag before RefreshArrangementActions lets the arrangement actions reflect
        // the busy state; the finally block clears it again.
        _railTransition = true;
        RefreshArrangementActions();
        try
        {
            _resizeFollowTimer.Stop();
            _resizeFollowPending = false;
            // Waits at most 20 seconds for a pending follow task. On timeout the transition is
            // abandoned with a status message, and cancellation from closing is caught below.
            if (_resizeFollowCompletion is { } follower && !follower.IsCompleted)
            {
                try { await follower.WaitAsync(TimeSpan.FromSeconds(20), _closing.Token); }
                catch (TimeoutException)
                {
                    _status.Text = "Window resizing is still finishing. Wait before collapsing or expanding Companion.";
                    return;
                }
            }
            // Taken before following is stopped, so whether following restarts depends on the
            // state at entry.
            var keepFollowing = _resizeLinked && SelectedArrangementMatches();
            if (!await StopAndDrainWindowFollowingAsync()) return;
            _changingNativeArrangement = true;
            var originalState = WindowState;
            var workingArea = _companionWorkingArea();
            // Leaves maximized or other non-normal states first, so the sizes captured below are
            // normal-state sizes.
            if (collapsed && WindowState != WindowState.Normal)
            {
                WindowState = WindowState.Normal;
                await SettleRailGeometryAsync();
            }
            var previousSize = FrameSize ?? Bounds.Size;
            var previousPosition = Position;
            var previousScaling = RenderScaling;
            var preferCompanionBarRight = _preferredWindowSide == CompanionWindowSide.Right;
            // The saved expanded position is reused only when not following, the working area is
            // unchanged, and the rail still has exactly the position, size and scaling recorded
            // when it collapsed.
            var restoreExpandedPosition = !collapsed && !keepFollowing
                && _expandedGeometry is { } expandedFrame
                && expandedFrame.WorkArea == workingArea
                && _collapsedGeometry == new CollapsedWindowGeometry(previousPosition, previousSize, previousScaling);
            // Picks the side from the window centre in pixels. For example, X 1500 with width 400
            // at scaling 1 gives a centre of 1700, which is past the midpoint 960 of a 0–1920
            // area, so the right side is kept.
            if (!keepFollowing && workingArea is { } sideArea)
                preferCompanionBarRight = previousPosition.X + previousSize.Width * previousScaling / 2
                    >= sideArea.X + sideArea.Width / 2d;
            if (collapsed)
            {
                _expandedGeometry = new ExpandedWindowGeometry(
                    Bounds.Width,
                    Bounds.Height,
                    MinWidth,
                    MaxWidth,
                    WindowDecorations,
                    CanResize,
                    originalState,
                    previousPosition,
                    workingArea);
                // Cleared so that a fresh collapsed geometry is recorded once the rail is placed.
                _collapsedGeometry = null;
                _railCollapsed = true;
                _companion.SetRailCollapsed(true, true);
                _fullLayout.IsVisible = false;
                _iconRail.IsVisible = true;
                MinWidth = RailWidth;
                MaxWidth = RailWidth;
                WindowDecorations = WindowDecorations.BorderOnly;
                Width = RailWidth;
            }
            else if (_expandedGeometry is { } frame)
            {
                _railCollapsed = false;
                MaxWidth = frame.MaxWidth;
                MinWidth = frame.MinWidth;
                WindowDecorations = frame.Decorations;
                CanResize = frame.CanResize;
                // Converts the working-area pixels to DIPs; for example, 1920 pixels at scaling
                // 1.5 limits the width to 1280.
                var screenWidthLimit = keepFollowing
                    ? double.PositiveInfinity
                    : workingArea is { } area
                        ? area.Width / RenderScaling
                        : double.PositiveInfinity;
                Width = Math.Max(frame.MinWidth, Math.Min(frame.Width, screenWidthLimit));
                _iconRail.IsVisible = false;
                _fullLayout.IsVisible = true;
                _companion.SetRailCollapsed(false, CurrentPage == CompanionPage.Tasks);
            }
            await SettleRailGeometryAsync();
            var displayedSize = FrameSize ?? Bounds.Size;
            // Keeps the previous outer height by taking off the decoration height (frame minus
            // client), which changes when decorations switch to BorderOnly.
            Height = Math.Max(MinHeight, previousSize.Height - Math.Max(0, displayedSize.Height - Bounds.Height));
            // Keeps the right edge fixed. For example, going from 400 to 48 DIPs at scaling 1
            // moves X right by 352.
            var anchoredX = preferCompanionBarRight
                ? previousPosition.X + (int)Math.Round(
                    (previousSize.Width - displayedSize.Width) * previousScaling)
                : previousPosition.X;
            Position = restoreExpandedPosition
                ? _expandedGeometry!.Position
                : collapsed && !keepFollowing
                    ? previousPosition
                    : new PixelPoint(anchoredX, previousPosition.Y);
            await SettleRailGeometryAsync();
            if (!keepFollowing && workingArea is { } followArea)
            {
                var clampedSize = FrameSize ?? Bounds.Size;
                // Math.Max keeps the limit at or above the area origin when the window is wider
                // than the area.
                var maxX = Math.Max(
                    followArea.X,
                    followArea.Right - (int)Math.Ceiling(clampedSize.Width * RenderScaling));
                var maxY = Math.Max(
                    followArea.Y,
                    followArea.Bottom - (int)Math.Ceiling(clampedSize.Height * RenderScaling));
                Position = collapsed
                    ? CollapsedRailPosition(
                        previousPosition,
                        previousSize.Width * previousScaling,
                        clampedSize,
                        RenderScaling,
                        followArea)
                    : new PixelPoint(
                        Math.Clamp(Position.X, followArea.X, maxX),
                        Math.Clamp(Position.Y, followArea.Y, maxY));
                await SettleRailGeometryAsync();
                // Recomputed after settling, because the frame size can change once the window has
                // moved.
                if (collapsed)
                {
                    Position = CollapsedRailPosition(
                        previousPosition,
                        previousSize.Width * previousScaling,
                        FrameSize ?? Bounds.Size,
                        RenderScaling,
                        followArea);
                    await SettleRailGeometryAsync();
                }
            }
            // Recorded so that a later expand can tell whether the rail was moved meanwhile.
            if (collapsed && !keepFollowing)
                _collapsedGeometry = new CollapsedWindowGeometry(Position, FrameSize ?? Bounds.Size, RenderScaling);
            // Reapplying a saved maximized or other non-normal state rules out restarting
            // following.
            if (!collapsed && _expandedGeometry is { State: not WindowState.Normal } savedGeometry)
            {
                WindowState = savedGeometry.State;
                keepFollowing = false;
            }
            _changingNativeArrangement = false;
            if (keepFollowing && !_closeStarted && SelectedArrangementMatches())
            {
                SetWindowResizeLinked(true);
                // Stored so that a later transition waits for this task before it changes
                // geometry.
                _resizeFollowCompletion = FollowWindowResizeAsync();
                await _resizeFollowCompletion;
            }
        }
        catch (OperationCanceledException) when (_closing.IsCancellationRequested) { }
        finally
        {
            // Runs on every exit path, including early returns and cancellation.
            _changingNativeArrangement = false;
            _railTransition = false;
            RefreshArrangementActions();
        }

        // Focus moves only if the requested state was actually reached.
        if (!_closeStarted && _railCollapsed == collapsed)
            (collapsed ? _expandCompanion : _collapseCompanion)?.Focus();
    }
}
