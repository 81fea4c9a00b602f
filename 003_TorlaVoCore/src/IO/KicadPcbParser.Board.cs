/*
 * Turns kicad_pcb text into a Board in one pass over the root's children. Each list child is
 * dispatched on its keyword: header sections set board fields, and item keywords call a parser
 * whose result is added to the matching board list. The local ResolveNet is handed to every item
 * parser that meets a net, including those nested in footprints, so all of them share the board's
 * net table as it grows. After each node, the model item (or a raw unknown node) is appended to
 * the file order, and each model item's source slice is passed to the serializer together with the
 * net table as it stands at that point in the file.
 */
using System.Globalization;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Connectivity;
using TorlaVo.Core.Model.Layers;
using TorlaVo.Core.Model.Padstack;

namespace TorlaVo.Core.IO;

/// <summary>
/// Board-level half of the parser: the kicad_pcb root, its header sections and top-level items.
/// Every top-level token is recorded in <see cref="Board.FileOrderedItems"/>, as its model item or,
/// when the model does not hold it, as an <see cref="UnknownSExprNode"/>, so that
/// <see cref="KicadPcbSerializer"/> writes the file back in the same order.
/// </summary>
public sealed partial class KicadPcbParser
{
    public static Board ParseFile(string path)
    {
        // A ParseException from Parse propagates before SourcePath is set, so a failed read leaves
        // no board behind.
        var board = Parse(File.ReadAllText(path));
        board.SourcePath = path;
        return board;
    }

