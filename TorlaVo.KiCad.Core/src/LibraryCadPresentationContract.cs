/*
 * Checks a CAD presentation document for a supported schema version, well-formed identifiers and
 * digests, size caps, and consistency between views, pins, pads and pin-to-pad mappings. IsValid
 * runs its checks in stages and returns false at the first stage that fails. Later stages depend
 * on earlier ones having already rejected null elements. The private helpers check numeric ranges,
 * points, bounds, text, primitives and hex digests. JsonOptions is a shared, frozen serializer
 * configuration for reading these documents.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
namespace TorlaVo.KiCad.Core;
/// <summary>Defines the native-CAD presentation contract and the limits a presentation document must respect.</summary>
public static class LibraryCadPresentationContract
{
    public const int SchemaVersion = 1;
    /// <summary>
    /// MaximumPrimitives also serves as the character limit for primitive text and property values.
    /// </summary>
    public const int MaximumJsonBytes = 4_194_304, MaximumPrimitives = 16_384, MaximumPoints = 65_536;
    public static JsonSerializerOptions JsonOptions { get; } = CreateJsonOptions();
    /// <summary>
    /// Web defaults give camelCase, case-insensitive names. Unknown JSON members and missing
    /// required constructor parameters cause errors, and nesting deeper than 16 is rejected.
    /// MakeReadOnly with a default resolver freezes the instance so it can be shared, and later
    /// changes to it throw.
    /// </summary>
    private static JsonSerializerOptions CreateJsonOptions() { var options = new JsonSerializerOptions(JsonSerializerDefaults.Web) { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow, RespectRequiredConstructorParameters = true, MaxDepth = 16 }; options.MakeReadOnly(populateMissingResolver: true); return options; }
    public static bool IsValid(LibraryCadPresentationDocument document)
    {
        // Digests must be exactly 64 lowercase hex characters, and empty Guids are rejected.
        if (document is null || document.SchemaVersion != SchemaVersion || document.ComponentId == Guid.Empty || document.RevisionId == Guid.Empty || !Sha256(document.ContentKey) || !Sha256(document.EngineeringFingerprint) || !Text(document.ValidatorVersion, 80)) return false;
        // Symbol views and pins need at least one entry, while pads, mappings and properties may
        // be empty. Null elements are rejected here so the later lambdas can dereference entries
        // freely.
        if (document.SymbolViews is null || document.SymbolViews.Count is <= 0 or > 128 || document.Pins is null || document.Pins.Count is <= 0 or > 4096 || document.Pads is null || document.Pads.Count > 4096 || document.PinPadMapping is null || document.PinPadMapping.Count > 4096 || document.Properties is null || document.Properties.Count > 256 || document.OmittedGraphics < 0 || document.SymbolViews.Any(view => view is null) || document.Pins.Any(pin => pin is null) || document.Pads.Any(pad => pad is null) || document.PinPadMapping.Any(mapping => mapping is null) || document.Properties.Any(property => property is null)) return false;
        // The footprint view is appended when present, so the bounds and primitive checks cover it
        // as well.
        var allViews = document.SymbolViews.Concat(document.FootprintView is { } footprint ? [footprint] : []).ToArray();
        // Each symbol view needs a distinct (Unit, BodyStyle) pair, and the footprint view must
        // use 0 and 0. Primitive counts are summed before flattening, so an oversized document
        // fails before the copy is made.
        if (document.SymbolViews.Any(view => view.Unit is < 1 or > 64 || view.BodyStyle is < 1 or > 2 || view.Coordinates != "symbol-mm-y-up") || document.SymbolViews.Select(view => (view.Unit, view.BodyStyle)).Distinct().Count() != document.SymbolViews.Count || document.FootprintView is { } footprintView && (footprintView.Unit != 0 || footprintView.BodyStyle != 0 || footprintView.Coordinates != "footprint-mm-y-down") || allViews.Any(view => view.Bounds is null || !Bounds(view.Bounds) || view.Primitives is null) || allViews.Sum(view => view.Primitives!.Count) > MaximumPrimitives) return false;
        var primitives = allViews.SelectMany(view => view.Primitives!).ToArray();
        // Primitive runs before Sum, so Points is known to be non-null when the points are
        // counted.
        if (primitives.Any(primitive => !Primitive(primitive)) || primitives.Sum(primitive => primitive.Points.Count) > MaximumPoints) return false;
        // Pins accept Unit and BodyStyle 0, which symbol views reject. A pin name may be empty,
        // but an alternate's name may not.
        if (document.Pins.Any(pin => pin.Unit is < 0 or > 64 || pin.BodyStyle is < 0 or > 2 || !Text(pin.Number, 256) || !Text(pin.Name, 1000, empty: true) || !Text(pin.ElectricalType, 80) || !Text(pin.Shape, 80) || !Point(pin.Position) || !Number(pin.Rotation) || pin.Length < 0 || !Number(pin.Length) || pin.Alternates is null || pin.Alternates.Count > 128 || pin.Alternates.Any(alternate => alternate is null || !Text(alternate.Name, 1000) || !Text(alternate.ElectricalType, 80) || !Text(alternate.Shape, 80))))
            return false;
        // Pad indexes must be exactly 0 through Count-1 in list order; for example, three pads
        // must carry 0, 1, 2. This lets the mapping check index Pads directly.
        if (document.Pads.Any(pad => pad.Index < 0 || !Text(pad.Number, 256, empty: true) || !Text(pad.Type, 80) || !Text(pad.Shape, 80) || !Point(pad.Position) || !Number(pad.Rotation) || pad.Width <= 0 || pad.Height <= 0 || !Number(pad.Width) || !Number(pad.Height) || pad.Layers is null || pad.Layers.Count is <= 0 or > 64 || pad.Layers.Any(layer => !Text(layer, 80)))
            || !document.Pads.Select(pad => pad.Index).SequenceEqual(Enumerable.Range(0, document.Pads.Count))) return false;
        // Pin numbers are compared ordinally, so case matters.
        var pinNumbers = document.Pins.Select(pin => pin.Number).ToHashSet(StringComparer.Ordinal);
        // A null PadIndexes adds 4097 to the total, which fails this stage before the null list is
        // dereferenced below. Each mapped pad's Number must equal the pin number exactly.
        if (document.PinPadMapping.Select(mapping => mapping.PinNumber).Distinct(StringComparer.Ordinal).Count() != document.PinPadMapping.Count
            || document.PinPadMapping.Sum(mapping => mapping.PadIndexes?.Count ?? 4097) > 4096
            || document.PinPadMapping.Any(mapping => !pinNumbers.Contains(mapping.PinNumber) || mapping.PadIndexes is null || mapping.PadIndexes.Count is <= 0 or > 4096 || mapping.PadIndexes.Distinct().Count() != mapping.PadIndexes.Count || mapping.PadIndexes.Any(index => index < 0 || index >= document.Pads.Count || document.Pads[index].Number != mapping.PinNumber)))
            return false;
        // With a footprint, every pin must appear in the mapping. Without one, pads and mappings
        // must both be empty.
        if (document.FootprintView is not null ? !pinNumbers.SetEquals(document.PinPadMapping.Select(mapping => mapping.PinNumber)) : document.Pads.Count != 0 || document.PinPadMapping.Count != 0)
            return false;
        // Property values may be empty or multiline, and property names must be unique under
        // ordinal comparison.
        return document.Properties.All(property => Text(property.Name, 500) && Text(property.Value, MaximumPrimitives, empty: true, multiline: true)) && document.Properties.Select(property => property.Name).Distinct(StringComparer.Ordinal).Count() == document.Properties.Count;
    }
    /// <summary>
    /// Point counts by kind: line and rectangle need 2, arc needs 3, and circle needs 1 with both
    /// radii positive. Text needs 1 point plus text, and polyline or polygon need at least 2.
    /// </summary>
    private static bool Primitive(LibraryCadPrimitive primitive) =>
        primitive is not null && primitive.Kind is "line" or "text" or "polyline" or "polygon" or "rectangle" or "circle" or "arc"
            && primitive.Points is { Count: > 0 and <= 4096 } && primitive.Points.All(Point) && primitive.Fill is "none" or "background" or "solid"
            && primitive.StrokeWidth >= 0 && Number(primitive.StrokeWidth) && Number(primitive.Rotation) && primitive.RadiusX >= 0 && primitive.RadiusY >= 0 && Number(primitive.RadiusX) && Number(primitive.RadiusY)
            && (primitive.Layer is null || Text(primitive.Layer, 80)) && (primitive.Text is null || Text(primitive.Text, MaximumPrimitives, empty: true, multiline: true))
            && primitive.Kind switch { "line" or "rectangle" => primitive.Points.Count == 2, "arc" => primitive.Points.Count == 3, "circle" => primitive.Points.Count == 1 && primitive.RadiusX > 0 && primitive.RadiusY > 0, "text" => primitive.Points.Count == 1 && primitive.Text is not null, _ => primitive.Points.Count >= 2 };
    /// <summary>
    /// Strict inequalities reject zero-width or zero-height bounds.
    /// </summary>
    private static bool Bounds(LibraryCadBounds bounds) => Number(bounds.MinX) && Number(bounds.MinY) && Number(bounds.MaxX) && Number(bounds.MaxY) && bounds.MinX < bounds.MaxX && bounds.MinY < bounds.MaxY;
    private static bool Point(LibraryCadPoint point) => point is not null && Number(point.X) && Number(point.Y);
    /// <summary>
    /// The range is inclusive, so both -1000000 and 1000000 pass.
    /// </summary>
    private static bool Number(decimal value) => value is >= -1000000 and <= 1000000;
    /// <summary>
    /// Whitespace-only text fails unless empty is allowed. In multiline text, tab, newline and
    /// carriage return are the only control characters permitted.
    /// </summary>
    private static bool Text(string? value, int maximum, bool empty = false, bool multiline = false) => value is not null && value.Length <= maximum && (empty || !string.IsNullOrWhiteSpace(value)) && !value.Any(character => char.IsControl(character) && (!multiline || character is not ('\t' or '\n' or '\r')));
    /// <summary>
    /// Uppercase hex digits fail this check.
    /// </summary>
    private static bool Sha256(string? value) => value is not null && value.Length == 64 && value.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');
}
