/*
 * Turns parsed S-expression nodes from KiCad board and footprint files into model objects,
 * converting millimetre numbers to integer nanometres on the way. Small readers such as GetString,
 * MmToIu, ParseXy, ParseLayerList and ParseNetCode are composed by the larger Parse methods, each
 * of which walks a node's list children and dispatches on keyword, ignoring keywords it does not
 * handle. No state is shared: each method writes only into the object it creates or the list it is
 * given. Numbers are parsed with the invariant culture, so a locale that writes commas for
 * decimals does not change results. Callers may pass a resolver that turns a net name into a net
 * code.
 */
using System.Globalization;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Layers;
using TorlaVo.Core.Model.Padstack;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.Core.IO;

/// <summary>
/// Token readers shared by the board and footprint parsers: numbers in mm become integer nm.
/// </summary>
public sealed partial class KicadPcbParser
{
    /// <summary>Internal units per millimetre on boards (1 unit = 1 nm).</summary>
    public const double IuPerMm = 1_000_000.0;

    /// <summary>The atom text of child <paramref name="index"/>, "" when absent or a list.</summary>
    internal static string GetString(SExprNode node, int index) => node.GetChildValue(index) ?? "";

    /// <summary>
    /// Accepts the Float style (sign, decimal point, exponent, surrounding blanks) but no thousands
    /// separators. Failure throws ParseException, so an absent child, which GetString reports as
    /// "", makes every caller of this method throw.
    /// </summary>
    internal static double ParseNumber(string text) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
            ? v : throw new ParseException($"Expected a number, found '{text}'.");

    /// <summary>
    /// Example: "1.27" becomes 1.27 × 1 000 000, which rounds to 1 270 000 and absorbs any
    /// floating-point error. An exact half rounds away from zero, so 0.0000005 mm gives 1 nm and
    /// −0.0000005 mm gives −1 nm.
    /// </summary>
    internal static long MmToIu(string text) => (long)Math.Round(ParseNumber(text) * IuPerMm, MidpointRounding.AwayFromZero);

    /// <summary>Child 1 of the node, in mm, as nm.</summary>
    internal static long ParseMmToIu(SExprNode node) => MmToIu(GetString(node, 1));

    /// <summary>
    /// This is the non-throwing form of ParseMmToIu, with the same rounding. It returns false with
    /// value 0 when child 1 is absent (the "" fails TryParse) or is not a number.
    /// </summary>
    internal static bool TryParseNumericMmToIu(SExprNode node, out long value)
    {
        // Reset first so the out value is defined on the false path.
        value = 0;
        if (!double.TryParse(GetString(node, 1), NumberStyles.Float, CultureInfo.InvariantCulture, out var mm))
            return false;
        value = (long)Math.Round(mm * IuPerMm, MidpointRounding.AwayFromZero);
        return true;
    }

    internal static double ParseDouble(SExprNode node) => ParseNumber(GetString(node, 1));

    /// <summary>Children 1 and 2 of an (at/xy/start/end x y) token as a point in nm.</summary>
    internal static Vector2L ParseXy(SExprNode node) => new(MmToIu(GetString(node, 1)), MmToIu(GetString(node, 2)));

    /// <summary>
    /// Use this overload when the angle's written text is not needed.
    /// </summary>
    internal static bool TryParseOptionalAtOrientation(SExprNode node, out Angle orientation) =>
        TryParseOptionalAtOrientation(node, out orientation, out _);

    /// <summary>The optional third number of an at token, with its text exactly as written.</summary>
    internal static bool TryParseOptionalAtOrientation(SExprNode node, out Angle orientation, out string? sourceText)
    {
        orientation = Angle.Zero;
        // For (at 1 2 90) this yields 90 degrees and the text "90". For (at 1 2) it returns false,
        // with Angle.Zero and null text.
        sourceText = node.GetChildValue(3);
        if (sourceText is null || !double.TryParse(sourceText, NumberStyles.Float, CultureInfo.InvariantCulture, out var deg))
        {
            // The text is cleared on failure, so callers only ever see text that parsed as an
            // angle.
            sourceText = null;
            return false;
        }
        orientation = new Angle(deg);
        return true;
    }

