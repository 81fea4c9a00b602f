/*
 * Builds read-only, serializable views of a parsed DesignSnapshot. Inspect flattens a board or
 * schematic into InspectedItem records through BoardItems or SchematicItems, filters them by kind,
 * reference and id, then pages them. VerifyProject keys the root sheet's placed symbols and the
 * PCB's footprints by reference to compare presence, values, footprint ids and symbol links. It
 * calls CompareConnections only for a flat, fully annotated sheet. Integer and Optional read the
 * loosely typed arguments object for Inspect.
 */
using System.Text.Json;
using TorlaVo.Core.Erc;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Schematic;
using TorlaVo.KiCad.Core;

namespace TorlaVo.KiCad.Engineering;

/// <summary>
/// Read-only views of saved documents: a paged item listing with exact IDs and millimetre
/// geometry, and the root schematic compared with the PCB.
/// </summary>
public sealed partial class EngineeringReviewService
{
  /// <summary>
  /// Lists the document's items, filtered by kind, reference or itemId, from offset (default 0)
  /// with at most limit (1 to 100, default 100) entries; Total counts every match.
  /// </summary>
  public object Inspect(DesignSnapshot snapshot, JsonElement arguments)
  {
    ArgumentNullException.ThrowIfNull(snapshot);
    var offset = Integer(arguments, "offset", 0);
    var limit = Integer(arguments, "limit", 100);
    // Paging is checked before any filtering, so bad paging fails even when nothing would match.
    if (offset < 0 || limit is < 1 or > 100) throw new PluginException("Use offset >= 0 and limit 1 to 100.");
    var kind = Optional(arguments, "kind");
    var reference = Optional(arguments, "reference");
    // An absent or empty itemId leaves the filter open, but a present value that does not parse as
    // a UUID throws instead of being ignored.
    Guid? itemId = Optional(arguments, "itemId") is { } id ? Guid.TryParse(id, out var parsed) ? parsed : throw new PluginException("itemId must be a UUID.") : null;
    // A snapshot with a board is listed as a board; otherwise Schematic is assumed non-null. Kind
    // and reference match case-insensitively. Items listed with an empty reference, such as
    // tracks, vias and wires, drop out whenever a reference filter is given.
    var items = (snapshot.Board is { } board ? BoardItems(board) : SchematicItems(snapshot.Schematic!))
      .Where(item => kind is null || string.Equals(item.Kind, kind, StringComparison.OrdinalIgnoreCase))
      .Where(item => reference is null || string.Equals(item.Reference, reference, StringComparison.OrdinalIgnoreCase))
      .Where(item => itemId is null || item.Id == itemId).ToArray();
    // Total is the filtered count before paging, and Truncated says matches remain after this
    // page. With 250 matches, offset 100 and limit 100 return items 100 to 199 with Truncated
    // true, since 200 < 250. Offset 200 returns 50 items with Truncated false, and an offset past
    // Total returns an empty page.
    return new
    {
      Document = Path.GetFileName(snapshot.Path),
      snapshot.Kind,
      Hash = snapshot.ContentHash,
      snapshot.Summary,
      Total = items.Length,
      Offset = offset,
      Items = items.Skip(offset).Take(limit).Select(item => item.Detail),
      Truncated = offset + limit < items.Length
    };
  }

