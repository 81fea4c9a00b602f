/*
 * Renders a drill program over its validated board outline as one SVG string, where every drill
 * file, tool and hit is a group whose data attributes hold exact nanometre values and whose desc
 * elements hold readable summaries. Export checks its inputs, sizes the view box, then writes the
 * outline group, the hit groups through WriteFile and WriteHit, and the legend built from Labels.
 * All of this goes through one XmlWriter, and each helper closes every element it opens. Drawn
 * shapes use millimetres with the origin subtracted. Attributes named plot carry the Y-negated
 * machine values, and the drawing negates them back so hits share the outline's frame.
 */
using System.Globalization;
using System.Text;
using System.Xml;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Padstack;

namespace TorlaVo.Core.Export;

/// <summary>
/// Writes the drill map of a drill program as an SVG whose groups carry the program's facts: the
/// board outline, one group per drill file, tool and hit (source identity, source and plotted
/// position, slot ends), and a legend of one symbol per tool and one label per file and tool.
/// Plotted coordinates are the machine ones (origin subtracted, Y negated); drawing units are
/// millimetres. Labels are given as descriptions over a drawn rule, never as font text.
/// </summary>
public static class DrillMapDocumentExporter
{
    private const string SvgNamespace = "http://www.w3.org/2000/svg";

    /// <summary>
    /// Throws ArgumentNullException for a null argument and InvalidOperationException for an
    /// invalid or empty outline before anything is written. The checked arithmetic on hit positions
    /// throws OverflowException instead of wrapping.
    /// </summary>
    public static string Export(DrillProgram program, BoardOutlineAnalysis outline)
    {
        ArgumentNullException.ThrowIfNull(program);
        ArgumentNullException.ThrowIfNull(outline);
        // The view box and legend position come only from the outline's points, so sizing cannot
        // start without a valid outline.
        if (!outline.IsValid || outline.ValidatedContours.Count == 0)
            throw new InvalidOperationException("The drill map needs a valid closed board outline.");

        var output = new StringBuilder();
        // The declaration is omitted here because a writer over a StringBuilder would declare
        // UTF-16. A UTF-8 declaration is prepended by hand on return, and newlines are LF.
        var settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = false, NewLineChars = "\n", OmitXmlDeclaration = true };
        using (var writer = XmlWriter.Create(output, settings))
        {
            writer.WriteStartElement("svg", SvgNamespace);
            var points = outline.ValidatedContours.SelectMany(path => path).ToArray();
            // Bounds are in millimetres with the origin subtracted but Y not negated, which is the
            // same frame every drawn shape below uses.
            double minX = points.Min(point => Mm(point.X - program.Origin.X)), maxX = points.Max(point => Mm(point.X - program.Origin.X));
            double minY = points.Min(point => Mm(point.Y - program.Origin.Y)), maxY = points.Max(point => Mm(point.Y - program.Origin.Y));
            // Gives one legend row per file plus one per tool, matching what Labels yields. For
            // example, 2 files with 3 tools in all give 5 rows, or 20 mm of legend.
            int legendRows = program.Files.Length + program.Files.Sum(file => file.Tools.Length);
            // Leaves a 5 mm margin on each side, and the width reserves 70 mm past the board for
            // the legend. For example, a 100 by 80 mm board at (0, 0) with 5 legend rows gives "-5
            // -5 170 90".
            writer.WriteAttributeString("viewBox", Invariant($"{F(minX - 5)} {F(minY - 5)} {F(maxX - minX + 70)} {F(Math.Max(maxY - minY, legendRows * 4.0) + 10)}"));
            Attribute(writer, "data-schema-id", "torlavo.drill-map");
            Attribute(writer, "data-schema-version", "1");
            Attribute(writer, "data-producer-id", "TorlaVo.Core.Export.DrillMapDocumentExporter");
            Attribute(writer, "data-producer-version", "1");
            Attribute(writer, "data-coordinate-transform", "origin-subtracted-y-negated");
            Attribute(writer, "data-authorizes-fabrication-release", "false");
            // The origin is stored so that source coordinates can be recovered as X = plotX +
            // originX and Y = originY - plotY.
            Attribute(writer, "data-origin-x-nm", Invariant($"{program.Origin.X}"));
            Attribute(writer, "data-origin-y-nm", Invariant($"{program.Origin.Y}"));

            writer.WriteStartElement("g", SvgNamespace);
            Attribute(writer, "id", "board-outline");
            // Each contour becomes one closed path: M to the first point, L to each following
            // point, then Z.
            foreach (var contour in outline.ValidatedContours)
            {
                var d = new StringBuilder();
                for (int i = 0; i < contour.Count; i++)
                    d.Append(i == 0 ? "M" : " L").Append(Invariant($"{F(Mm(contour[i].X - program.Origin.X))} {F(Mm(contour[i].Y - program.Origin.Y))}"));
                Path(writer, d.Append(" Z").ToString(), 0.1);
            }
            writer.WriteEndElement();

            writer.WriteStartElement("g", SvgNamespace);
            Attribute(writer, "id", "drill-hits");
            foreach (var file in program.Files)
                WriteFile(writer, file, program);
            writer.WriteEndElement();

            writer.WriteStartElement("g", SvgNamespace);
            Attribute(writer, "id", "drill-legend");
            // The legend column sits 10 mm right of the board and starts at the board's top edge
            // in drawing coordinates. Only the label loop advances row.
            double legendX = maxX + 10, row = minY;
            int symbol = 0;
            foreach (var tool in program.Files.SelectMany(file => file.Tools))
            {
                writer.WriteStartElement("g", SvgNamespace);
                Attribute(writer, "class", "legend-tool-symbol");
                // Tool symbols are drawn at each tool's true diameter and stacked 4 mm apart from
                // minY + 2. Row is still minY here.
                Path(writer, Circle(legendX, row + 2 + 4 * symbol++, Mm(tool.DiameterNm) / 2), 0.05);
                writer.WriteEndElement();
            }

            // Each file's summary line comes first, followed by one line per tool in that file, in
            // program order.
            foreach (var label in program.Files.SelectMany(Labels))
            {
                writer.WriteStartElement("g", SvgNamespace);
                Attribute(writer, "class", "legend-label");
                writer.WriteElementString("desc", SvgNamespace, label);
                // Label text lives only in desc, and this rule stands in for it at 0.5 mm per
                // character, starting 3 mm right of the symbol column. A 40-character label draws
                // a 20 mm line.
                Path(writer, Invariant($"M{F(legendX + 3)} {F(row + 2)} H{F(legendX + 3 + label.Length * 0.5)}"), 0.05);
                writer.WriteEndElement();
                row += 4;
            }
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        // Adds the UTF-8 declaration and a trailing LF around the written body.
        return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" + output + "\n";
    }

