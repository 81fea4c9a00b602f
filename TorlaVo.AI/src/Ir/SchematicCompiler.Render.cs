using System.Globalization;
using TorlaVo.AI.Ir.Intent;
using TorlaVo.AI.Ir.Layout;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir;

/// <summary>
/// Rendering a layout plan into a sheet: the planned symbols with their fields, pins and
/// instances, the wires, junctions, labels, power symbols and no-connects; then the power flags,
/// the fit of the drawing into the smallest page frame that holds it, and the checks of the
/// written geometry.
/// </summary>
internal static partial class SchematicCompiler
{
    /// <summary>Schematic grid the drawing is moved by when it is fitted to a page (2.54 mm).</summary>
    const long FrameGrid = 25_400;

    /// <summary>Clearance kept between the drawing and the page border (10 mm border + 5 mm).</summary>
    const long FrameMargin = 15 * SchematicGeometry.IuPerMm;

    const string PowerFlagLibId = "power:PWR_FLAG";

    /// <summary>
    /// Renders <paramref name="plan"/> into <paramref name="schematic"/>. Each placed part's symbol
    /// must be in <paramref name="loaded"/>; it is embedded in the sheet's library symbols when the
    /// sheet lacks it. A part or power symbol whose definition did not load is left out with a
    /// warning (a power rail then gets a local label instead). Every placed part's body box is
    /// appended to <paramref name="placedBoxes"/> under its reference. Returns the symbols placed
    /// and the distinct nets realized by wires, labels and power symbols.
    /// </summary>
    internal static (int SymbolsPlaced, int NetsRealized) RenderPlan(
        Schematic schematic,
        SchematicLayoutPlan plan,
        IReadOnlyDictionary<string, LibSymbol> loaded,
        string rootOccurrencePath,
        string projectName,
        List<string> warnings,
        List<(string Ref, Box2L Box)> placedBoxes,
        SchematicUuidSession uuids,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(schematic);
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(loaded);
        ArgumentNullException.ThrowIfNull(rootOccurrencePath);
        ArgumentNullException.ThrowIfNull(projectName);
        ArgumentNullException.ThrowIfNull(warnings);
        ArgumentNullException.ThrowIfNull(placedBoxes);
        ArgumentNullException.ThrowIfNull(uuids);

        int symbolsPlaced = 0;
        foreach (var placed in plan.Symbols)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var part = placed.Part;
            if (!loaded.TryGetValue(part.SymbolLibId, out var definition))
            {
                warnings.Add($"{part.RefDes}: symbol '{part.SymbolLibId}' did not load; the part was not placed.");
                continue;
            }
            schematic.LibSymbols.TryAdd(part.SymbolLibId, definition);
            var symbol = Hierarchy.PartRealizer.Realize(schematic, part, definition, placed.Position, placed.Orientation,
                placed.Mirror, rootOccurrencePath, projectName, uuids);
            // The reference and value go where the plan put their texts.
            MoveField(symbol, SchSymbol.ReferenceField, placed.Position + placed.Text.ReferenceOffset, hidden: false);
            MoveField(symbol, SchSymbol.ValueField, placed.Position + placed.Text.ValueOffset, placed.HideValue);
            placedBoxes.Add((part.RefDes, SchematicGeometry.Build(schematic).SymbolGraphicalBodyBox(symbol)));
            symbolsPlaced++;
        }