    /// <summary>
    /// A missing or malformed uuid yields Guid.Empty rather than an exception.
    /// </summary>
    internal static Guid ParseUuid(SExprNode node) =>
        Guid.TryParse(GetString(node, 1), out var id) ? id : Guid.Empty;

    /// <summary>A flag written either bare, <c>(locked)</c>, or with a value, <c>(locked yes|no)</c>.</summary>
    internal static bool ParseMaybeAbsentBool(SExprNode node) => node.Children.Count < 2 || ParseYesNoValue(GetString(node, 1));

    /// <summary>
    /// Only lowercase "yes" or "true" count. Any other text, including "", is false.
    /// </summary>
    internal static bool ParseYesNoValue(string value) => value is "yes" or "true";

    /// <summary>
    /// Same rule as ParseMaybeAbsentBool: a bare (unlocked) is true, and (unlocked no) is false.
    /// </summary>
    internal static bool ParseUnlockedYes(SExprNode node) => ParseMaybeAbsentBool(node);

    /// <summary>
    /// Matches a bare atom unlocked among the children, or a nested (unlocked) or (unlocked yes)
    /// list. A nested (unlocked no) does not match.
    /// </summary>
    internal static bool ContainsUnlockedToken(SExprNode node) =>
        node.Children.Any(c => c.Value == "unlocked" || (c.Keyword == "unlocked" && ParseUnlockedYes(c)));

    internal static LayerId ParseLayer(SExprNode node) => LayerNameMap.GetLayerId(GetString(node, 1));

    /// <summary>KiCad zone_connect codes: 0 none, 1 thermal relief, 2 solid, 3 through-hole only.</summary>
    internal static ZoneConnection ParsePadZoneConnection(SExprNode node) => GetString(node, 1) switch
    {
        "0" => ZoneConnection.None,
        "1" => ZoneConnection.ThermalRelief,
        "2" => ZoneConnection.Solid,
        "3" => ZoneConnection.ThruHoleOnly,
        _ => ZoneConnection.Inherited,
    };

    /// <summary>
    /// Returns the larger of the two phases, so a phase kept with this method only moves forward in
    /// the enum's declared order.
    /// </summary>
    internal static SExprPhase Later(SExprPhase current, SExprPhase next) => next > current ? next : current;

    /// <summary>The node kept verbatim: its source text when known, else its written form.</summary>
    internal static UnknownSExprNode MakeUnknownStatic(SExprNode node, string? sourceText) =>
        new(sourceText is null ? SExprWriter.Write(node) : SExprWriter.ToRawText(node, sourceText));

    /// <summary>
    /// This is just the raw text of MakeUnknownStatic, for models that store the verbatim form as a
    /// string.
    /// </summary>
    internal static string RawOf(SExprNode node, string? sourceText) => MakeUnknownStatic(node, sourceText).RawText;

    /// <summary>
    /// A null node gives an empty list. Only xy children are read, in file order.
    /// </summary>
    static List<Vector2L> ParsePts(SExprNode? pts) =>
        pts is null ? [] : pts.FindChildren("xy").Select(ParseXy).ToList();

    /// <summary>A net token, <c>(net 3 "GND")</c>, <c>(net 3)</c> or <c>(net "GND")</c>, as a net code.</summary>
    static int ParseNetCode(SExprNode node, Func<string, int>? resolveNetName)
    {
        // The net code is tested before Children[1] is touched, so that index is read only when
        // child 1 exists.
        var first = GetString(node, 1);
        // Only an unquoted integer counts as a code, so a quoted "3" is handled as a name. For
        // example, (net 3 "GND") gives 3.
        if (int.TryParse(first, NumberStyles.Integer, CultureInfo.InvariantCulture, out var code) && node.Children[1].IsQuoted is false)
            return code;
        // (net "GND") is passed to the resolver. With no resolver, or with no child 1 (the
        // resolver then gets ""), the code is 0 when the resolver is null.
        return resolveNetName?.Invoke(first) ?? 0;
    }

