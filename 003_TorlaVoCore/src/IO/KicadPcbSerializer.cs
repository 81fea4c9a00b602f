/*
 * Turns a Board back into .kicad_pcb S-expression text, deciding item by item whether to copy the
 * source text or write fresh text from the model. At read time, Remember stores two strings per
 * item: the text the generators produced from the freshly read model, and the raw source. When
 * writing, Write regenerates the item's text and compares the two strings. An equal string means
 * the item is unchanged and its source is reused; otherwise the generated text is used, passed
 * through UnmodelledTokens.Merge together with the source. A footprint whose text differs is
 * rebuilt around its children, and each child makes the same choice on its own. The generators
 * share the thread-static s_nets, which Serialize and Remember set for the length of a call.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Connectivity;
using TorlaVo.Core.Model.Layers;
using TorlaVo.Core.Model.Padstack;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.Core.IO;

/// <summary>
/// Writes a <see cref="Board"/> as .kicad_pcb text. An item read from a file is written back as
/// its exact source text while its modelled state is unchanged (the parser remembers how the item
/// was written at read time); an edited or new item is written from the model. Top-level tokens
/// keep the order of <see cref="Board.FileOrderedItems"/>; items added since come after them.
/// </summary>
public static class KicadPcbSerializer
{
    /// <summary>
    /// Generated is the model text as it stood when the item was read, and Raw is the matching
    /// source. Equality of strings is the whole test for "unchanged", so formatting that the
    /// generators would normalise never causes a rewrite by itself.
    /// </summary>
    sealed record Snapshot(string Generated, string Raw);

    /// <summary>
    /// Entries are keyed by reference, and a ConditionalWeakTable does not keep its keys alive, so
    /// snapshots of deleted items go away with them. New items never get an entry, so they are
    /// always generated.
    /// </summary>
    static readonly ConditionalWeakTable<object, Snapshot> Snapshots = new();

    // The nets of the board being read or written, for pad net names.
    [ThreadStatic] static NetTable? s_nets;

    /// <summary>Records an item as read, with its source text, so an unchanged item writes back verbatim.</summary>
    internal static void Remember(object item, string raw, NetTable nets)
    {
        // Pad and zone net names are looked up through s_nets, so it must be set before any text
        // is generated here; the finally clears it even when generation throws.
        s_nets = nets;
        try
        {
            // The parts get snapshots of their own first, so that when the footprint as a whole no
            // longer matches, each untouched pad, graphic or zone can still come out as its own
            // source text.
            if (item is Footprint fp)
                RememberFootprintParts(fp);
            // Items the generators return null for keep no snapshot; Write falls back to their raw
            // text.
            if (Generate(item, null) is { } generated)
                Snapshots.AddOrUpdate(item, new Snapshot(generated, raw));
        }
        finally
        {
            s_nets = null;
        }
    }

    /// <summary>Records a footprint's pads, graphics and zones as read, in the footprint's current frame.</summary>
    internal static void RememberFootprintParts(Footprint fp)
    {
        // A pad's snapshot is PadText in this footprint's frame, so the later comparison tests the
        // pad's placement relative to the footprint rather than its absolute position.
        foreach (var pad in fp.Pads)
            if (pad.RawSExpr is { } raw) Snapshots.AddOrUpdate(pad, new Snapshot(PadText(pad, fp), raw));
        // Only layered graphics that have both source text and generator output get snapshots; any
        // other graphic goes through Write's fallback.
        foreach (var g in fp.Graphics.OfType<LayeredBoardItem>())
            if (g.RawSExpr is { } raw && Generate(g, fp) is { } gen) Snapshots.AddOrUpdate(g, new Snapshot(gen, raw));
        // Zone text takes no footprint frame, so zone coordinates are compared and written as
        // stored.
        foreach (var zone in fp.Zones)
            if (zone.RawSExpr is { } raw) Snapshots.AddOrUpdate(zone, new Snapshot(ZoneText(zone), raw));
    }

    /// <summary>
    /// UTF8Encoding(false) writes the file without a byte order mark.
    /// </summary>
    public static void SerializeToFile(Board board, string path) =>
        File.WriteAllText(path, Serialize(board), new UTF8Encoding(false));

    public static string Serialize(Board board)
    {
        // Cleared in the finally so that a later call on this thread cannot see this board's net
        // table.
        s_nets = board.Nets;
        try
        {
            return SerializeBoard(board);
        }
        finally
        {
            s_nets = null;
        }
    }

    static string SerializeBoard(Board board)
    {
        var sb = new StringBuilder("(kicad_pcb\n");
        // Reference equality keeps items with value-based equality distinct. It also makes an item
        // listed twice in FileOrderedItems come out once, and stops the trailing pass from writing
        // it again.
        var written = new HashSet<object>(ReferenceEqualityComparer.Instance);
        var headerKeywords = new HashSet<string>();
        // Ensures the net list is emitted once, whether from the header, the first net token, or
        // the end.
        bool netsWritten = false;

        // Each top-level token goes on its own line with one tab; trimming stops whitespace
        // carried in raw text from piling up.
        void Emit(string text) => sb.Append('\t').Append(text.Trim()).Append('\n');

        // Header tokens of a read file are held as UnknownSExprNode entries. With none present (a
        // board built in memory), the header is written from the model up front, and that also
        // writes the nets.
        if (!board.FileOrderedItems.OfType<UnknownSExprNode>().Any())
            WriteHeader(board, Emit, ref netsWritten);

        // Items deleted since the read stay in FileOrderedItems; checking them against this set
        // skips them.
        var live = new HashSet<object>(AllItems(board), ReferenceEqualityComparer.Instance);
        foreach (var entry in board.FileOrderedItems)
        {
            if (entry is UnknownSExprNode header)
            {
                var keyword = SExprWriter.KeywordOf(header.RawText);
                if (keyword == "net")
                {
                    // Nets are written from the model at the place of the first net token, so nets
                    // added since the read are kept and dropped ones are not.
                    if (!netsWritten) WriteNets(board, Emit);
                    netsWritten = true;
                    continue;
                }
                // The layer table is rebuilt from the model even for a read file, so layer changes
                // reach the output.
                if (keyword == "layers")
                {
                    Emit(LayersText(board));
                    continue;
                }
                // All other header tokens come out exactly as read; the model's header fields are
                // written only by WriteHeader.
                Emit(header.RawText);
                continue;
            }
            if (!live.Contains(entry) || !written.Add(entry)) continue;
            Emit(Write(entry, null));
        }
        // Covers a read file that had no net tokens but has nets now.
        if (!netsWritten && board.Nets.Count > 0) WriteNets(board, Emit);
        // Items not met in the file order (new ones) follow every file-ordered token, in AllItems'
        // category order.
        foreach (var item in AllItems(board))
            if (written.Add(item)) Emit(Write(item, null));
        return sb.Append(")\n").ToString();
    }

    /// <summary>
    /// This order places new items: footprints first, then shapes, texts and so on through groups
    /// and generators.
    /// </summary>
    static IEnumerable<object> AllItems(Board b) =>
        b.Footprints.Cast<object>().Concat(b.Shapes).Concat(b.Texts).Concat(b.TextBoxes).Concat(b.Dimensions)
            .Concat(b.Barcodes).Concat(b.Tables).Concat(b.Targets).Concat(b.Images).Concat(b.Points)
            .Concat(b.Tracks).Concat(b.Arcs).Concat(b.Vias).Concat(b.Zones).Concat(b.Groups).Concat(b.Generators);

    /// <summary>
    /// Writes the fixed header sequence for a board with no source header: version, generator,
    /// general, paper, title, layers, setup, properties, then nets.
    /// </summary>
    static void WriteHeader(Board board, Action<string> emit, ref bool netsWritten)
    {
        emit($"(version {board.FormatVersion.ToString(CultureInfo.InvariantCulture)})");
        emit($"(generator {Q(board.Generator)})");
        if (board.GeneratorVersion is { } gv) emit($"(generator_version {Q(gv)})");
        // The general section carries a thickness only when the stackup has one; otherwise it is
        // written empty.
        emit(board.Stackup.BoardThickness is { } thickness ? $"(general (thickness {Mm(thickness)}))" : "(general)");
        emit($"(paper {Q(board.PageSettings.PaperSize)}{(board.PageSettings.IsPortrait ? " portrait" : "")})");
        if (board.PageSettings.Title is { } title) emit($"(title_block (title {Q(title)}))");
        emit(LayersText(board));
        var setup = new StringBuilder("(setup");
        if (board.Setup.AuxAxisOrigin is { } aux) setup.Append($" (aux_axis_origin {Xy(aux)})");
        if (board.Setup.GridOrigin is { } grid) setup.Append($" (grid_origin {Xy(grid)})");
        // A stackup block goes inside setup only when it has at least one row.
        if (board.Stackup.Layers.Count > 0) setup.Append(' ').Append(StackupText(board.Stackup));
        emit(setup.Append(')').ToString());
        foreach (var (key, value) in board.Properties) emit($"(property {Q(key)} {Q(value)})");
        WriteNets(board, emit);
        netsWritten = true;
    }

    /// <summary>The physical stack as KiCad writes it: rows front to back (further dielectric sublayers after addsublayer), then the board-wide settings.</summary>
    static string StackupText(BoardStackup stackup)
    {
        var sb = new StringBuilder("(stackup");
        foreach (var row in stackup.Layers)
        {
            sb.Append($" (layer {Q(row.Name)} (type {Q(row.TypeName)})");
            // Prepending the row makes it the first part, and each extra sublayer is introduced by
            // addsublayer. For example, a row with one sublayer gives (layer "X" (type "core")
            // (thickness …) addsublayer (thickness …)).
            foreach (var part in row.Sublayers.Prepend(row))
            {
                if (!ReferenceEquals(part, row)) sb.Append(" addsublayer");
                if (part.Thickness is { } thickness) sb.Append($" (thickness {Mm(thickness)}{(part.ThicknessLocked ? " locked" : "")})");
                if (part.Material is { } material) sb.Append($" (material {Q(material)})");
                if (part.EpsilonR is { } epsilon) sb.Append($" (epsilon_r {Num(epsilon)})");
                if (part.LossTangent is { } loss) sb.Append($" (loss_tangent {Num(loss)})");
                if (part.Color is { } color) sb.Append($" (color {Q(color)})");
            }
            sb.Append(')');
        }
        if (stackup.FinishType is { } finish) sb.Append($" (copper_finish {Q(finish)})");
        if (stackup.HasDielectricConstraints is { } constraints) sb.Append($" (dielectric_constraints {(constraints ? "yes" : "no")})");
        // InUse writes yes and Bevelled writes bevelled; any other value writes no edge_connector
        // token.
        if (stackup.EdgeConnectorConstraint is BoardEdgeConnectorConstraint.InUse or BoardEdgeConnectorConstraint.Bevelled)
            sb.Append($" (edge_connector {(stackup.EdgeConnectorConstraint == BoardEdgeConnectorConstraint.Bevelled ? "bevelled" : "yes")})");
        // Edge plating is written only when it is explicitly true; false and null both omit it.
        if (stackup.EdgePlating == true) sb.Append(" (edge_plating yes)");
        return sb.Append(')').ToString();
    }

    static void WriteNets(Board board, Action<string> emit)
    {
        // Nets come out in ascending net code, whatever order board.Nets holds them in.
        foreach (var net in board.Nets.OrderBy(n => n.NetCode))
            emit($"(net {net.NetCode.ToString(CultureInfo.InvariantCulture)} {Q(net.Name)})");
    }

    static string LayersText(Board board)
    {
        var sb = new StringBuilder("(layers");
        // With no recorded layer order, an eleven-layer default is used: the two copper layers
        // plus silk, mask, edge cuts, courtyard and fab layers.
        IEnumerable<LayerId> order = board.LayerOrder.Count > 0 ? board.LayerOrder : [LayerId.FCu, LayerId.BCu, LayerId.FSilkS,
            LayerId.BSilkS, LayerId.FMask, LayerId.BMask, LayerId.EdgeCuts, LayerId.FCrtYd, LayerId.BCrtYd, LayerId.FFab, LayerId.BFab];
        foreach (var id in order)
        {
            var name = LayerNameMap.GetLayerName(id);
            // A known descriptor keeps its ordinal and type and appends the user name when it
            // differs from the canonical name, for example (0 "F.Cu" signal "Top"). Otherwise the
            // map's ordinal is used, with signal for copper and user for the rest.
            if (board.LayerDescriptors.TryGetValue(id, out var d))
                sb.Append($"\n\t\t({d.Ordinal.ToString(CultureInfo.InvariantCulture)} {Q(name)} {d.LayerType}{(d.Name != name ? " " + Q(d.Name) : "")})");
            else
                sb.Append($"\n\t\t({LayerNameMap.GetKiCadOrdinal(id).ToString(CultureInfo.InvariantCulture)} {Q(name)} {(id.IsCopperLayer() ? "signal" : "user")})");
        }
        return sb.Append("\n\t)").ToString();
    }

    /// <summary>The item's source text when unchanged since it was read, else its text from the model.</summary>
    internal static string Write(object item, Footprint? owner)
    {
        // A pad's text depends on its footprint's frame, so it is handled here only when an owner
        // is given.
        if (item is Pad pad && owner is not null)
        {
            var padText = PadText(pad, owner);
            return Snapshots.TryGetValue(pad, out var ps) && ps.Generated == padText ? ps.Raw : UnmodelledTokens.Merge(padText, pad.RawSExpr, PadModelled);
        }
        var generated = Generate(item, owner);
        // The regenerated text matches what was generated at read time, so the item is unchanged
        // and its source is returned.
        if (Snapshots.TryGetValue(item, out var snap) && snap.Generated == generated)
            return snap.Raw;
        // A footprint that changed is rebuilt, but each child goes back through Write with this
        // footprint as owner, so unchanged children keep their source.
        if (item is Footprint fp)
            return FootprintText(fp, child => Write(child, fp));
        var raw = (item as LayeredBoardItem)?.RawSExpr ?? (item as Zone)?.RawSExpr;
        // Items with no generator come out as their raw text, or as "" when they have none.
        return generated is null ? raw ?? (item as UnknownSExprNode)?.RawText ?? "" : UnmodelledTokens.Merge(generated, raw, Modelled);
    }

    /// <summary>Keywords the pad generator writes itself.</summary>
    static readonly HashSet<string> PadModelled = ["at", "size", "drill", "layers", "roundrect_rratio", "chamfer_ratio", "net", "locked", "uuid", "tstamp"];

    /// <summary>Keywords the item generators write themselves.</summary>
    static readonly HashSet<string> Modelled = ["start", "mid", "end", "center", "pts", "width", "stroke", "fill", "layer", "layers",
        "net", "net_name", "uuid", "tstamp", "locked", "at", "size", "drill", "effects", "hide", "name", "priority", "connect_pads",
        "min_thickness", "keepout", "polygon", "filled_polygon", "unlocked", "render_cache", "attr"];

    /// <summary>The item's text from its modelled state alone; null for items kept only as source text.</summary>
    static string? Generate(object item, Footprint? owner) => item switch
    {
        Footprint fp => FootprintText(fp, child => child is Pad p ? PadText(p, fp) : Generate(child, fp) ?? RawOrEmpty(child)),
        Track t => $"(segment (start {Xy(t.Start)}) (end {Xy(t.End)}) (width {Mm(t.Width)}) (layer {Q(Layer(t.Layer))}){Locked(t.IsLocked)} (net {N(t.NetCode)}) (uuid {Q(t.Id)}))",
        TrackArc a => $"(arc (start {Xy(a.Start)}) (mid {Xy(a.Mid)}) (end {Xy(a.End)}) (width {Mm(a.Width)}) (layer {Q(Layer(a.Layer))}){Locked(a.IsLocked)} (net {N(a.NetCode)}) (uuid {Q(a.Id)}))",
        Via v => ViaText(v),
        Zone z => ZoneText(z),
        Shape s => ShapeText(s, owner),
        PcbText x => TextText(x, owner),
        _ => null,
    };

    static string RawOrEmpty(object item) => (item as LayeredBoardItem)?.RawSExpr ?? "";

    /// <summary>
    /// Generate and Write share this layout and differ only in the child callback, so the text
    /// snapshotted at read time and the text written out have the same shape.
    /// </summary>
    static string FootprintText(Footprint fp, Func<object, string> child)
    {
        var sb = new StringBuilder();
        sb.Append($"(footprint {Q(fp.LibraryId)}");
        void Line(string text) => sb.Append("\n\t\t").Append(text.Trim());
        if (fp.Version is { } version) Line($"(version {version})");
        if (fp.Generator is { } generator) Line($"(generator {Q(generator)})");
        if (fp.GeneratorVersion is { } generatorVersion) Line($"(generator_version {Q(generatorVersion)})");
        // The footprint layer is derived from its side only: B.Cu for the back, F.Cu otherwise.
        Line($"(layer {Q(fp.Side == BoardSide.Back ? "B.Cu" : "F.Cu")})");
        if (fp.IsLocked) Line("(locked yes)");
        if (fp.IsPlaced) Line("(placed yes)");
        Line($"(uuid {Q(fp.Id)})");
        Line($"(at {Xy(fp.Position)}{Rot(fp.Orientation)})");
        // An empty description or tag list is still written when the source had the token, so it
        // round-trips.
        if (fp.HasDescriptionToken || fp.Description.Length > 0) Line($"(descr {Q(fp.Description)})");
        if (fp.HasTagsToken || fp.Tags.Length > 0) Line($"(tags {Q(fp.Tags)})");
        // Property nodes read from source are copied raw, with only the Reference or Value string
        // brought up to date. Otherwise Reference, Value and the fields are written from the
        // model.
        if (fp.PropertyNodes.Count > 0)
            foreach (var node in fp.PropertyNodes) Line(WithCurrentValue(node.RawText, fp));
        else
        {
            Line(PropertyText("Reference", fp.Reference, fp.PropertyTexts.FirstOrDefault(t => t.FpTextKind == FpTextKind.Reference), fp));
            Line(PropertyText("Value", fp.Value, fp.PropertyTexts.FirstOrDefault(t => t.FpTextKind == FpTextKind.Value), fp));
            foreach (var (name, value) in fp.Fields) Line(PropertyText(name, value, null, fp));
        }
        if (fp.Path is { } path) Line($"(path {Q(path)})");
        if (fp.SheetName is { } sheetName) Line($"(sheetname {Q(sheetName)})");
        if (fp.SheetFile is { } sheetFile) Line($"(sheetfile {Q(sheetFile)})");
        // Raw attr text wins over the generated form. The dnp line below is added only when attr
        // is generated.
        if (fp.RawAttrText is { } attr) Line(attr);
        else if (AttrText(fp) is { } generatedAttr) Line(generatedAttr);
        if (fp.Dnp && fp.RawAttrText is null) Line("(dnp yes)");
        // Unknown tokens marked at or before PrePad go ahead of graphics and pads, and later ones
        // after the pads, keeping their rough position in the source.
        foreach (var token in fp.UnknownTokens.Where(t => t.Phase <= SExprPhase.PrePad)) Line(token.RawText);
        foreach (var g in fp.Graphics) Line(child(g));
        foreach (var pad in fp.Pads) Line(child(pad));
        foreach (var token in fp.UnknownTokens.Where(t => t.Phase > SExprPhase.PrePad)) Line(token.RawText);
        foreach (var zone in fp.Zones) Line(child(zone));
        // A model with source text is copied; otherwise its path and hidden flag are written.
        foreach (var model in fp.Models) Line(model.RawSExpr ?? $"(model {Q(model.Path)}{(model.IsHidden ? " (hide yes)" : "")})");
        return sb.Append("\n\t)").ToString();
    }

    static string? AttrText(Footprint fp)
    {
        var flags = new List<string>();
        if (fp.IsSmd) flags.Add("smd");
        if (fp.IsThroughHole) flags.Add("through_hole");
        if (fp.IsBoardOnly) flags.Add("board_only");
        if (fp.ExcludeFromPosFiles) flags.Add("exclude_from_pos_files");
        if (fp.ExcludeFromBom) flags.Add("exclude_from_bom");
        if (fp.AllowMissingCourtyard) flags.Add("allow_missing_courtyard");
        if (fp.AllowSoldermaskBridges) flags.Add("allow_soldermask_bridges");
        // Returns null when no flag is set, so no attr line appears. For example, smd plus
        // exclude_from_bom gives (attr smd exclude_from_bom).
        return flags.Count == 0 ? null : $"(attr {string.Join(' ', flags)})";
    }

    /// <summary>
    /// Group 1 captures Reference or Value, and group 2 the quoted value's inner text, with
    /// backslash escapes allowed.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex PropertyValue = new(
        @"^\s*\(\s*property\s+""(Reference|Value)""\s+""((?:[^""\\]|\\.)*)""", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// A Reference or Value property kept raw from its source, carrying the footprint's current
    /// reference or value: a library footprint placed on a board still holds "REF**" in its node.
    /// </summary>
    static string WithCurrentValue(string raw, Footprint fp)
    {
        var match = PropertyValue.Match(raw);
        if (!match.Success) return raw;
        var current = match.Groups[1].Value == "Reference" ? fp.Reference : fp.Value;
        var value = match.Groups[2];
        // Escapes are removed before comparing, so a value that only differs by escaping leaves
        // the raw text alone.
        if (System.Text.RegularExpressions.Regex.Replace(value.Value, @"\\(.)", "$1") == current) return raw;
        // Index-1 is the opening quote and Index+Length+1 is just past the closing quote. For
        // example, (property "Reference" "REF**" (at …)) with Reference R1 becomes (property
        // "Reference" "R1" (at …)).
        return raw[..(value.Index - 1)] + Q(current) + raw[(value.Index + value.Length + 1)..];
    }

    static string PropertyText(string name, string value, PcbText? shown, Footprint fp)
    {
        // A property with no shown text is written hidden at the origin on F.Fab, with a default
        // font.
        if (shown is null)
            return $"(property {Q(name)} {Q(value)} (at 0 0 0) (layer \"F.Fab\") (hide yes) (effects (font (size 1 1) (thickness 0.15))))";
        // The absolute position is brought into the footprint frame: the footprint position is
        // subtracted and the result is rotated back by its orientation.
        var local = Vector2L.Rotate(shown.AbsolutePosition - fp.Position, -fp.Orientation.Degrees);
        return $"(property {Q(name)} {Q(value)} (at {Xy(local)}{Rot(shown.Orientation)}) (layer {Q(Layer(shown.Layer))}){(shown.IsHidden ? " (hide yes)" : "")} (uuid {Q(shown.Id)}) {EffectsText(shown)})";
    }

    /// <summary>A pad in its footprint's frame: position un-rotated, angle made absolute again, as KiCad writes it.</summary>
    static string PadText(Pad pad, Footprint fp)
    {
        var local = Vector2L.Rotate(pad.AbsolutePosition - fp.Position, -fp.Orientation.Degrees);
        // The two angles are added: a pad at 0° in a footprint at 90° writes 90.
        var angle = pad.Orientation.Degrees + fp.Orientation.Degrees;
        // Falls back to default shape properties when the padstack has no primary copper entry.
        var copper = pad.Padstack.GetPrimaryCopperProps()?.Shape ?? new ShapeProps();
        var type = pad.Attribute switch
        {
            PadMountType.Pth => "thru_hole",
            PadMountType.Npth => "np_thru_hole",
            PadMountType.Conn => "connect",
            _ => "smd",
        };
        var sb = new StringBuilder($"(pad {Q(pad.Number)} {type} {KicadPadShapeToken.For(copper.Shape)} (at {Xy(local)}{Rot(new Angle(angle))}) (size {Xy(copper.Size)})");
        var drill = pad.Padstack.Drill;
        // A zero drill size means no drill token. Oblong drills write both axes after "oval";
        // round drills write X only, and any copper offset goes inside the drill token.
        if (drill.Size != Vector2L.Zero)
        {
            sb.Append(drill.Shape == PadDrillShape.Oblong ? $" (drill oval {Xy(drill.Size)}" : $" (drill {Mm(drill.Size.X)}");
            if (copper.Offset != Vector2L.Zero) sb.Append($" (offset {Xy(copper.Offset)})");
            sb.Append(')');
        }
        // Layer strings kept from the source take priority over names rebuilt from the padstack.
        var layers = pad.OriginalLayerStrings.Count > 0
            ? pad.OriginalLayerStrings
            : pad.Padstack.Layers.Select(LayerNameMap.GetLayerName).ToList();
        sb.Append(" (layers ").Append(string.Join(' ', layers.Select(Q))).Append(')');
        if (copper.Shape is PadShape.RoundRect or PadShape.ChamferedRect)
            sb.Append($" (roundrect_rratio {Num(copper.RoundRectRadiusRatio)})");
        // The net token is written only for codes above zero; its name is "" when s_nets is null
        // or has no such code.
        if (pad.NetCode > 0) sb.Append($" (net {N(pad.NetCode)} {Q(s_nets?.GetByCode(pad.NetCode)?.Name ?? "")})");
        if (pad.IsLocked) sb.Append(" (locked yes)");
        sb.Append($" (uuid {Q(pad.Id)}))");
        return sb.ToString();
    }

    static string ViaText(Via v)
    {
        // The via size is the X of the primary copper shape, or 0 when there is none.
        var size = v.Padstack.GetPrimaryCopperProps()?.Shape.Size.X ?? 0;
        var kind = v.ViaType switch { ViaType.BlindBuried => " blind", ViaType.Micro => " micro", _ => "" };
        return $"(via{kind} (at {Xy(v.Position)}) (size {Mm(size)}) (drill {Mm(v.Padstack.Drill.Size.X)}) (layers {Q(Layer(v.TopLayer))} {Q(Layer(v.BottomLayer))}){Locked(v.IsLocked)} (net {N(v.NetCode)}) (uuid {Q(v.Id)}))";
    }

    static string ZoneText(Zone z)
    {
        var sb = new StringBuilder($"(zone (net {N(z.NetCode)}) (net_name {Q(s_nets?.GetByCode(z.NetCode)?.Name ?? "")})");
        var layers = z.Layers.ToList();
        // One layer writes a layer token; several write a layers list.
        sb.Append(layers.Count == 1 ? $" (layer {Q(Layer(layers[0]))})" : $" (layers {string.Join(' ', layers.Select(l => Q(Layer(l))))})");
        sb.Append($" (uuid {Q(z.Id)})");
        if (z.Name.Length > 0) sb.Append($" (name {Q(z.Name)})");
        if (z.IsLocked) sb.Append(" (locked yes)");
        if (z.Priority != 0) sb.Append($" (priority {z.Priority.ToString(CultureInfo.InvariantCulture)})");
        if (z.IsTeardrop) sb.Append(" (attr (teardrop (type padvia)))");
        // Values not listed produce a bare connect_pads, followed only by the clearance.
        var connect = z.PadConnection switch
        {
            ZoneConnection.Solid => " yes",
            ZoneConnection.None => " no",
            ZoneConnection.ThruHoleOnly => " thru_hole_only",
            _ => "",
        };
        sb.Append($" (connect_pads{connect} (clearance {Mm(z.Clearance)}))");
        sb.Append($" (min_thickness {Mm(z.MinThickness)})");
        if (z.IsRuleArea)
        {
            static string A(bool no) => no ? "not_allowed" : "allowed";
            sb.Append($" (keepout (tracks {A(z.KeepoutNoTracks)}) (vias {A(z.KeepoutNoVias)}) (pads {A(z.KeepoutNoPads)}) (copperpour {A(z.KeepoutNoCopperPour)}) (footprints {A(z.KeepoutNoFootprints)}))");
        }
        // Never maps to 1, Area to 2, and anything else to 0.
        var island = z.IslandRemovalMode switch { ZoneIslandRemovalMode.Never => "1", ZoneIslandRemovalMode.Area => "2", _ => "0" };
        // "fill yes" is written only when fill polygons exist.
        sb.Append($" (fill{(z.FilledPolygons.Count > 0 ? " yes" : "")}{(z.FillMode == ZoneFillMode.Hatched ? " (mode hatch)" : "")} (thermal_gap {Mm(z.ThermalGap)}) (thermal_bridge_width {Mm(z.ThermalSpokeWidth)}) (island_removal_mode {island}))");
        foreach (var outline in z.Outlines) sb.Append($" (polygon {Pts(outline)})");
        foreach (var (layer, polys) in z.FilledPolygons)
            foreach (var poly in polys) sb.Append($" (filled_polygon (layer {Q(Layer(layer))}) {Pts(poly)})");
        return sb.Append(')').ToString();
    }

    static string ShapeText(Shape s, Footprint? owner)
    {
        // With an owner, points are made footprint-relative the same way pad positions are; board
        // shapes keep absolute points.
        Vector2L P(Vector2L p) => owner is null ? p : Vector2L.Rotate(p - owner.Position, -owner.Orientation.Degrees);
        // The prefix chooses gr_ for board shapes and fp_ for footprint shapes.
        var prefix = owner is null ? "gr_" : "fp_";
        var geometry = s.ShapeType switch
        {
            ShapeType.Rectangle => $"{prefix}rect (start {Xy(P(s.AbsoluteStart))}) (end {Xy(P(s.AbsoluteEnd))})",
            ShapeType.Circle => $"{prefix}circle (center {Xy(P(s.AbsoluteCenter))}) (end {Xy(P(s.AbsoluteEnd))})",
            ShapeType.Arc => $"{prefix}arc (start {Xy(P(s.AbsoluteStart))}) (mid {Xy(P(s.AbsoluteMid))}) (end {Xy(P(s.AbsoluteEnd))})",
            ShapeType.Polygon => $"{prefix}poly {Pts(s.AbsolutePolyPoints.Select(P))}",
            ShapeType.Bezier => $"{prefix}curve {Pts([P(s.AbsoluteStart), P(s.AbsoluteBezierControl1), P(s.AbsoluteBezierControl2), P(s.AbsoluteEnd)])}",
            _ => $"{prefix}line (start {Xy(P(s.AbsoluteStart))}) (end {Xy(P(s.AbsoluteEnd))})",
        };
        // Only closed kinds (rectangle, circle, polygon) carry a fill token; Solid writes yes,
        // Hatch writes hatch, anything else writes no.
        var fill = s.ShapeType is ShapeType.Rectangle or ShapeType.Circle or ShapeType.Polygon ? $" (fill {s.Fill switch { FillType.Solid => "yes", FillType.Hatch => "hatch", _ => "no" }})" : "";
        // A shape on more than one layer writes a layers list; otherwise its single Layer is used.
        var layer = s.Layers is { Count: > 1 } many ? $"(layers {string.Join(' ', many.Select(l => Q(Layer(l))))})" : $"(layer {Q(Layer(s.Layer))})";
        var net = s.NetCode > 0 ? $" (net {N(s.NetCode)})" : "";
        // The stroke type is always written as solid.
        return $"({geometry} (stroke (width {Mm(s.StrokeWidth)}) (type solid)){fill} {layer}{net} (uuid {Q(s.Id)}))";
    }

    static string TextText(PcbText t, Footprint? owner)
    {
        var position = owner is null ? t.AbsolutePosition : Vector2L.Rotate(t.AbsolutePosition - owner.Position, -owner.Orientation.Degrees);
        var head = owner is null
            ? $"(gr_text {Q(t.Value)}"
            : $"(fp_text {(t.FpTextKind switch { FpTextKind.Reference => "reference", FpTextKind.Value => "value", _ => "user" })} {Q(t.Value)}";
        // Angle text kept from the source is reused verbatim, so its exact formatting survives;
        // otherwise Rot formats the orientation.
        var angle = t.SourceAngleText is { } src ? " " + src : Rot(t.Orientation);
        // "unlocked" marks text that is not kept upright; knockout sits inside the layer token.
        return $"{head} (at {Xy(position)}{angle}{(t.IsKeepUpright ? "" : " unlocked")}) (layer {Q(Layer(t.Layer))}{(t.IsKnockout ? " knockout" : "")}){(t.IsHidden ? " (hide yes)" : "")} (uuid {Q(t.Id)}) {EffectsText(t)})";
    }

    static string EffectsText(PcbText t)
    {
        var font = $"(font{(t.FontFace is { } face ? $" (face {Q(face)})" : "")} (size {Mm(t.TextHeight)} {Mm(t.TextWidth)}) (thickness {Mm(t.StrokeWidth)}){(t.IsBold ? " (bold yes)" : "")}{(t.IsItalic ? " (italic yes)" : "")}{(t.LineSpacing is { } ls ? $" (line_spacing {Num(ls)})" : "")})";
        var justify = new List<string>();
        // Centre justification writes nothing, so an all-centred, unmirrored text has no justify
        // token.
        if (t.JustifyH == TextJustifyH.Left) justify.Add("left");
        if (t.JustifyH == TextJustifyH.Right) justify.Add("right");
        if (t.JustifyV == TextJustifyV.Top) justify.Add("top");
        if (t.JustifyV == TextJustifyV.Bottom) justify.Add("bottom");
        if (t.IsMirrored) justify.Add("mirror");
        return $"(effects {font}{(justify.Count > 0 ? $" (justify {string.Join(' ', justify)})" : "")})";
    }

    static string Layer(LayerId id) => LayerNameMap.GetLayerName(id);
    static string Locked(bool locked) => locked ? " (locked yes)" : "";
    static string N(int code) => code.ToString(CultureInfo.InvariantCulture);
    static string Q(string s) => SExprWriter.Quote(s);
    /// <summary>
    /// Guids are formatted as hyphenated 32-digit strings.
    /// </summary>
    static string Q(Guid id) => Q(id.ToString("D"));

    /// <summary>nm as KiCad millimetres: up to six decimals, no trailing zeros.</summary>
    internal static string Mm(long iu) => (iu / KicadPcbParser.IuPerMm).ToString("0.######", CultureInfo.InvariantCulture);
    /// <summary>
    /// Writes at most six decimals with no trailing zeros: 1.0 becomes "1" and 0.1234567 becomes
    /// "0.123457".
    /// </summary>
    static string Num(double v) => v.ToString("0.######", CultureInfo.InvariantCulture);
    static string Xy(Vector2L p) => $"{Mm(p.X)} {Mm(p.Y)}";
    /// <summary>
    /// A zero angle writes nothing, so "(at x y)" has no third value; 90 writes " 90".
    /// </summary>
    static string Rot(Angle a) => a.Degrees == 0 ? "" : " " + Num(a.Degrees);
    static string Pts(IEnumerable<Vector2L> points) => $"(pts {string.Join(' ', points.Select(p => $"(xy {Xy(p)})"))})";
}
