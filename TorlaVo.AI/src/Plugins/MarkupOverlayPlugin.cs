/*
 * Exposes kernel functions that let a model place circles, rectangles, arrows and text labels on a
 * markup layer, converting millimetre inputs to integer units. Each drawing call picks its target
 * through GetActiveLayer, adds one AiMarkup, then fires the optional invalidate callback so the
 * view redraws. ClearMarkup empties both the board and schematic layers rather than only the
 * active one. Every call returns a short text summary for the model to read.
 */
using System.ComponentModel;
using System.Globalization;
using Microsoft.SemanticKernel;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Overlays;

namespace TorlaVo.AI.Plugins;

/// <summary>
/// An AI plugin that allows an LLM agent to interact with the AI markup overlay (AiMarkupLayer)
/// on the board/schematic canvas. The AI can draw circles, rectangles, arrows, and labels
/// to highlight areas of interest, annotate regions, or guide the user visually.
/// </summary>
public sealed class MarkupOverlayPlugin
{
    /// <summary>
    /// The providers are invoked on every call, so the target layer is decided at call time; a null
    /// result means that view is not available.
    /// </summary>
    private readonly Func<AiMarkupLayer?> _boardLayerProvider;
    private readonly Func<AiMarkupLayer?> _schematicLayerProvider;
    private readonly Action? _invalidateView;

    /// <summary>
    /// One millimetre is 1,000,000 units, so 2.5 mm becomes 2,500,000.
    /// </summary>
    private const double PcbIuPerMm = 1_000_000.0;

    public MarkupOverlayPlugin(
        Func<AiMarkupLayer?> boardLayerProvider,
        Func<AiMarkupLayer?> schematicLayerProvider,
        Action? invalidateView = null)
    {
        _boardLayerProvider = boardLayerProvider;
        _schematicLayerProvider = schematicLayerProvider;
        _invalidateView = invalidateView;
    }

    [KernelFunction("highlight_area")]
    [Description("Draws a circle highlight on the board/schematic to show a location. Coordinates in mm.")]
    public string HighlightArea(
        [Description("Center X in mm")] double xMm,
        [Description("Center Y in mm")] double yMm,
        [Description("Radius in mm (default 2.0)")] double radiusMm = 2.0,
        [Description("Color hex: #FF0000=red, #FFA500=orange, #00FF00=green, #0088FF=blue")] string color = "#FF0000",
        [Description("Optional label text")] string? label = null)
    {
        // Throws InvalidOperationException when neither provider returns a layer, before any
        // markup is added.
        var layer = GetActiveLayer();
        layer.Add(new AiMarkup
        {
            Type = AiMarkupType.Circle,
            Center = MmToIu(xMm, yMm),
            Radius = (long)(radiusMm * PcbIuPerMm),
            Color = ParseColor(color),
            Label = label,
            StrokeWidth = 150_000,
        });
        _invalidateView?.Invoke();

        // The label is quoted in the reply only when one was given.
        return label == null
            ? $"Highlighted area at ({xMm:F2}, {yMm:F2}) mm"
            : $"Highlighted area at ({xMm:F2}, {yMm:F2}) mm: \"{label}\"";
    }

    [KernelFunction("highlight_rect")]
    [Description("Draws a rectangle highlight. Specify opposite corners in mm.")]
    public string HighlightRect(
        [Description("Corner 1 X in mm")] double x1Mm,
        [Description("Corner 1 Y in mm")] double y1Mm,
        [Description("Corner 2 X in mm")] double x2Mm,
        [Description("Corner 2 Y in mm")] double y2Mm,
        [Description("Color hex")] string color = "#FFA500",
        [Description("Optional label text")] string? label = null)
    {
        // Corners (0,0) and (4,2) give center (2,1), hw 2 and hh 1, so Radius holds 2 mm; Math.Abs
        // makes corner order irrelevant, but separate width and height are not kept.
        var cx = (x1Mm + x2Mm) / 2.0;
        var cy = (y1Mm + y2Mm) / 2.0;
        var hw = Math.Abs(x2Mm - x1Mm) / 2.0;
        var hh = Math.Abs(y2Mm - y1Mm) / 2.0;
        // For rect markup, Center = center, Radius = halfwidth/halfheight packed as max dimension.
        var layer = GetActiveLayer();
        layer.Add(new AiMarkup
        {
            Type = AiMarkupType.Rectangle,
            Center = MmToIu(cx, cy),
            Radius = (long)(Math.Max(hw, hh) * PcbIuPerMm),
            Color = ParseColor(color),
            Label = label,
            StrokeWidth = 150_000,
        });
        _invalidateView?.Invoke();
        // The reply echoes the corners as given, not the computed center and size.
        return $"Rectangle highlight at ({x1Mm:F2},{y1Mm:F2}) to ({x2Mm:F2},{y2Mm:F2}) mm";
    }