  /// <summary>
  /// Compares a saved root schematic with the saved PCB: annotated components against footprints
  /// (values, footprint ids, symbol links) and, for a flat schematic, the pin-to-pad connectivity.
  /// A hierarchical schematic leaves both comparisons unverified, since the root sheet alone does
  /// not hold the whole design.
  /// </summary>
  public object VerifyProject(DesignSnapshot schematic, DesignSnapshot board)
  {
    // Both snapshots must carry the matching parsed document, or verification throws before
    // anything is compared.
    if (schematic.Schematic is not { } sheet || board.Board is not { } pcb) throw new PluginException("Verification pairs the saved root schematic with the saved PCB.");
    // Any sheet symbol on the root marks the design hierarchical, which turns both statuses to
    // unverified.
    var hierarchical = sheet.Sheets.Count > 0;
    // Only on-board symbols with a non-empty reference not starting with '#' count. References
    // that repeat case-insensitively, as units of one part do, collapse to the first symbol, which
    // supplies the value, footprint and UUID compared below.
    var symbols = sheet.Symbols.Where(symbol => symbol.OnBoard && symbol.Reference.Length > 0 && !symbol.Reference.StartsWith('#'))
      .GroupBy(symbol => symbol.Reference, StringComparer.OrdinalIgnoreCase).ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
    // Footprints with an empty reference are ignored, and repeated references keep the first
    // footprint.
    var footprints = pcb.Footprints.Where(footprint => footprint.Reference.Length > 0)
      .GroupBy(footprint => footprint.Reference, StringComparer.OrdinalIgnoreCase).ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
    // Counts every root symbol whose reference contains '?', including those excluded from the
    // dictionary above. One such symbol makes both statuses unverified.
    var unannotated = sheet.Symbols.Count(symbol => symbol.Reference.Contains('?'));
    var missingOnBoard = symbols.Keys.Where(key => !footprints.ContainsKey(key)).Order(StringComparer.Ordinal).ToArray();
    var missingInSchematic = footprints.Keys.Where(key => !symbols.ContainsKey(key)).Order(StringComparer.Ordinal).ToArray();
    // Lookups are case-insensitive, so "r1" and "R1" pair. Ordinal sorting keeps the listed keys
    // in a stable order.
    var both = symbols.Keys.Where(footprints.ContainsKey).Order(StringComparer.Ordinal).ToArray();
    // Values compare by exact, case-sensitive string equality.
    var valueMismatches = both.Where(key => symbols[key].Value != footprints[key].Value)
      .Select(key => new { Reference = key, Schematic = symbols[key].Value, Board = footprints[key].Value }).ToArray();
    // A symbol with an empty footprint field is never reported as a footprint mismatch.
    var footprintMismatches = both.Where(key => symbols[key].Footprint.Length > 0 && symbols[key].Footprint != footprints[key].LibraryId)
      .Select(key => new { Reference = key, Schematic = symbols[key].Footprint, Board = footprints[key].LibraryId }).ToArray();
    // A footprint is linked when its Path ends with the symbol's UUID in hyphenated form, ignoring
    // case. A null Path counts as unlinked. Unlinked footprints are reported but do not affect
    // ParityStatus.
    var unlinked = both.Where(key => footprints[key].Path is not { } path || !path.EndsWith(symbols[key].Id.ToString("D"), StringComparison.OrdinalIgnoreCase)).ToArray();
    var parity = hierarchical || unannotated > 0 ? "unverified"
      : missingOnBoard.Length + missingInSchematic.Length + valueMismatches.Length + footprintMismatches.Length == 0 ? "match" : "mismatch";
    // Null here means the circuit comparison was skipped and yields the unverified status.
    var connectionMismatches = hierarchical || unannotated > 0 ? null : CompareConnections(sheet, pcb, footprints);
    // CircuitStatus uses the full mismatch count, while the listing shows at most the first 100
    // sorted lines.
    return new
    {
      Schematic = Path.GetFileName(schematic.Path),
      Board = Path.GetFileName(board.Path),
      SchematicHash = schematic.ContentHash,
      BoardHash = board.ContentHash,
      ParityStatus = parity,
      CircuitStatus = connectionMismatches is null ? "unverified" : connectionMismatches.Count == 0 ? "match" : "mismatch",
      Hierarchical = hierarchical,
      UnannotatedSymbols = unannotated,
      SchematicComponents = symbols.Count,
      BoardFootprints = footprints.Count,
      MissingOnBoard = missingOnBoard,
      MissingInSchematic = missingInSchematic,
      ValueMismatches = valueMismatches,
      FootprintMismatches = footprintMismatches,
      UnlinkedFootprints = unlinked,
      ConnectionMismatches = connectionMismatches?.Take(100),
      Scope = hierarchical
        ? "Root sheet only: the hierarchy's other sheets are not loaded, so root counts are not compared to the full board. Run verify_native for KiCad's own parity check."
        : "Saved root schematic against saved PCB by reference and pin-to-pad nets. Not KiCad's native parity check."
    };
  }