    public static Board Parse(string text)
    {
        // The recoveries the S-expression reader reports are kept on the board rather than failing
        // the parse.
        var root = SExprParser.Parse(text, out var recoveries);
        if (root.Keyword != "kicad_pcb")
            throw new ParseException("Expected a kicad_pcb root.", root.Line);
        var board = new Board { SourceRecoveries = recoveries };

        // Files from KiCad 10 name nets by name only; such names get codes in order of appearance.
        int ResolveNet(string name)
        {
            // A name seen before, either from an explicit net table or from an earlier item, keeps
            // its code.
            if (board.Nets.TryGetCode(name, out var code)) return code;
            // Net 0 with an empty name is created on first use, so Nets.Count is at least 1 below
            // and a new name never gets code 0.
            if (board.Nets.GetByCode(0) is null) board.Nets.Add(new NetInfo(0, ""));
            // An empty name always means net 0.
            if (name.Length == 0) return 0;
            // New codes start at Count and step past taken ones: with codes {0, 1} a new name gets
            // 2; with codes {0, 2} Count is 2, which is taken, so it gets 3.
            code = board.Nets.Count;
            while (board.Nets.GetByCode(code) is not null) code++;
            board.Nets.Add(new NetInfo(code, name));
            return code;
        }

        // Skip(1) passes over the root's own keyword atom.
        foreach (var node in root.Children.Skip(1))
        {
            // Bare atoms at top level are dropped and do not appear in FileOrderedItems.
            if (!node.IsList) continue;
            object? item = null;
            switch (node.Keyword)
            {
                case "version":
                    // int.Parse throws FormatException, not ParseException, when the version token
                    // is not an integer.
                    board.FormatVersion = int.Parse(GetString(node, 1), CultureInfo.InvariantCulture);
                    break;
                case "generator":
                    board.Generator = GetString(node, 1);
                    break;
                case "generator_version":
                    board.GeneratorVersion = GetString(node, 1);
                    break;
                case "general":
                    // Only the thickness is read from general. The node itself still goes to
                    // FileOrderedItems as an unknown node, because item stays null.
                    if (node.FindChild("thickness") is { } thickness) board.Stackup.BoardThickness = ParseMmToIu(thickness);
                    break;
                case "paper":
                    board.PageSettings.PaperSize = GetString(node, 1);
                    // Portrait is on when any atom of the paper node is "portrait".
                    board.PageSettings.IsPortrait = node.Children.Any(c => c.Value == "portrait");
                    break;
                case "title_block":
                    ParseTitleBlock(node, board.PageSettings);
                    break;
                case "layers":
                    ParseLayers(node, board);
                    break;
                case "setup":
                    ParseSetup(node, board);
                    break;
                case "property":
                    // A repeated property key overwrites the earlier value.
                    board.Properties[GetString(node, 1)] = GetString(node, 2);
                    break;
                case "net":
                    // Declared nets carry their file codes. ResolveNet finds them by name, so
                    // items naming a declared net get the declared code.
                    board.HasFileNetTable = true;
                    board.Nets.Add(new NetInfo(int.Parse(GetString(node, 1), CultureInfo.InvariantCulture), GetString(node, 2)));
                    break;
                case "footprint":
                case "module":
                    // The text-box and zone factories let items nested in a footprint use the same
                    // source text and the same ResolveNet as top-level items.
                    item = Add(board.Footprints, ParseFootprintNode(node, text, ResolveNet, n => ParseTextBoxNode(n, text), n => ParseZoneNode(n, text, ResolveNet)));
                    break;
                case "segment":
                    item = Add(board.Tracks, ParseSegment(node, text, ResolveNet));
                    break;
                case "arc":
                    item = Add(board.Arcs, ParseArcTrack(node, ResolveNet));
                    break;
                case "via":
                    item = Add(board.Vias, ParseVia(node, ResolveNet));
                    break;
                case "zone":
                    item = Add(board.Zones, ParseZoneNode(node, text, ResolveNet));
                    break;
                case "gr_line":
                case "gr_rect":
                case "gr_circle":
                case "gr_arc":
                case "gr_poly":
                case "gr_curve":
                    // Only gr_line reaches the default arm, because the case labels admit just
                    // these six keywords.
                    item = Add(board.Shapes, ParseGraphicShapeStatic(node, node.Keyword switch
                    {
                        "gr_rect" => ShapeType.Rectangle,
                        "gr_circle" => ShapeType.Circle,
                        "gr_arc" => ShapeType.Arc,
                        "gr_poly" => ShapeType.Polygon,
                        "gr_curve" => ShapeType.Bezier,
                        _ => ShapeType.Line,
                    }, text, ResolveNet));
                    break;
                case "gr_text":
                    item = Add(board.Texts, ParseFpTextStatic(node, text));
                    break;
                case "gr_text_box":
                    item = Add(board.TextBoxes, ParseTextBoxNode(node, text));
                    break;
                case "dimension":
                    item = Add(board.Dimensions, ParseDimensionStatic(node, text));
                    break;
                case "barcode":
                    var barcode = ParseBarcode(node);
                    // ParseBarcode takes no source text, so its raw slice is attached here.
                    barcode.RawSExpr = RawOf(node, text);
                    item = Add(board.Barcodes, barcode);
                    break;
                case "table":
                    item = Add(board.Tables, ParseTable(node, text));
                    break;
                case "target":
                    var target = new PcbTarget
                    {
                        RawSExpr = RawOf(node, text),
                        Shape = GetString(node, 1) == "x" ? PcbTargetShape.X : PcbTargetShape.Plus,
                    };
                    FillPlaced(node, target, p => target.Position = p);
                    if (node.FindChild("size") is { } size) target.Size = ParseMmToIu(size);
                    if (node.FindChild("width") is { } width) target.StrokeWidth = ParseMmToIu(width);
                    item = Add(board.Targets, target);
                    break;
                case "image":
                    var image = new PcbImage { RawSExpr = RawOf(node, text) };
                    FillPlaced(node, image, p => image.Position = p);
                    item = Add(board.Images, image);
                    break;
                case "point":
                    var point = new PcbPoint { RawSExpr = RawOf(node, text) };
                    FillPlaced(node, point, p => point.Position = p);
                    item = Add(board.Points, point);
                    break;
                case "group":
                    var group = new PcbGroup { RawSExpr = RawOf(node, text), Name = GetString(node, 1) };
                    // Groups and generators read layer and uuid through FillPlaced, and a no-op
                    // callback discards any "at".
                    FillPlaced(node, group, _ => { });
                    if (node.FindChild("members") is { } members)
                        group.Members.AddRange(members.Children.Skip(1).Select(m => Guid.TryParse(m.Value, out var g) ? g : Guid.Empty));
                    item = Add(board.Groups, group);
                    break;
                case "generated":
                    var generator = new PcbGenerator { RawSExpr = RawOf(node, text) };
                    FillPlaced(node, generator, _ => { });
                    if (node.FindChild("type") is { } genType) generator.GeneratorType = GetString(genType, 1);
                    if (node.FindChild("name") is { } genName) generator.Name = GetString(genName, 1);
                    item = Add(board.Generators, generator);
                    break;
            }
            // Header sections and tokens the model does not hold are kept as raw nodes.
            board.FileOrderedItems.Add(item ??= MakeUnknownStatic(node, text));
            // Unknown nodes are only recorded in file order and are not passed to Remember.
            if (item is UnknownSExprNode) continue;
            var raw = RawOf(node, text);
            // ??= keeps a RawSExpr the item parser already set (zones, text boxes, targets and
            // others) and fills it only where the parser left it null.
            if (item is LayeredBoardItem placed) placed.RawSExpr ??= raw;
            KicadPcbSerializer.Remember(item, raw, board.Nets);
        }
        return board;
    }

