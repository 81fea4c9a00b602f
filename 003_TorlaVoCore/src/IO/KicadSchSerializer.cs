/*
 * Turns a Schematic back into text by comparing, for each item, definition and header token, the
 * text the model would produce now with the text produced when it was read. If they still match,
 * the stored source text is emitted; otherwise the fresh text is merged with the unmodelled source
 * tokens by UnmodelledTokens.Merge. The snapshots live in a weak table keyed by object identity;
 * the parser fills it through Remember and RememberHeader once each object's fields are set.
 * Copies of objects get the original's snapshot through CopySnapshot. A schematic without header
 * tokens is treated as built in memory and gets its header and tables from the model in a fixed
 * keyword order.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.Core.IO;

/// <summary>
/// Writes a <see cref="Schematic"/> as .kicad_sch text. Items and header sections read from a file
/// are written back as their exact source text while their modelled state is unchanged; edited or
/// new ones are written from the model. Header tokens come first, then the items in the order of
/// <see cref="Schematic.FileOrderedItems"/> (items added since after them), then the instance tables.
/// </summary>
public static class KicadSchSerializer
{
    /// <summary>
    /// Generated is what the generators produced at Remember time; Raw is the source text to emit
    /// for as long as that still matches.
    /// </summary>
    sealed record Snapshot(string Generated, string Raw);

    /// <summary>
    /// Keys are compared by reference and held weakly, so a snapshot disappears with its object and
    /// never keeps it alive. Distinct objects with equal values do not share snapshots.
    /// </summary>
    static readonly ConditionalWeakTable<object, Snapshot> Snapshots = new();

    /// <summary>
    /// Items whose Generate result is null get no snapshot; SerializeItem then writes their
    /// RawSExpr directly.
    /// </summary>
    internal static void Remember(SchematicItem item)
    {
        if (item.RawSExpr is { } raw && Generate(item) is { } generated)
            Snapshots.AddOrUpdate(item, new Snapshot(generated, raw));
    }

    /// <summary>
    /// The "\t" indent must be the same as in SerializeLibSymbolDefinition, or the stored generated
    /// text would never match.
    /// </summary>
    internal static void Remember(LibSymbol definition)
    {
        if (definition.RawSExpr is { } raw)
            Snapshots.AddOrUpdate(definition, new Snapshot(LibSymbolText(definition, "\t"), raw));
    }

    /// <summary>
    /// Tokens for which HeaderText returns null get no snapshot, and HeaderOrRaw then emits their
    /// raw text unchanged.
    /// </summary>
    internal static void RememberHeader(Schematic sch, UnknownSExprNode header)
    {
        if (HeaderText(sch, SExprWriter.KeywordOf(header.RawText)) is { } generated)
            Snapshots.AddOrUpdate(header, new Snapshot(generated, header.RawText));
    }

    /// <summary>A copy of a definition that writes back as the original does.</summary>
    internal static LibSymbol CloneLibSymbol(LibSymbol definition)
    {
        // The definition round-trips through text: it is serialized (as its raw text while
        // unchanged) and parsed again. ParseLibSymbolNode registers a snapshot for the new object.
        // SourceLibraryName is not part of the text, so it is copied by hand.
        var copy = KicadSchParser.ParseLibSymbolDefinition(SerializeLibSymbolDefinition(definition));
        copy.SourceLibraryName = definition.SourceLibraryName;
        return copy;
    }

    /// <summary>Gives a copied schematic the source header tokens of the original, with their read state.</summary>
    internal static void CopyTokens(Schematic source, Schematic copy)
    {
        // Each clone is a new object and needs its own table entry. It receives the original's
        // snapshot, so it is compared with the text generated at load time, not with its state
        // when copied.
        UnknownSExprNode Copy(UnknownSExprNode token)
        {
            var clone = new UnknownSExprNode(token.RawText);
            CopySnapshot(token, clone);
            return clone;
        }
        copy.LeadingTokens.AddRange(source.LeadingTokens.Select(Copy));
        copy.TrailingTokens.AddRange(source.TrailingTokens.Select(Copy));
    }

    /// <summary>Lets a copy of an item write back as the original would (verbatim while unchanged since the read).</summary>
    internal static void CopySnapshot(object original, object copy)
    {
        // When the original has no snapshot nothing is added, and the copy is always written from
        // its model.
        if (Snapshots.TryGetValue(original, out var snap)) Snapshots.AddOrUpdate(copy, snap);
    }

    /// <summary>
    /// UTF8Encoding(false) writes the file without a byte-order mark.
    /// </summary>
    public static void SerializeToFile(Schematic schematic, string path) =>
        File.WriteAllText(path, Serialize(schematic), new UTF8Encoding(false));

    public static string Serialize(Schematic sch)
    {
        var sb = new StringBuilder("(kicad_sch\n");
        // Trimming removes whitespace around raw spans, so each top-level entry starts on its own
        // line behind exactly one tab.
        void Emit(string text) => sb.Append('\t').Append(text.Trim()).Append('\n');
        // Any header token at all marks the schematic as read from a file; its header then comes
        // only from those tokens.
        bool fromFile = sch.LeadingTokens.Count + sch.TrailingTokens.Count > 0;
        if (fromFile)
        {
            foreach (var header in sch.LeadingTokens) Emit(HeaderOrRaw(sch, header, SExprWriter.KeywordOf(header.RawText)));
        }
        else
        {
            // An empty result, such as uuid when HasExplicitUuid is false, fails the Length > 0
            // test and is not emitted.
            foreach (var keyword in new[] { "version", "generator", "generator_version", "uuid", "paper", "title_block", "lib_symbols" })
                if (HeaderText(sch, keyword) is { Length: > 0 } text) Emit(text);
        }
        // Items removed from the schematic since loading are still listed in FileOrderedItems; the
        // live set filters them out. The written set prevents duplicates, and the second loop then
        // appends items added since, in AllItems order.
        var live = new HashSet<SchematicItem>(sch.AllItems(), ReferenceEqualityComparer.Instance);
        var written = new HashSet<SchematicItem>(ReferenceEqualityComparer.Instance);
        foreach (var item in sch.FileOrderedItems)
            if (live.Contains(item) && written.Add(item)) Emit(SerializeItem(sch, item));
        foreach (var item in sch.AllItems())
            if (written.Add(item)) Emit(SerializeItem(sch, item));
        if (fromFile)
        {
            foreach (var header in sch.TrailingTokens) Emit(HeaderOrRaw(sch, header, SExprWriter.KeywordOf(header.RawText)));
        }
        else
        {
            foreach (var keyword in new[] { "sheet_instances", "symbol_instances", "embedded_fonts" })
                if (HeaderText(sch, keyword) is { Length: > 0 } text) Emit(text);
        }
        return sb.Append(")\n").ToString();
    }

    /// <summary>
    /// There are three outcomes: an unmodelled keyword gives the raw text, a generated text equal
    /// to the snapshot gives the raw text, and anything else gives the regenerated text. For
    /// example, after Paper changes from A4 to A3 the generated text no longer matches, and the new
    /// paper line is written.
    /// </summary>
    static string HeaderOrRaw(Schematic sch, UnknownSExprNode header, string keyword)
    {
        var generated = HeaderText(sch, keyword);
        if (generated is null) return header.RawText;
        return Snapshots.TryGetValue(header, out var snap) && snap.Generated == generated ? snap.Raw : generated;
    }

    /// <summary>
    /// One item as written in the sheet: its source text when unchanged, else from the model with
    /// the source tokens the model does not hold.
    /// </summary>
    public static string SerializeItem(Schematic schematic, SchematicItem item)
    {
        // When Generate returns null, the raw text is used, or an empty string if there is none. A
        // changed item is rebuilt from the model and merged with its source text using the
        // Modelled keyword set.
        var generated = Generate(item);
        if (Snapshots.TryGetValue(item, out var snap) && snap.Generated == generated) return snap.Raw;
        return generated is null ? item.RawSExpr ?? "" : UnmodelledTokens.Merge(generated, item.RawSExpr, Modelled);
    }

    /// <summary>Keywords the item generators write themselves.</summary>
    static readonly HashSet<string> Modelled = ["lib_id", "lib_name", "at", "mirror", "unit", "body_style", "convert", "in_bom",
        "on_board", "dnp", "uuid", "property", "pin", "instances", "pts", "stroke", "size", "diameter", "color", "shape",
        "effects", "start", "end", "center", "radius", "fill"];

    /// <summary>A symbol definition, <c>(symbol "Lib:Name" ...)</c>: its source text when unchanged, else from the model.</summary>
    public static string SerializeLibSymbolDefinition(LibSymbol definition)
    {
        // The indent is the same one used in Remember(LibSymbol); the merge for a changed
        // definition uses LibModelled.
        var generated = LibSymbolText(definition, "\t");
        return Snapshots.TryGetValue(definition, out var snap) && snap.Generated == generated
            ? snap.Raw
            : UnmodelledTokens.Merge(generated, definition.RawSExpr, LibModelled);
    }

    /// <summary>Keywords the symbol definition generator writes itself.</summary>
    static readonly HashSet<string> LibModelled = ["extends", "power", "in_bom", "on_board", "property", "symbol"];

    /// <summary>A header section from the model; null for sections the model does not hold.</summary>
    static string? HeaderText(Schematic sch, string keyword) => keyword switch
    {
        "version" => $"(version {sch.FormatVersion.ToString(CultureInfo.InvariantCulture)})",
        "generator" => $"(generator {Q(sch.Generator)})",
        "generator_version" => sch.GeneratorVersion is { } gv ? $"(generator_version {Q(gv)})" : "",
        "uuid" => sch.HasExplicitUuid ? $"(uuid {Q(sch.Uuid)})" : "",
        "paper" => $"(paper {Q(sch.Paper)}{(sch.IsPortraitPaper ? " portrait" : "")})",
        "title_block" => sch.Title is null && sch.Date is null && sch.Revision is null && sch.Company is null ? ""
            : "(title_block" + Opt("title", sch.Title) + Opt("date", sch.Date) + Opt("rev", sch.Revision) + Opt("company", sch.Company) + ")",
        "lib_symbols" => "(lib_symbols" + string.Concat(sch.LibSymbols.Values.Select(d => "\n\t\t" + SerializeLibSymbolDefinition(d))) + (sch.LibSymbols.Count > 0 ? "\n\t)" : ")"),
        "sheet_instances" => sch.SheetInstances.Count == 0 ? "" : "(sheet_instances" + string.Concat(sch.SheetInstances
            .Select(i => $" (path {Q(i.Path)} (page {Q(i.Page)}))")) + ")",
        "symbol_instances" => sch.SymbolInstances.Count == 0 ? "" : "(symbol_instances" + string.Concat(sch.SymbolInstances
            .Select(i => $" (path {Q(i.Path)} (reference {Q(i.Reference)}) (unit {I(i.Unit)}))")) + ")",
        "embedded_fonts" => sch.EmbeddedFonts is { } fonts ? $"(embedded_fonts {YesNo(fonts)})" : "",
        _ => null,
    };

    /// <summary>
    /// A null value omits the token entirely, while an empty string is still written as a quoted
    /// empty value.
    /// </summary>
    static string Opt(string keyword, string? value) => value is null ? "" : $" ({keyword} {Q(value)})";

    /// <summary>An item from its modelled state alone; null for items kept only as source text.</summary>
    static string? Generate(SchematicItem item) => item switch
    {
        SchSymbol s => SymbolText(s),
        SchWire w => $"(wire (pts (xy {Xy(w.Start)}) (xy {Xy(w.End)})) (stroke (width {Mm(w.StrokeWidth)}) (type {Stroke(w.StrokeStyle)}){(w.StrokeColor is { } c ? $" (color {c})" : "")}){Uuid(w)})",
        SchBus b => $"(bus (pts (xy {Xy(b.Start)}) (xy {Xy(b.End)})) (stroke (width 0) (type default)){Uuid(b)})",
        SchBusEntry e => $"(bus_entry (at {Xy(e.Position)}) (size {Xy(e.Size)}) (stroke (width 0) (type default)){Uuid(e)})",
        SchJunction j => $"(junction (at {Xy(j.Position)}) (diameter 0) (color 0 0 0 0){Uuid(j)})",
        SchNoConnect n => $"(no_connect (at {Xy(n.Position)}){Uuid(n)})",
        SchLabel l => LabelText("label", l, null),
        SchGlobalLabel g => LabelText("global_label", g, g.Shape),
        SchHierarchicalLabel h => LabelText("hierarchical_label", h, h.Shape),
        SchText t => $"(text {Q(t.Value)} (at {Xy(t.Position)} {Num(t.Orientation)}) (effects (font (size {Mm(t.TextHeight)} {Mm(t.TextWidth)}){(t.IsBold ? " (bold yes)" : "")}){Justify(t.JustifyH, TextJustifyV.Center, false)}){Uuid(t)})",
        SchShape s => ShapeText(s),
        SchSheet s => SheetText(s),
        _ => null,
    };

    /// <summary>
    /// Only global and hierarchical labels pass a shape. Thickness is written only when set, and
    /// centred, unmirrored text gets no justify token.
    /// </summary>
    static string LabelText(string keyword, SchLabelBase l, LabelShape? shape) =>
        $"({keyword} {Q(l.Name)}{(shape is { } s ? $" (shape {ShapeToken(s)})" : "")} (at {Xy(l.Position)} {Num(l.Orientation)}) (effects (font (size {Mm(l.TextHeight)} {Mm(l.TextWidth)}){(l.Thickness is { } t ? $" (thickness {Mm(t)})" : "")}{(l.IsBold ? " (bold yes)" : "")}{(l.IsItalic ? " (italic yes)" : "")}){Justify(l.JustifyH, l.JustifyV, l.IsMirrored)}){Uuid(l)})";

    /// <summary>
    /// A circle's Start is its centre and End a point on its rim. For example, Start (0,0) and End
    /// (30 000, 40 000) give a radius of 50 000 units, written as 5. Stroke and fill are always
    /// written as fixed defaults.
    /// </summary>
    static string ShapeText(SchShape s) => s.ShapeType switch
    {
        SchShapeType.Rectangle => $"(rectangle (start {Xy(s.Start)}) (end {Xy(s.End)}) (stroke (width 0) (type default)) (fill (type none)){Uuid(s)})",
        SchShapeType.Circle => $"(circle (center {Xy(s.Start)}) (radius {Mm((long)Math.Round(s.Start.DistanceTo(s.End)))}) (stroke (width 0) (type default)) (fill (type none)){Uuid(s)})",
        _ => $"({(s.ShapeType == SchShapeType.Bezier ? "bezier" : s.ShapeType == SchShapeType.Arc ? "arc" : "polyline")} (pts {string.Join(' ', s.Points.Select(p => $"(xy {Xy(p)})"))}) (stroke (width 0) (type default)) (fill (type none)){Uuid(s)})",
    };

    /// <summary>
    /// The unit is always written, body_style only when it differs from 1, and convert never.
    /// Fields and pins each sit on a line indented by two tabs, and the closing paren sits behind
    /// one tab to line up with Emit's indent.
    /// </summary>
    static string SymbolText(SchSymbol s)
    {
        var sb = new StringBuilder($"(symbol (lib_id {Q(s.LibId)})");
        if (s.LibName is { } libName) sb.Append($" (lib_name {Q(libName)})");
        sb.Append($" (at {Xy(s.Position)} {Num(s.Orientation)})");
        if (s.Mirror is MirrorDirection.X or MirrorDirection.Y) sb.Append($" (mirror {(s.Mirror == MirrorDirection.X ? "x" : "y")})");
        sb.Append($" (unit {I(s.Unit)})");
        if (s.BodyStyle != 1) sb.Append($" (body_style {I(s.BodyStyle)})");
        sb.Append($" (in_bom {YesNo(s.InBom)}) (on_board {YesNo(s.OnBoard)}) (dnp {YesNo(s.Dnp)}){Uuid(s)}");
        foreach (var field in s.Fields) sb.Append("\n\t\t").Append(FieldText(field));
        // A placed pin keeps its uuid (KiCad writes one on every pin); only a pin read without one stays bare.
        foreach (var pin in s.Pins) sb.Append($"\n\t\t(pin {Q(pin.Number)}{(pin.Id != Guid.Empty ? $" (uuid {Q(pin.Id)})" : "")})");
        if (s.Instances.Count > 0)
        {
            sb.Append("\n\t\t(instances");
            // GroupBy keeps the order in which each project name first appears, so paths of one
            // project stay together.
            foreach (var project in s.Instances.GroupBy(i => i.ProjectName))
                sb.Append($" (project {Q(project.Key)}{string.Concat(project.Select(i => $" (path {Q(i.Path)} (reference {Q(i.Reference)}) (unit {I(i.Unit)}))"))})");
            sb.Append(')');
        }
        return sb.Append("\n\t)").ToString();
    }

    /// <summary>
    /// Every pin is written with an effects font size, even if the source pin had none.
    /// </summary>
    static string SheetText(SchSheet s)
    {
        var sb = new StringBuilder($"(sheet (at {Xy(s.Position)}) (size {Xy(s.Size)}){Uuid(s)}");
        foreach (var field in s.Properties) sb.Append("\n\t\t").Append(FieldText(field));
        foreach (var pin in s.Pins)
            sb.Append($"\n\t\t(pin {Q(pin.Name)} {ShapeToken(pin.Shape)} (at {Xy(pin.Position)} {Num(pin.Orientation)}){Uuid(pin)} (effects (font (size {Mm(pin.TextHeight)} {Mm(pin.TextWidth)}))))");
        if (s.Instances.Count > 0)
        {
            sb.Append("\n\t\t(instances");
            foreach (var project in s.Instances.GroupBy(i => i.ProjectName))
                sb.Append($" (project {Q(project.Key)}{string.Concat(project.Select(i => $" (path {Q(i.Path)} (page {Q(i.Page)}))"))})");
            sb.Append(')');
        }
        return sb.Append("\n\t)").ToString();
    }

    /// <summary>
    /// A hidden field gets a (hide yes) token, while a visible one gets no hide token.
    /// </summary>
    static string FieldText(SchField f) =>
        $"(property {Q(f.Name)} {Q(f.Value)} (at {Xy(f.Position)} {Num(f.Orientation)}){(f.IsHidden ? " (hide yes)" : "")} (effects (font (size {Mm(f.TextHeight)} {Mm(f.TextWidth)}){(f.Thickness is { } t ? $" (thickness {Mm(t)})" : "")}{(f.IsBold ? " (bold yes)" : "")}{(f.IsItalic ? " (italic yes)" : "")}){Justify(f.JustifyH, f.JustifyV, f.IsMirrored)}))";

    /// <summary>
    /// The indent is the base for the nested lines: with "\t", each child line starts with three
    /// tabs and each unit's graphics, texts and pins with four. Texts and text boxes are emitted
    /// from their stored strings. A pin's name and number sizes are each written as both width and
    /// height.
    /// </summary>
    static string LibSymbolText(LibSymbol d, string indent)
    {
        var sb = new StringBuilder($"(symbol {Q(d.Name)}");
        var inner = "\n" + indent + "\t\t";
        if (d.Extends is { } extends) sb.Append($"{inner}(extends {Q(extends)})");
        if (d.IsPower) sb.Append(d.PowerScope == PowerScope.Local ? $"{inner}(power local)" : $"{inner}(power)");
        sb.Append($"{inner}(in_bom {YesNo(d.InBom)}){inner}(on_board {YesNo(d.OnBoard)})");
        foreach (var field in d.Properties) sb.Append(inner).Append(FieldText(field));
        foreach (var sub in d.SubSymbols)
        {
            sb.Append($"{inner}(symbol {Q(sub.Name)}");
            foreach (var g in sub.Graphics) sb.Append(inner).Append('\t').Append(GraphicText(g));
            foreach (var t in sub.Texts) sb.Append(inner).Append('\t').Append(t.RawSExpr);
            foreach (var t in sub.TextBoxes) sb.Append(inner).Append('\t').Append(t.RawSExpr);
            foreach (var p in sub.Pins)
                sb.Append(inner).Append('\t').Append($"(pin {PinTypeToken(p.ElectricalType)} {PinShapeToken(p.GraphicShape)} (at {Xy(p.Position)} {Num(p.Orientation)}) (length {Mm(p.Length)}){(p.IsHidden ? " (hide yes)" : "")} (name {Q(p.Name)} (effects (font (size {Mm(p.NameTextSize)} {Mm(p.NameTextSize)})))) (number {Q(p.Number)} (effects (font (size {Mm(p.NumberTextSize)} {Mm(p.NumberTextSize)})))))");
            sb.Append(inner).Append(')');
        }
        return sb.Append('\n').Append(indent).Append(')').ToString();
    }

    /// <summary>
    /// An arc's Center is written as its mid point, which mirrors how the parser reads mid into
    /// Center.
    /// </summary>
    static string GraphicText(LibSymbolGraphic g)
    {
        var stroke = $"(stroke (width {Mm(g.StrokeWidth)}) (type {Stroke(g.StrokeStyle)}))";
        var fill = $"(fill (type {g.Fill switch { SchFillType.Outline => "outline", SchFillType.Background => "background", SchFillType.Color => "color", _ => "none" }}))";
        var pts = $"(pts {string.Join(' ', g.Points.Select(p => $"(xy {Xy(p)})"))})";
        return g.ShapeType switch
        {
            SchShapeType.Rectangle => $"(rectangle (start {Xy(g.Start)}) (end {Xy(g.End)}) {stroke} {fill})",
            SchShapeType.Circle => $"(circle (center {Xy(g.Center)}) (radius {Mm(g.Radius)}) {stroke} {fill})",
            SchShapeType.Arc => $"(arc (start {Xy(g.Start)}) (mid {Xy(g.Center)}) (end {Xy(g.End)}) {stroke} {fill})",
            SchShapeType.Bezier => $"(bezier {pts} {stroke} {fill})",
            _ => $"(polyline {pts} {stroke} {fill})",
        };
    }

    /// <summary>
    /// Centred on both axes and not mirrored gives an empty string, so no justify token is written.
    /// </summary>
    static string Justify(TextJustifyH h, TextJustifyV v, bool mirror)
    {
        var parts = new List<string>();
        if (h == TextJustifyH.Left) parts.Add("left");
        if (h == TextJustifyH.Right) parts.Add("right");
        if (v == TextJustifyV.Top) parts.Add("top");
        if (v == TextJustifyV.Bottom) parts.Add("bottom");
        if (mirror) parts.Add("mirror");
        return parts.Count == 0 ? "" : $" (justify {string.Join(' ', parts)})";
    }

    /// <summary>
    /// Input and any value without its own case are written as input.
    /// </summary>
    static string ShapeToken(LabelShape shape) => shape switch
    {
        LabelShape.Output => "output",
        LabelShape.Bidirectional => "bidirectional",
        LabelShape.TriState => "tri_state",
        LabelShape.Passive => "passive",
        LabelShape.Dot => "dot",
        LabelShape.Round => "round",
        LabelShape.Diamond => "diamond",
        LabelShape.FlagRectangle => "rectangle",
        _ => "input",
    };

    /// <summary>
    /// Passive and any value without its own case are written as passive.
    /// </summary>
    static string PinTypeToken(PinElectricalType type) => type switch
    {
        PinElectricalType.Input => "input",
        PinElectricalType.Output => "output",
        PinElectricalType.Bidirectional => "bidirectional",
        PinElectricalType.TriState => "tri_state",
        PinElectricalType.Free => "free",
        PinElectricalType.Unspecified => "unspecified",
        PinElectricalType.PowerIn => "power_in",
        PinElectricalType.PowerOut => "power_out",
        PinElectricalType.OpenCollector => "open_collector",
        PinElectricalType.OpenEmitter => "open_emitter",
        PinElectricalType.NotConnected => "no_connect",
        _ => "passive",
    };

    /// <summary>
    /// Line and any value without its own case are written as line.
    /// </summary>
    static string PinShapeToken(PinGraphicShape shape) => shape switch
    {
        PinGraphicShape.Inverted => "inverted",
        PinGraphicShape.Clock => "clock",
        PinGraphicShape.InvertedClock => "inverted_clock",
        PinGraphicShape.InputLow => "input_low",
        PinGraphicShape.ClockLow => "clock_low",
        PinGraphicShape.OutputLow => "output_low",
        PinGraphicShape.EdgeClockHigh => "edge_clock_high",
        PinGraphicShape.NonLogic => "non_logic",
        _ => "line",
    };

    /// <summary>
    /// Default and any value without its own case are written as default.
    /// </summary>
    static string Stroke(SchStrokeType type) => type switch
    {
        SchStrokeType.Solid => "solid",
        SchStrokeType.Dash => "dash",
        SchStrokeType.Dot => "dot",
        SchStrokeType.DashDot => "dash_dot",
        SchStrokeType.DashDotDot => "dash_dot_dot",
        _ => "default",
    };

    /// <summary>
    /// The leading space lets callers append the result directly; it is empty unless the file had a
    /// uuid or one was set explicitly.
    /// </summary>
    static string Uuid(SchematicItem item) => item.HasExplicitUuid ? $" (uuid {Q(item.Id)})" : "";
    static string YesNo(bool value) => value ? "yes" : "no";
    static string I(int value) => value.ToString(CultureInfo.InvariantCulture);
    static string Q(string s) => SExprWriter.Quote(s);
    /// <summary>
    /// The D format gives hyphenated lower-case text, for example
    /// xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx.
    /// </summary>
    static string Q(Guid id) => Q(id.ToString("D"));
    /// <summary>
    /// At most four decimals, with trailing zeros dropped: 90.0 becomes "90" and 12.34567 becomes
    /// "12.3457".
    /// </summary>
    static string Num(double v) => v.ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>Schematic units as KiCad millimetres: up to four decimals, no trailing zeros.</summary>
    static string Mm(long iu) => (iu / KicadSchParser.IuPerMm).ToString("0.####", CultureInfo.InvariantCulture);
    /// <summary>
    /// Example: (12 700, −25 400) units become "1.27 -2.54".
    /// </summary>
    static string Xy(Vector2L p) => $"{Mm(p.X)} {Mm(p.Y)}";
}
