/*
 * Turns schematic text into a Schematic in one pass over the root's child lists. Each top-level
 * list is dispatched on its keyword to a header field, the lib_symbols table or a model item built
 * by the static helpers. Every built SchematicItem receives its exact source span, its uuid and a
 * snapshot through KicadSchSerializer.Remember. Lists that yield no item become raw header tokens,
 * and their snapshots are registered only once the whole file has been read. This lets
 * KicadSchSerializer tell later edits apart from the state as read. Coordinates and sizes go
 * through Mm, which rounds to whole schematic units.
 */
using System.Globalization;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Schematic;
using static TorlaVo.Core.IO.KicadPcbParser;

namespace TorlaVo.Core.IO;

/// <summary>
/// Parser for KiCad .kicad_sch files producing a <see cref="Schematic"/> (one sheet; child sheets
/// are not loaded). Numbers in mm become schematic units (10 000 per mm). Every top-level token is
/// recorded in <see cref="Schematic.FileOrderedItems"/>, as its model item or as an
/// <see cref="UnknownSExprNode"/>, so that <see cref="KicadSchSerializer"/> writes it back in order.
/// </summary>
public static class KicadSchParser
{
    /// <summary>
    /// The parser's Mm multiplies by this constant and the serializer's Mm divides by it, so
    /// changing it rescales every stored coordinate. At 10 000 per mm, one unit is 0.1 µm.
    /// </summary>
    public const double IuPerMm = 10_000.0;

    /// <summary>
    /// Reads the whole file at once. SourceFilePath is set only here; Parse on text alone leaves it
    /// as the Schematic's default.
    /// </summary>
    public static Schematic ParseFile(string path)
    {
        var schematic = Parse(File.ReadAllText(path));
        schematic.SourceFilePath = path;
        return schematic;
    }