  /// <summary>
  /// Pins connected in the schematic must share one board net and pads sharing a board net must
  /// share one schematic net; each pin whose counterpart breaks this is reported.
  /// </summary>
  private static List<string> CompareConnections(Schematic sheet, Board pcb, IReadOnlyDictionary<string, Footprint> footprints)
  {
    // Maps each (reference, pin number) to its schematic net name. If a pin appears in two nets,
    // the later one overwrites it.
    var graph = SchematicNetGraph.Build(sheet);
    var schematicNet = new Dictionary<(string, string), string>();
    foreach (var net in graph.Nets.Values)
      foreach (var pin in net.Pins) schematicNet[(pin.Symbol.Reference, pin.PinNumber)] = net.Name;
    // Board pads use the same (reference, pad number) key. Only the first footprint per reference
    // contributes, unnumbered pads are skipped, and a repeated pad number keeps its last pad's net
    // code.
    var boardNet = new Dictionary<(string, string), int>();
    foreach (var (reference, footprint) in footprints)
      foreach (var pad in footprint.Pads.Where(pad => pad.Number.Length > 0)) boardNet[(reference, pad.Number)] = pad.NetCode;
    // Only pins present on both sides are compared. A pin missing on either side is never reported
    // here.
    var shared = schematicNet.Keys.Where(boardNet.ContainsKey).ToArray();
    // A schematic net fails when its pads span several board nets, or when it has two or more pins
    // and any pad has net code 0. For example, two pins both on code 0 fail, while a lone pin on
    // code 0 passes.
    var schematicToBoard = shared.GroupBy(key => schematicNet[key]).Where(group => group.Select(key => boardNet[key]).Distinct().Count() > 1 || group.Any(key => boardNet[key] == 0) && group.Count() > 1);
    // Net code 0 is left out, so unconnected pads never group together. A board net fails when its
    // pads come from more than one schematic net.
    var boardToSchematic = shared.Where(key => boardNet[key] != 0).GroupBy(key => boardNet[key]).Where(group => group.Select(key => schematicNet[key]).Distinct().Count() > 1);
    // Pins from both failing sets are merged once each and sorted ordinally. A board code missing
    // from the net list prints as "(none)".
    return schematicToBoard.SelectMany(group => group).Concat(boardToSchematic.SelectMany(group => group)).Distinct()
      .Select(key => $"{key.Item1}.{key.Item2}: schematic net {schematicNet[key]}, board net {pcb.Nets.GetByCode(boardNet[key])?.Name ?? "(none)"}")
      .Order(StringComparer.Ordinal).ToList();
  }

  /// <summary>
  /// Kind, Id and Reference are the filter keys, and Detail is the object returned as the listing
  /// entry.
  /// </summary>
  private sealed record InspectedItem(string Kind, Guid Id, string Reference, object Detail);

  /// <summary>
  /// Yields footprints, then tracks, then vias, each in board order, so offsets page consistently
  /// over one snapshot. An unknown net code gives an empty net name.
  /// </summary>
  private static IEnumerable<InspectedItem> BoardItems(Board board)
  {
    static double Mm(long value) => value / KicadPcbParser.IuPerMm;
    string Net(int code) => board.Nets.GetByCode(code)?.Name ?? "";
    foreach (var footprint in board.Footprints)
      yield return new("footprint", footprint.Id, footprint.Reference, new
      {
        Kind = "footprint", footprint.Id, footprint.Reference, footprint.Value, footprint.LibraryId, XMm = Mm(footprint.Position.X), YMm = Mm(footprint.Position.Y),
        Rotation = footprint.Orientation.Degrees, Side = footprint.Side.ToString(), SymbolPath = footprint.Path,
        Pads = footprint.Pads.Select(pad => new { pad.Id, pad.Number, Net = Net(pad.NetCode) })
      });
    foreach (var track in board.Tracks)
      yield return new("track", track.Id, "", new { Kind = "track", track.Id, Layer = LayerNameMap.GetLayerName(track.Layer), Net = Net(track.NetCode),
        X1Mm = Mm(track.Start.X), Y1Mm = Mm(track.Start.Y), X2Mm = Mm(track.End.X), Y2Mm = Mm(track.End.Y), WidthMm = Mm(track.Width) });
    foreach (var via in board.Vias)
      yield return new("via", via.Id, "", new { Kind = "via", via.Id, Net = Net(via.NetCode), XMm = Mm(via.Position.X), YMm = Mm(via.Position.Y) });
  }