    /// <summary>
    /// Builds a set from the layer names in a layers token. When a list is passed in, every name is
    /// also recorded there in file order, including names that map to no layer.
    /// </summary>
    static LayerSet ParseLayerList(SExprNode node, List<string>? original = null)
    {
        var set = LayerSet.Empty;
        for (int i = 1; i < node.Children.Count; i++)
        {
            var name = node.Children[i].Value;
            // List children have no atom value and are skipped.
            if (name is null) continue;
            original?.Add(name);
            set = name switch
            {
                "*.Cu" => set.Union(LayerSet.AllCopperLayers),
                "F&B.Cu" => set.With(LayerId.FCu).With(LayerId.BCu),
                "*.Mask" => set.With(LayerId.FMask).With(LayerId.BMask),
                "*.Paste" => set.With(LayerId.FPaste).With(LayerId.BPaste),
                "*.SilkS" => set.With(LayerId.FSilkS).With(LayerId.BSilkS),
                _ => LayerNameMap.TryGetLayerId(name, out var id) ? set.With(id) : set,
            };
        }
        return set;
    }

    /// <summary>
    /// The header is positional: child 1 is the pad number, 2 the mount type and 3 the shape. An
    /// unknown mount type falls back to Smd and an unknown shape to Rectangle.
    /// </summary>
    internal static Pad ParsePadStatic(SExprNode node, string? sourceText, Func<string, int>? resolveNetName)
    {
        var pad = new Pad
        {
            Number = GetString(node, 1),
            Attribute = GetString(node, 2) switch
            {
                "thru_hole" => PadMountType.Pth,
                "np_thru_hole" => PadMountType.Npth,
                "connect" => PadMountType.Conn,
                _ => PadMountType.Smd,
            },
        };
        var shape = new ShapeProps
        {
            Shape = GetString(node, 3) switch
            {
                "circle" => PadShape.Circle,
                "oval" => PadShape.Oval,
                "trapezoid" => PadShape.Trapezoid,
                "roundrect" => PadShape.RoundRect,
                "custom" => PadShape.Custom,
                _ => PadShape.Rectangle,
            },
        };
        // One copper-props object collects the shape, offset and zone connection for the whole
        // pad, and it is stored under F.Cu only after the loop.
        var copper = new CopperLayerProps { Shape = shape };
        var ps = pad.Padstack;
        // Atoms after the header are skipped. When a keyword repeats, the later child wins.
        foreach (var child in node.Children.Skip(4).Where(c => c.IsList))
        {
            switch (child.Keyword)
            {
                case "at":
                    pad.AbsolutePosition = ParseXy(child);
                    // Orientation is set only when the at token carries a third number.
                    if (TryParseOptionalAtOrientation(child, out var angle)) pad.Orientation = angle;
                    break;
                case "size": shape.Size = ParseXy(child); break;
                case "roundrect_rratio": shape.RoundRectRadiusRatio = ParseDouble(child); break;
                case "chamfer_ratio":
                    // The header shape is already set before the loop, so a chamfer turns a
                    // roundrect into a chamfered rect whatever the child order. The ratio's value
                    // itself is not read.
                    if (shape.Shape == PadShape.RoundRect) shape.Shape = PadShape.ChamferedRect;
                    break;
                case "drill":
                    {
                        // (drill 0.8) gives a circle of 800 000 × 800 000 nm. (drill oval 1.2 0.6)
                        // gives an oblong of 1 200 000 × 600 000.
                        var oval = GetString(child, 1) == "oval";
                        var start = oval ? 2 : 1;
                        // When the width position holds a list, such as (drill (offset 0.1 0)),
                        // the width stays 0.
                        var w = child.GetChildValue(start) is { } ws && !child.Children[start].IsList ? MmToIu(ws) : 0;
                        // A single value is used for both width and height, so round holes come
                        // out square in size.
                        var h = oval && child.GetChildValue(start + 1) is { } hs ? MmToIu(hs) : w;
                        ps.Drill = new DrillProps { Shape = oval ? PadDrillShape.Oblong : PadDrillShape.Circle, Size = new(w, h) };
                        // The drill offset is stored on the copper shape, not on the drill.
                        if (child.FindChild("offset") is { } offset) shape.Offset = ParseXy(offset);
                        break;
                    }
                case "layers":
                    ps.Layers = ParseLayerList(child, pad.OriginalLayerStrings);
                    // The pad's layer is the first copper layer in the set's enumeration order, or
                    // the default LayerId when the set has no copper layer.
                    pad.Layer = ps.Layers.FirstOrDefault(l => l.IsCopperLayer());
                    break;
                case "net": pad.NetCode = ParseNetCode(child, resolveNetName); break;
                case "property":
                    pad.Property = GetString(child, 1) switch
                    {
                        "pad_prop_bga" => PadProperty.Bga,
                        "pad_prop_fiducial_glob" => PadProperty.FiducialGlobal,
                        "pad_prop_fiducial_loc" => PadProperty.FiducialLocal,
                        "pad_prop_testpoint" => PadProperty.TestPoint,
                        "pad_prop_heatsink" => PadProperty.HeatSink,
                        "pad_prop_castellated" => PadProperty.Castellated,
                        "pad_prop_mechanical" => PadProperty.Mechanical,
                        "pad_prop_pressfit" => PadProperty.PressFit,
                        _ => PadProperty.None,
                    };
                    break;
                case "uuid":
                // Both uuid and tstamp fill the same Id, and whichever comes last wins.
                case "tstamp": pad.Id = ParseUuid(child); break;
                case "locked": pad.IsLocked = ParseMaybeAbsentBool(child); break;
                case "zone_connect": copper.ZoneConnection = ParsePadZoneConnection(child); break;
                case "solder_mask_margin":
                    // A single margin applies to the front and back masks alike.
                    ps.FrontMask.SolderMaskMargin = ps.BackMask.SolderMaskMargin = ParseMmToIu(child);
                    break;
                case "solder_paste_margin":
                    ps.FrontMask.SolderPasteMargin = ps.BackMask.SolderPasteMargin = ParseMmToIu(child);
                    break;
                case "solder_paste_margin_ratio":
                    ps.FrontMask.SolderPasteMarginRatio = ps.BackMask.SolderPasteMarginRatio = ParseDouble(child);
                    break;
            }
        }
        ps.CopperLayers[LayerId.FCu] = copper;
        return pad;
    }