    /// <summary>
    /// Throws ParseException, carrying the root's line, when the root keyword is not kicad_sch. A
    /// non-numeric version value makes int.Parse throw FormatException.
    /// </summary>
    public static Schematic Parse(string text)
    {
        var root = SExprParser.Parse(text);
        if (root.Keyword != "kicad_sch")
            throw new ParseException("Expected a kicad_sch root.", root.Line);
        var sch = new Schematic();
        // Skip(1) drops the root keyword atom. Bare atoms at the top level are ignored and are not
        // kept for write-back.
        foreach (var node in root.Children.Skip(1).Where(c => c.IsList))
        {
            object? item = null;
            // The raw span is taken before the dispatch because it is needed both as the item's
            // RawSExpr and as the unknown-token fallback below.
            var raw = SExprWriter.ToRawText(node, text);
            switch (node.Keyword)
            {
                // Keywords with no case leave item null and are preserved as raw tokens after the
                // switch.
                case "version": sch.FormatVersion = int.Parse(S(node, 1), CultureInfo.InvariantCulture); break;
                case "generator": sch.Generator = S(node, 1); break;
                case "generator_version": sch.GeneratorVersion = S(node, 1); break;
                // HasExplicitUuid records that the file carried a uuid, so the serializer writes
                // one back only then.
                case "uuid":
                    sch.Uuid = ParseUuid(node);
                    sch.HasExplicitUuid = true;
                    break;
                case "paper":
                    sch.Paper = S(node, 1);
                    // Portrait is recognised as a bare atom anywhere in the paper list, for
                    // example (paper "A4" portrait).
                    sch.IsPortraitPaper = node.Children.Any(c => c.Value == "portrait");
                    break;
                case "title_block":
                    sch.Title = Sub(node, "title");
                    sch.Date = Sub(node, "date");
                    sch.Revision = Sub(node, "rev");
                    sch.Company = Sub(node, "company");
                    break;
                // Only the atom yes gives true; any other value, including a missing one, gives
                // false.
                case "embedded_fonts": sch.EmbeddedFonts = S(node, 1) == "yes"; break;
                // Definitions are keyed by name, so a repeated name replaces the earlier one.
                // Because this case sets no item, the whole lib_symbols list is also kept as a
                // header token.
                case "lib_symbols":
                    foreach (var def in node.FindChildren("symbol"))
                    {
                        var definition = ParseLibSymbolNode(def, text);
                        sch.LibSymbols[definition.Name] = definition;
                    }
                    break;
                case "symbol": item = Add(sch.Symbols, ParseSymbol(node)); break;
                case "wire":
                    var pts = Pts(node);
                    // An endpoint missing from pts becomes the zero vector. A colour whose every
                    // component is "0" is stored as null, and the generator then writes no color
                    // token.
                    item = Add(sch.Wires, new SchWire
                    {
                        Start = pts.ElementAtOrDefault(0),
                        End = pts.ElementAtOrDefault(1),
                        StrokeWidth = node.FindChild("stroke")?.FindChild("width") is { } w ? Mm(S(w, 1)) : 0,
                        StrokeStyle = StrokeType(node.FindChild("stroke")?.FindChild("type")),
                        StrokeColor = node.FindChild("stroke")?.FindChild("color") is { } color
                            && color.Children.Skip(1).Any(c => c.Value != "0")
                            ? string.Join(' ', color.Children.Skip(1).Select(c => c.Value)) : null,
                    });
                    break;
                case "bus":
                    var busPts = Pts(node);
                    // Only the two endpoints are modelled; the stroke is not read, and the
                    // generator writes a fixed default stroke.
                    item = Add(sch.Buses, new SchBus { Start = busPts.ElementAtOrDefault(0), End = busPts.ElementAtOrDefault(1) });
                    break;
                case "bus_entry":
                    // A missing size child gives a zero size.
                    item = Add(sch.BusEntries, new SchBusEntry { Position = At(node), Size = node.FindChild("size") is { } size ? Xy(size) : default });
                    break;
                case "junction": item = Add(sch.Junctions, new SchJunction { Position = At(node) }); break;
                case "no_connect": item = Add(sch.NoConnects, new SchNoConnect { Position = At(node) }); break;
                case "label": item = Add(sch.Labels, Label(new SchLabel(), node)); break;
                case "global_label":
                    item = Add(sch.GlobalLabels, Label(new SchGlobalLabel { Shape = LabelShapeOf(node) }, node));
                    break;
                case "hierarchical_label":
                    item = Add(sch.HierarchicalLabels, Label(new SchHierarchicalLabel { Shape = LabelShapeOf(node) }, node));
                    break;
                case "netclass_flag":
                case "directive_label":
                    item = Add(sch.DirectiveLabels, Label(new SchDirectiveLabel { Shape = LabelShapeOf(node) }, node));
                    break;
                case "text":
                    // A scratch SchField lets Effects read the font and justify tokens. Only
                    // height, width, bold and horizontal justification are copied onto the text.
                    var text1 = new SchText { Value = S(node, 1), Position = At(node), Orientation = AtAngle(node) };
                    if (node.FindChild("effects") is { } fx)
                    {
                        var probe = new SchField();
                        Effects(fx, probe);
                        text1.TextHeight = probe.TextHeight;
                        text1.TextWidth = probe.TextWidth;
                        text1.IsBold = probe.IsBold;
                        text1.JustifyH = probe.JustifyH;
                    }
                    item = Add(sch.Texts, text1);
                    break;
                case "text_box":
                    // Only the value and the corners are modelled; all other content of the box
                    // lives in its raw text.
                    var (start, end) = StartEnd(node);
                    item = Add(sch.TextBoxes, new SchTextBox { Value = S(node, 1), Start = start, End = end });
                    break;
                case "rectangle":
                case "circle":
                case "arc":
                case "polyline":
                case "bezier":
                    // Missing start or end children give zero vectors, and a missing pts gives an
                    // empty Points list. The switch's polyline fallback is reached only by the
                    // polyline keyword, since only these five keywords enter this case.
                    var (s0, e0) = StartEnd(node);
                    item = Add(sch.Shapes, new SchShape
                    {
                        ShapeType = node.Keyword switch
                        {
                            "rectangle" => SchShapeType.Rectangle,
                            "circle" => SchShapeType.Circle,
                            "arc" => SchShapeType.Arc,
                            "bezier" => SchShapeType.Bezier,
                            _ => SchShapeType.Polyline,
                        },
                        Start = s0,
                        End = e0,
                        Points = Pts(node),
                    });
                    break;
                // Only the position is modelled; the picture data stays in the item's raw text.
                case "image": item = Add(sch.Images, new SchImage { Position = At(node) }); break;
                // Nothing of the table is modelled; its content is kept only as raw text.
                case "table": item = Add(sch.Tables, new SchTable()); break;
                case "rule_area":
                    // Points come from a nested polyline when present, otherwise from a pts
                    // directly under the rule area.
                    item = Add(sch.RuleAreas, new SchRuleArea { Points = Pts(node.FindChild("polyline") ?? node) });
                    break;
                case "group":
                    var group = Add(sch.Groups, new SchGroup { Name = S(node, 1) });
                    // Member strings that are not GUIDs become Guid.Empty, so the list keeps one
                    // entry per source member.
                    if (node.FindChild("members") is { } members)
                        group.Members.AddRange(members.Children.Skip(1).Select(m => Guid.TryParse(m.Value, out var g) ? g : Guid.Empty));
                    item = group;
                    break;
                case "sheet": item = Add(sch.Sheets, ParseSheet(node)); break;
                case "sheet_instances":
                    // A path without a page child gets an empty page string.
                    foreach (var path in node.FindChildren("path"))
                        sch.SheetInstances.Add(new SchSheetInstance { Path = S(path, 1), Page = Sub(path, "page") ?? "" });
                    break;
                case "symbol_instances":
                    foreach (var path in node.FindChildren("path"))
                        sch.SymbolInstances.Add(Instance("", path));
                    break;
            }
            // The uuid child overrides the item's Id. Remember runs after Id and HasExplicitUuid
            // are set because the generated text it stores includes the uuid. Registering earlier
            // would store text without it, so the item would never match its snapshot and would
            // always be regenerated.
            if (item is SchematicItem schItem)
            {
                schItem.RawSExpr = raw;
                if (node.FindChild("uuid") is { } uuid)
                {
                    schItem.Id = ParseUuid(uuid);
                    schItem.HasExplicitUuid = true;
                }
                KicadSchSerializer.Remember(schItem);
            }
            // Example: in (version)(generator)(paper)(lib_symbols)(wire)(symbol)(sheet_instances),
            // the first four lists go to LeadingTokens, the wire and symbol go to
            // FileOrderedItems, and sheet_instances goes to TrailingTokens. Instance tables and
            // embedded_fonts always go to TrailingTokens. An unknown token met after the first
            // item is also trailing, so it is written after all items.
            if (item is SchematicItem placed)
                sch.FileOrderedItems.Add(placed);
            else if (sch.FileOrderedItems.Count == 0 && node.Keyword is not ("sheet_instances" or "symbol_instances" or "embedded_fonts"))
                sch.LeadingTokens.Add(new UnknownSExprNode(raw));
            else
                sch.TrailingTokens.Add(new UnknownSExprNode(raw));
        }
        // Each header snapshot pairs the token's raw text with HeaderText of the fully loaded
        // model, so an untouched header is written back verbatim.
        foreach (var header in sch.LeadingTokens.Concat(sch.TrailingTokens))
            KicadSchSerializer.RememberHeader(sch, header);
        return sch;
    }

