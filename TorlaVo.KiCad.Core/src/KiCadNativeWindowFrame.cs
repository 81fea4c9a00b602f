/*
 * Immutable records that snapshot a native window's monitor and its geometry, placement and state.
 */
using System.Buffers.Binary;
using System.Text.Json;
using System.Collections.Concurrent;
using TorlaVo.KiCad.CompanionEvents.V1;

namespace TorlaVo.KiCad.Core;

/// <summary>
/// Pairs a monitor's work area with its DPI.
/// </summary>
internal sealed record WindowMonitor(WindowPixelRect WorkArea, int Dpi);

/// <summary>
/// Keeps outer and visible bounds separately, alongside frame insets, size limits, placement and
/// minimized/maximized flags.
/// </summary>
internal sealed record NativeWindowState(
    NativeWindowIdentity Identity,
    WindowPixelRect OuterBounds,
    WindowPixelRect VisibleBounds,
    WindowFrameInsets Insets,
    WindowSizeLimits Limits,
    NativeWindowPlacement Placement,
    bool IsMinimized,
    bool IsMaximized,
    int Dpi);