    /// <summary>
    /// The header is not read: the shape type comes from the caller, and only list children are
    /// examined.
    /// </summary>
    internal static Shape ParseGraphicShapeStatic(SExprNode node, ShapeType shapeType, string? sourceText,
        Func<string, int>? resolveNetName)
    {
        var shape = new Shape { ShapeType = shapeType };
        foreach (var child in node.Children.Where(c => c.IsList))
        {
            switch (child.Keyword)
            {
                case "start": shape.AbsoluteStart = ParseXy(child); break;
                case "end": shape.AbsoluteEnd = ParseXy(child); break;
                case "mid": shape.AbsoluteMid = ParseXy(child); break;
                case "center": shape.AbsoluteCenter = ParseXy(child); break;
                case "pts":
                    var pts = ParsePts(child);
                    // A Bezier with exactly four points maps them to start, two control points and
                    // end. Any other count, Bezier or not, is kept as polygon points.
                    if (shapeType == ShapeType.Bezier && pts.Count == 4)
                    {
                        shape.AbsoluteStart = pts[0];
                        shape.AbsoluteBezierControl1 = pts[1];
                        shape.AbsoluteBezierControl2 = pts[2];
                        shape.AbsoluteEnd = pts[3];
                    }
                    else
                        shape.AbsolutePolyPoints = pts;
                    break;
                // A bare width and a width inside a stroke token write the same field, so the
                // later one in the file wins.
                case "width": shape.StrokeWidth = ParseMmToIu(child); break;
                case "stroke":
                    if (child.FindChild("width") is { } width) shape.StrokeWidth = ParseMmToIu(width);
                    break;
                case "fill":
                    // "yes" and "solid" both mean a solid fill. Anything else except "hatch",
                    // including an absent value, means no fill.
                    shape.Fill = GetString(child, 1) switch { "yes" or "solid" => FillType.Solid, "hatch" => FillType.Hatch, _ => FillType.NoFill };
                    break;
                case "layer": shape.Layer = ParseLayer(child); break;
                case "layers":
                    shape.Layers = ParseLayerList(child).ToList();
                    // The primary layer is the first member of the set as enumerated, which need
                    // not be the order written in the file.
                    shape.Layer = shape.Layers.FirstOrDefault();
                    break;
                case "net": shape.NetCode = ParseNetCode(child, resolveNetName); break;
                case "uuid":
                case "tstamp": shape.Id = ParseUuid(child); break;
            }
        }
        if (shapeType == ShapeType.Circle)
            shape.Radius = (long)Math.Round(shape.AbsoluteCenter.DistanceTo(shape.AbsoluteEnd));
        return shape;
    }