    /// <summary>Adds the item to the list and returns it.</summary>
    internal static T Add<T>(List<T> list, T item)
    {
        // Returning the item lets each switch arm add and assign in one expression.
        list.Add(item);
        return item;
    }

    static void FillPlaced(SExprNode node, LayeredBoardItem item, Action<Vector2L> position)
    {
        if (node.FindChild("at") is { } at) position(ParseXy(at));
        // A layer name LayerNameMap does not know leaves the item's layer unchanged.
        if (node.FindChild("layer") is { } layer && LayerNameMap.TryGetLayerId(GetString(layer, 1), out var id)) item.Layer = id;
        if (node.FindChild("uuid") is { } uuid) item.Id = ParseUuid(uuid);
    }

    static void ParseTitleBlock(SExprNode node, PageSettings page)
    {
        // Only title, date, rev and company are read; any other child of the title block is
        // ignored.
        foreach (var child in node.Children.Where(c => c.IsList))
        {
            switch (child.Keyword)
            {
                case "title": page.Title = GetString(child, 1); break;
                case "date": page.Date = GetString(child, 1); break;
                case "rev": page.Revision = GetString(child, 1); break;
                case "company": page.Company = GetString(child, 1); break;
            }
        }
    }

    /// <summary>(layers (0 "F.Cu" signal ["User name"]) ...): one descriptor per row, in file order.</summary>
    static void ParseLayers(SExprNode node, Board board)
    {
        // Skip(1) passes over the "layers" keyword. A row whose canonical name is not a known
        // layer gets neither a descriptor nor a place in LayerOrder.
        foreach (var row in node.Children.Skip(1).Where(c => c.IsList))
        {
            var canonical = GetString(row, 1);
            if (!LayerNameMap.TryGetLayerId(canonical, out var id)) continue;
            // The user name is the optional fourth token; without it the canonical name is used.
            board.LayerDescriptors[id] = new LayerDescriptor(id, row.GetChildValue(3) ?? canonical)
            {
                Ordinal = int.Parse(GetString(row, 0), CultureInfo.InvariantCulture),
                LayerType = GetString(row, 2),
            };
            board.LayerOrder.Add(id);
        }
    }

    static void ParseSetup(SExprNode node, Board board)
    {
        foreach (var child in node.Children.Where(c => c.IsList))
        {
            switch (child.Keyword)
            {
                // Setup children other than these three are ignored.
                case "aux_axis_origin": board.Setup.AuxAxisOrigin = ParseXy(child); break;
                case "grid_origin": board.Setup.GridOrigin = ParseXy(child); break;
                case "stackup": ParseStackup(child, board.Stackup); break;
            }
        }
    }

    static void ParseStackup(SExprNode node, BoardStackup stackup)
    {
        // KiCad writes the edge connector and edge plating only when they are set.
        (stackup.EdgeConnectorConstraint, stackup.EdgePlating) = (BoardEdgeConnectorConstraint.None, false);
        foreach (var child in node.Children.Where(c => c.IsList))
        {
            switch (child.Keyword)
            {
                case "layer":
                    stackup.Layers.Add(ParseStackupLayer(child));
                    break;
                case "copper_finish": stackup.FinishType = GetString(child, 1); break;
                case "dielectric_constraints": stackup.HasDielectricConstraints = ParseYesNoValue(GetString(child, 1)); break;
                case "edge_connector":
                    // Any edge_connector value other than "bevelled" counts as in use.
                    stackup.EdgeConnectorConstraint = GetString(child, 1) == "bevelled"
                        ? BoardEdgeConnectorConstraint.Bevelled : BoardEdgeConnectorConstraint.InUse;
                    break;
                case "edge_plating": stackup.EdgePlating = ParseYesNoValue(GetString(child, 1)); break;
            }
        }
        // Derived only after all layers are read, so it reflects the whole stackup.
        stackup.HasDielectricLayers = stackup.Layers.Any(l => l.Type == StackupItemType.Dielectric);
    }

