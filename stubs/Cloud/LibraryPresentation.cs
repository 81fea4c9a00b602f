// The library stand-in's CAD presentation (Library.cs): a revision's drawing is prepared when the
// program asks, ready at once, and read from the KiCad symbol and footprint its catalogue entry names
// (LibraryPackages.cs, Debian's kicad-symbols/kicad-footprints): a symbol view per unit in the
// symbol file's y-up millimetres, the footprint view in its y-down ones, the pins, pads and which
// pads each pin number has, hashed with SHA-256 over the document's JSON. That a revision was
// prepared is kept in <data>/library/presentations.json; the drawing is read from the files anew.
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TorlaVo.CloudStub;

public sealed record StoredPresentation(Guid RevisionId, Guid MaterializationId, Guid JobId);

public static partial class Library
{
    /// <summary>The start of each item of a KiCad 6 symbol unit or footprint that the drawing reads.</summary>
    private static readonly Regex CadItem = new("\\((rectangle|polyline|circle|arc|text|pin|fp_line|fp_rect|fp_poly|fp_circle|fp_arc|fp_text|pad|model)\\s");

    /// <summary>What a view's bounds leave around its drawing: KiCad's default text height, for the pin names and numbers beside it.</summary>
    private const decimal Margin = 1.27m;

    private static readonly Regex CadPoint = new("\\((?:start|mid|end|center|xy|at) (-?[\\d.]+) (-?[\\d.]+)");

    private static void MapPresentation(WebApplication app) =>
        app.MapPost(RevisionRoute + "/prepare-presentation", (Guid componentId, Guid revisionId, HttpContext context, CloudData data) =>
            Scoped(context, data, _ => Presentation(data, componentId, revisionId, true)));