    private static void WriteFile(XmlWriter writer, DrillProgramFile file, DrillProgram program)
    {
        writer.WriteStartElement("g", SvgNamespace);
        // Tool ids below extend this prefix with the tool number, so a tool id is as distinct as
        // its file suffix.
        Attribute(writer, "id", "drill-file-" + file.Suffix);
        Attribute(writer, "data-suffix", file.Suffix);
        Attribute(writer, "data-plating", Plating(file.Plating));
        Attribute(writer, "data-process", Process(file.Process));
        Attribute(writer, "data-start-layer", file.StartLayer.ToString());
        Attribute(writer, "data-end-layer", file.EndLayer.ToString());
        Attribute(writer, "data-tool-count", Invariant($"{file.Tools.Length}"));
        Attribute(writer, "data-hit-count", Invariant($"{file.HitCount}"));
        writer.WriteElementString("desc", SvgNamespace,
            Invariant($"{file.Suffix}, {Plating(file.Plating)}, {Process(file.Process)}, {file.StartLayer} to {file.EndLayer}, {file.Tools.Length} tools, {file.HitCount} hits"));
        foreach (var tool in file.Tools)
        {
            writer.WriteStartElement("g", SvgNamespace);
            Attribute(writer, "id", Invariant($"drill-file-{file.Suffix}-tool-{tool.Number}"));
            Attribute(writer, "data-tool", Invariant($"T{tool.Number}"));
            Attribute(writer, "data-diameter-nm", Invariant($"{tool.DiameterNm}"));
            Attribute(writer, "data-function", Function(tool.Function));
            writer.WriteElementString("desc", SvgNamespace,
                Invariant($"T{tool.Number}, {(decimal)tool.DiameterNm / 1_000_000:F3} mm, {Function(tool.Function)}, {tool.Hits.Length} hits"));
            // Starts at 1 and restarts for each tool, so file suffix, tool number and index
            // together name a hit.
            int index = 0;
            foreach (var hit in tool.Hits)
                WriteHit(writer, file, tool, hit, ++index, program);
            writer.WriteEndElement();
        }
        writer.WriteEndElement();
    }