    /// <summary>fp_text and gr_text: kind, value, placement, layer and effects.</summary>
    internal static PcbText ParseFpTextStatic(SExprNode node, string? sourceText)
    {
        // fp_text carries a kind before the value, as in (fp_text reference "R1" …), so its value
        // is child 2. For gr_text the value is child 1.
        var isFp = node.Keyword == "fp_text";
        var text = new PcbText { Value = GetString(node, isFp ? 2 : 1) };
        bool hasEffects = false;
        foreach (var child in node.Children)
        {
            if (!child.IsList)
            {
                // Bare atoms are the older flag form, and the nested list forms below handle the
                // newer one.
                if (child.Value == "hide") text.IsHidden = true;
                if (child.Value == "unlocked") text.IsKeepUpright = false;
                continue;
            }
            switch (child.Keyword)
            {
                case "at":
                    text.AbsolutePosition = ParseXy(child);
                    if (TryParseOptionalAtOrientation(child, out var angle, out var angleText))
                    {
                        text.Orientation = angle;
                        // This separates a written (at x y 0) from an omitted angle, and keeps the
                        // angle text for output as written.
                        text.HasExplicitOrientation = true;
                        text.SourceAngleText = angleText;
                    }
                    if (ContainsUnlockedToken(child)) text.IsKeepUpright = false;
                    break;
                case "layer":
                    text.Layer = ParseLayer(child);
                    // A bare knockout atom inside the layer token marks the text knocked out.
                    if (child.Children.Any(c => c.Value == "knockout")) text.IsKnockout = true;
                    break;
                case "unlocked":
                    if (ParseUnlockedYes(child)) text.IsKeepUpright = false;
                    break;
                case "hide": text.IsHidden = ParseMaybeAbsentBool(child); break;
                case "uuid":
                case "tstamp": text.Id = ParseUuid(child); break;
                case "effects":
                    // Legacy bare-number font sizes are honoured only for footprint text. The
                    // legacy knockout flag in the font block is honoured only for board text.
                    ParseTextEffects(child, text, convertLegacyDefaultScalarsToMm: isFp, applyLegacyKnockoutOutline: !isFp);
                    hasEffects = true;
                    break;
                case "render_cache":
                    // The factory closure passes the text itself, so the cache is tied to this
                    // PcbText.
                    text.RenderCache = ParseRenderCache(child, contours => TextRenderCache.For(text, contours));
                    break;
            }
        }
        // Defaults apply only to footprint text, and only when no effects block was seen.
        if (isFp) ApplyLegacyFootprintTextDefaultsIfNeeded(text, hasEffects);
        return text;
    }