    [KernelFunction("draw_arrow")]
    [Description("Draws an arrow from point A to point B with optional label. Coordinates in mm.")]
    public string DrawArrow(
        [Description("Start X in mm")] double x1Mm,
        [Description("Start Y in mm")] double y1Mm,
        [Description("End X in mm (arrow points here)")] double x2Mm,
        [Description("End Y in mm")] double y2Mm,
        [Description("Color hex")] string color = "#0088FF",
        [Description("Optional label at midpoint")] string? label = null)
    {
        var layer = GetActiveLayer();
        // Arrows use Start and End instead of Center and Radius.
        layer.Add(new AiMarkup
        {
            Type = AiMarkupType.Arrow,
            Start = MmToIu(x1Mm, y1Mm),
            End = MmToIu(x2Mm, y2Mm),
            Color = ParseColor(color),
            Label = label,
            StrokeWidth = 150_000,
        });
        _invalidateView?.Invoke();
        return $"Arrow drawn from ({x1Mm:F2},{y1Mm:F2}) to ({x2Mm:F2},{y2Mm:F2}) mm";
    }

    [KernelFunction("add_markup_label")]
    [Description("Adds a text label to the markup overlay at the given position. Coordinates in mm.")]
    public string AddLabel(
        [Description("X position in mm")] double xMm,
        [Description("Y position in mm")] double yMm,
        [Description("Label text")] string text,
        [Description("Color hex")] string color = "#FFFFFF")
    {
        var layer = GetActiveLayer();
        // Text markup sets no Radius or StrokeWidth; the text travels in Label.
        layer.Add(new AiMarkup
        {
            Type = AiMarkupType.Text,
            Center = MmToIu(xMm, yMm),
            Color = ParseColor(color),
            Label = text,
        });
        _invalidateView?.Invoke();
        return $"Label \"{text}\" at ({xMm:F2}, {yMm:F2}) mm";
    }

    [KernelFunction("clear_markup")]
    [Description("Clears all AI markup from the view. Call before adding new highlights.")]
    public string ClearMarkup()
    {
        // Each layer is null-checked, so a missing view is skipped, and the invalidate callback
        // still runs even when neither layer exists.
        _boardLayerProvider()?.Clear();
        _schematicLayerProvider()?.Clear();
        _invalidateView?.Invoke();
        return "All markup cleared.";
    }

    /// <summary>
    /// When both providers return a layer, the board layer wins.
    /// </summary>
    private AiMarkupLayer GetActiveLayer()
        => _boardLayerProvider() ?? _schematicLayerProvider()
            ?? throw new InvalidOperationException("No active editor view.");

    /// <summary>
    /// The casts truncate toward zero, so 1.2345678 mm becomes 1,234,567 units.
    /// </summary>
    private static Vector2L MmToIu(double xMm, double yMm)
        => new((long)(xMm * PcbIuPerMm), (long)(yMm * PcbIuPerMm));

    private static uint ParseColor(string hex)
    {
        // Only exactly six hex digits are accepted; "#F00" or an eight-digit form with alpha falls
        // through to the red default.
        hex = hex.TrimStart('#');
        if (hex.Length == 6 && uint.TryParse(hex, System.Globalization.NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb))
            return 0xFF000000 | rgb; // Fully opaque
        return 0xFFFF0000; // Default: opaque red
    }
}