        var nets = new HashSet<string>(StringComparer.Ordinal);
        foreach (var wire in plan.Wires)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A zero-length segment draws nothing and would only leave a dangling end.
            if (wire.Start == wire.End)
                continue;
            schematic.Wires.Add(new SchWire
            {
                Id = uuids.Next("render.wire"), HasExplicitUuid = true, Start = wire.Start, End = wire.End,
            });
            if (!string.IsNullOrEmpty(wire.Net))
                nets.Add(wire.Net);
        }
        foreach (var junction in plan.Junctions.Select(j => j.Position).Distinct())
        {
            schematic.Junctions.Add(new SchJunction
            {
                Id = uuids.Next("render.junction"), HasExplicitUuid = true, Position = junction,
            });
        }
        foreach (var noConnect in plan.NoConnects.Select(n => n.Position).Distinct())
        {
            schematic.NoConnects.Add(new SchNoConnect
            {
                Id = uuids.Next("render.no-connect"), HasExplicitUuid = true, Position = noConnect,
            });
        }
        foreach (var label in plan.Labels)
        {
            schematic.Labels.Add(new SchLabel
            {
                Id = uuids.Next("render.label"), HasExplicitUuid = true, Name = label.Net, Position = label.Position,
                Orientation = label.Orientation, JustifyH = label.JustifyH, JustifyV = label.JustifyV,
            });
            nets.Add(label.Net);
        }
        foreach (var boundary in plan.BoundaryLabels)
        {
            // A flat sheet carries a boundary net on a global label; its text runs away from the anchor.
            var angle = NormalizeDegrees(boundary.Orientation);
            schematic.GlobalLabels.Add(new SchGlobalLabel
            {
                Id = uuids.Next("render.global-label"), HasExplicitUuid = true, Name = boundary.Net,
                Position = boundary.At, Orientation = angle, Shape = boundary.Shape,
                JustifyH = angle is 180 or 270 ? TextJustifyH.Right : TextJustifyH.Left,
            });
            nets.Add(boundary.Net);
        }
        foreach (var power in plan.PowerSymbols)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var libId = "power:" + power.Net;
            if (!loaded.TryGetValue(libId, out var definition))
            {
                warnings.Add($"Power symbol '{libId}' did not load; rail '{power.Net}' is labelled at {Format(power.At)} instead.");
                schematic.Labels.Add(new SchLabel
                {
                    Id = uuids.Next("render.power-label"), HasExplicitUuid = true, Name = power.Net, Position = power.At,
                    JustifyH = TextJustifyH.Left,
                });
                nets.Add(power.Net);
                continue;
            }
            schematic.LibSymbols.TryAdd(libId, definition);
            var reference = "#PWR" + NextPowerFlagNumber(schematic).ToString("000", CultureInfo.InvariantCulture);
            PlaceLibraryDrawn(schematic, definition, libId, power.At, power.Orientation, reference, power.Net,
                rootOccurrencePath, projectName, uuids);
            nets.Add(power.Net);
        }
        return (symbolsPlaced, nets.Count);
    }

    /// <summary>
    /// Draws the design's PWR_FLAG parts that are not on the sheet yet, each tied by a short wire to
    /// its rail where the rendered sheet attaches that rail (a power symbol's pin, else a label of
    /// the net). A rail that a power-output pin drives (<paramref name="outputNets"/>), a flag
    /// whose symbol did not load and a rail with no attachment are skipped with a warning.
    /// </summary>
    internal static void PlacePowerFlags(
        Schematic schematic,
        BoardDesign design,
        IReadOnlyDictionary<string, LibSymbol> loaded,
        IReadOnlySet<string> outputNets,
        string rootOccurrencePath,
        string projectName,
        List<string> warnings,
        SchematicUuidSession uuids,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(schematic);
        ArgumentNullException.ThrowIfNull(design);
        ArgumentNullException.ThrowIfNull(loaded);
        ArgumentNullException.ThrowIfNull(outputNets);
        ArgumentNullException.ThrowIfNull(warnings);
        ArgumentNullException.ThrowIfNull(uuids);
        var onSheet = schematic.Symbols.Select(s => s.Reference).ToHashSet(StringComparer.Ordinal);
        foreach (var flag in design.Parts.Where(IsPowerFlagPart).Where(p => !onSheet.Contains(p.RefDes)))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var net = flag.PinNets.Values.FirstOrDefault(n => !string.IsNullOrEmpty(n));
            if (net is null)
            {
                warnings.Add($"PWR_FLAG {flag.RefDes} skipped: it names no rail.");
                continue;
            }
            if (outputNets.Contains(net))
            {
                warnings.Add($"PWR_FLAG {flag.RefDes} skipped: rail '{net}' is driven by a power-output pin.");
                continue;
            }
            if (!loaded.TryGetValue(flag.SymbolLibId, out var definition))
            {
                warnings.Add($"PWR_FLAG symbol '{flag.SymbolLibId}' did not load; rail '{net}' left undriven.");
                continue;
            }
            if (RailAttachment(schematic, net) is not { } railPoint)
            {
                warnings.Add($"PWR_FLAG {flag.RefDes} skipped: rail '{net}' has no power symbol or label on the sheet.");
                continue;
            }
            schematic.LibSymbols.TryAdd(flag.SymbolLibId, definition);
            var origin = FreeFlagOrigin(schematic, flag.SymbolLibId, railPoint);
            DrawPowerFlagOnRail(schematic, flag, origin, 0, railPoint, flag.SymbolLibId,
                rootOccurrencePath, projectName, uuids);
        }
    }

    /// <summary>
    /// Places the flag part's symbol at <paramref name="flagOrigin"/> and wires its pin to
    /// <paramref name="railPoint"/> (one horizontal then one vertical segment) when they differ.
    /// The symbol definition must already be in the sheet's library symbols.
    /// </summary>
    internal static void DrawPowerFlagOnRail(
        Schematic schematic,
        DesignPart flag,
        Vector2L flagOrigin,
        double orientation,
        Vector2L railPoint,
        string flagLibId,
        string rootOccurrencePath,
        string projectName,
        SchematicUuidSession uuids)
    {
        ArgumentNullException.ThrowIfNull(schematic);
        ArgumentNullException.ThrowIfNull(flag);
        ArgumentNullException.ThrowIfNull(uuids);
        if (!schematic.LibSymbols.TryGetValue(flagLibId, out var definition))
            throw new SchematicCompilerContractException(
                $"PWR_FLAG {flag.RefDes}: symbol '{flagLibId}' is not embedded in the sheet.");
        var symbol = PlaceLibraryDrawn(schematic, definition, flagLibId, flagOrigin, orientation, flag.RefDes,
            flag.Value, rootOccurrencePath, projectName, uuids);
        var pin = SchematicGeometry.Build(schematic).Pins(symbol).Select(p => p.World).DefaultIfEmpty(flagOrigin).First();
        if (pin == railPoint)
            return;
        var corner = new Vector2L(railPoint.X, pin.Y);
        foreach (var (start, end) in new[] { (pin, corner), (corner, railPoint) }.Where(s => s.Item1 != s.Item2))
        {
            schematic.Wires.Add(new SchWire
            {
                Id = uuids.Next("render.power-flag.wire"), HasExplicitUuid = true, Start = start, End = end,
            });
        }
    }

    /// <summary>
    /// Fits the drawing into a page frame: the intent's paper (and orientation) when it names one, else the smallest
    /// page of the ladder (the synthesized ladder for a synthesized flat design) whose frame holds
    /// the drawing with its margin clear of the title block. The drawing is then moved, on the
    /// schematic grid, to the frame's top left. A drawing larger than the largest page is kept on
    /// that page with a warning.
    /// </summary>
    internal static void NormalizeIntoFrame(
        Schematic schematic,
        List<string> warnings,
        bool synthesizedFlatPath,
        SchematicPageSelectionProfile pageSelection,
        PaperHint? intentPaper,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(schematic);
        ArgumentNullException.ThrowIfNull(warnings);
        ArgumentNullException.ThrowIfNull(pageSelection);
        cancellationToken.ThrowIfCancellationRequested();
        if (DrawingBox(schematic) is not { } drawing)
            return;
        var ladder = synthesizedFlatPath ? pageSelection.SynthesizedCandidates : pageSelection.LegacyCandidates;
        SchematicPageCandidate? hinted = string.IsNullOrWhiteSpace(intentPaper?.Size)
            ? null
            : new SchematicPageCandidate(intentPaper.Size, intentPaper.PreferPortrait);
        IEnumerable<SchematicPageCandidate> candidates = hinted is null ? ladder : [hinted];
        SchematicPageCandidate? chosen = null;
        foreach (var candidate in candidates)
        {
            if (Fits(drawing, candidate))
            {
                chosen = candidate;
                break;
            }
        }
        if (chosen is null)
        {
            chosen = hinted ?? ladder[^1];
            var (w, h) = SchematicGeometry.PaperSizeMm(chosen.Paper, chosen.Portrait);
            warnings.Add(string.Create(CultureInfo.InvariantCulture,
                $"The drawing ({drawing.Width / (double)SchematicGeometry.IuPerMm:0.#} x {drawing.Height / (double)SchematicGeometry.IuPerMm:0.#} mm) does not fit page {chosen.Paper} ({w} x {h} mm); it overflows the frame."));
        }
        schematic.Paper = chosen.Paper;
        schematic.IsPortraitPaper = chosen.Portrait;
        var target = new Vector2L(FrameMargin, FrameMargin);
        var delta = new Vector2L(SnapUp(target.X - drawing.Left), SnapUp(target.Y - drawing.Top));
        if (delta != Vector2L.Zero)
            Translate(schematic, delta);
    }

    /// <summary>
    /// Reports each placed part that is missing from the sheet, whose body overlaps another placed
    /// part's body, or that leaves the page frame, measured on the sheet as it will be written.
    /// </summary>
    internal static void VerifyLayout(
        List<(string Ref, Box2L Box)> placedBoxes,
        Schematic schematic,
        List<string> warnings)
    {
        ArgumentNullException.ThrowIfNull(placedBoxes);
        ArgumentNullException.ThrowIfNull(schematic);
        ArgumentNullException.ThrowIfNull(warnings);
        var geometry = SchematicGeometry.Build(schematic);
        var frame = geometry.SheetFrame;
        var boxes = new List<(string Ref, Box2L Box)>();
        foreach (var reference in placedBoxes.Select(p => p.Ref).Distinct(StringComparer.Ordinal))
        {
            var symbol = schematic.Symbols.FirstOrDefault(s => s.Reference == reference);
            if (symbol is null)
            {
                warnings.Add($"LAYOUT: {reference} was planned but is not on the sheet.");
                continue;
            }
            var box = geometry.SymbolBodyBox(symbol);
            boxes.Add((reference, box));
            if (!frame.Contains(geometry.SymbolGraphicalBodyBox(symbol)))
                warnings.Add($"LAYOUT: {reference} lies outside the {schematic.Paper} page frame.");
        }
        for (int i = 0; i < boxes.Count; i++)
        {
            for (int j = i + 1; j < boxes.Count; j++)
            {
                var (a, b) = (boxes[i].Box, boxes[j].Box);
                // Touching edges are not an overlap: the interiors must share area.
                if (a.Left < b.Right && b.Left < a.Right && a.Top < b.Bottom && b.Top < a.Bottom)
                    warnings.Add($"LAYOUT: {boxes[i].Ref} and {boxes[j].Ref} overlap.");
            }
        }
    }

    /// <summary>
    /// Every wire end must land on something that connects it: a symbol pin, another wire (at its
    /// end or along it), a label, a junction, a no-connect, a bus entry or a sheet pin. Throws a
    /// <see cref="SchematicCompilerContractException"/> naming the dangling ends.
    /// </summary>
    internal static void VerifyWireEndpointsAnchored(Schematic schematic)
    {
        ArgumentNullException.ThrowIfNull(schematic);
        var geometry = SchematicGeometry.Build(schematic);
        var anchors = new HashSet<Vector2L>(schematic.Symbols.SelectMany(s => geometry.Pins(s)).Select(p => p.World));
        anchors.UnionWith(schematic.Labels.Select(l => l.Position));
        anchors.UnionWith(schematic.GlobalLabels.Select(l => l.Position));
        anchors.UnionWith(schematic.HierarchicalLabels.Select(l => l.Position));
        anchors.UnionWith(schematic.DirectiveLabels.Select(l => l.Position));
        anchors.UnionWith(schematic.Junctions.Select(j => j.Position));
        anchors.UnionWith(schematic.NoConnects.Select(n => n.Position));
        anchors.UnionWith(schematic.BusEntries.SelectMany(e => new[] { e.Position, e.Position + e.Size }));
        anchors.UnionWith(schematic.Sheets.SelectMany(s => s.Pins).Select(p => p.Position));
        var dangling = new List<string>();
        for (int i = 0; i < schematic.Wires.Count; i++)
        {
            var wire = schematic.Wires[i];
            foreach (var end in new[] { wire.Start, wire.End })
            {
                if (anchors.Contains(end))
                    continue;
                bool onOther = false;
                for (int j = 0; j < schematic.Wires.Count && !onOther; j++)
                    onOther = j != i && OnSegment(end, schematic.Wires[j].Start, schematic.Wires[j].End);
                if (!onOther)
                    dangling.Add(Format(end));
            }
        }
        if (dangling.Count > 0)
            throw new SchematicCompilerContractException(
                $"{dangling.Count} wire end(s) connect to nothing: {string.Join(", ", dangling.Take(8))}" +
                (dangling.Count > 8 ? ", ..." : "") + ".");
    }

    /// <summary>KiCad power-flag parts: a PWR_FLAG symbol, or a '#' reference with the PWR_FLAG value.</summary>
    static bool IsPowerFlagPart(DesignPart part)
        => part.SemanticSymbolLibId.Equals(PowerFlagLibId, StringComparison.Ordinal)
           || part.SymbolLibId.Equals(PowerFlagLibId, StringComparison.Ordinal)
           || (part.RefDes.StartsWith('#') && part.Value == "PWR_FLAG");

    static void MoveField(SchSymbol symbol, string name, Vector2L at, bool hidden)
    {
        if (symbol.Fields.Find(f => f.Name == name) is not { } field)
            return;
        field.Position = at;
        field.IsHidden = hidden;
    }

    /// <summary>
    /// A power or flag symbol realized like any part, its fields then moved where its library
    /// definition draws them (the '#' reference hidden), and kept out of the BOM and board.
    /// </summary>
    static SchSymbol PlaceLibraryDrawn(
        Schematic schematic, LibSymbol definition, string libId, Vector2L position, double orientation,
        string reference, string value, string rootOccurrencePath, string projectName, SchematicUuidSession uuids)
    {
        var part = new DesignPart
        {
            RefDes = reference, Value = value, SymbolLibId = libId, FootprintLibId = string.Empty, BlockInstance = string.Empty,
        };
        var symbol = Hierarchy.PartRealizer.Realize(schematic, part, definition, position, orientation,
            MirrorDirection.None, rootOccurrencePath, projectName, uuids);
        symbol.InBom = false;
        symbol.OnBoard = false;
        foreach (var property in definition.Properties)
        {
            MoveField(symbol, property.Name,
                SchematicGeometry.ToWorld(property.Position, position, orientation, MirrorDirection.None),
                property.Name == SchSymbol.ReferenceField || property.IsHidden);
        }
        MoveField(symbol, SchSymbol.ReferenceField, symbol.Fields.First(f => f.Name == SchSymbol.ReferenceField).Position, hidden: true);
        return symbol;
    }

    /// <summary>Where the sheet attaches a rail: the top-left power symbol pin of the net, else its top-left label.</summary>
    static Vector2L? RailAttachment(Schematic schematic, string net)
    {
        var geometry = SchematicGeometry.Build(schematic);
        var powerLibId = "power:" + net;
        var pins = schematic.Symbols
            .Where(s => s.LibId == powerLibId || (s.Reference.StartsWith("#PWR", StringComparison.Ordinal) && s.Value == net))
            .SelectMany(s => geometry.Pins(s)).Select(p => p.World)
            .Concat(schematic.GlobalLabels.Where(l => l.Name == net).Select(l => l.Position))
            .Concat(schematic.Labels.Where(l => l.Name == net).Select(l => l.Position))
            .ToList();
        return pins.Count == 0 ? null : pins.OrderBy(p => p.Y).ThenBy(p => p.X).First();
    }

    /// <summary>
    /// A flag origin beside the rail point (left first, then right, further out each try) whose
    /// symbol box meets no other symbol's box and no wire end.
    /// </summary>
    static Vector2L FreeFlagOrigin(Schematic schematic, string flagLibId, Vector2L railPoint)
    {
        var geometry = SchematicGeometry.Build(schematic);
        var taken = schematic.Symbols.Select(s => geometry.SymbolFullBox(s)).ToList();
        var ends = schematic.Wires.SelectMany(w => new[] { w.Start, w.End }).ToHashSet();
        for (int step = 3; step <= 12; step++)
        {
            foreach (var sign in new[] { -1, 1 })
            {
                var origin = new Vector2L(railPoint.X + sign * step * FrameGrid, railPoint.Y);
                var box = SymbolBoxFor(schematic.LibSymbols, flagLibId, origin, 0, MirrorDirection.None);
                if (!ends.Contains(origin) && !taken.Any(t => t.IntersectsWith(box)))
                    return origin;
            }
        }
        return new Vector2L(railPoint.X - 3 * FrameGrid, railPoint.Y);
    }

    /// <summary>The box of everything drawn on the sheet, or null when the sheet is empty.</summary>
    static Box2L? DrawingBox(Schematic schematic)
    {
        var geometry = SchematicGeometry.Build(schematic);
        var boxes = new List<Box2L>();
        boxes.AddRange(schematic.Symbols.Select(geometry.SymbolFullBox));
        boxes.AddRange(schematic.Wires.Select(w => Box2L.FromCorners(w.Start, w.End)));
        boxes.AddRange(schematic.Junctions.Select(j => new Box2L(j.Position, Vector2L.Zero)));
        boxes.AddRange(schematic.NoConnects.Select(n => new Box2L(n.Position, Vector2L.Zero)));
        foreach (var item in schematic.Labels.Cast<SchematicItem>().Concat(schematic.GlobalLabels)
                     .Concat(schematic.HierarchicalLabels).Concat(schematic.Texts).Concat(schematic.TextBoxes))
            boxes.AddRange(SchematicGeometry.TextBoxes(item));
        return boxes.Count == 0 ? null : boxes.Aggregate((a, b) => a.Union(b));
    }

    /// <summary>Whether the drawing, with its margin, fits the page and stays above its title block.</summary>
    static bool Fits(Box2L drawing, SchematicPageCandidate candidate)
    {
        var (w, h) = SchematicGeometry.PaperSizeMm(candidate.Paper, candidate.Portrait);
        var width = w * SchematicGeometry.IuPerMm - 2 * FrameMargin;
        // The title block (36 mm) stays clear below the drawing.
        var height = h * SchematicGeometry.IuPerMm - 2 * FrameMargin - 36 * SchematicGeometry.IuPerMm;
        return drawing.Width + FrameGrid <= width && drawing.Height + FrameGrid <= height;
    }

    static long SnapUp(long value) => (long)Math.Ceiling(value / (double)FrameGrid) * FrameGrid;

    /// <summary>Moves every item of the sheet, with its fields, by <paramref name="d"/>.</summary>
    static void Translate(Schematic schematic, Vector2L d)
    {
        foreach (var symbol in schematic.Symbols)
        {
            symbol.Position += d;
            foreach (var field in symbol.Fields)
                field.Position += d;
        }
        foreach (var wire in schematic.Wires)
        {
            wire.Start += d;
            wire.End += d;
        }
        foreach (var bus in schematic.Buses)
        {
            bus.Start += d;
            bus.End += d;
        }
        foreach (var entry in schematic.BusEntries)
            entry.Position += d;
        foreach (var junction in schematic.Junctions)
            junction.Position += d;
        foreach (var noConnect in schematic.NoConnects)
            noConnect.Position += d;
        foreach (var label in schematic.Labels.Cast<SchLabelBase>().Concat(schematic.GlobalLabels)
                     .Concat(schematic.HierarchicalLabels).Concat(schematic.DirectiveLabels))
            label.Position += d;
        foreach (var text in schematic.Texts)
            text.Position += d;
        foreach (var box in schematic.TextBoxes)
        {
            box.Start += d;
            box.End += d;
        }
        foreach (var shape in schematic.Shapes)
        {
            shape.Start += d;
            shape.End += d;
            shape.Points = [.. shape.Points.Select(p => p + d)];
        }
        foreach (var image in schematic.Images)
            image.Position += d;
        foreach (var area in schematic.RuleAreas)
            area.Points = [.. area.Points.Select(p => p + d)];
    }

    static bool OnSegment(Vector2L p, Vector2L a, Vector2L b)
    {
        if (p.X < Math.Min(a.X, b.X) || p.X > Math.Max(a.X, b.X) || p.Y < Math.Min(a.Y, b.Y) || p.Y > Math.Max(a.Y, b.Y))
            return false;
        return (b.X - a.X) * (p.Y - a.Y) == (b.Y - a.Y) * (p.X - a.X);
    }

    static double NormalizeDegrees(double degrees) => ((degrees % 360) + 360) % 360;

    static string Format(Vector2L p)
        => string.Create(CultureInfo.InvariantCulture,
            $"({p.X / (double)SchematicGeometry.IuPerMm:0.##}, {p.Y / (double)SchematicGeometry.IuPerMm:0.##}) mm");
}
