/*
 * Applies JSON edit operations from a fixed catalog to a parsed schematic or board and turns them
 * into proposals. PrepareEditBatchAsync and ProposeComponentRevisionUpdateAsync hand a callback to
 * ProposeBoardAsync or ProposeSchematicAsync, and that callback mutates the model. ApplyEdit
 * dispatches on the operation name for each document kind. The Text, Number and ItemId helpers
 * read and check the arguments, throwing a PluginException with a message for the caller.
 * Operations run in list order on one model, so a later operation sees earlier ones, and an item
 * deleted earlier is no longer found.
 */
using System.Text;
using System.Text.Json;
using TorlaVo.Core.Editing;
using TorlaVo.Core.Editing.Commands;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Schematic;
using TorlaVo.KiCad.Core;

namespace TorlaVo.KiCad.Engineering;

/// <summary>
/// Edit batches: a bounded list of catalog operations applied in order to one saved document as a
/// single proposal; any failing operation refuses the whole batch. Items are selected by exact
/// UUID (itemId) or, for components, by reference.
/// </summary>
public sealed partial class EngineeringReviewService
{
  /// <summary>The operations an edit batch accepts, by document, with their arguments.</summary>
  public static IReadOnlyList<object> OperationCatalog { get; } =
  [
    new { Operation = "set_field", Document = "schematic", Arguments = "{reference|itemId, name, value}" },
    new { Operation = "move_symbol", Document = "schematic", Arguments = "{reference|itemId, xMm, yMm, rotation?}" },
    new { Operation = "add_wire", Document = "schematic", Arguments = "{x1Mm, y1Mm, x2Mm, y2Mm}" },
    new { Operation = "add_label", Document = "schematic", Arguments = "{name, xMm, yMm, global?:false}" },
    new { Operation = "add_junction", Document = "schematic", Arguments = "{xMm, yMm}" },
    new { Operation = "add_no_connect", Document = "schematic", Arguments = "{xMm, yMm}" },
    new { Operation = "delete_item", Document = "schematic|board", Arguments = "{itemId}" },
    new { Operation = "move_footprint", Document = "board", Arguments = "{reference|itemId, xMm, yMm, rotation?}" },
    new { Operation = "flip_footprint", Document = "board", Arguments = "{reference|itemId}" },
    new { Operation = "add_track", Document = "board", Arguments = "{x1Mm, y1Mm, x2Mm, y2Mm, widthMm, layer:F.Cu|B.Cu|..., net}" }
  ];

  /// <summary>
  /// The catalog above only describes the operations; the switch statements in the two ApplyEdit
  /// methods decide what is accepted.
  /// </summary>
  public Task<DesignProposal> PrepareEditBatchAsync(DesignSnapshot snapshot, IReadOnlyList<DesignEditOperation> edits,
    CancellationToken cancellationToken = default)
  {
    // The size is checked before any operation is read.
    if (edits.Count is < 1 or > 100) throw new PluginException("An edit batch holds 1 to 100 operations.");
    // Operation names are listed once each in first-seen order: "move_symbol, add_wire,
    // move_symbol" gives "3 edits: move_symbol, add_wire".
    var description = $"{edits.Count} edit{(edits.Count == 1 ? "" : "s")}: " + string.Join(", ", edits.Select(edit => edit.Operation).Distinct());
    // The reference stays empty because a batch may touch many items.
    var operation = new DesignOperation(DesignOperationKind.EditBatch, "");
    // Only a board snapshot gets board operations; any other kind goes to the schematic path.
    return snapshot.Kind == DesignKind.Board
      ? ProposeBoardAsync(snapshot, board => { foreach (var edit in edits) ApplyEdit(board, edit); return (description, operation); }, cancellationToken)
      : ProposeSchematicAsync(snapshot, schematic => { foreach (var edit in edits) ApplyEdit(schematic, edit); return (description, operation); }, cancellationToken);
  }

