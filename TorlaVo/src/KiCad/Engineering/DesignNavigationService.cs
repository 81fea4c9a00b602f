/*
 * Loads a project's saved board and schematic hierarchy into a navigation index without writing
 * anything. LoadAsync reads the .kicad_pcb beside the project and turns each footprint into a
 * board component. It then reads the root .kicad_sch and walks the child sheets depth first
 * through the local VisitAsync, which appends each sheet and its non-power symbols to lists shared
 * across the walk. LoadSheetAsync caches each parsed file for one LoadAsync call, so a file reused
 * by several sheet instances is read once and shares one snapshot. Read and parse failures become
 * warnings, not exceptions, except cancellation.
 */
using System.Text;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model.Schematic;
using TorlaVo.KiCad.Core;

namespace TorlaVo.KiCad.Engineering;

/// <summary>
/// Builds a <see cref="DesignNavigationIndex"/> from a project's saved files: the board beside the
/// .kicad_pro and the schematic hierarchy from its root sheet. Nothing is written.
/// </summary>
public sealed partial class DesignNavigationService
{
  /// <summary>
  /// workspacePath is used only to show sheet files relative to it in warnings.
  /// </summary>
  public async Task<DesignNavigationIndex> LoadAsync(string workspacePath, string projectPath, CancellationToken cancellationToken = default)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(projectPath);
    var warnings = new List<string>();
    var components = new List<DesignComponent>();
    DesignSnapshot? board = null;
    var boardPath = Path.GetFullPath(Path.ChangeExtension(projectPath, ".kicad_pcb"));
    // A missing board is not an error: the warning is recorded, board stays null and the schematic
    // is still indexed.
    if (!File.Exists(boardPath)) warnings.Add("The project has no saved PCB.");
    else
    {
      // The bytes are read before the try, so only parsing and component building below are turned
      // into a warning.
      var bytes = await File.ReadAllBytesAsync(boardPath, cancellationToken).ConfigureAwait(false);
      try
      {
        // Each footprint gets a "pcb:"-prefixed key from its UUID and an empty sheet key; its
        // position is divided by IuPerMm to give mm.
        board = new DesignSnapshot(boardPath, DesignKind.Board, bytes, board: KicadPcbParser.Parse(Encoding.UTF8.GetString(bytes)));
        foreach (var footprint in board.Board!.Footprints)
          components.Add(new DesignComponent(DesignKind.Board, "pcb:" + footprint.Id.ToString("D"), footprint.Reference, footprint.Id,
            boardPath, "", footprint.SheetName ?? "", footprint.Path ?? "",
            footprint.Position.X / KicadPcbParser.IuPerMm, footprint.Position.Y / KicadPcbParser.IuPerMm, footprint));
      }
      catch (Exception exception) when (exception is not OperationCanceledException)
      {
        warnings.Add($"The saved PCB could not be read: {exception.Message}");
      }
    }

    var sheets = new List<DesignSheet>();
    // Parse cache shared by every LoadSheetAsync call of this load, keyed as LoadSheetAsync builds
    // it.
    var loaded = new Dictionary<string, (DesignSnapshot? Snapshot, string? Problem)>(StringComparer.Ordinal);
    var rootPath = Path.GetFullPath(Path.ChangeExtension(projectPath, ".kicad_sch"));
    if (!File.Exists(rootPath)) warnings.Add("The project has no saved root schematic.");
    else
    {
      var root = await LoadSheetAsync(rootPath, loaded, cancellationToken).ConfigureAwait(false);
      // The root key is "/" plus the root schematic's UUID; when the root could not be parsed it
      // is just "/".
      var rootKey = "/" + (root.Snapshot?.Schematic!.Uuid.ToString("D") ?? "");
      // The root starts as its own only ancestor, with display path "/" and its file name as the
      // sheet name.
      await VisitAsync(rootKey, null, Path.GetFileNameWithoutExtension(rootPath), "/", rootPath, [rootPath], root).ConfigureAwait(false);
    }
    return new DesignNavigationIndex(board, sheets, components, warnings);

