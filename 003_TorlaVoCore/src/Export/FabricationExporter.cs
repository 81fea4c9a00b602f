/*
 * Writes a board's fabrication package into one directory, but only after the physical stackup
 * qualifies and the copper layers asked for match it. ExportAll sends every output through the
 * local Write helper, which creates each file new and records its full path. The local Layer
 * helper runs one plot routine into a fresh GerberLayerWriter and also notes the file's name,
 * function and polarity for the job file. The Gerber layers are written first, then the drill
 * program and documentation; each of those has its own qualification. If a later check throws,
 * files written before it stay in the directory.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Xml;
using TorlaVo.Core.Export.Internal;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Layers;
using TorlaVo.Core.Model.Padstack;

namespace TorlaVo.Core.Export;

/// <summary>
/// Writes a board's fabrication and assembly package into a directory: Gerber X2 layers (copper,
/// mask, paste, silkscreen, outline) and their job file, Excellon drill programs and the drill
/// map and the fabrication-notes drawing, BOM and pick-and-place CSV, Gerber X3 placement and SVG assembly drawings, as the settings
/// ask. Every file is UTF-8 with LF line ends and its name is the prefix, a dash and its role;
/// no file is replaced. Returns the full paths written.
/// </summary>
public static class FabricationExporter
{
    /// <summary>
    /// No byte-order mark, and throwOnInvalidBytes is set, so content holding an unpaired surrogate
    /// makes GetBytes throw instead of writing replacement characters.
    /// </summary>
    private static readonly UTF8Encoding s_utf8 = new(false, true);
    private const string SvgNamespace = "http://www.w3.org/2000/svg";

    /// <summary>
    /// As <see cref="ExportAll"/>, after the board's physical stackup qualifies: the copper layers
    /// asked for must be exactly the qualified stack's, and the drill program must build strictly.
    /// </summary>
    public static List<string> ExportAllWithQualifiedPhysicalStackup(Board board, string directory, string prefix, FabricationExportSettings settings)
    {
        ArgumentNullException.ThrowIfNull(board);
        ArgumentNullException.ThrowIfNull(settings);
        var qualification = PhysicalStackupQualifier.Evaluate(board);
        // Runs before anything touches the disk, so a stackup failure leaves the directory as it
        // was. Each qualifier issue is carried over with its code as text.
        if (!qualification.IsQualified)
            throw new FabricationExportPreflightException("The board's physical stackup is not qualified",
                qualification.Issues.Select(issue => new FabricationExportPreflightIssue(issue.Code.ToString(), issue.Message)).ToArray());
        // A qualified result carries a stackup, so the null-forgiving access holds on this path.
        var stackup = qualification.QualifiedStackup!;
        // An empty list means "export the stack's own copper layers". A non-empty list must match
        // in content and order: asking for F.Cu, B.Cu against a stack of F.Cu, In1.Cu, B.Cu
        // throws, and so does the same layers reversed.
        if (settings.CopperLayers.Count > 0 && !settings.CopperLayers.SequenceEqual(stackup.CopperLayers))
            throw new FabricationExportPreflightException("The copper layers to export differ from the qualified physical stack",
                [new("CopperLayers", "Asked for " + string.Join(", ", settings.CopperLayers) + "; the qualified stack has " + string.Join(", ", stackup.CopperLayers) + ".")]);
        return ExportAll(board, directory, prefix, settings, stackup);
    }

    /// <summary>
    /// Trusts that the stackup is qualified and that any requested copper list equals its copper
    /// layers; only the public entry point makes sure of this.
    /// </summary>
    private static List<string> ExportAll(Board board, string directory, string prefix, FabricationExportSettings settings, QualifiedPhysicalStackup stackup)
    {
        // A blank prefix is rejected before the directory is created, so no empty directory is
        // left behind.
        ArgumentException.ThrowIfNullOrWhiteSpace(prefix);
        Directory.CreateDirectory(directory);
        var written = new List<string>();
        // Holds names relative to the directory (prefix-role, not full paths), in write order; the
        // job file lists them in this form.
        var jobFiles = new List<(string Path, string Function, string Polarity)>();
        // The auxiliary axis origin is used only when the setting is on and the board defines one;
        // otherwise every coordinate stays relative to (0,0).
        Vector2L origin = settings.UseDrillPlaceFileOrigin ? board.Setup.AuxAxisOrigin ?? default : default;

        // FileMode.CreateNew throws if the file exists, so exporting twice into the same directory
        // with the same prefix fails at the first file. A path is recorded only after its bytes
        // are written.
        void Write(string role, string content)
        {
            string path = Path.Combine(directory, prefix + "-" + role);
            using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                stream.Write(s_utf8.GetBytes(content));
            written.Add(Path.GetFullPath(path));
        }

        // Each layer gets its own writer, so no plot state leaks between files. The role comes
        // from the layer's display name with dots turned into underscores: "F.Cu" becomes
        // "prefix-F_Cu.gbr".
        void Layer(LayerId layer, string function, string polarity, Action<GerberLayerWriter> plot)
        {
            var writer = new GerberLayerWriter(origin);
            plot(writer);
            string role = LayerName(board, layer).Replace('.', '_') + ".gbr";
            Write(role, writer.Finish(Attributes(settings, function, polarity)));
            jobFiles.Add((prefix + "-" + role, function, polarity));
        }

        // The stack's count decides which layer is "Bot". The requested list, when given, has
        // already been checked to equal the stack, so indexes line up.
        int copperCount = stackup.CopperLayers.Count;
        foreach (var (layer, index) in (settings.CopperLayers.Count > 0 ? settings.CopperLayers : stackup.CopperLayers).Select((layer, index) => (layer, index)))
        {
            // For four layers this gives L1 Top, L2 Inr, L3 Inr, L4 Bot; a single-layer stack is
            // L1 Top because the first test wins.
            string side = index == 0 ? "Top" : index == copperCount - 1 ? "Bot" : "Inr";
            Layer(layer, Invariant($"Copper,L{index + 1},{side}"), "Positive", writer => PlotCopper(board, layer, writer));
        }

        // Mask openings are pads on the mask layer, sized from their copper on the outer copper
        // layer plus the mask margin; a missing margin counts as zero.
        if (settings.ExportFrontMask) Layer(LayerId.FMask, "Soldermask,Top", "Negative", writer => PlotPads(board, LayerId.FMask, LayerId.FCu, writer, pad => pad.Padstack.FrontMask.SolderMaskMargin ?? 0));
        if (settings.ExportBackMask) Layer(LayerId.BMask, "Soldermask,Bot", "Negative", writer => PlotPads(board, LayerId.BMask, LayerId.BCu, writer, pad => pad.Padstack.BackMask.SolderMaskMargin ?? 0));
        // Paste uses the paste margin, which may be negative and then shrinks the aperture.
        if (settings.ExportFrontPaste) Layer(LayerId.FPaste, "Paste,Top", "Positive", writer => PlotPads(board, LayerId.FPaste, LayerId.FCu, writer, pad => pad.Padstack.FrontMask.SolderPasteMargin ?? 0));
        if (settings.ExportBackPaste) Layer(LayerId.BPaste, "Paste,Bot", "Positive", writer => PlotPads(board, LayerId.BPaste, LayerId.BCu, writer, pad => pad.Padstack.BackMask.SolderPasteMargin ?? 0));
        if (settings.ExportFrontSilk) Layer(LayerId.FSilkS, "Legend,Top", "Positive", writer => PlotShapes(board, LayerId.FSilkS, writer));
        if (settings.ExportBackSilk) Layer(LayerId.BSilkS, "Legend,Bot", "Positive", writer => PlotShapes(board, LayerId.BSilkS, writer));
        if (settings.ExportEdgeCuts) Layer(LayerId.EdgeCuts, "Profile,NP", "Positive", writer => PlotShapes(board, LayerId.EdgeCuts, writer));

        // Built strictly only after the Gerber layers are on disk, so a drill failure leaves those
        // layer files behind.
        var drill = DrillProgramBuilder.EvaluateStrict(board, stackup, settings.UseDrillPlaceFileOrigin);
        if (!drill.IsQualified)
            throw new FabricationExportPreflightException("The drill program is not qualified",
                drill.Issues.Select(issue => new FabricationExportPreflightIssue(issue.Code.ToString(), issue.Message)).ToArray());
        // One Excellon file per program file, named by that file's suffix.
        foreach (var file in drill.Program!.Files)
            Write(file.Suffix + ".drl", ExcellonExporter.GenerateFile(drill.Program, file.Suffix));
        if (settings.ExportDrillMapDrawing)
            Write("drill-map.svg", DrillMapDocumentExporter.Export(drill.Program, BoardOutlineService.AnalyzeBoardOutline(board)));
        if (settings.ExportFabricationDocumentationDrawing)
        {
            // The documentation needs its own qualification, which is checked only when that
            // drawing is requested.
            var documentation = FabricationDocumentationObservation.Capture(board, null);
            if (!documentation.IsQualified)
                throw new FabricationExportPreflightException("The fabrication documentation is not qualified",
                    documentation.Issues.Select(issue => new FabricationExportPreflightIssue(issue.Code.ToString(), issue.Message)).ToArray());
            Write("fabrication.svg", FabricationDocumentationExporter.Export(documentation.Observation!));
        }

        // BOM and pick-and-place CSV files are written on every export; no setting turns them off.
        Write("bom.csv", BomExporter.Generate(board, settings));
        Write("pos.csv", PickAndPlaceExporter.Generate(board, settings));
        // Resolved once and shared by the placement files and both assembly drawings, so the two
        // kinds of output agree on sides, DNP state and positions.
        var components = AssemblyComponent.Resolve(board, settings);
        if (settings.ExportGerberPlacement)
        {
            // Both sides are written whenever placement is on. A side with no fitted parts still
            // gets a file holding only the header and M02.
            Write("F_Placement.gbr", GerberPlacement(components, BoardSide.Top, settings, origin));
            Write("B_Placement.gbr", GerberPlacement(components, BoardSide.Bottom, settings, origin));
        }

        if (settings.ExportFrontAssemblyDrawing) Write("F_Assembly.svg", AssemblyDrawing(components, BoardSide.Top, settings));
        if (settings.ExportBackAssemblyDrawing) Write("B_Assembly.svg", AssemblyDrawing(components, BoardSide.Bottom, settings));
        // Written last so that it lists every layer produced by Layer. Placement and drill files
        // go through Write alone and are not listed.
        if (settings.GenerateGerberJobFile) Write("job.gbrjob", JobFile(board, settings, stackup, jobFiles));
        return written;
    }

    /// <summary>
    /// Plots in this order: zone fills as regions, then tracks, then pads with no margin, then
    /// vias. Zones without a fill on this layer add nothing.
    /// </summary>
    private static void PlotCopper(Board board, LayerId layer, GerberLayerWriter writer)
    {
        foreach (var zone in board.Zones)
        {
            if (zone.FilledPolygons.TryGetValue(layer, out var polygons))
                foreach (var polygon in polygons) writer.Region(polygon);
        }

        foreach (var track in board.Tracks.Where(track => track.Layer == layer))
            writer.Draw(track.Start, track.End, track.Width);
        PlotPads(board, layer, layer, writer, _ => 0);
        foreach (var via in board.Vias)
        {
            // A via reaches the layer when the layer's stack order lies between the via's top and
            // bottom orders, both ends included.
            bool spans = PhysicalStackupQualifier.StackOrder(via.TopLayer) <= PhysicalStackupQualifier.StackOrder(layer)
                && PhysicalStackupQualifier.StackOrder(layer) <= PhysicalStackupQualifier.StackOrder(via.BottomLayer);
            // Falls back to the primary copper size when the padstack has no props for this layer;
            // the via is always flashed as a circle.
            var props = via.Padstack.GetCopperProps(layer) ?? via.Padstack.GetPrimaryCopperProps();
            if (spans && props is not null)
                writer.Flash(via.Position, PadShape.Circle, props.Shape.Size, Angle.Zero);
        }
    }

    /// <summary>Pads present on <paramref name="layer"/>, sized from their copper on <paramref name="copper"/> plus the margin.</summary>
    private static void PlotPads(Board board, LayerId layer, LayerId copper, GerberLayerWriter writer, Func<Pad, long> margin)
    {
        foreach (var (footprint, pad) in board.Footprints.SelectMany(footprint => footprint.Pads.Select(pad => (footprint, pad))))
        {
            // A padstack with an empty layer set counts as present only on the pad's own layer.
            var layers = pad.Padstack.Layers.IsEmpty ? LayerSet.Of(pad.Layer) : pad.Padstack.Layers;
            if (!layers.Contains(layer)) continue;
            // A non-plated hole no larger than its pad has no copper or paste to plot, only its mask opening.
            if (pad.Attribute == PadMountType.Npth && layer.IsCopperLayer() && pad.Padstack.Drill.Size.X >= (pad.Padstack.GetPrimaryCopperProps()?.Shape.Size.X ?? 0)) continue;
            var props = pad.Padstack.GetCopperProps(copper) ?? pad.Padstack.GetPrimaryCopperProps();
            if (props is null) continue;
            // The margin applies on each side, so it is doubled: a 1.0 mm pad with a 0.05 mm mask
            // margin flashes at 1.1 mm.
            long grow = 2 * margin(pad);
            // A pad's angle is kept relative to its footprint: the flash turns with both.
            writer.Flash(pad.AbsolutePosition, props.Shape.Shape, new(props.Shape.Size.X + grow, props.Shape.Size.Y + grow), footprint.Orientation + pad.Orientation);
        }
    }

    /// <summary>Line, rectangle and polygon strokes of the board and its footprints on the layer.</summary>
    private static void PlotShapes(Board board, LayerId layer, GerberLayerWriter writer)
    {
        // Board shapes and footprint graphics that are shapes; a shape matches by its primary
        // layer or by its layer set.
        var shapes = board.Shapes.Concat(board.Footprints.SelectMany(footprint => footprint.Graphics.OfType<Shape>()));
        foreach (var shape in shapes.Where(shape => shape.Layer == layer || shape.Layers?.Contains(layer) == true))
        {
            // A zero or negative stroke width falls back to 0.1 mm, so such shapes still leave a
            // visible stroke.
            long width = shape.StrokeWidth > 0 ? shape.StrokeWidth : 100_000;
            switch (shape.ShapeType)
            {
                case ShapeType.Line:
                    writer.Draw(shape.AbsoluteStart, shape.AbsoluteEnd, width);
                    break;
                case ShapeType.Rectangle:
                    // The two corners are taken as opposite corners of an axis-aligned rectangle;
                    // b and d are the other two corners, and the four edges run a-b-c-d-a.
                    var (a, c) = (shape.AbsoluteStart, shape.AbsoluteEnd);
                    Vector2L b = new(c.X, a.Y), d = new(a.X, c.Y);
                    writer.Draw(a, b, width); writer.Draw(b, c, width); writer.Draw(c, d, width); writer.Draw(d, a, width);
                    break;
                // The index wraps so the last point joins back to the first. With exactly two
                // points, the same segment is drawn there and back.
                case ShapeType.Polygon when shape.AbsolutePolyPoints.Count > 1:
                    for (int i = 0; i < shape.AbsolutePolyPoints.Count; i++)
                        writer.Draw(shape.AbsolutePolyPoints[i], shape.AbsolutePolyPoints[(i + 1) % shape.AbsolutePolyPoints.Count], width);
                    break;
                case ShapeType.Circle:
                    // Without a stored radius, the radius is the distance from centre to end
                    // point: centre (0,0) and end (3,4) give 5.
                    long radius = shape.Radius > 0 ? shape.Radius : (long)Math.Round(Math.Sqrt(Math.Pow(shape.AbsoluteEnd.X - shape.AbsoluteCenter.X, 2) + Math.Pow(shape.AbsoluteEnd.Y - shape.AbsoluteCenter.Y, 2)));
                    // Approximated by 36 chords of 10° each. The last chord ends at a full turn,
                    // which rounds back onto the first point, so the outline closes.
                    const int Steps = 36;
                    for (int i = 0; i < Steps; i++)
                        writer.Draw(OnCircle(shape.AbsoluteCenter, radius, i, Steps), OnCircle(shape.AbsoluteCenter, radius, i + 1, Steps), width);
                    break;
            }
        }
    }

    /// <summary>
    /// The point step/steps of a full turn around the centre, measured from the +X axis, rounded to
    /// whole nanometres.
    /// </summary>
    private static Vector2L OnCircle(Vector2L center, long radius, int step, int steps) =>
        new(center.X + (long)Math.Round(radius * Math.Cos(2 * Math.PI * step / steps)), center.Y + (long)Math.Round(radius * Math.Sin(2 * Math.PI * step / steps)));

    /// <summary>
    /// Gerber X3 component file of one side: each fitted part of that side in ordinal reference
    /// order with its rotation, value, mount type and footprint attributes, its centroid flash and
    /// a flash per named pad. Units: 10 nm (4.5) or, for the nanometre and 6-decimal formats, 1 nm (4.6).
    /// </summary>
    private static string GerberPlacement(IReadOnlyList<AssemblyComponent> components, BoardSide side, FabricationExportSettings settings, Vector2L origin)
    {
        // Only Format4K gives 4.5 output in 10 nm units, via RoundTenths; every other format
        // writes whole nanometres as 4.6.
        bool nanometres = settings.CoordinateFormat is GerberCoordinateFormat.NanometerIntegers or GerberCoordinateFormat.Format6K or GerberCoordinateFormat.FortySix;
        long Coordinate(long value) => nanometres ? value : RoundTenths(value);
        // Checked so that negating long.MinValue throws instead of wrapping.
        long MirrorX(long x) => settings.MirroredPlot ? checked(-x) : x;
        var text = new StringBuilder()
            .Append(side == BoardSide.Top ? "%TF.FileFunction,Component,Top*%\n" : "%TF.FileFunction,Component,Bot*%\n")
            .Append("%TF.GenerationSoftware,TorlaVo*%\n")
            .Append(nanometres ? "%FSLAX46Y46*%\n" : "%FSLAX45Y45*%\n")
            .Append("%MOMM*%\n%LPD*%\nG01*\nG75*\nG04 APERTURE LIST*\n%ADD10C,0.1*%\nG04 APERTURE END LIST*\n");
        // Only fitted parts of this side are written. Ordinal ordering puts "R10" before "R2".
        foreach (var component in components.Where(component => component.Side == (side == BoardSide.Top ? "top" : "bottom") && !component.Dnp)
                     .OrderBy(component => component.Footprint.Reference, StringComparer.Ordinal))
        {
            var footprint = component.Footprint;
            text.Append("%TO.C,").Append(Attribute(footprint.Reference)).Append("*%\n")
                .Append("%TO.CRot,").Append(component.RotationText).Append("*%\n")
                .Append("%TO.CVal,").Append(Attribute(component.Value)).Append("*%\n")
                .Append("%TO.CMfr,TorlaVo*%\n")
                .Append("%TO.CMnt,").Append(MountType(footprint)).Append("*%\n")
                .Append("%TO.CFtp,").Append(Attribute(footprint.LibraryId)).Append("*%\n")
                .Append("D10*\n")
                .Append(FormattableString.Invariant($"X{Coordinate(MirrorX(component.XNm))}Y{Coordinate(component.YNm)}D03*\n"));
            // The pad number is written raw into a comma-separated record, so only numbers that
            // are non-empty, already free of delimiters and control characters, and without commas
            // are flashed.
            foreach (var pad in footprint.Pads.Where(pad => pad.Number.Length > 0 && Attribute(pad.Number) == pad.Number && !pad.Number.Contains(',')))
            {
                long x = checked(pad.AbsolutePosition.X - origin.X), y = checked(-(pad.AbsolutePosition.Y - origin.Y));
                text.Append("%TO.P,").Append(footprint.Reference).Append(',').Append(pad.Number).Append(",*%\n")
                    .Append(FormattableString.Invariant($"X{Coordinate(MirrorX(x))}Y{Coordinate(y)}D03*\n"));
            }
            // Deletes the object attributes so that one component's values do not carry over to
            // the next.
            text.Append("%TD*%\n");
        }

        return text.Append("M02*\n").ToString();
    }

    /// <summary>Tenths of the value rounded half away from zero (nanometres to 10 nm units).</summary>
    private static long RoundTenths(long value)
    {
        // Integer division truncates toward zero and the remainder keeps the sign, so 15 gives 2,
        // -15 gives -2, 14 gives 1 and -14 gives -1.
        long quotient = value / 10, remainder = value % 10;
        return remainder >= 5 ? quotient + 1 : remainder <= -5 ? quotient - 1 : quotient;
    }

    /// <summary>Attribute text with the record delimiters and control characters removed and the ends trimmed.</summary>
    private static string Attribute(string value) =>
        new string(value.Where(character => character is not ('*' or '%') && !char.IsControl(character)).ToArray()).Trim();

    /// <summary>
    /// Any plated through-hole pad makes the part "TH", even next to SMD pads. No pads, or only
    /// non-plated holes, give "Other".
    /// </summary>
    private static string MountType(Footprint footprint)
    {
        if (footprint.Pads.Count == 0) return "Other";
        if (footprint.Pads.Any(pad => pad.Attribute == PadMountType.Pth)) return "TH";
        return footprint.Pads.Any(pad => pad.Attribute is PadMountType.Smd or PadMountType.Conn) ? "SMD" : "Other";
    }

    /// <summary>
    /// Assembly drawing of one side: a group per part (DNP parts left out when the settings omit
    /// them) holding its reference as description and its body outline (the box around its pads),
    /// and, when DNP parts are indicated, a cross over each DNP part.
    /// </summary>
    private static string AssemblyDrawing(IReadOnlyList<AssemblyComponent> components, BoardSide side, FabricationExportSettings settings)
    {
        // DNP parts stay unless the mode is OmitDnp. MarkingLayer keeps them without crosses; only
        // IndicateDnp crosses them.
        var parts = components.Where(component => component.Side == (side == BoardSide.Top ? "top" : "bottom")
                && (!component.Dnp || settings.DnpIndication != DnpIndicationMode.OmitDnp))
            .OrderBy(component => component.Footprint.Reference, StringComparer.Ordinal).ToArray();
        var output = new StringBuilder();
        // The writer is disposed at the end of the block, which flushes everything into the
        // builder before the trailing newline is appended.
        using (var writer = XmlWriter.Create(output, new XmlWriterSettings { OmitXmlDeclaration = true, NewLineChars = "\n" }))
        {
            writer.WriteStartElement("svg", SvgNamespace);
            writer.WriteElementString("title", SvgNamespace, side == BoardSide.Top ? "Front Assembly Drawing" : "Back Assembly Drawing");
            writer.WriteStartElement("g", SvgNamespace);
            writer.WriteAttributeString("id", "References");
            foreach (var part in parts)
            {
                writer.WriteStartElement("g", SvgNamespace);
                writer.WriteAttributeString("data-reference", part.Footprint.Reference);
                writer.WriteAttributeString("data-dnp", part.Dnp ? "true" : "false");
                writer.WriteElementString("desc", SvgNamespace, part.Footprint.Reference);
                var (x0, y0, x1, y1) = Body(part.Footprint);
                writer.WriteStartElement("path", SvgNamespace);
                writer.WriteAttributeString("d", FormattableString.Invariant($"M{Mm(x0)} {Mm(y0)} H{Mm(x1)} V{Mm(y1)} H{Mm(x0)} Z"));
                writer.WriteAttributeString("fill", "none");
                writer.WriteAttributeString("stroke", "black");
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
            // The DnpMarks group appears only when DNP parts are indicated and at least one part
            // on this side is DNP; it holds two diagonals per part.
            if (settings.DnpIndication == DnpIndicationMode.IndicateDnp && parts.Any(part => part.Dnp))
            {
                writer.WriteStartElement("g", SvgNamespace);
                writer.WriteAttributeString("id", "DnpMarks");
                foreach (var part in parts.Where(part => part.Dnp))
                {
                    var (x0, y0, x1, y1) = Body(part.Footprint);
                    writer.WriteStartElement("g", SvgNamespace);
                    writer.WriteAttributeString("data-reference", part.Footprint.Reference);
                    Line(writer, x0, y0, x1, y1);
                    Line(writer, x0, y1, x1, y0);
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        return output.Append('\n').ToString();
    }

    /// <summary>
    /// With no pads, the body is a 0.5 mm square centred on the footprint position. With pads, it
    /// is the box around each pad's centre widened by half the pad's larger copper side, plus 0.25
    /// mm on every edge. Example: a pad at x = 1 mm with 1.2 × 0.8 mm copper reaches 0.6 mm, so the
    /// left edge is at 0.4 − 0.25 = 0.15 mm.
    /// </summary>
    private static (long X0, long Y0, long X1, long Y1) Body(Footprint footprint)
    {
        const long Margin = 250_000;
        if (footprint.Pads.Count == 0)
            return (footprint.Position.X - Margin, footprint.Position.Y - Margin, footprint.Position.X + Margin, footprint.Position.Y + Margin);
        long Reach(Pad pad) => Math.Max(pad.Padstack.GetPrimaryCopperProps()?.Shape.Size.X ?? 0, pad.Padstack.GetPrimaryCopperProps()?.Shape.Size.Y ?? 0) / 2;
        return (footprint.Pads.Min(pad => pad.AbsolutePosition.X - Reach(pad)) - Margin, footprint.Pads.Min(pad => pad.AbsolutePosition.Y - Reach(pad)) - Margin,
            footprint.Pads.Max(pad => pad.AbsolutePosition.X + Reach(pad)) + Margin, footprint.Pads.Max(pad => pad.AbsolutePosition.Y + Reach(pad)) + Margin);
    }

    /// <summary>
    /// A black SVG line between two points given in nanometres and written in millimetres.
    /// </summary>
    private static void Line(XmlWriter writer, long x1, long y1, long x2, long y2)
    {
        writer.WriteStartElement("line", SvgNamespace);
        writer.WriteAttributeString("x1", Mm(x1));
        writer.WriteAttributeString("y1", Mm(y1));
        writer.WriteAttributeString("x2", Mm(x2));
        writer.WriteAttributeString("y2", Mm(y2));
        writer.WriteAttributeString("stroke", "black");
        writer.WriteEndElement();
    }

    /// <summary>
    /// Uses the Gerber writer's millimetre text, so SVG and Gerber numbers are spelled the same
    /// way.
    /// </summary>
    private static string Mm(long nanometres) => GerberLayerWriter.Mm(nanometres);

    /// <summary>The X2 file attributes: software, creation instant when fixed, project identity, function and polarity.</summary>
    private static IEnumerable<string> Attributes(FabricationExportSettings settings, string function, string polarity)
    {
        yield return "GenerationSoftware,TorlaVo";
        // A creation date appears only when the settings fix an instant, so files without one do
        // not change from run to run.
        if (settings.GenerationInstantUtc is { } instant)
            yield return "CreationDate," + instant.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        if (settings.GerberProjectIdentity is { } identity)
        {
            // The project fields are comma-separated inside one attribute, so commas in each value
            // become underscores after delimiter removal.
            yield return "ProjectId," + Attribute(identity.Name).Replace(",", "_") + "," + Attribute(identity.ProjectId).Replace(",", "_") + "," + Attribute(identity.Revision).Replace(",", "_");
            yield return "SameCoordinates," + Attribute(identity.SameCoordinatesId).Replace(",", "_");
        }
        yield return "FileFunction," + function;
        yield return "FilePolarity," + polarity;
    }

    private static string JobFile(Board board, FabricationExportSettings settings, QualifiedPhysicalStackup stackup, List<(string Path, string Function, string Polarity)> files)
    {
        // The JSON writer must be disposed before ToArray; the inner using block ends first so
        // every byte is flushed into the stream.
        using var stream = new MemoryStream();
        using (var json = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true, NewLine = "\n" }))
        {
            json.WriteStartObject();
            json.WriteStartObject("Header");
            json.WriteStartObject("GenerationSoftware");
            json.WriteString("Vendor", "TorlaVo");
            json.WriteString("Application", "TorlaVo");
            json.WriteEndObject();
            if (settings.GenerationInstantUtc is { } instant)
                json.WriteString("CreationDate", instant.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));
            json.WriteEndObject();
            json.WriteStartObject("GeneralSpecs");
            if (settings.GerberProjectIdentity is { } identity)
            {
                json.WriteStartObject("ProjectId");
                // These strings are written unsanitised because the JSON writer escapes them.
                json.WriteString("Name", identity.Name);
                json.WriteString("GUID", identity.ProjectId);
                json.WriteString("Revision", identity.Revision);
                json.WriteEndObject();
            }
            json.WriteNumber("LayerNumber", stackup.CopperLayers.Count);
            // Converted from nanometres to millimetres as a decimal, so 1,600,000 nm is written
            // exactly as 1.6.
            json.WriteNumber("BoardThickness", stackup.BoardThickness / 1_000_000m);
            json.WriteEndObject();
            json.WriteStartArray("FilesAttributes");
            foreach (var (path, function, polarity) in files)
            {
                json.WriteStartObject();
                json.WriteString("Path", path);
                json.WriteString("FileFunction", function);
                json.WriteString("FilePolarity", polarity);
                json.WriteEndObject();
            }
            json.WriteEndArray();
            json.WriteEndObject();
        }

        return s_utf8.GetString(stream.ToArray()) + "\n";
    }

    /// <summary>
    /// The board's own layer name is used when it is non-empty; otherwise the enum name.
    /// </summary>
    private static string LayerName(Board board, LayerId layer) =>
        board.LayerDescriptors.TryGetValue(layer, out var descriptor) && descriptor.Name.Length > 0 ? descriptor.Name : layer.ToString();

    /// <summary>
    /// Formats with the invariant culture so numbers never pick up a local decimal separator.
    /// </summary>
    private static string Invariant(FormattableString text) => FormattableString.Invariant(text);
}