    /// <summary>The revision's presentation: notPrepared until prepared, then ready, or failed when its files can't be drawn.</summary>
    private static IResult Presentation(CloudData data, Guid componentId, Guid revisionId, bool prepare)
    {
        if (Find(data, componentId, revisionId) is not ({ } component, { } revision)) return Missing();
        StoredPresentation? stored;
        lock (data.Gate)
        {
            var all = Load<StoredPresentation>(data, "presentations.json");
            stored = all.FirstOrDefault(p => p.RevisionId == revisionId);
            if (stored is null && prepare)
            {
                all.Add(stored = new StoredPresentation(revisionId, Guid.NewGuid(), Guid.NewGuid()));
                Save(data, "presentations.json", all);
            }
        }
        var (document, failure) = stored is null ? (null, null) : Drawing(data, component, revision);
        return Results.Json(new
        {
            schemaVersion = 1, componentId, revisionId, contentKey = revision.ContentKey, state = stored is null ? "notPrepared" : failure is null ? "ready" : "failed",
            materializationId = stored?.MaterializationId, presentationSha256 = document is null ? null : Convert.ToHexStringLower(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(document, Json))),
            presentation = document, jobId = stored?.JobId, failureCode = failure
        });
    }

    /// <summary>The drawing of the revision's symbol and footprint, or why there is none.</summary>
    private static (object? Document, string? Failure) Drawing(CloudData data, StoredComponent component, StoredRevision revision)
    {
        if (Source(data, component, revision) is not { } source) return (null, "cad_unavailable");
        var symbolPath = Path.Combine(data.KicadLibrary, "symbols", source.SymbolLibrary + ".kicad_sym");
        var footprintPath = Path.Combine(data.KicadLibrary, "footprints", source.FootprintLibrary + ".pretty", source.Footprint + ".kicad_mod");
        if (!File.Exists(symbolPath) || !File.Exists(footprintPath) || SymbolLibrary(symbolPath, source.Symbol) is not { } symbolText) return (null, "cad_unavailable");
        var sections = UnitSections(symbolText, source.Symbol).Select(s => (s.Unit, s.BodyStyle, Items: CadItems(s.Body).ToList())).ToList();
        var pins = sections.SelectMany(s => s.Items.Where(i => i.Kind == "pin").Select(i => (s.Unit, s.BodyStyle, Match: PinPattern.Match(i.Text), i.Text))).ToList();
        var footprint = CadItems(File.ReadAllText(footprintPath)).ToList();
        var pads = footprint.Where(i => i.Kind == "pad").Select(i => Regex.Match(i.Text, "^\\(pad \"([^\"]*)\" (\\S+) (\\S+) \\(at (\\S+) ([^\\s)]+)(?: ([^\\s)]+))?\\) \\(size (\\S+) ([^\\s)]+)\\)[\\s\\S]*?\\(layers ([^)]*)\\)")).ToList();
        var mapping = pins.Select(p => p.Match.Groups[9].Value).Distinct().Select(number => new
        {
            pinNumber = number, padIndexes = pads.Select((pad, index) => (pad, index)).Where(p => p.pad.Groups[1].Value == number).Select(p => p.index).ToArray()
        }).ToList();
        if (mapping.Any(m => m.padIndexes.Length == 0)) return (null, "pins_without_pads");

        (decimal X, decimal Y) End((int Unit, int BodyStyle, Match Match, string Text) pin)
        {
            var angle = (double)Number(pin.Match.Groups[5].Value) * Math.PI / 180;
            var length = Number(pin.Match.Groups[6].Value);
            return (Number(pin.Match.Groups[3].Value) + length * Math.Round((decimal)Math.Cos(angle), 6), Number(pin.Match.Groups[4].Value) + length * Math.Round((decimal)Math.Sin(angle), 6));
        }
        var units = sections.Select(s => s.Unit).Where(u => u > 0).Distinct().Order().DefaultIfEmpty(1);
        return (new
        {
            schemaVersion = 1, componentId = component.ComponentId, revisionId = revision.RevisionId, contentKey = revision.ContentKey, validatorVersion = ValidatorVersion,
            engineeringFingerprint = Fingerprint(revision),
            symbolViews = units.Select(unit => View(unit, 1, "symbol-mm-y-up", sections.Where(s => s.Unit is 0 || s.Unit == unit).Where(s => s.BodyStyle is 0 or 1).SelectMany(s => s.Items), 10,
                pins.Where(p => p.Unit is 0 || p.Unit == unit).SelectMany(p => new[] { (Number(p.Match.Groups[3].Value), Number(p.Match.Groups[4].Value)), End(p) }))).ToList(),
            footprintView = View(0, 0, "footprint-mm-y-down", footprint, 1, pads.SelectMany(p => new[] { -1m, 1m }.Select(side =>
                (Number(p.Groups[4].Value) + side * Math.Max(Number(p.Groups[7].Value), Number(p.Groups[8].Value)) / 2, Number(p.Groups[5].Value) + side * Math.Max(Number(p.Groups[7].Value), Number(p.Groups[8].Value)) / 2)))),
            pins = pins.Select(p => new
            {
                unit = p.Unit, bodyStyle = p.BodyStyle, number = p.Match.Groups[9].Value, name = p.Match.Groups[8].Value, electricalType = p.Match.Groups[1].Value,
                shape = p.Match.Groups[2].Value, position = new { x = Number(p.Match.Groups[3].Value), y = Number(p.Match.Groups[4].Value) },
                rotation = Number(p.Match.Groups[5].Value), length = Number(p.Match.Groups[6].Value), hidden = p.Match.Groups[7].Success,
                alternates = Regex.Matches(p.Text, "\\(alternate \"([^\"]*)\" (\\S+) (\\S+)\\)").Select(a => new { name = a.Groups[1].Value, electricalType = a.Groups[2].Value, shape = a.Groups[3].Value }).ToList()
            }).ToList(),
            pads = pads.Select((p, index) => new
            {
                index, number = p.Groups[1].Value, type = p.Groups[2].Value, shape = p.Groups[3].Value, position = new { x = Number(p.Groups[4].Value), y = Number(p.Groups[5].Value) },
                rotation = p.Groups[6].Success ? Number(p.Groups[6].Value) : 0m, width = Number(p.Groups[7].Value), height = Number(p.Groups[8].Value),
                layers = p.Groups[9].Value.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(layer => layer.Trim('"')).ToList()
            }).ToList(),
            pinPadMapping = mapping,
            properties = Regex.Matches(symbolText, "\\(property \"([^\"]*)\" \"([^\"]*)\"").Select(m => new { name = m.Groups[1].Value, value = m.Groups[2].Value }).ToList(),
            omittedGraphics = 0
        }, null);
    }

    /// <summary>
    /// A view of the graphic items among the given ones (pins and pads are the document's), bounded by
    /// their points and the given ones with a margin; text angles are divided by textAngle (KiCad 6
    /// symbols keep tenths of a degree).
    /// </summary>
    private static object View(int unit, int bodyStyle, string coordinates, IEnumerable<(string Kind, string Text)> items, decimal textAngle, IEnumerable<(decimal X, decimal Y)> extent)
    {
        var points = extent.ToList();
        var primitives = items.Select(item => Primitive(item.Kind, item.Text, textAngle, points)).OfType<object>().ToList();
        return new
        {
            unit, bodyStyle, coordinates,
            bounds = new { minX = points.Min(p => p.X) - Margin, minY = points.Min(p => p.Y) - Margin, maxX = points.Max(p => p.X) + Margin, maxY = points.Max(p => p.Y) + Margin }, primitives
        };
    }

    /// <summary>One KiCad graphic item as a primitive, its points (a circle's with its radius) added to the view's extent.</summary>
    private static object? Primitive(string item, string text, decimal textAngle, List<(decimal X, decimal Y)> extent)
    {
        var kind = item.Replace("fp_", "") switch { "rect" => "rectangle", "poly" => "polygon", "pin" or "pad" or "model" => null, var other => other };
        if (kind is null) return null;
        var points = CadPoint.Matches(text).Select(m => (X: Number(m.Groups[1].Value), Y: Number(m.Groups[2].Value))).ToList();
        var radius = kind != "circle" ? 0m : Regex.Match(text, "\\(radius ([^\\s)]+)\\)") is { Success: true } r ? Number(r.Groups[1].Value)
            : (decimal)Math.Round(Math.Sqrt(Math.Pow((double)(points[1].X - points[0].X), 2) + Math.Pow((double)(points[1].Y - points[0].Y), 2)), 6);
        if (kind is "circle" or "text") points = points.Take(1).ToList();
        extent.AddRange(points.SelectMany(p => new[] { (p.X - radius, p.Y - radius), (p.X + radius, p.Y + radius) }));
        var size = Regex.Match(text, "\\(size (\\S+) ([^\\s)]+)\\)");
        return new
        {
            kind, points = points.Select(p => new { x = p.X, y = p.Y }).ToList(),
            strokeWidth = Regex.Match(text, "\\(width ([^\\s)]+)\\)") is { Success: true } width ? Number(width.Groups[1].Value) : 0m,
            fill = Regex.Match(text, "\\(fill (?:\\(type )?(\\w+)").Groups[1].Value switch { "background" => "background", "outline" or "solid" or "yes" => "solid", _ => "none" },
            layer = Regex.Match(text, "\\(layer \"([^\"]+)\"\\)") is { Success: true } layer ? layer.Groups[1].Value : null,
            text = kind == "text" ? Regex.Match(text, "^\\(\\w+ (?:\\w+ )?\"((?:[^\"\\\\]|\\\\.)*)\"").Groups[1].Value : null,
            rotation = kind == "text" && Regex.Match(text, "\\(at \\S+ \\S+ ([^\\s)]+)\\)") is { Success: true } at ? Number(at.Groups[1].Value) / textAngle : 0m,
            radiusX = kind == "text" && size.Success ? Number(size.Groups[2].Value) : radius, radiusY = kind == "text" && size.Success ? Number(size.Groups[1].Value) : radius
        };
    }

    /// <summary>Each item of a KiCad text that CadItem starts, with its kind and its text up to the next one.</summary>
    private static IEnumerable<(string Kind, string Text)> CadItems(string text)
    {
        var items = CadItem.Matches(text);
        return items.Select((m, i) => (m.Groups[1].Value, text[m.Index..(i + 1 < items.Count ? items[i + 1].Index : text.Length)]));
    }

    private static decimal Number(string text) => decimal.Parse(text, CultureInfo.InvariantCulture);
}