    // Each sheet is added before its children, so Sheets is in depth-first order with the root
    // first, which IsCurrentAsync checks against the root file.
    async Task VisitAsync(string key, string? parentKey, string name, string displayPath, string filePath,
      IReadOnlyList<string> ancestors, (DesignSnapshot? Snapshot, string? Problem) file)
    {
      cancellationToken.ThrowIfCancellationRequested();
      sheets.Add(new DesignSheet(key, parentKey, name, displayPath, filePath, file.Snapshot, file.Problem));
      // A sheet with a problem is still listed so the hierarchy shows it; the warning names it by
      // display path.
      if (file.Problem is not null) warnings.Add($"Sheet {displayPath} ({Path.GetRelativePath(workspacePath, filePath)}): {file.Problem}");
      if (file.Snapshot?.Schematic is not { } schematic) return;
      // A symbol's path below the root omits the root uuid, as the PCB's footprint paths do.
      var linkPrefix = key.IndexOf('/', 1) is var slash and > 0 ? key[slash..] : "";
      // With key "/R/A", linkPrefix is "/A", so a symbol there gets SymbolPath "/A/<symbol uuid>";
      // on the root the prefix is empty and the path is "/<symbol uuid>".
      foreach (var symbol in schematic.Symbols)
      {
        // The instance whose path equals this sheet's key gives the reference, so each reuse of a
        // shared file shows its own designators; otherwise the symbol's own reference is used.
        var reference = symbol.Instances.FirstOrDefault(instance => string.Equals(instance.Path, key, StringComparison.OrdinalIgnoreCase))?.Reference
          ?? symbol.Reference;
        // Power symbols and flags (#PWR, #FLG) are not components.
        if (reference.StartsWith('#')) continue;
        // The key includes the sheet key, so one symbol in a file used by two sheets yields two
        // distinct components.
        components.Add(new DesignComponent(DesignKind.Schematic, "sch:" + key + "/" + symbol.Id.ToString("D"), reference, symbol.Id,
          filePath, key, displayPath, linkPrefix + "/" + symbol.Id.ToString("D"),
          symbol.Position.X / KicadSchParser.IuPerMm, symbol.Position.Y / KicadSchParser.IuPerMm));
      }
      foreach (var sheet in schematic.Sheets)
      {
        // A child file name is resolved against the directory of the parent file.
        var childPath = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(filePath)!, sheet.SheetFile));
        var childKey = key + "/" + sheet.Id.ToString("D");
        var childDisplay = displayPath + sheet.SheetName + "/";
        // Only the files on the current branch are checked, so a file reused in sibling branches
        // is allowed; a file among its own ancestors is recorded without a snapshot, which ends
        // that branch.
        if (ancestors.Any(ancestor => Files.SamePath(ancestor, childPath)))
        {
          await VisitAsync(childKey, key, sheet.SheetName, childDisplay, childPath, ancestors,
            (null, "The sheet refers back to one of its own parent sheets.")).ConfigureAwait(false);
          continue;
        }
        // A missing child file is not cached; it becomes a problem entry for this sheet only.
        var child = File.Exists(childPath)
          ? await LoadSheetAsync(childPath, loaded, cancellationToken).ConfigureAwait(false)
          : (null, "The sheet file is missing.");
        // A new ancestor list is passed down, so siblings do not see each other's paths.
        await VisitAsync(childKey, key, sheet.SheetName, childDisplay, childPath, [.. ancestors, childPath], child).ConfigureAwait(false);
      }
    }
  }

  /// <summary>Reads and parses one sheet file once; a file reused by several sheets shares the result.</summary>
  private static async Task<(DesignSnapshot? Snapshot, string? Problem)> LoadSheetAsync(string path,
    Dictionary<string, (DesignSnapshot? Snapshot, string? Problem)> loaded, CancellationToken cancellationToken)
  {
    // On Windows the path is upper-cased so differently cased spellings of one file share an
    // entry; elsewhere the comparison stays exact.
    var key = OperatingSystem.IsWindows() ? path.ToUpperInvariant() : path;
    if (loaded.TryGetValue(key, out var known)) return known;
    // The read is outside the try, so only parse failures become the sheet's problem text.
    var bytes = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
    try { known = (new DesignSnapshot(path, DesignKind.Schematic, bytes, schematic: KicadSchParser.Parse(Encoding.UTF8.GetString(bytes))), null); }
    catch (Exception exception) when (exception is not OperationCanceledException) { known = (null, "The sheet could not be read: " + exception.Message); }
    // Failures are cached as well, so every instance of a broken file reports the same problem.
    loaded[key] = known;
    return known;
  }
}