  /// <summary>
  /// Moves the given symbols from the old package's library symbol to the new one: the new
  /// definition is embedded, lib_id changes, pins follow the new definition by number, and the
  /// named fields take the new package's values. Other symbols keep the old definition.
  /// </summary>
  public Task<DesignProposal> ProposeComponentRevisionUpdateAsync(DesignSnapshot snapshot, VerifiedLibraryPackage oldPackage,
    VerifiedLibraryPackage newPackage, IReadOnlyList<Guid> itemIds, IReadOnlyCollection<string> replaceFields,
    CancellationToken cancellationToken = default) => ProposeSchematicAsync(snapshot, schematic =>
    {
      // Unit 0 yields the full definition with all units.
      var source = KicadSchParser.Parse(LibraryPackageClipboard.CreateSchematicText(newPackage, 0));
      var definition = source.LibSymbols[newPackage.Metadata.SymbolId];
      // Assigning by key replaces any definition already embedded under the new symbol id.
      schematic.LibSymbols[newPackage.Metadata.SymbolId] = definition;
      foreach (var id in itemIds)
      {
        // Each selected UUID must still be on the sheet; otherwise the whole update is refused.
        var symbol = schematic.Symbols.SingleOrDefault(item => item.Id == id) ?? throw new PluginException("A selected component is no longer on its saved sheet.");
        // A symbol that no longer points at the reviewed old revision refuses the update.
        if (symbol.LibId != oldPackage.Metadata.SymbolId) throw new PluginException($"{symbol.Reference} no longer uses the reviewed library revision.");
        symbol.LibId = newPackage.Metadata.SymbolId;
        // With LibName cleared, the symbol's effective key becomes LibId, which the cleanup below
        // relies on.
        symbol.LibName = null;
        // Pin numbers come from the symbol's own unit plus unit 0, which all units share, without
        // duplicates.
        var numbers = definition.SubSymbols.Where(sub => sub.Unit == symbol.Unit || sub.Unit == 0).SelectMany(sub => sub.Pins).Select(pin => pin.Number).Distinct().ToArray();
        // Existing pins are kept by number with their data, new numbers get a fresh pin, and
        // numbers missing from the new definition are dropped.
        symbol.Pins = numbers.Select(number => symbol.Pins.Find(pin => pin.Number == number) ?? new SchPin { Number = number }).ToList();
        // The footprint field takes the package's footprint id; any other named field takes the
        // package field of that name, or an empty string when the package has none.
        foreach (var name in replaceFields)
          SetField(symbol, name, name == SchSymbol.FootprintField ? newPackage.Metadata.FootprintId
            : newPackage.Metadata.Fields.FirstOrDefault(field => field.Name == name)?.Value ?? "");
      }
      var oldKey = oldPackage.Metadata.SymbolId;
      // The old definition is removed only when its key changed and no symbol's effective key
      // (LibName, else LibId) still names it.
      if (oldKey != newPackage.Metadata.SymbolId && schematic.Symbols.All(symbol => (symbol.LibName ?? symbol.LibId) != oldKey)) schematic.LibSymbols.Remove(oldKey);
      // References of the updated symbols are listed in sheet order.
      return ($"Update {itemIds.Count} component{(itemIds.Count == 1 ? "" : "s")} to library revision {newPackage.Package.RevisionId}",
        new DesignOperation(DesignOperationKind.UpdateComponentRevision, string.Join(",", schematic.Symbols.Where(symbol => itemIds.Contains(symbol.Id)).Select(symbol => symbol.Reference))));
    }, cancellationToken);

  private static void ApplyEdit(Schematic schematic, DesignEditOperation edit)
  {
    var args = edit.Arguments;
    switch (edit.Operation)
    {
      case "set_field":
        // The field name must be non-blank; the value may be empty.
        SetField(SelectSymbol(schematic, args), Text(args, "name"), Text(args, "value", allowEmpty: true));
        break;
      case "move_symbol":
        var symbol = SelectSymbol(schematic, args);
        var to = SchematicPoint(Number(args, "xMm"), Number(args, "yMm"));
        // Fields move by the symbol's offset, so a symbol moved from (10,10) to (15,10) carries a
        // field at (12,8) to (17,8).
        var offset = new Vector2L(to.X - symbol.Position.X, to.Y - symbol.Position.Y);
        symbol.Position = to;
        foreach (var field in symbol.Fields) field.Position = new Vector2L(field.Position.X + offset.X, field.Position.Y + offset.Y);
        // The orientation changes only when a rotation is given.
        if (args.TryGetProperty("rotation", out _)) symbol.Orientation = Number(args, "rotation");
        break;
      case "add_wire":
        schematic.Wires.Add(new SchWire { Start = SchematicPoint(Number(args, "x1Mm"), Number(args, "y1Mm")), End = SchematicPoint(Number(args, "x2Mm"), Number(args, "y2Mm")) });
        break;
      case "add_label":
        var at = SchematicPoint(Number(args, "xMm"), Number(args, "yMm"));
        // Only a JSON true makes a global label; false, a string or no property gives a local
        // label.
        if (args.TryGetProperty("global", out var global) && global.ValueKind == JsonValueKind.True)
          schematic.GlobalLabels.Add(new SchGlobalLabel { Name = Text(args, "name"), Position = at });
        else schematic.Labels.Add(new SchLabel { Name = Text(args, "name"), Position = at });
        break;
      case "add_junction":
        schematic.Junctions.Add(new SchJunction { Position = SchematicPoint(Number(args, "xMm"), Number(args, "yMm")) });
        break;
      case "add_no_connect":
        schematic.NoConnects.Add(new SchNoConnect { Position = SchematicPoint(Number(args, "xMm"), Number(args, "yMm")) });
        break;
      case "delete_item":
        var id = ItemId(args);
        // Every list is searched and the matches are summed, so one id removes its item wherever
        // it is.
        var removed = schematic.Symbols.RemoveAll(item => item.Id == id) + schematic.Wires.RemoveAll(item => item.Id == id)
          + schematic.Labels.RemoveAll(item => item.Id == id) + schematic.GlobalLabels.RemoveAll(item => item.Id == id)
          + schematic.Junctions.RemoveAll(item => item.Id == id) + schematic.NoConnects.RemoveAll(item => item.Id == id);
        // Only symbols, wires, labels, global labels, junctions and no-connects can be deleted
        // here.
        if (removed == 0) throw new PluginException($"No deletable schematic item {id} is on the saved sheet.");
        break;
      default:
        // A board operation or an unknown name refuses the batch.
        throw new PluginException($"'{edit.Operation}' is not a schematic operation of the edit catalog.");
    }
  }