    /// <summary>Reads one symbol definition, <c>(symbol "Lib:Name" ...)</c>, on its own.</summary>
    public static LibSymbol ParseLibSymbolDefinition(string text)
    {
        // The text's root must be a symbol list. The same text is passed on so the definition's
        // raw span refers to it.
        var node = SExprParser.Parse(text);
        if (node.Keyword != "symbol")
            throw new ParseException("Expected a symbol definition.", node.Line);
        return ParseLibSymbolNode(node, text);
    }

    /// <summary>
    /// Skip(2) passes over both the keyword and the name atom. Child lists with other keywords are
    /// not modelled. Remember stores the generated text next to the raw text, so an unedited
    /// definition is written back as read.
    /// </summary>
    internal static LibSymbol ParseLibSymbolNode(SExprNode node, string? sourceText)
    {
        var def = new LibSymbol
        {
            Name = S(node, 1),
            RawSExpr = RawOf(node, sourceText),
        };
        foreach (var child in node.Children.Skip(2).Where(c => c.IsList))
        {
            switch (child.Keyword)
            {
                case "extends": def.Extends = S(child, 1); break;
                // A bare (power), or any scope other than local, gives Global.
                case "power":
                    def.IsPower = true;
                    def.PowerScope = S(child, 1) == "local" ? PowerScope.Local : PowerScope.Global;
                    break;
                case "in_bom": def.InBom = S(child, 1) == "yes"; break;
                case "on_board": def.OnBoard = S(child, 1) == "yes"; break;
                case "property":
                    var field = Field(child);
                    def.Properties.Add(field);
                    // The filter list is split on spaces with empty entries dropped, and the
                    // property also stays in Properties.
                    if (field.Name == "ki_fp_filters")
                        def.FootprintFilters.AddRange(field.Value.Split(' ', StringSplitOptions.RemoveEmptyEntries));
                    break;
                case "symbol":
                    def.SubSymbols.Add(ParseSubSymbol(child));
                    break;
            }
        }
        KicadSchSerializer.Remember(def);
        return def;
    }

