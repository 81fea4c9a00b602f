using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace TorlaVo.KiCad.Core;

/// <summary>
/// The Win32 side of window arrangement: finds KiCad's PCB and schematic editor windows, reads
/// their placement, visible frame, size limits and monitor, and moves, raises and restores them.
/// Supported on Windows only.
/// </summary>
internal sealed class WindowsWindowArrangementPlatform : IWindowArrangementPlatform
{
    private const int SwRestore = 9;
    private const int GwOwner = 4;
    private const int WmGetMinMaxInfo = 0x0024;
    private const int DwmwaExtendedFrameBounds = 9;
    private const uint MonitorDefaultToNearest = 2;
    private const uint SwpNoSize = 0x0001, SwpNoMove = 0x0002, SwpNoZOrder = 0x0004, SwpNoActivate = 0x0010;
    /// <summary>
    /// Win32 defines the per-monitor-aware-v2 DPI context handle as -4.
    /// </summary>
    private static readonly nint PerMonitorAwareV2 = -4;
    /// <summary>
    /// Process names without extension, compared case-insensitively against Process.ProcessName.
    /// </summary>
    private static readonly string[] EditorProcesses = ["kicad", "pcbnew", "eeschema"];

    public bool IsSupported => OperatingSystem.IsWindows();

    /// <summary>
    /// Switches only the calling thread to per-monitor v2 awareness, so rects, positions and DPI
    /// are in physical pixels. Disposing restores the earlier context, so dispose on the same
    /// thread.
    /// </summary>
    public IDisposable EnterPhysicalCoordinates() => new DpiScope(SetThreadDpiAwarenessContext(PerMonitorAwareV2));