    /// <summary>(layer "F.Cu" (type "copper") (thickness 0.035) ... [addsublayer ...]).</summary>
    static StackupLayer ParseStackupLayer(SExprNode node)
    {
        var name = GetString(node, 1);
        // LayerId is null when the stackup name is not a board layer name, as for dielectric
        // entries.
        var layer = new StackupLayer { Name = name, LayerId = LayerNameMap.TryGetLayerId(name, out var id) ? id : null };
        // current is the layer that receives properties. It starts as the main layer and moves to
        // each new sublayer.
        var current = layer;
        foreach (var child in node.Children.Skip(2))
        {
            if (!child.IsList)
            {
                if (child.Value == "addsublayer")
                {
                    // A sublayer copies the name and the type the main layer has at this point. In
                    // (layer "D" (type "core") (thickness 0.5) addsublayer (thickness 0.2)) the
                    // main layer gets 0.5 and a core sublayer gets 0.2.
                    current = new StackupLayer { Name = name, TypeName = layer.TypeName, Type = layer.Type };
                    layer.Sublayers.Add(current);
                }
                continue;
            }
            switch (child.Keyword)
            {
                case "type":
                    current.TypeName = GetString(child, 1);
                    // Any type name not listed here counts as dielectric.
                    current.Type = current.TypeName switch
                    {
                        "copper" => StackupItemType.Copper,
                        "Top Solder Mask" or "Bottom Solder Mask" => StackupItemType.SolderMask,
                        "Top Solder Paste" or "Bottom Solder Paste" => StackupItemType.SolderPaste,
                        "Top Silk Screen" or "Bottom Silk Screen" => StackupItemType.SilkScreen,
                        _ => StackupItemType.Dielectric,
                    };
                    break;
                case "thickness":
                    current.Thickness = ParseMmToIu(child);
                    // Locked is a bare "locked" atom inside the thickness node.
                    current.ThicknessLocked = child.Children.Any(c => c.Value == "locked");
                    break;
                case "material": current.Material = GetString(child, 1); break;
                case "epsilon_r": current.EpsilonR = ParseDouble(child); break;
                case "loss_tangent": current.LossTangent = ParseDouble(child); break;
                case "color": current.Color = GetString(child, 1); break;
                // Unrecognised stackup properties are kept on the layer they belong to, without
                // source text.
                default: current.UnknownTokens.Add(MakeUnknownStatic(child, null)); break;
            }
        }
        return layer;
    }

    static Track ParseSegment(SExprNode node, string sourceText, Func<string, int> resolveNet)
    {
        var track = new Track();
        foreach (var child in node.Children.Where(c => c.IsList))
        {
            switch (child.Keyword)
            {
                case "start": track.Start = ParseXy(child); break;
                case "end": track.End = ParseXy(child); break;
                case "width": track.Width = ParseMmToIu(child); break;
                case "layer": track.Layer = ParseLayer(child); break;
                case "net":
                    track.NetCode = ParseNetCode(child, resolveNet);
                    // SourceNetCode records the code as read, apart from NetCode.
                    track.SourceNetCode = track.NetCode;
                    // The net token is kept as written, whether a number or a name.
                    track.RawNetReference = GetString(child, 1);
                    break;
                case "locked": track.IsLocked = ParseMaybeAbsentBool(child); break;
                case "solder_mask_margin": track.SolderMaskMargin = ParseMmToIu(child); break;
                case "uuid":
                case "tstamp": track.Id = ParseUuid(child); break;
                // Unrecognised children are kept on the track, with their source text.
                default: track.UnknownTokens.Add(MakeUnknownStatic(child, sourceText)); break;
            }
        }
        // A bare "locked" atom sets the lock after the list form was read, and so wins over
        // (locked no).
        if (node.Children.Any(c => c.Value == "locked")) track.IsLocked = true;
        return track;
    }

    static TrackArc ParseArcTrack(SExprNode node, Func<string, int> resolveNet)
    {
        var arc = new TrackArc();
        // Unlike segments, arcs read only list children, so a bare "locked" atom and unknown
        // children are not kept.
        foreach (var child in node.Children.Where(c => c.IsList))
        {
            switch (child.Keyword)
            {
                case "start": arc.Start = ParseXy(child); break;
                case "mid": arc.Mid = ParseXy(child); break;
                case "end": arc.End = ParseXy(child); break;
                case "width": arc.Width = ParseMmToIu(child); break;
                case "layer": arc.Layer = ParseLayer(child); break;
                case "net": arc.NetCode = ParseNetCode(child, resolveNet); break;
                case "locked": arc.IsLocked = ParseMaybeAbsentBool(child); break;
                case "uuid":
                case "tstamp": arc.Id = ParseUuid(child); break;
            }
        }
        return arc;
    }