    /// <summary>A unit "Name_unit_style" with its graphics and pins.</summary>
    static LibSubSymbol ParseSubSymbol(SExprNode node)
    {
        var name = S(node, 1);
        // Unit and body style come from the last two underscore-separated parts, so underscores in
        // the base name do no harm. For example, "Amp_Dual_2_1" gives unit 2 and style 1. With
        // fewer than three parts, or with non-numeric parts, the unit is 0 and the style is 1.
        var parts = name.Split('_');
        var sub = new LibSubSymbol
        {
            Name = name,
            Unit = parts.Length >= 3 && int.TryParse(parts[^2], CultureInfo.InvariantCulture, out var unit) ? unit : 0,
            BodyStyle = parts.Length >= 3 && int.TryParse(parts[^1], CultureInfo.InvariantCulture, out var style) ? style : 1,
        };
        foreach (var child in node.Children.Skip(2).Where(c => c.IsList))
        {
            if (child.Keyword == "pin")
            {
                // A pin is hidden by a bare hide atom or by a hide child whose value is anything
                // but no; a valueless (hide) counts as hidden.
                var pin = new LibSymbolPin
                {
                    ElectricalType = PinType(S(child, 1)),
                    GraphicShape = PinShape(S(child, 2)),
                    Position = At(child),
                    Orientation = AtAngle(child),
                    Length = child.FindChild("length") is { } len ? Mm(S(len, 1)) : 0,
                    IsHidden = child.Children.Any(c => c.Value == "hide") || child.FindChild("hide") is { } h && S(h, 1) != "no",
                };
                if (child.FindChild("name") is { } pinName)
                {
                    pin.Name = S(pinName, 1);
                    // Only the font height is read, and it falls back to the pin's current size.
                    // The serializer writes this one value as both width and height.
                    pin.NameTextSize = FontHeight(pinName, pin.NameTextSize);
                }
                if (child.FindChild("number") is { } number)
                {
                    pin.Number = S(number, 1);
                    pin.NumberTextSize = FontHeight(number, pin.NumberTextSize);
                }
                sub.Pins.Add(pin);
                continue;
            }
            if (child.Keyword == "text")
            {
                // Text is stored as SExprWriter.Write's rendering of the node rather than its
                // source span, and the serializer emits that string unchanged.
                sub.Texts.Add(new LibSymbolText(S(child, 1), At(child), AtAngle(child), SExprWriter.Write(child)));
                continue;
            }
            if (child.Keyword == "text_box")
            {
                var (boxStart, boxEnd) = StartEnd(child);
                sub.TextBoxes.Add(new LibSymbolTextBox(S(child, 1), boxStart, boxEnd, SExprWriter.Write(child)));
                continue;
            }
            // Child lists that are neither pins, texts nor one of these shapes are dropped from
            // the unit model.
            var shape = child.Keyword switch
            {
                "rectangle" => SchShapeType.Rectangle,
                "circle" => SchShapeType.Circle,
                "arc" => SchShapeType.Arc,
                "polyline" => SchShapeType.Polyline,
                "bezier" => SchShapeType.Bezier,
                _ => (SchShapeType?)null,
            };
            if (shape is null) continue;
            var (start, end) = StartEnd(child);
            var g = new LibSymbolGraphic
            {
                ShapeType = shape.Value,
                Start = start,
                End = end,
                Center = (child.FindChild("center") ?? child.FindChild("mid")) is { } c ? Xy(c) : default,
                Radius = child.FindChild("radius") is { } r ? Mm(S(r, 1)) : 0,
                StrokeWidth = child.FindChild("stroke")?.FindChild("width") is { } sw ? Mm(S(sw, 1)) : 0,
                StrokeStyle = StrokeType(child.FindChild("stroke")?.FindChild("type")),
                Fill = child.FindChild("fill")?.FindChild("type") is { } fill ? S(fill, 1) switch
                {
                    "outline" => SchFillType.Outline,
                    "background" => SchFillType.Background,
                    "color" => SchFillType.Color,
                    _ => SchFillType.None,
                } : SchFillType.None,
            };
            // Points are filled only where the shape has a pts list, as polylines and beziers do.
            g.Points.AddRange(Pts(child));
            sub.Graphics.Add(g);
        }
        return sub;
    }

