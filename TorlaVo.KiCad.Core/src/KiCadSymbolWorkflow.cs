/*
 * Declares the selection target and library table kinds used in symbol work, along with the
 * internal window platform interface and two plain structs for native window geometry.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;

namespace TorlaVo.KiCad.Core;

public enum LibraryCadSelectionTarget
{
    Personal,
    Project,
}

public enum ProjectLibraryTableKind
{
    Symbols,
    Footprints,
}

/// <summary>
/// Capture returns the NativeWindowState that Restore takes back. EnterPhysicalCoordinates returns
/// an IDisposable, so callers wrap the calls that need it in a using block.
/// </summary>
internal interface IWindowArrangementPlatform
{
    bool IsSupported { get; }
    IDisposable EnterPhysicalCoordinates();
    IReadOnlyList<KicadEditorWindow> GetEditors(CancellationToken cancellationToken);
    KicadEditorWindow GetEditor(nint handle);
    NativeWindowState Capture(nint handle);
    WindowMonitor GetMonitor(nint handle);
    void MakeNormal(NativeWindowIdentity identity, CancellationToken cancellationToken);
    void Move(
        NativeWindowIdentity identity,
        WindowPixelRect visibleBounds,
        CancellationToken cancellationToken);
    void RaisePair(
        NativeWindowIdentity companion,
        NativeWindowIdentity editor,
        CancellationToken cancellationToken);
    void Restore(NativeWindowState state, CancellationToken cancellationToken);
}

internal struct NativePoint
{
    public int X;
    public int Y;
}

/// <summary>
/// Fields are laid out in declared order, which is a struct's default sequential layout, so
/// reordering them changes its memory layout.
/// </summary>
internal struct NativeWindowPlacement
{
    public uint Length;
    public uint Flags;
    public uint ShowCommand;
    public NativePoint MinPosition;
    public NativePoint MaxPosition;
    public NativeRect NormalPosition;
}
