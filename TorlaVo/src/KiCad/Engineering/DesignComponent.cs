using TorlaVo.Core.Model;

namespace TorlaVo.KiCad.Engineering;

/// <summary>
/// One component occurrence of a saved design: a schematic symbol on one sheet instance, or a PCB
/// footprint. Key is unique within a navigation index. SymbolPath is KiCad's link between the two
/// (the sheet-uuid path ending in the symbol uuid; a footprint carries its symbol's path), empty
/// when unknown. Positions are in mm.
/// </summary>
public sealed partial record DesignComponent(
  DesignKind Kind,
  string Key,
  string Reference,
  Guid ItemId,
  string FilePath,
  string SheetKey,
  string SheetPath,
  string SymbolPath,
  double XMillimeters,
  double YMillimeters,
  Footprint? Footprint = null)
{
  /// <summary>
  /// The sheet as KiCad's reports name it, which is the display path ("/" for the root sheet,
  /// "/Power/" for a child): the same text as SheetPath.
  /// </summary>
  public string SheetName => SheetPath;
}

/// <summary>
/// One sheet instance of the saved schematic hierarchy. Key is the instance path of sheet uuids
/// (the root is "/" and its uuid); a file reused by several sheets shares one snapshot. Problem
/// says why the sheet could not be loaded, when Snapshot is null.
/// </summary>
public sealed record DesignSheet(
  string Key,
  string? ParentKey,
  string Name,
  string DisplayPath,
  string FilePath,
  DesignSnapshot? Snapshot,
  string? Problem = null)
{
  /// <summary>The sheet pickers list a sheet by its name and its path in the hierarchy.</summary>
  public override string ToString() => $"{Name} ({DisplayPath})";
}

/// <summary>
/// The saved design around one checklist issue given to the AI: the captured context, the
/// components it concerns and what could not be established.
/// </summary>
public sealed record ChecklistIssueDesignContext(
  System.Text.Json.JsonElement Context,
  IReadOnlyList<DesignComponent> Components,
  IReadOnlyList<string> MissingInformation);