    /// <summary>
    /// Reads an effects block: font size/thickness/face/style, justification, mirror and hide.
    /// Legacy files may give a bare number in place of a (size) or (thickness) list; with
    /// <paramref name="convertLegacyDefaultScalarsToMm"/> such a number is read as mm height. With
    /// <paramref name="applyLegacyKnockoutOutline"/> a knockout flag in the font block marks the text knocked out.
    /// </summary>
    internal static void ParseTextEffects(SExprNode node, PcbText text, bool convertLegacyDefaultScalarsToMm,
        bool applyLegacyKnockoutOutline)
    {
        // Child 0 is the keyword itself, so it is skipped.
        foreach (var child in node.Children.Skip(1))
        {
            if (!child.IsList)
            {
                if (child.Value == "hide") text.IsHidden = true;
                continue;
            }
            switch (child.Keyword)
            {
                case "font":
                    foreach (var f in child.Children.Skip(1))
                    {
                        if (!f.IsList)
                        {
                            if (f.Value == "bold") text.IsBold = true;
                            else if (f.Value == "italic") text.IsItalic = true;
                            else if (f.Value == "knockout" && applyLegacyKnockoutOutline) text.IsKnockout = true;
                            else if (convertLegacyDefaultScalarsToMm && f.Value is { } scalar
                                && double.TryParse(scalar, NumberStyles.Float, CultureInfo.InvariantCulture, out var mm))
                                text.TextHeight = text.TextWidth = (long)Math.Round(mm * IuPerMm);
                            continue;
                        }
                        switch (f.Keyword)
                        {
                            case "size":
                                // Child 1 is the height and child 2 the width: (size 1.2 0.8)
                                // gives a height of 1 200 000 and a width of 800 000. A missing
                                // width throws ParseException.
                                text.TextHeight = MmToIu(GetString(f, 1));
                                text.TextWidth = MmToIu(GetString(f, 2));
                                break;
                            case "thickness": text.StrokeWidth = ParseMmToIu(f); break;
                            case "bold": text.IsBold = ParseMaybeAbsentBool(f); break;
                            case "italic": text.IsItalic = ParseMaybeAbsentBool(f); break;
                            case "face": text.FontFace = GetString(f, 1); break;
                            case "line_spacing": text.LineSpacing = ParseDouble(f); break;
                        }
                    }
                    break;
                case "justify":
                    // Atoms are applied in order, so a later left or right overrides an earlier
                    // one. Any other atom, such as center, leaves the current justification
                    // unchanged.
                    foreach (var j in child.Children.Skip(1))
                    {
                        switch (j.Value)
                        {
                            case "left": text.JustifyH = TextJustifyH.Left; break;
                            case "right": text.JustifyH = TextJustifyH.Right; break;
                            case "top": text.JustifyV = TextJustifyV.Top; break;
                            case "bottom": text.JustifyV = TextJustifyV.Bottom; break;
                            case "mirror": text.IsMirrored = true; break;
                        }
                    }
                    break;
                // (hide yes) or a bare (hide) in effects hides the text, and (hide no) shows it
                // again.
                case "hide": text.IsHidden = ParseMaybeAbsentBool(child); break;
            }
        }
    }

    /// <summary>A footprint text written without effects gets KiCad's defaults: 1 × 1 mm, 0.15 mm stroke.</summary>
    internal static void ApplyLegacyFootprintTextDefaultsIfNeeded(PcbText text, bool hasEffects)
    {
        // With an effects block present, the parsed sizes are left untouched.
        if (hasEffects) return;
        text.UsesLegacyEffectDefaults = true;
        text.TextHeight = 1_000_000;
        text.TextWidth = 1_000_000;
        text.StrokeWidth = 150_000;
    }

    /// <summary>The glyph outlines of a render_cache block, handed to <paramref name="create"/>.</summary>
    internal static TextRenderCache ParseRenderCache(SExprNode node, Func<List<List<Vector2L>>, TextRenderCache> create) =>
        create(node.FindChildren("polygon").Select(p => ParsePts(p.FindChild("pts"))).ToList());

    /// <summary>
    /// Each file node is appended in order. A missing name becomes "", a missing type or checksum
    /// becomes null, and the whole node is kept as raw text.
    /// </summary>
    internal static void ParseEmbeddedFiles(SExprNode node, List<EmbeddedFile> files, string? sourceText)
    {
        foreach (var file in node.FindChildren("file"))
        {
            files.Add(new EmbeddedFile
            {
                Name = file.FindChild("name") is { } n ? GetString(n, 1) : "",
                Type = file.FindChild("type") is { } t ? GetString(t, 1) : null,
                Checksum = file.FindChild("checksum") is { } c ? GetString(c, 1) : null,
                RawText = RawOf(file, sourceText),
            });
        }
    }

    /// <summary>(jumper_pad_groups ("1" "2") ("3" "4")): one list of pad numbers per group.</summary>
    internal static void ParseJumperPadGroups(SExprNode node, List<List<string>> groups)
    {
        // Atoms between the groups are ignored. Within a group only atoms are kept, so nested
        // lists are dropped.
        foreach (var group in node.Children.Skip(1).Where(c => c.IsList))
            groups.Add(group.Children.Where(c => c.Value is not null).Select(c => c.Value!).ToList());
    }

    /// <summary>(component_classes (class "A") (class "B")).</summary>
    internal static void ParseComponentClasses(SExprNode node, List<string> classes)
    {
        // A class with no value adds "".
        foreach (var c in node.FindChildren("class"))
            classes.Add(GetString(c, 1));
    }