    static SchSymbol ParseSymbol(SExprNode node)
    {
        var symbol = new SchSymbol { Position = At(node), Orientation = AtAngle(node) };
        // Skip(1) keeps the name-less symbol list's atoms out; only child lists are examined.
        // Properties and pins keep their source order.
        foreach (var child in node.Children.Skip(1).Where(c => c.IsList))
        {
            switch (child.Keyword)
            {
                case "lib_id": symbol.LibId = S(child, 1); break;
                case "lib_name": symbol.LibName = S(child, 1); break;
                case "mirror":
                    symbol.Mirror = S(child, 1) switch { "x" => MirrorDirection.X, "y" => MirrorDirection.Y, _ => MirrorDirection.None };
                    break;
                // int.Parse throws FormatException on a missing or non-numeric unit, since S
                // returns an empty string.
                case "unit": symbol.Unit = int.Parse(S(child, 1), CultureInfo.InvariantCulture); break;
                case "convert":
                // Both keywords set BodyStyle; if both appear, the later one wins.
                case "body_style": symbol.BodyStyle = int.Parse(S(child, 1), CultureInfo.InvariantCulture); break;
                case "in_bom": symbol.InBom = S(child, 1) == "yes"; break;
                case "on_board": symbol.OnBoard = S(child, 1) == "yes"; break;
                case "dnp": symbol.Dnp = S(child, 1) == "yes"; break;
                case "property": symbol.Fields.Add(Field(child)); break;
                case "pin":
                    symbol.Pins.Add(new SchPin
                    {
                        Number = S(child, 1),
                        Id = child.FindChild("uuid") is { } pinUuid ? ParseUuid(pinUuid) : Guid.Empty,
                        HasExplicitUuid = child.FindChild("uuid") is not null,
                    });
                    break;
                case "instances":
                    // Every path under every project becomes one instance that carries its
                    // project's name.
                    foreach (var project in child.FindChildren("project"))
                        foreach (var path in project.FindChildren("path"))
                            symbol.Instances.Add(Instance(S(project, 1), path));
                    break;
            }
        }
        return symbol;
    }

    /// <summary>(path "/uuid" (reference "R1") (unit 1)) of a symbol instance in the given project.</summary>
    static SchSymbolInstance Instance(string projectName, SExprNode path) => new()
    {
        ProjectName = projectName,
        Path = S(path, 1),
        Reference = Sub(path, "reference") ?? "",
        Unit = int.TryParse(Sub(path, "unit"), CultureInfo.InvariantCulture, out var u) ? u : 1,
    };

    static SchSheet ParseSheet(SExprNode node)
    {
        // Position and size are read up front, and the loop then ignores those children because
        // they have no case.
        var sheet = new SchSheet { Position = At(node), Size = node.FindChild("size") is { } size ? Xy(size) : default };
        foreach (var child in node.Children.Skip(1).Where(c => c.IsList))
        {
            switch (child.Keyword)
            {
                case "property":
                    var field = Field(child);
                    sheet.Properties.Add(field);
                    // Either spelling of the property name sets the sheet's name or file, and the
                    // later matching property wins.
                    if (field.Name is "Sheetname" or "Sheet name") sheet.SheetName = field.Value;
                    if (field.Name is "Sheetfile" or "Sheet file") sheet.SheetFile = field.Value;
                    break;
                case "pin":
                    var pin = new SchSheetPin
                    {
                        Name = S(child, 1),
                        Shape = LabelShapeOf(S(child, 2)),
                        Position = At(child),
                        Orientation = AtAngle(child),
                    };
                    if (child.FindChild("uuid") is { } uuid)
                    {
                        pin.Id = ParseUuid(uuid);
                        pin.HasExplicitUuid = true;
                    }
                    if (child.FindChild("effects") is { } fx)
                    {
                        var probe = new SchField();
                        Effects(fx, probe);
                        pin.TextHeight = probe.TextHeight;
                        pin.TextWidth = probe.TextWidth;
                    }
                    sheet.Pins.Add(pin);
                    break;
                case "instances":
                    foreach (var project in child.FindChildren("project"))
                        foreach (var path in project.FindChildren("path"))
                            sheet.Instances.Add(new SchSheetInstance { ProjectName = S(project, 1), Path = S(path, 1), Page = Sub(path, "page") ?? "" });
                    break;
            }
        }
        return sheet;
    }