    static Via ParseVia(SExprNode node, Func<string, int> resolveNet)
    {
        var via = new Via();
        // One copper description serves the whole via: a circle whose diameter comes from the
        // single size value.
        var copper = new CopperLayerProps { Shape = new ShapeProps { Shape = PadShape.Circle } };
        // Skip(1) passes over the "via" keyword; the bare atoms "blind", "micro" and "locked" set
        // flags.
        foreach (var child in node.Children.Skip(1))
        {
            if (!child.IsList)
            {
                if (child.Value == "blind") via.ViaType = ViaType.BlindBuried;
                else if (child.Value == "micro") via.ViaType = ViaType.Micro;
                else if (child.Value == "locked") via.IsLocked = true;
                continue;
            }
            switch (child.Keyword)
            {
                case "at": via.Position = ParseXy(child); break;
                case "size":
                    var d = ParseMmToIu(child);
                    copper.Shape.Size = new Vector2L(d, d);
                    break;
                case "drill":
                    var drill = ParseMmToIu(child);
                    via.Padstack.Drill = new DrillProps { Shape = PadDrillShape.Circle, Size = new Vector2L(drill, drill) };
                    break;
                case "layers":
                    var top = LayerNameMap.GetLayerId(GetString(child, 1));
                    var bottom = LayerNameMap.GetLayerId(GetString(child, 2));
                    via.TopLayer = top;
                    via.BottomLayer = bottom;
                    via.Layer = top;
                    // The padstack spans every copper layer between the two named layers.
                    via.Padstack.Layers = CopperSpan(top, bottom);
                    break;
                case "net": via.NetCode = ParseNetCode(child, resolveNet); break;
                case "locked": via.IsLocked = ParseMaybeAbsentBool(child); break;
                case "uuid":
                case "tstamp": via.Id = ParseUuid(child); break;
            }
        }
        // The copper shape is stored under F.Cu only, after the loop, so a size given after layers
        // still applies.
        via.Padstack.CopperLayers[LayerId.FCu] = copper;
        return via;
    }

    /// <summary>Copper layers from <paramref name="top"/> to <paramref name="bottom"/> in stack order (F.Cu, In1..In30, B.Cu).</summary>
    static LayerSet CopperSpan(LayerId top, LayerId bottom)
    {
        static int Depth(LayerId id) => id == LayerId.FCu ? 0 : id == LayerId.BCu ? 31 : ((int)id - 2) / 2;
        // Taking min and max makes the argument order irrelevant: (B.Cu, F.Cu) and (F.Cu, B.Cu)
        // both give depths 0 to 31, which is every copper layer.
        var (a, b) = (Math.Min(Depth(top), Depth(bottom)), Math.Max(Depth(top), Depth(bottom)));
        var set = LayerSet.Empty;
        foreach (var layer in LayerSet.AllCopperLayers)
            if (Depth(layer) >= a && Depth(layer) <= b) set = set.With(layer);
        return set;
    }

    static PcbTextBox ParseTextBoxNode(SExprNode node, string? sourceText)
    {
        // The box's text is the token right after the keyword.
        var box = new PcbTextBox { RawSExpr = RawOf(node, sourceText), Value = GetString(node, 1) };
        foreach (var child in node.Children.Where(c => c.IsList))
        {
            switch (child.Keyword)
            {
                case "start": box.AbsoluteStart = ParseXy(child); break;
                case "end": box.AbsoluteEnd = ParseXy(child); break;
                case "pts":
                    var pts = ParsePts(child);
                    if (pts.Count > 0)
                    {
                        // In the pts form, start is the first point and end is the middle point.
                        // For four corners that is index 2, the corner opposite the first.
                        box.AbsoluteStart = pts[0];
                        box.AbsoluteEnd = pts[pts.Count / 2];
                    }
                    break;
                case "layer": box.Layer = ParseLayer(child); break;
                case "uuid": box.Id = ParseUuid(child); break;
            }
        }
        return box;
    }