    private static void WriteHit(XmlWriter writer, DrillProgramFile file, DrillProgramTool tool, DrillProgramHit hit, int index, DrillProgram program)
    {
        // Converts to machine coordinates. A hit at (15, 10) mm with the origin at (5, 20) mm
        // plots at (10000000, 10000000) nm.
        long plotX = checked(hit.Position.X - program.Origin.X), plotY = checked(-(hit.Position.Y - program.Origin.Y));
        writer.WriteStartElement("g", SvgNamespace);
        Attribute(writer, "class", "drill-hit");
        Attribute(writer, "data-file", file.Suffix);
        Attribute(writer, "data-tool", Invariant($"T{tool.Number}"));
        Attribute(writer, "data-hit-index", Invariant($"{index}"));
        Attribute(writer, "data-source-kind", Function(hit.Function));
        Attribute(writer, "data-shape", hit.Shape == PadDrillShape.Oblong ? "oblong" : "circle");
        Attribute(writer, "data-diameter-nm", Invariant($"{hit.DiameterNm}"));
        Attribute(writer, "data-major-dimension-nm", Invariant($"{hit.MajorDimensionNm}"));
        Attribute(writer, "data-source-item-id", hit.SourceItemId.ToString("D"));
        Attribute(writer, "data-source-x-nm", Invariant($"{hit.Position.X}"));
        Attribute(writer, "data-source-y-nm", Invariant($"{hit.Position.Y}"));
        Attribute(writer, "data-plot-x-nm", Invariant($"{plotX}"));
        Attribute(writer, "data-plot-y-nm", Invariant($"{plotY}"));
        // Component hits record their owner, writing Guid.Empty's text or an empty string when a
        // value is absent so the attributes are always present. Every other hit records its via
        // type and layer span instead.
        if (hit.Function == DrillProgramFunction.Component)
        {
            Attribute(writer, "data-source-owner-id", (hit.SourceOwnerId ?? Guid.Empty).ToString("D"));
            Attribute(writer, "data-source-owner-reference", hit.SourceOwnerReference ?? "");
            Attribute(writer, "data-source-pad-number", hit.SourcePadNumber ?? "");
        }
        else
        {
            Attribute(writer, "data-via-type", hit.ViaType.ToString() ?? "");
            Attribute(writer, "data-start-layer", hit.StartLayer.ToString() ?? "");
            Attribute(writer, "data-end-layer", hit.EndLayer.ToString() ?? "");
        }

        double radius = Mm(hit.DiameterNm) / 2;
        if (hit.Shape == PadDrillShape.Oblong)
        {
            // The slot ends are the centre minus and plus SlotOffset, transformed exactly like the
            // centre.
            long startX = checked(hit.Position.X - hit.SlotOffset.X - program.Origin.X), startY = checked(-(hit.Position.Y - hit.SlotOffset.Y - program.Origin.Y));
            long endX = checked(hit.Position.X + hit.SlotOffset.X - program.Origin.X), endY = checked(-(hit.Position.Y + hit.SlotOffset.Y - program.Origin.Y));
            Attribute(writer, "data-slot-start-x-nm", Invariant($"{startX}"));
            Attribute(writer, "data-slot-start-y-nm", Invariant($"{startY}"));
            Attribute(writer, "data-slot-end-x-nm", Invariant($"{endX}"));
            Attribute(writer, "data-slot-end-y-nm", Invariant($"{endY}"));
            writer.WriteElementString("desc", SvgNamespace, Invariant($"{Function(hit.Function)} T{tool.Number} hit {index} at ({plotX}, {plotY}) nm"));
            // The slot is drawn as a line between its ends, stroked at the hit diameter to show
            // the slot's width. The Y values are negated back into the outline frame.
            Path(writer, Invariant($"M{F(Mm(startX))} {F(-Mm(startY))} L{F(Mm(endX))} {F(-Mm(endY))}"), Mm(hit.DiameterNm));
            // Marks the slot centre with a circle of a quarter of the hit diameter.
            Path(writer, Circle(Mm(plotX), -Mm(plotY), radius / 2), 0.05);
        }
        else
        {
            writer.WriteElementString("desc", SvgNamespace, Invariant($"{Function(hit.Function)} T{tool.Number} hit {index} at ({plotX}, {plotY}) nm"));
            // A round hit is drawn as one circle of the hit diameter around its plotted centre.
            Path(writer, Circle(Mm(plotX), -Mm(plotY), radius), 0.05);
        }
        writer.WriteEndElement();
    }