    /// <summary>
    /// The method is generic so that the caller gets its concrete label type back for Add. Unlike
    /// plain text, every effect value is copied.
    /// </summary>
    static T Label<T>(T label, SExprNode node) where T : SchLabelBase
    {
        label.Name = S(node, 1);
        label.Position = At(node);
        label.Orientation = AtAngle(node);
        if (node.FindChild("effects") is { } fx)
        {
            var probe = new SchField();
            Effects(fx, probe);
            label.TextHeight = probe.TextHeight;
            label.TextWidth = probe.TextWidth;
            label.JustifyH = probe.JustifyH;
            label.JustifyV = probe.JustifyV;
            label.Thickness = probe.Thickness;
            label.IsBold = probe.IsBold;
            label.IsItalic = probe.IsItalic;
            label.IsMirrored = probe.IsMirrored;
        }
        return label;
    }

    /// <summary>(property "Name" "Value" (at x y angle) (hide yes) (effects ...)).</summary>
    static SchField Field(SExprNode node)
    {
        var field = new SchField { Name = S(node, 1), Value = S(node, 2), Position = At(node), Orientation = AtAngle(node) };
        if (node.FindChild("effects") is { } fx) Effects(fx, field);
        // This runs after Effects, so a property-level (hide no) clears a hide set inside the
        // effects.
        if (node.FindChild("hide") is { } hide) field.IsHidden = S(hide, 1) != "no";
        return field;
    }

    /// <summary>
    /// Only what is present is written; values missing from the effects keep the target's current
    /// values. Centre justification has no token, so it leaves the justification unchanged.
    /// IsHidden is only ever set to true here.
    /// </summary>
    static void Effects(SExprNode fx, SchField field)
    {
        if (fx.FindChild("font") is { } font)
        {
            if (font.FindChild("size") is { } size)
            {
                field.TextHeight = Mm(S(size, 1));
                field.TextWidth = Mm(S(size, 2));
            }
            if (font.FindChild("thickness") is { } thickness) field.Thickness = Mm(S(thickness, 1));
            // Bold and italic accept either a bare atom or a child whose value is yes.
            field.IsBold = font.Children.Any(c => c.Value == "bold") || font.FindChild("bold") is { } b && S(b, 1) == "yes";
            field.IsItalic = font.Children.Any(c => c.Value == "italic") || font.FindChild("italic") is { } i && S(i, 1) == "yes";
        }
        if (fx.FindChild("justify") is { } justify)
        {
            foreach (var j in justify.Children.Skip(1))
            {
                switch (j.Value)
                {
                    case "left": field.JustifyH = TextJustifyH.Left; break;
                    case "right": field.JustifyH = TextJustifyH.Right; break;
                    case "top": field.JustifyV = TextJustifyV.Top; break;
                    case "bottom": field.JustifyV = TextJustifyV.Bottom; break;
                    case "mirror": field.IsMirrored = true; break;
                }
            }
        }
        if (fx.Children.Any(c => c.Value == "hide") || fx.FindChild("hide") is { } h && S(h, 1) != "no")
            field.IsHidden = true;
    }

    /// <summary>
    /// Falls back to the given size when the effects, font or size level is missing.
    /// </summary>
    static long FontHeight(SExprNode owner, long fallback) =>
        owner.FindChild("effects")?.FindChild("font")?.FindChild("size") is { } size ? Mm(S(size, 1)) : fallback;

    /// <summary>
    /// A missing shape child maps to the empty string, and therefore to Input.
    /// </summary>
    static LabelShape LabelShapeOf(SExprNode node) => LabelShapeOf(node.FindChild("shape") is { } s ? S(s, 1) : "");