    internal static PcbBarcode ParseBarcode(SExprNode node)
    {
        // The raw form is regenerated by SExprWriter rather than taken from source text.
        var barcode = new PcbBarcode { RawSExpr = SExprWriter.Write(node) };
        foreach (var child in node.Children.Where(c => c.IsList))
        {
            switch (child.Keyword)
            {
                case "at": barcode.AbsolutePosition = ParseXy(child); break;
                case "size": barcode.Size = ParseXy(child); break;
                case "layer": barcode.Layer = ParseLayer(child); break;
                case "text": barcode.Value = GetString(child, 1); break;
                case "type":
                    // An unrecognised type falls back to Qr. If the type token is absent, Kind
                    // keeps its default.
                    barcode.Kind = GetString(child, 1) switch
                    {
                        "code39" => PcbBarcodeKind.Code39,
                        "code128" => PcbBarcodeKind.Code128,
                        "datamatrix" => PcbBarcodeKind.DataMatrix,
                        "microqr" => PcbBarcodeKind.MicroQr,
                        _ => PcbBarcodeKind.Qr,
                    };
                    break;
                case "uuid": barcode.Id = ParseUuid(child); break;
            }
        }
        return barcode;
    }

    internal static PcbTable ParseTable(SExprNode node, string? sourceText)
    {
        var table = new PcbTable { RawSExpr = RawOf(node, sourceText) };
        // The column count is parsed as a double and truncated, so "2.7" gives 2. A non-number
        // throws ParseException.
        if (node.FindChild("column_count") is { } columns) table.ColumnCount = (int)ParseDouble(columns);
        if (node.FindChild("layer") is { } layer) table.Layer = ParseLayer(layer);
        if (node.FindChild("uuid") is { } uuid) table.Id = ParseUuid(uuid);
        return table;
    }

    internal static Dimension ParseDimensionStatic(SExprNode node, string? sourceText)
    {
        var dim = new Dimension { RawSExpr = RawOf(node, sourceText) };
        // The dimension type is kept as the written string, not mapped to an enum.
        if (node.FindChild("type") is { } type) dim.DimensionType = GetString(type, 1);
        if (node.FindChild("layer") is { } layer) dim.Layer = ParseLayer(layer);
        if (node.FindChild("uuid") is { } uuid) dim.Id = ParseUuid(uuid);
        // An absent pts token gives an empty point list.
        dim.AbsolutePoints = ParsePts(node.FindChild("pts"));
        return dim;
    }

    /// <summary>(variant (name "X") (dnp yes) (exclude_from_bom yes) (exclude_from_pos_files yes) (field (name "F") (value "V"))).</summary>
    internal static FootprintVariant ParseFootprintVariant(SExprNode node)
    {
        var variant = new FootprintVariant();
        foreach (var child in node.Children.Where(c => c.IsList))
        {
            switch (child.Keyword)
            {
                case "name": variant.Name = GetString(child, 1); break;
                case "dnp": variant.Dnp = ParseMaybeAbsentBool(child); break;
                case "exclude_from_bom": variant.ExcludeFromBom = ParseMaybeAbsentBool(child); break;
                case "exclude_from_pos_files": variant.ExcludeFromPosFiles = ParseMaybeAbsentBool(child); break;
                case "field":
                    // Fields are keyed by name, so a repeated name keeps the last value. A field
                    // without a value token maps to "".
                    if (child.FindChild("name") is { } n)
                        variant.Fields[GetString(n, 1)] = child.FindChild("value") is { } v ? GetString(v, 1) : "";
                    break;
            }
        }
        return variant;
    }

    /// <summary>
    /// The path is child 1. The model is hidden by a bare hide atom, or by a (hide) or (hide yes)
    /// list. Because &amp;&amp; binds tighter than ||, either form is enough on its own.
    /// </summary>
    internal static Model3D ParseModel3D(SExprNode node) => new()
    {
        Path = GetString(node, 1),
        IsHidden = node.Children.Any(c => c.Value == "hide") || node.FindChild("hide") is { } h && ParseMaybeAbsentBool(h),
    };
}
