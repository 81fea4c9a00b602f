/*
 * Holds an in-memory Gerber model made of apertures keyed by D-code, macros keyed by name, and an
 * ordered list of flash, draw and region graphics, along with units, coordinate format and file
 * metadata. Each graphic works out its own axis-aligned box, looking up its aperture in the owning
 * document by D-code. The document then merges those boxes into one extent. Bounds use only
 * endpoints and aperture sizes; arc center offsets are not used.
 */
namespace TorlaVo.Core.Export;

public sealed class GerberDocument
{
    public Dictionary<int, GerberAperture> Apertures { get; } = new();
    public Dictionary<string, GerberMacro> Macros { get; } = new();
    public List<GerberGraphic> Graphics { get; } = new();

    public GerberUnits Units { get; set; }
    public int FormatIntegerDigits { get; set; } = 4;
    public int FormatDecimalDigits { get; set; } = 6;

    // Metadata
    public string? FileFunction { get; set; }
    public string? FilePolarity { get; set; }
    public string? FilePath { get; set; }

    /// <summary>
    /// Returns only the file name when FilePath is set, for example "boards/top.gbr" gives
    /// "top.gbr", and "Untitled" for null or empty.
    /// </summary>
    public string DisplayName => !string.IsNullOrEmpty(FilePath)
        ? Path.GetFileName(FilePath)
        : "Untitled";

    public Box2D ComputeBounds()
    {
        // The sentinels start inverted so that the first box replaces them on every side.
        double minX = double.MaxValue, minY = double.MaxValue;
        double maxX = double.MinValue, maxY = double.MinValue;
        bool hasAny = false;

        foreach (var g in Graphics)
        {
            var b = g.GetBounds(this);
            // A zero-size first box seeds the extent with just its point; for such a box this
            // gives the same result as the general path, since X plus 0 is X.
            if (b.Width <= 0 && b.Height <= 0 && !hasAny)
            {
                minX = Math.Min(minX, b.X);
                minY = Math.Min(minY, b.Y);
                maxX = Math.Max(maxX, b.X);
                maxY = Math.Max(maxY, b.Y);
                hasAny = true;
                continue;
            }
            minX = Math.Min(minX, b.X);
            minY = Math.Min(minY, b.Y);
            maxX = Math.Max(maxX, b.X + b.Width);
            maxY = Math.Max(maxY, b.Y + b.Height);
            hasAny = true;
        }

        // An empty Graphics list gives a zero box at the origin. For example, boxes (0,0,2,2) and
        // (5,1,1,1) merge to (0,0,6,2).
        return hasAny ? new Box2D(minX, minY, maxX - minX, maxY - minY) : new Box2D(0, 0, 0, 0);
    }
}

public sealed class GerberAperture
{
    public int DCode { get; set; }
    public GerberApertureType Type { get; set; }
    public double SizeX { get; set; }
    public double SizeY { get; set; }
    public string? MacroName { get; set; }
    public double[]? MacroParams { get; set; }
}

public sealed class GerberMacro
{
    public string Name { get; set; } = string.Empty;
    public List<GerberMacroPrimitive> Primitives { get; } = new();
}

public sealed class GerberMacroPrimitive
{
    public int Code { get; set; }
    public double[] Params { get; set; } = Array.Empty<double>();
}

// === Graphics ===
public abstract class GerberGraphic
{
    public GerberPolarity Polarity { get; set; }
    public abstract Box2D GetBounds(GerberDocument doc);
}

public sealed class GerberFlash : GerberGraphic
{
    public double X { get; set; }
    public double Y { get; set; }
    public int DCode { get; set; }
    public override Box2D GetBounds(GerberDocument doc)
    {
        if (doc.Apertures.TryGetValue(DCode, out var ap))
        {
            var half = ap.SizeX / 2;
            // A circle uses SizeX as its diameter on both axes, so SizeX 0.5 at (1,1) gives
            // (0.75,0.75,0.5,0.5).
            var halfY = ap.Type == GerberApertureType.Circle ? ap.SizeX / 2 : ap.SizeY / 2;
            return new Box2D(X - half, Y - halfY, half * 2, halfY * 2);
        }
        // An unknown D-code gives a zero-size box at the flash point.
        return new Box2D(X, Y, 0, 0);
    }
}

public sealed class GerberDraw : GerberGraphic
{
    public double StartX { get; set; }
    public double StartY { get; set; }
    public double EndX { get; set; }
    public double EndY { get; set; }
    public int DCode { get; set; }
    public GerberInterpolation Interpolation { get; set; }
    public double CenterOffsetX { get; set; }
    public double CenterOffsetY { get; set; }

    public override Box2D GetBounds(GerberDocument doc)
    {
        // The endpoints are padded by half the aperture SizeX. For example, (0,0) to (10,0) with
        // SizeX 0.2 gives (-0.1,-0.1,10.2,0.2). An unknown aperture gives no padding.
        double r = 0;
        if (doc.Apertures.TryGetValue(DCode, out var ap))
            r = ap.SizeX / 2;
        double minX = Math.Min(StartX, EndX) - r;
        double minY = Math.Min(StartY, EndY) - r;
        double maxX = Math.Max(StartX, EndX) + r;
        double maxY = Math.Max(StartY, EndY) + r;
        return new Box2D(minX, minY, maxX - minX, maxY - minY);
    }
}

public sealed class GerberRegion : GerberGraphic
{
    public List<GerberRegionSegment> Segments { get; } = new();

    public override Box2D GetBounds(GerberDocument doc)
    {
        // This zero box sits at the origin, so ComputeBounds still pulls (0,0) into the document
        // extent.
        if (Segments.Count == 0) return new Box2D(0, 0, 0, 0);
        double minX = double.MaxValue, minY = double.MaxValue;
        double maxX = double.MinValue, maxY = double.MinValue;
        foreach (var s in Segments)
        {
            minX = Math.Min(minX, Math.Min(s.StartX, s.EndX));
            minY = Math.Min(minY, Math.Min(s.StartY, s.EndY));
            maxX = Math.Max(maxX, Math.Max(s.StartX, s.EndX));
            maxY = Math.Max(maxY, Math.Max(s.StartY, s.EndY));
        }
        return new Box2D(minX, minY, maxX - minX, maxY - minY);
    }
}

public sealed class GerberRegionSegment
{
    public double StartX { get; set; }
    public double StartY { get; set; }
    public double EndX { get; set; }
    public double EndY { get; set; }
    public GerberInterpolation Interpolation { get; set; }
    public double CenterOffsetX { get; set; }
    public double CenterOffsetY { get; set; }
}

/// <summary>
/// X and Y are the minimum corner, and Width and Height extend from it in the positive direction.
/// </summary>
public readonly record struct Box2D(double X, double Y, double Width, double Height);