    private static IEnumerable<string> Labels(DrillProgramFile file)
    {
        yield return Invariant($"{file.Suffix}: {Plating(file.Plating)}, {Process(file.Process)}, {file.StartLayer} to {file.EndLayer}, {file.HitCount} hits");
        foreach (var tool in file.Tools)
        {
            // Slot sizes are written as length x width, deduplicated and ordinally sorted so the
            // same tool always yields the same text.
            var slots = tool.Hits.Where(hit => hit.Shape == PadDrillShape.Oblong)
                .Select(hit => Invariant($"{(decimal)hit.MajorDimensionNm / 1_000_000:F3}x{(decimal)hit.DiameterNm / 1_000_000:F3} mm slot"))
                .Distinct(StringComparer.Ordinal).OrderBy(value => value, StringComparer.Ordinal).ToArray();
            bool round = tool.Hits.Any(hit => hit.Shape == PadDrillShape.Circle);
            // A tool with round hits and one 2 by 1 mm slot reads "round / 2.000x1.000 mm slot". A
            // tool with no hits at all reads "round".
            string geometry = slots.Length == 0 ? "round" : round ? "round / " + string.Join(" / ", slots) : string.Join(" / ", slots);
            yield return Invariant($"T{tool.Number}: {(decimal)tool.DiameterNm / 1_000_000:F3} mm, {Function(tool.Function)}, {geometry}, {tool.Hits.Length} hits");
        }
    }

    private static void Path(XmlWriter writer, string d, double strokeWidth)
    {
        writer.WriteStartElement("path", SvgNamespace);
        writer.WriteAttributeString("d", d);
        writer.WriteAttributeString("fill", "none");
        writer.WriteAttributeString("stroke", "black");
        writer.WriteAttributeString("stroke-width", F(strokeWidth));
        writer.WriteEndElement();
    }

    /// <summary>
    /// Uses two half-circle arcs, because a single SVG arc whose start and end points coincide
    /// draws nothing.
    /// </summary>
    private static string Circle(double x, double y, double r) =>
        Invariant($"M{F(x - r)} {F(y)} A{F(r)} {F(r)} 0 1 0 {F(x + r)} {F(y)} A{F(r)} {F(r)} 0 1 0 {F(x - r)} {F(y)} Z");

    private static void Attribute(XmlWriter writer, string name, string value) => writer.WriteAttributeString(name, value);

    /// <summary>
    /// Converts with floating division, so 1250000 nm becomes 1.25.
    /// </summary>
    private static double Mm(long nanometres) => nanometres / 1_000_000.0;

    /// <summary>
    /// Formats with at most six decimals and no trailing zeros, so 12.0 prints as "12" and 0.1 as
    /// "0.1".
    /// </summary>
    private static string F(double value) => value.ToString("0.######", CultureInfo.InvariantCulture);

    private static string Invariant(FormattableString text) => FormattableString.Invariant(text);

    private static string Plating(DrillProgramPlating plating) => plating == DrillProgramPlating.Plated ? "plated" : "non-plated";

    private static string Function(DrillProgramFunction function) => function == DrillProgramFunction.Component ? "component" : "via";

    /// <summary>
    /// Any process value other than the three named ones is written as legacy-mixed-non-through.
    /// </summary>
    private static string Process(DrillProgramProcess process) => process switch
    {
        DrillProgramProcess.Through => "through",
        DrillProgramProcess.BlindBuried => "blind-buried",
        DrillProgramProcess.Microvia => "microvia",
        _ => "legacy-mixed-non-through",
    };
}
