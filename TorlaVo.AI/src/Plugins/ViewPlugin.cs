/*
 * Exposes editor view controls to the model as kernel functions, each of which awaits a callback
 * handed in by the host and returns a short status string for the model to read. The screenshot
 * function awaits the capture callback, writes the returned bytes to a uniquely named .png file in
 * the system temp folder, raises ScreenshotCaptured with the same bytes for the chat, and reports
 * the size and path. Fit, zoom and pan keep no state of their own; their effect is whatever the
 * host callbacks do.
 */
using System.ComponentModel;
using Microsoft.SemanticKernel;
using TorlaVo.Core;

namespace TorlaVo.AI.Plugins;

/// <summary>
/// AI plugin for view control — screenshots and viewport management.
/// </summary>
public sealed class ViewPlugin
{
    /// <summary>
    /// Host-supplied callbacks; none is null-checked in the constructor, so each is invoked
    /// directly when its function runs.
    /// </summary>
    private readonly Func<Task<byte[]>> _screenshotProvider;
    private readonly Func<Task> _fitToViewProvider;
    private readonly Func<Task> _zoomInProvider;
    private readonly Func<Task> _zoomOutProvider;
    private readonly Func<double, double, Task> _panProvider;

    public ViewPlugin(
        Func<Task<byte[]>> screenshotProvider,
        Func<Task> fitToViewProvider,
        Func<Task> zoomInProvider,
        Func<Task> zoomOutProvider,
        Func<double, double, Task> panProvider)
    {
        _screenshotProvider = screenshotProvider;
        _fitToViewProvider = fitToViewProvider;
        _zoomInProvider = zoomInProvider;
        _zoomOutProvider = zoomOutProvider;
        _panProvider = panProvider;
    }

    /// <summary>
    /// Fired when a screenshot is captured — allows the chat UI to display it.
    /// </summary>
    public event Action<byte[]>? ScreenshotCaptured;

    /// <summary>
    /// The returnMode argument is never read, so every successful call saves a file and returns its
    /// path.
    /// </summary>
    [KernelFunction("screenshot")]
    [Description("Takes a screenshot of the current editor view and saves it to a temporary file. Use this to see what the user sees. The screenshot is also shown to the user in the chat.")]
    public async Task<string> ScreenshotAsync(
        [Description("Return mode: 'file' saves to disk and returns path (default: file)")] string returnMode = "file")
    {
        var pngBytes = await _screenshotProvider();
        // A null or empty capture is reported as text rather than thrown, and in that case no file
        // is written and no event is raised.
        if (pngBytes == null || pngBytes.Length == 0)
        {
            return "No editor view is currently active to capture.";
        }

        // Save to temp file
        string tempPath = Path.Combine(Path.GetTempPath(), $"torlavo-screenshot-{Guid.NewGuid():N}.png");
        // The "N" GUID format gives 32 hex digits with no dashes, so repeated captures get
        // distinct names; the file is not deleted here.
        await File.WriteAllBytesAsync(tempPath, pngBytes);

        // Also fire event for chat UI display
        ScreenshotCaptured?.Invoke(pngBytes);

        // Integer division truncates the size, so 1500 bytes reports 1KB and anything under 1024
        // bytes reports 0KB.
        return $"Screenshot captured ({pngBytes.Length / 1024}KB). Saved to: {tempPath}";
    }

    [KernelFunction("fit_to_view")]
    [Description("Resets the view to show the entire board or schematic.")]
    public async Task<string> FitToViewAsync()
    {
        await _fitToViewProvider();
        return "View reset to fit entire design.";
    }

    [KernelFunction("zoom_in")]
    [Description("Zooms in by one step (1.2x magnification).")]
    public async Task<string> ZoomInAsync()
    {
        await _zoomInProvider();
        return "Zoomed in.";
    }

    [KernelFunction("zoom_out")]
    [Description("Zooms out by one step (1/1.2x magnification).")]
    public async Task<string> ZoomOutAsync()
    {
        await _zoomOutProvider();
        return "Zoomed out.";
    }

    [KernelFunction("pan")]
    [Description("Pans the view by a screen-pixel delta.")]
    public async Task<string> PanAsync(
        [Description("Horizontal delta in screen pixels (positive = right)")] double dx,
        [Description("Vertical delta in screen pixels (positive = down)")] double dy)
    {
        // The deltas go to the callback unchanged, with no clamping or scaling.
        await _panProvider(dx, dy);
        return $"Panned by ({dx}, {dy}) pixels.";
    }
}
