/*
 * Builds one proposal that adds verified library components to a saved board or schematic and then
 * applies an edit batch to the same document. The snapshot's kind chooses ProposeBoardAsync or
 * ProposeSchematicAsync, which receive a callback that mutates the parsed model and returns the
 * description and operation. Components are added in the given order before any edit runs, so the
 * edits see the added items. A PluginException thrown in the callback escapes it with its message.
 */
using TorlaVo.Core.Editing;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model.Schematic;
using TorlaVo.KiCad.Core;

namespace TorlaVo.KiCad.Engineering;

public sealed partial class EngineeringReviewService
{
  /// <summary>
  /// Adds verified library components to one saved document, then applies the edit batch, as one
  /// proposal. On a schematic the package's symbol definition is embedded and its units placed at
  /// the given point (unit 0 places all units, side by side as the package lays them out); on a
  /// PCB the package's footprint (<c>FootprintText</c>, its .kicad_mod) is placed. References
  /// must be new to the document.
  /// </summary>
  public Task<DesignProposal> ProposeAddComponentsAsync(DesignSnapshot snapshot,
    IReadOnlyList<(VerifiedLibraryPackage Package, string? FootprintText, string Reference, double XMm, double YMm, double Rotation, int Unit, string? Value, string? SheetInstancePath)> components,
    IReadOnlyList<DesignEditOperation> edits, CancellationToken cancellationToken = default)
  {
    // The count is checked before anything is parsed.
    if (components.Count is < 1 or > 32) throw new PluginException("Add 1 to 32 components in one proposal.");
    // One component is described by its package's symbol name; several are listed by reference.
    var description = components.Count == 1 ? $"Add {components[0].Reference} ({components[0].Package.Metadata.SymbolName})"
      : $"Add {components.Count} components: {string.Join(", ", components.Select(component => component.Reference))}";
    // The operation's reference is the comma-joined list, such as "R1,R2".
    var operation = new DesignOperation(DesignOperationKind.AddComponent, string.Join(",", components.Select(component => component.Reference)));
    if (snapshot.Kind == DesignKind.Board)
      return ProposeBoardAsync(snapshot, board =>
      {
        foreach (var component in components)
        {
          // The check runs against the board as it grows, so two entries with the same reference
          // fail on the second; "r1" also conflicts with "R1".
          if (board.Footprints.Any(item => string.Equals(item.Reference, component.Reference, StringComparison.OrdinalIgnoreCase)))
            throw new PluginException($"{component.Reference} is already on the saved PCB.");
          // A board needs the package's footprint text; without it the whole call throws.
          var footprint = KicadModParser.Parse(component.FootprintText ?? throw new PluginException($"{component.Package.Metadata.SymbolName} ships no footprint."));
          // A fresh UUID keeps two placements of the same package from sharing an item id.
          footprint.Id = Guid.NewGuid();
          footprint.LibraryId = component.Package.Metadata.FootprintId;
          footprint.Reference = component.Reference;
          // Without a given value the package's symbol name becomes the value.
          footprint.Value = component.Value ?? component.Package.Metadata.SymbolName;
          footprint.Position = BoardPoint(component.XMm, component.YMm);
          footprint.Orientation = new Angle(component.Rotation);
          // Called after position and orientation are set, so it works from the final placement.
          FootprintPlacement.SyncChildGeometry(footprint);
          board.Footprints.Add(footprint);
        }
        foreach (var edit in edits) ApplyEdit(board, edit);
        return (description, operation);
      }, cancellationToken);
    return ProposeSchematicAsync(snapshot, schematic =>
    {
      // The sheet file name without extension is recorded as the project name of each new
      // instance.
      var project = Path.GetFileNameWithoutExtension(snapshot.Path);
      foreach (var component in components)
      {
        // Both plain references and every instance reference are checked, so a designator used on
        // any sheet instance of this file conflicts.
        if (schematic.Symbols.Any(item => string.Equals(item.Reference, component.Reference, StringComparison.OrdinalIgnoreCase)
            || item.Instances.Any(instance => string.Equals(instance.Reference, component.Reference, StringComparison.OrdinalIgnoreCase))))
          throw new PluginException($"{component.Reference} is already on the saved sheet.");
        var metadata = component.Package.Metadata;
        // The clipboard text for the requested unit is parsed into a scratch schematic; its
        // symbols are the units to place, all of them for unit 0.
        var source = KicadSchParser.Parse(LibraryPackageClipboard.CreateSchematicText(component.Package, component.Unit));
        var definition = source.LibSymbols[metadata.SymbolId];
        // The definitions dictionary holds one entry per symbol id, so an existing definition is
        // reused only when it serializes identically; a different one refuses the proposal.
        if (schematic.LibSymbols.TryGetValue(metadata.SymbolId, out var embedded))
        {
          if (KicadSchSerializer.SerializeLibSymbolDefinition(embedded) != KicadSchSerializer.SerializeLibSymbolDefinition(definition))
            throw new PluginException($"A different definition of {metadata.SymbolId} is already embedded in this sheet.");
        }
        else schematic.LibSymbols[metadata.SymbolId] = definition;
        // Every unit moves by the same offset from the first unit, keeping the package's layout:
        // origin (10,20) and target (50,60) give offset (40,40), so a second unit at (30,20) lands
        // at (70,60).
        var origin = source.Symbols[0].Position;
        var target = SchematicPoint(component.XMm, component.YMm);
        foreach (var symbol in source.Symbols)
        {
          var offset = new Vector2L(target.X - origin.X, target.Y - origin.Y);
          symbol.Position = new Vector2L(symbol.Position.X + offset.X, symbol.Position.Y + offset.Y);
          foreach (var field in symbol.Fields) field.Position = new Vector2L(field.Position.X + offset.X, field.Position.Y + offset.Y);
          // The given rotation replaces each unit's orientation.
          symbol.Orientation = component.Rotation;
          SetField(symbol, SchSymbol.ReferenceField, component.Reference);
          if (component.Value is { } value) SetField(symbol, SchSymbol.ValueField, value);
          // Without a given instance path the sheet's own "/"+UUID root form is used; each
          // instance keeps its unit's own number.
          symbol.Instances = [new SchSymbolInstance { ProjectName = project, Path = component.SheetInstancePath ?? "/" + schematic.Uuid.ToString("D"), Reference = component.Reference, Unit = symbol.Unit }];
          schematic.Symbols.Add(symbol);
        }
      }
      // The edits run only after all components are placed.
      foreach (var edit in edits) ApplyEdit(schematic, edit);
      return (description, operation);
    }, cancellationToken);
  }
}
