using TorlaVo.KiCad.Core;

namespace TorlaVo.KiCad.Engineering;

/// <summary>
/// A task's saved PCB and schematic hierarchy with every component occurrence, for locating and
/// cross-probing components. Warnings list what could not be loaded or resolved.
/// </summary>
public sealed partial class DesignNavigationIndex(
  DesignSnapshot? boardSnapshot,
  IReadOnlyList<DesignSheet> sheets,
  IReadOnlyList<DesignComponent> components,
  IReadOnlyList<string> warnings)
{
  public DesignSnapshot? BoardSnapshot { get; } = boardSnapshot;
  public IReadOnlyList<DesignSheet> Sheets { get; } = sheets;
  public IReadOnlyList<DesignComponent> Components { get; } = components;
  public IReadOnlyList<string> Warnings { get; } = warnings;

  /// <summary>Every occurrence with this reference designator, ignoring case.</summary>
  public IReadOnlyList<DesignComponent> FindComponents(string reference) =>
    Components.Where(component => component.Reference.Length > 0
      && string.Equals(component.Reference, reference, StringComparison.OrdinalIgnoreCase)).ToArray();

  /// <summary>
  /// The counterparts of <paramref name="component"/> in the other drawing: those linked by the
  /// same KiCad symbol path, or, when none is linked, those with the same reference.
  /// </summary>
  public IReadOnlyList<DesignComponent> CrossProbe(DesignComponent component)
  {
    var others = Components.Where(other => other.Kind != component.Kind).ToArray();
    var linked = component.SymbolPath.Length == 0 ? [] : others.Where(other =>
      string.Equals(other.SymbolPath, component.SymbolPath, StringComparison.OrdinalIgnoreCase)).ToArray();
    return linked.Length > 0 ? linked : others.Where(other => component.Reference.Length > 0
      && string.Equals(other.Reference, component.Reference, StringComparison.OrdinalIgnoreCase)).ToArray();
  }

  /// <summary>The snapshot that holds <paramref name="component"/>, or null when its sheet is unavailable.</summary>
  public DesignSnapshot? GetSnapshot(DesignComponent component) => component.Kind == DesignKind.Board
    ? BoardSnapshot
    : Sheets.FirstOrDefault(sheet => sheet.Key == component.SheetKey && Files.SamePath(sheet.FilePath, component.FilePath))?.Snapshot;
}