    /// <summary>
    /// Unknown tokens, including input itself, map to Input.
    /// </summary>
    static LabelShape LabelShapeOf(string token) => token switch
    {
        "output" => LabelShape.Output,
        "bidirectional" => LabelShape.Bidirectional,
        "tri_state" => LabelShape.TriState,
        "passive" => LabelShape.Passive,
        "dot" => LabelShape.Dot,
        "round" => LabelShape.Round,
        "diamond" => LabelShape.Diamond,
        "rectangle" => LabelShape.FlagRectangle,
        _ => LabelShape.Input,
    };

    /// <summary>
    /// Unknown tokens, including passive itself, map to Passive.
    /// </summary>
    static PinElectricalType PinType(string token) => token switch
    {
        "input" => PinElectricalType.Input,
        "output" => PinElectricalType.Output,
        "bidirectional" => PinElectricalType.Bidirectional,
        "tri_state" => PinElectricalType.TriState,
        "free" => PinElectricalType.Free,
        "unspecified" => PinElectricalType.Unspecified,
        "power_in" => PinElectricalType.PowerIn,
        "power_out" => PinElectricalType.PowerOut,
        "open_collector" => PinElectricalType.OpenCollector,
        "open_emitter" => PinElectricalType.OpenEmitter,
        "no_connect" => PinElectricalType.NotConnected,
        _ => PinElectricalType.Passive,
    };

    /// <summary>
    /// Unknown tokens, including line itself, map to Line.
    /// </summary>
    static PinGraphicShape PinShape(string token) => token switch
    {
        "inverted" => PinGraphicShape.Inverted,
        "clock" => PinGraphicShape.Clock,
        "inverted_clock" => PinGraphicShape.InvertedClock,
        "input_low" => PinGraphicShape.InputLow,
        "clock_low" => PinGraphicShape.ClockLow,
        "output_low" => PinGraphicShape.OutputLow,
        "edge_clock_high" => PinGraphicShape.EdgeClockHigh,
        "non_logic" => PinGraphicShape.NonLogic,
        _ => PinGraphicShape.Line,
    };

    /// <summary>
    /// A missing type node or an unknown token gives Default.
    /// </summary>
    static SchStrokeType StrokeType(SExprNode? type) => type is null ? SchStrokeType.Default : S(type, 1) switch
    {
        "solid" => SchStrokeType.Solid,
        "dash" => SchStrokeType.Dash,
        "dot" => SchStrokeType.Dot,
        "dash_dot" => SchStrokeType.DashDot,
        "dash_dot_dot" => SchStrokeType.DashDotDot,
        _ => SchStrokeType.Default,
    };

    /// <summary>
    /// Returns an empty string instead of null when the child is absent, so comparisons such as ==
    /// "yes" simply fail.
    /// </summary>
    static string S(SExprNode node, int index) => node.GetChildValue(index) ?? "";
    static string? Sub(SExprNode node, string keyword) => node.FindChild(keyword)?.GetChildValue(1);

    /// <summary>
    /// Example: "1.27" gives 1.27 × 10 000 = 12 700 units. "0.00005" gives 0.5, which rounds away
    /// from zero to 1. Parsing uses the invariant culture, so a decimal point is expected whatever
    /// the system locale.
    /// </summary>
    internal static long Mm(string text) =>
        (long)Math.Round(double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture) * IuPerMm, MidpointRounding.AwayFromZero);

    static Vector2L Xy(SExprNode node) => new(Mm(S(node, 1)), Mm(S(node, 2)));
    static Vector2L At(SExprNode node) => node.FindChild("at") is { } at ? Xy(at) : default;
    /// <summary>
    /// The angle is the third value of the at list; without one it is 0.
    /// </summary>
    static double AtAngle(SExprNode node) =>
        node.FindChild("at")?.GetChildValue(3) is { } a ? double.Parse(a, NumberStyles.Float, CultureInfo.InvariantCulture) : 0;
    /// <summary>
    /// A missing pts gives an empty list rather than null.
    /// </summary>
    static List<Vector2L> Pts(SExprNode node) => node.FindChild("pts")?.FindChildren("xy").Select(Xy).ToList() ?? [];
    /// <summary>
    /// Each missing corner becomes the zero vector.
    /// </summary>
    static (Vector2L Start, Vector2L End) StartEnd(SExprNode node) =>
        (node.FindChild("start") is { } s ? Xy(s) : default, node.FindChild("end") is { } e ? Xy(e) : default);
}
