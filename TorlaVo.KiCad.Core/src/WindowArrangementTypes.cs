namespace TorlaVo.KiCad.Core;

/// <summary>
/// A rectangle in physical screen pixels; Right and Bottom are exclusive edges and throw when
/// they do not fit in an int.
/// </summary>
public readonly record struct WindowPixelRect(int X, int Y, int Width, int Height)
{
    public int Right => checked(X + Width);
    public int Bottom => checked(Y + Height);
}

/// <summary>
/// Minimum and maximum window size in pixels; int.MaxValue means unbounded.
/// </summary>
public sealed record WindowSizeLimits(int MinimumWidth, int MinimumHeight, int MaximumWidth, int MaximumHeight);

/// <summary>
/// Distance in pixels between a window's outer bounds and its visible frame.
/// </summary>
public sealed record WindowFrameInsets(int Left, int Top, int Right, int Bottom);

/// <summary>
/// Which side of the monitor Companion takes; the editor takes the other.
/// </summary>
public enum CompanionWindowSide
{
    Left,
    Right
}

/// <summary>
/// A native window as it was found: the handle, the owning process and that process's start
/// time, so a reused handle or a restarted process never compares equal.
/// </summary>
public sealed record NativeWindowIdentity(nint Handle, int ProcessId, long ProcessStartTicks);

/// <summary>
/// A top-level KiCad editor window offered for arrangement.
/// </summary>
public sealed record KicadEditorWindow(NativeWindowIdentity Identity, EditorKind Kind, string Title)
{
    public override string ToString() => Title;
}

/// <summary>
/// The bounds computed for Companion and the editor when both share a monitor.
/// </summary>
public sealed record CompanionWindowLayout(WindowPixelRect CompanionBounds, WindowPixelRect EditorBounds);

/// <summary>
/// A performed arrangement: the editor, the side Companion took and the bounds both windows were
/// given, which later follow and restore calls compare against.
/// </summary>
public sealed record CompanionWindowArrangement(
    Guid Id,
    KicadEditorWindow Editor,
    CompanionWindowSide Side,
    WindowPixelRect CompanionBounds,
    WindowPixelRect EditorBounds);

/// <summary>
/// The native RECT layout (left, top, right, bottom).
/// </summary>
internal struct NativeRect
{
    public int Left;
    public int Top;
    public int Right;
    public int Bottom;
}

/// <summary>
/// Places Companion beside a KiCad editor window, keeps the editor following Companion's resizes
/// and restores both windows.
/// </summary>
public partial interface ICompanionWindowArrangementService
{
    bool IsSupported { get; }
    Task<IReadOnlyList<KicadEditorWindow>> GetEditorsAsync(CancellationToken cancellationToken = default);
    Task<CompanionWindowArrangement> ArrangeAsync(nint companionHandle, KicadEditorWindow editor,
        CompanionWindowSide side, CancellationToken cancellationToken = default);
    Task<CompanionWindowArrangement> AlignEditorAsync(nint companionHandle, KicadEditorWindow editor,
        CompanionWindowSide? preferredSide = null, CancellationToken cancellationToken = default);
    Task<CompanionWindowFollowResult> FollowAsync(CompanionWindowArrangement arrangement,
        CancellationToken cancellationToken = default);
    Task RestoreAsync(CompanionWindowArrangement arrangement, CancellationToken cancellationToken = default);
}