    public IReadOnlyList<KicadEditorWindow> GetEditors(CancellationToken cancellationToken)
    {
        var handles = new List<nint>();
        // Handles are collected first and filtered afterwards. Process lookups then run outside
        // the callback, and cancellation is checked between windows.
        EnumWindows((handle, _) => { handles.Add(handle); return true; }, 0);
        var editors = new List<KicadEditorWindow>();
        foreach (var handle in handles)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (GetEditor(handle) is { } editor) editors.Add(editor);
        }
        return editors;
    }

    /// <summary>
    /// A visible, enabled, unowned top-level window of a KiCad process whose title names the PCB or
    /// schematic editor; null for anything else, including an editor showing a modal dialog.
    /// </summary>
    public KicadEditorWindow GetEditor(nint handle)
    {
        // A disabled top-level window is an editor blocked by a modal dialog. An owned window is a
        // dialog or tool window, not an editor frame.
        if (!IsWindowVisible(handle) || !IsWindowEnabled(handle) || GetWindow(handle, GwOwner) != 0) return null!;
        var identity = Identity(handle);
        string name;
        // The process may exit between enumeration and lookup. That window is then skipped.
        try { using var process = Process.GetProcessById(identity.ProcessId); name = process.ProcessName; }
        catch (ArgumentException) { return null!; }
        if (!EditorProcesses.Contains(name, StringComparer.OrdinalIgnoreCase)) return null!;
        // Titles longer than 511 characters are cut. Only substring matching follows, so that is
        // enough.
        var title = new StringBuilder(512);
        GetWindowText(handle, title, title.Capacity);
        var text = title.ToString();
        // Case-sensitive ordinal match on the title text.
        EditorKind? kind = text.Contains("PCB Editor", StringComparison.Ordinal) ? EditorKind.Pcb
            : text.Contains("Schematic Editor", StringComparison.Ordinal) ? EditorKind.Schematic : null;
        return kind is { } value ? new KicadEditorWindow(identity, value, text) : null!;
    }

    public NativeWindowState Capture(nint handle)
    {
        if (!GetWindowRect(handle, out var outer)) throw Unavailable();
        // The DWM extended frame bounds leave out the invisible resize border. If that call fails,
        // the visible bounds fall back to the outer rect and all insets become 0.
        if (DwmGetWindowAttribute(handle, DwmwaExtendedFrameBounds, out var visible, Marshal.SizeOf<NativeRect>()) != 0) visible = outer;
        var placement = new NativeWindowPlacement { Length = (uint)Marshal.SizeOf<NativeWindowPlacement>() };
        if (!GetWindowPlacement(handle, ref placement)) throw Unavailable();
        // MaxTrackSize starts at int.MaxValue, so a window that does not answer counts as
        // unlimited. An unanswered MinTrackSize stays 0 and is raised to 1 below.
        var limits = new MinMaxInfo { MaxTrackSize = new NativePoint { X = int.MaxValue, Y = int.MaxValue } };
        // Flag 2 aborts if the window is hung, and the wait is capped at 1000 ms, so a frozen
        // editor cannot block capture.
        SendMessageTimeout(handle, WmGetMinMaxInfo, 0, ref limits, 2, 1000, out _);
        return new NativeWindowState(
            Identity(handle),
            Rect(outer),
            Rect(visible),
            new WindowFrameInsets(visible.Left - outer.Left, visible.Top - outer.Top, outer.Right - visible.Right, outer.Bottom - visible.Bottom),
            new WindowSizeLimits(Math.Max(1, limits.MinTrackSize.X), Math.Max(1, limits.MinTrackSize.Y),
                Math.Max(1, limits.MaxTrackSize.X), Math.Max(1, limits.MaxTrackSize.Y)),
            placement,
            IsIconic(handle),
            IsZoomed(handle),
            (int)GetDpiForWindow(handle));
    }

    public WindowMonitor GetMonitor(nint handle)
    {
        var monitor = MonitorFromWindow(handle, MonitorDefaultToNearest);
        var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
        // DPI type 0 asks for the effective DPI. Any failed step means the monitor cannot be read.
        if (monitor == 0 || !GetMonitorInfo(monitor, ref info) || GetDpiForMonitor(monitor, 0, out var dpi, out _) != 0) throw Unavailable();
        return new WindowMonitor(Rect(info.Work), (int)dpi);
    }

    public void MakeNormal(NativeWindowIdentity identity, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Require(identity);
        ShowWindow(identity.Handle, SwRestore);
    }

    /// <summary>
    /// The visible bounds are widened by the window's invisible frame to get the outer bounds
    /// SetWindowPos expects.
    /// </summary>
    public void Move(NativeWindowIdentity identity, WindowPixelRect visibleBounds, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Re-captures right before moving, so the insets match the current frame and DPI.
        var state = Capture(identity.Handle);
        // A changed process id or start time means the handle now belongs to another window.
        if (state.Identity != identity) throw Unavailable();
        var insets = state.Insets;
        // Example: visible X 0, width 960 with insets 7/7 gives SetWindowPos X -7 and width 974.
        if (!SetWindowPos(identity.Handle, 0, visibleBounds.X - insets.Left, visibleBounds.Y - insets.Top,
                visibleBounds.Width + insets.Left + insets.Right, visibleBounds.Height + insets.Top + insets.Bottom,
                SwpNoZOrder | SwpNoActivate))
            throw Unavailable();
    }

    public void RaisePair(NativeWindowIdentity companion, NativeWindowIdentity editor, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Require(editor);
        Require(companion);
        // The editor is raised first without activation. The companion then goes above it and is
        // activated, so both come forward with the companion on top. The return values are not
        // checked.
        SetWindowPos(editor.Handle, 0, 0, 0, 0, 0, SwpNoMove | SwpNoSize | SwpNoActivate);
        SetWindowPos(companion.Handle, 0, 0, 0, 0, 0, SwpNoMove | SwpNoSize);
        SetForegroundWindow(companion.Handle);
    }

    public void Restore(NativeWindowState state, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Require(state.Identity);
        var placement = state.Placement;
        // Puts back the saved placement, including the normal, minimized or maximized state.
        if (!SetWindowPlacement(state.Identity.Handle, ref placement)) throw Unavailable();
    }

    private static void Require(NativeWindowIdentity identity)
    {
        // Identity covers handle, process id and process start time, so a reused handle or
        // restarted process does not match.
        if (Identity(identity.Handle) != identity) throw Unavailable();
    }

    private static NativeWindowIdentity Identity(nint handle)
    {
        GetWindowThreadProcessId(handle, out var processId);
        long started = 0;
        // The start time stays 0 when the process cannot be read, for example when it has exited
        // or access is denied.
        try { using var process = Process.GetProcessById((int)processId); started = process.StartTime.ToUniversalTime().Ticks; }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception) { }
        return new NativeWindowIdentity(handle, (int)processId, started);
    }

    private static WindowPixelRect Rect(NativeRect rect) => new(rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top);

    private static PluginException Unavailable() =>
        new("A selected window closed or could not be read. Refresh the editor list and select it again.");

    private sealed class DpiScope(nint previous) : IDisposable
    {
        /// <summary>
        /// 0 means setting the context failed, so there is nothing to restore.
        /// </summary>
        public void Dispose() { if (previous != 0) SetThreadDpiAwarenessContext(previous); }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MinMaxInfo
    {
        public NativePoint Reserved;
        public NativePoint MaxSize;
        public NativePoint MaxPosition;
        public NativePoint MinTrackSize;
        public NativePoint MaxTrackSize;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MonitorInfo
    {
        public int Size;
        public NativeRect Monitor;
        public NativeRect Work;
        public uint Flags;
    }

    private delegate bool EnumWindowsProc(nint handle, nint parameter);

    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc callback, nint parameter);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint handle);
    [DllImport("user32.dll")] private static extern bool IsWindowEnabled(nint handle);
    [DllImport("user32.dll")] private static extern bool IsIconic(nint handle);
    [DllImport("user32.dll")] private static extern bool IsZoomed(nint handle);
    [DllImport("user32.dll")] private static extern nint GetWindow(nint handle, int command);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint handle, out uint processId);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(nint handle, StringBuilder text, int length);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(nint handle, out NativeRect rect);
    [DllImport("user32.dll")] private static extern bool GetWindowPlacement(nint handle, ref NativeWindowPlacement placement);
    [DllImport("user32.dll")] private static extern bool SetWindowPlacement(nint handle, ref NativeWindowPlacement placement);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(nint handle, nint insertAfter, int x, int y, int width, int height, uint flags);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint handle, int command);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint handle);
    [DllImport("user32.dll")] private static extern uint GetDpiForWindow(nint handle);
    [DllImport("user32.dll")] private static extern nint SetThreadDpiAwarenessContext(nint context);
    [DllImport("user32.dll")] private static extern nint MonitorFromWindow(nint handle, uint flags);
    [DllImport("user32.dll")] private static extern bool GetMonitorInfo(nint monitor, ref MonitorInfo info);
    [DllImport("user32.dll")] private static extern nint SendMessageTimeout(nint handle, int message, nint wParam, ref MinMaxInfo lParam, uint flags, uint timeout, out nint result);
    [DllImport("shcore.dll")] private static extern int GetDpiForMonitor(nint monitor, int type, out uint dpiX, out uint dpiY);
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(nint handle, int attribute, out NativeRect value, int size);
}