  /// <summary>
  /// Yields symbols, wires, labels, junctions and sheets in that order. LibrarySubSymbols looks up
  /// LibName first, falling back to LibId, and is null when no definition is found.
  /// </summary>
  private static IEnumerable<InspectedItem> SchematicItems(Schematic schematic)
  {
    static double Mm(long value) => value / KicadSchParser.IuPerMm;
    foreach (var symbol in schematic.Symbols)
      yield return new("symbol", symbol.Id, symbol.Reference, new
      {
        Kind = "symbol", symbol.Id, symbol.Reference, symbol.Value, symbol.LibId, LibrarySubSymbols = schematic.LibSymbols.TryGetValue(symbol.LibName ?? symbol.LibId, out var definition)
          ? definition.SubSymbols.Select(sub => new { sub.Name, sub.Unit, Pins = sub.Pins.Select(pin => new { pin.Number, pin.Name, Type = pin.ElectricalType.ToString() }) }) : null,
        symbol.Unit, XMm = Mm(symbol.Position.X), YMm = Mm(symbol.Position.Y), Rotation = symbol.Orientation,
        Fields = symbol.Fields.Select(field => new { field.Name, field.Value }),
        Instances = symbol.Instances.Select(instance => new { instance.Path, instance.Reference, instance.Unit })
      });
    foreach (var wire in schematic.Wires)
      yield return new("wire", wire.Id, "", new { Kind = "wire", wire.Id, X1Mm = Mm(wire.Start.X), Y1Mm = Mm(wire.Start.Y), X2Mm = Mm(wire.End.X), Y2Mm = Mm(wire.End.Y) });
    // The three label lists are joined through their common base type, and Scope gives each
    // label's runtime type name to tell them apart.
    foreach (var label in schematic.Labels.Cast<SchLabelBase>().Concat(schematic.GlobalLabels).Concat(schematic.HierarchicalLabels))
      yield return new("label", label.Id, "", new { Kind = "label", label.Id, label.Name, Scope = label.GetType().Name, XMm = Mm(label.Position.X), YMm = Mm(label.Position.Y) });
    foreach (var junction in schematic.Junctions)
      yield return new("junction", junction.Id, "", new { Kind = "junction", junction.Id, XMm = Mm(junction.Position.X), YMm = Mm(junction.Position.Y) });
    foreach (var sheet in schematic.Sheets)
      yield return new("sheet", sheet.Id, "", new { Kind = "sheet", sheet.Id, XMm = Mm(sheet.Position.X), YMm = Mm(sheet.Position.Y) });
  }

  /// <summary>
  /// An absent property gives the fallback. A present value that is not a 32-bit integer throws,
  /// whether it is 2.5, "10", null or out of range.
  /// </summary>
  private static int Integer(JsonElement args, string name, int fallback) =>
    !args.TryGetProperty(name, out var value) ? fallback : value.TryGetInt32(out var number) ? number : throw new PluginException($"'{name}' must be an integer.");

  /// <summary>
  /// An absent, non-string or empty value gives null, which Inspect treats as no filter.
  /// </summary>
  private static string? Optional(JsonElement args, string name) =>
    args.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String && value.GetString() is { Length: > 0 } text ? text : null;
}