  private static void ApplyEdit(Board board, DesignEditOperation edit)
  {
    var args = edit.Arguments;
    switch (edit.Operation)
    {
      case "move_footprint":
        var footprint = SelectFootprint(board, args);
        // Without a rotation the footprint keeps its current orientation.
        var orientation = args.TryGetProperty("rotation", out _) ? new Angle(Number(args, "rotation")) : footprint.Orientation;
        new MoveFootprintCommand(footprint, BoardPoint(Number(args, "xMm"), Number(args, "yMm")), orientation, $"Move {footprint.Reference}").Execute();
        break;
      case "flip_footprint":
        new FlipFootprintCommand(SelectFootprint(board, args)).Execute();
        break;
      case "add_track":
        // The layer name is resolved through LayerNameMap; a name it does not know throws.
        if (!LayerNameMap.TryGetLayerId(Text(args, "layer"), out var layer)) throw new PluginException("Name a copper layer such as F.Cu.");
        var net = Text(args, "net", allowEmpty: true);
        // An empty net leaves code 0, KiCad's unconnected net.
        var code = 0;
        if (net.Length > 0 && !board.Nets.TryGetCode(net, out code)) throw new PluginException($"The saved PCB has no net {net}.");
        var width = Number(args, "widthMm");
        if (width <= 0) throw new PluginException("A track width must be positive.");
        board.Tracks.Add(new Track { Start = BoardPoint(Number(args, "x1Mm"), Number(args, "y1Mm")), End = BoardPoint(Number(args, "x2Mm"), Number(args, "y2Mm")),
          Width = (long)Math.Round(width * KicadPcbParser.IuPerMm), Layer = layer, NetCode = code });
        break;
      case "delete_item":
        var id = ItemId(args);
        // Tracks, arcs, vias and footprints are the deletable board items.
        var removed = board.Tracks.RemoveAll(item => item.Id == id) + board.Arcs.RemoveAll(item => item.Id == id) + board.Vias.RemoveAll(item => item.Id == id)
          + board.Footprints.RemoveAll(item => item.Id == id);
        if (removed == 0) throw new PluginException($"No deletable board item {id} is on the saved PCB.");
        break;
      default:
        // A schematic operation or an unknown name refuses the batch.
        throw new PluginException($"'{edit.Operation}' is not a board operation of the edit catalog.");
    }
  }

  /// <summary>
  /// If itemId is present it alone selects, and a malformed id throws instead of falling back to
  /// the reference.
  /// </summary>
  private static SchSymbol SelectSymbol(Schematic schematic, JsonElement args) => args.TryGetProperty("itemId", out _)
    ? schematic.Symbols.SingleOrDefault(item => item.Id == ItemId(args)) ?? throw new PluginException("No symbol with this item ID is on the saved sheet.")
    : SingleSymbol(schematic, Text(args, "reference"));

  private static Footprint SelectFootprint(Board board, JsonElement args) => args.TryGetProperty("itemId", out _)
    ? board.Footprints.SingleOrDefault(item => item.Id == ItemId(args)) ?? throw new PluginException("No footprint with this item ID is on the saved PCB.")
    : SingleFootprint(board, Text(args, "reference"));

  /// <summary>
  /// The id must be a JSON string that parses as a GUID.
  /// </summary>
  private static Guid ItemId(JsonElement args) => args.TryGetProperty("itemId", out var value) && value.ValueKind == JsonValueKind.String && value.TryGetGuid(out var id)
    ? id : throw new PluginException("Provide an itemId UUID from inspect.");

  /// <summary>
  /// The text must be a JSON string of at most 4096 characters that is non-blank unless allowEmpty;
  /// it is returned untrimmed.
  /// </summary>
  private static string Text(JsonElement args, string name, bool allowEmpty = false) =>
    args.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String && value.GetString() is { } text && (allowEmpty || text.Trim().Length > 0) && text.Length <= 4096
      ? text : throw new PluginException($"Provide a '{name}' string.");

  /// <summary>
  /// Values that are not finite are refused.
  /// </summary>
  private static double Number(JsonElement args, string name) =>
    args.TryGetProperty(name, out var value) && value.TryGetDouble(out var number) && double.IsFinite(number)
      ? number : throw new PluginException($"Provide a finite number '{name}'.");
}
