using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.DesignQuality.Rules;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir.Layout;

/// <summary>Pure measurement of the TA fan-band interior: the region right of the
///  header's pin face, its wire crossings, and the bounding box.</summary>
internal static class FanBandMeasure
{
    // Failure markers.
    internal const string NoAnchorHeader = "no anchor header on the sheet";
    internal const string NoRegionRightOfHeader = "no block region right of the header pins";

    /// <summary>Measures the fan band of <paramref name="sheet"/> against the re-derived quality
    ///  annotations. The header is located from the design's anchor connector refdes
    ///  (<see cref="BoardDesign"/> view), its pin faces give the band's left edge, and the
    ///  regions right of them give the band's right edge and vertical extent.</summary>
    internal static FanBandReport Measure(Schematic sheet, SchematicQualityAnnotations annotations, BoardDesign design)
    {
        ArgumentNullException.ThrowIfNull(sheet);
        ArgumentNullException.ThrowIfNull(annotations);
        ArgumentNullException.ThrowIfNull(design);
        // Ordinal matching: refdes case must agree exactly with the symbol reference.
        HashSet<string> headers = design.Parts.Where(p => p.IsAnchorConnector)
            .Select(p => p.RefDes).ToHashSet(StringComparer.Ordinal);
        SchematicGeometry geometry = SchematicGeometry.Build(sheet);
        List<QualityPin> headerPins = sheet.Symbols.Where(s => headers.Contains(s.Reference))
            .SelectMany(s => geometry.Pins(s)).ToList();
        // Null box and zero crossings signal failure; the marker says why.
        if (headerPins.Count == 0)
        {
            return new FanBandReport(default(Box2L?), 0, NoAnchorHeader);
        }
        // TA left edge "Mating side (+X)": the pin faces — not the (later) X anchor, which
        // sits to the right of the fan by design.
        long xLeft = headerPins.Max(p => p.World.X);
        // Only regions whose left edge lies strictly right of the rightmost pin face count; a
        // region starting at or left of the pin column is excluded.
        List<Box2L> right = annotations.Regions.Select(r => r.Bounds).Where(b => b.Position.X > xLeft).ToList();
        if (right.Count == 0)
        {
            return new FanBandReport(default(Box2L?), 0, NoRegionRightOfHeader);
        }
        // The nearest region's left edge closes the band, so the band spans only the gap between
        // pins and regions, not the regions themselves.
        long xRight = right.Min(b => b.Position.X);
        // Vertical extent covers both the pin column and every qualifying region, so a region
        // taller than the header widens the band.
        long yTop = Math.Min(headerPins.Min(p => p.World.Y), right.Min(b => b.Position.Y));
        long yBottom = Math.Max(headerPins.Max(p => p.World.Y), right.Max(b => b.Bottom));
        // Band = union of the header pin faces (the mating edge) and the region footprints
        // right of them.
        Box2L band = new(new Vector2L(xLeft, yTop), new Vector2L(xRight - xLeft, yBottom - yTop));
        // Wires meeting at a junction are connections, not crossings; the set lets the rule tell
        // them apart.
        HashSet<Vector2L> junctions = new(sheet.Junctions.Select(j => j.Position));
        int crossings = BlockLocalWireCrossingsRule.CountCrossings(sheet.Wires, junctions, band).Crossings;
        return new FanBandReport(band, crossings, null);
    }
}