    static Zone ParseZoneNode(SExprNode node, string? sourceText, Func<string, int> resolveNet)
    {
        var zone = new Zone { RawSExpr = RawOf(node, sourceText) };
        // The net name is held until the loop ends, because it is used only when no nonzero net
        // code was read.
        string? netName = null;
        foreach (var child in node.Children.Where(c => c.IsList))
        {
            switch (child.Keyword)
            {
                case "net": zone.NetCode = ParseNetCode(child, resolveNet); break;
                case "net_name": netName = GetString(child, 1); break;
                // A later layer or layers child replaces an earlier one.
                case "layer": zone.Layers = LayerSet.Of(ParseLayer(child)); break;
                case "layers": zone.Layers = ParseLayerList(child); break;
                case "uuid":
                case "tstamp": zone.Id = ParseUuid(child); break;
                case "name": zone.Name = GetString(child, 1); break;
                case "locked": zone.IsLocked = ParseMaybeAbsentBool(child); break;
                // Priority is read as a number and truncated to an integer.
                case "priority": zone.Priority = (int)ParseDouble(child); break;
                case "connect_pads":
                    // Marked explicit even when the value is missing; a missing or unlisted value
                    // means thermal relief.
                    zone.HasExplicitConnectPads = true;
                    zone.PadConnection = child.GetChildValue(1) switch
                    {
                        "yes" => ZoneConnection.Solid,
                        "no" => ZoneConnection.None,
                        "thru_hole_only" => ZoneConnection.ThruHoleOnly,
                        _ => ZoneConnection.ThermalRelief,
                    };
                    if (child.FindChild("clearance") is { } clearance)
                    {
                        zone.Clearance = ParseMmToIu(clearance);
                        zone.HasExplicitClearance = true;
                    }
                    break;
                case "min_thickness": zone.MinThickness = ParseMmToIu(child); break;
                // Teardrop is set only when attr holds a teardrop child, and cleared otherwise.
                case "attr": zone.IsTeardrop = child.FindChild("teardrop") is not null; break;
                case "keepout":
                    zone.IsRuleArea = true;
                    // Each restriction is on only when its child reads "not_allowed"; a missing
                    // child leaves it off.
                    bool NotAllowed(string what) => child.FindChild(what) is { } k && GetString(k, 1) == "not_allowed";
                    zone.KeepoutNoTracks = NotAllowed("tracks");
                    zone.KeepoutNoVias = NotAllowed("vias");
                    zone.KeepoutNoPads = NotAllowed("pads");
                    zone.KeepoutNoCopperPour = NotAllowed("copperpour");
                    zone.KeepoutNoFootprints = NotAllowed("footprints");
                    break;
                case "fill":
                    zone.HasExplicitFill = true;
                    // Only "hatch" changes the fill mode; any other mode leaves the zone's current
                    // value.
                    if (child.FindChild("mode") is { } mode && GetString(mode, 1) == "hatch") zone.FillMode = ZoneFillMode.Hatched;
                    if (child.FindChild("thermal_gap") is { } gap) zone.ThermalGap = ParseMmToIu(gap);
                    if (child.FindChild("thermal_bridge_width") is { } spoke) zone.ThermalSpokeWidth = ParseMmToIu(spoke);
                    // "1" means never and "2" means by area; any other value means always.
                    if (child.FindChild("island_removal_mode") is { } islands)
                        zone.IslandRemovalMode = GetString(islands, 1) switch
                        {
                            "1" => ZoneIslandRemovalMode.Never,
                            "2" => ZoneIslandRemovalMode.Area,
                            _ => ZoneIslandRemovalMode.Always,
                        };
                    break;
                case "polygon":
                    zone.Outlines.Add(ParsePts(child.FindChild("pts")));
                    break;
                case "filled_polygon":
                    // A filled polygon without its own layer goes to the zone's first layer, or to
                    // LayerId's default when the zone lists no layers.
                    var layer = child.FindChild("layer") is { } l ? ParseLayer(l) : zone.Layers.FirstOrDefault();
                    // The per-layer list is created the first time that layer appears.
                    if (!zone.FilledPolygons.TryGetValue(layer, out var polys))
                        zone.FilledPolygons[layer] = polys = [];
                    polys.Add(ParsePts(child.FindChild("pts")));
                    break;
            }
        }
        // A zone whose code is still 0 but that names a net is resolved by name: (net 0) (net_name
        // "GND") gets GND's code from ResolveNet.
        if (netName is not null && zone.NetCode == 0 && netName.Length > 0) zone.NetCode = resolveNet(netName);
        return zone;
    }
}
