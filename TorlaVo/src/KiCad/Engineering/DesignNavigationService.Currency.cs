using System.Security.Cryptography;
using TorlaVo.KiCad.Core;

namespace TorlaVo.KiCad.Engineering;

public sealed partial class DesignNavigationService
{
  /// <summary>
  /// Whether <paramref name="index"/> still describes the saved project: the board is present
  /// exactly when the index holds one, the index starts at the project's root schematic, every
  /// sheet was loaded, and every captured file still has the bytes it was indexed from.
  /// </summary>
  public async Task<bool> IsCurrentAsync(DesignNavigationIndex index, string workspacePath, string projectPath,
    CancellationToken cancellationToken = default)
  {
    ArgumentNullException.ThrowIfNull(index);
    ArgumentException.ThrowIfNullOrWhiteSpace(projectPath);
    var boardPath = Path.GetFullPath(Path.ChangeExtension(projectPath, ".kicad_pcb"));
    var rootPath = Path.GetFullPath(Path.ChangeExtension(projectPath, ".kicad_sch"));
    if (File.Exists(boardPath) != (index.BoardSnapshot is not null)) return false;
    if (File.Exists(rootPath) != (index.Sheets.Count > 0)) return false;
    if (index.Sheets.Count > 0 && !Files.SamePath(index.Sheets[0].FilePath, rootPath)) return false;
    if (index.Sheets.Any(sheet => sheet.Snapshot is null)) return false;
    var snapshots = index.Sheets.Select(sheet => sheet.Snapshot!).Append(index.BoardSnapshot).OfType<DesignSnapshot>().Distinct();
    foreach (var snapshot in snapshots)
    {
      if (!File.Exists(snapshot.Path)) return false;
      var bytes = await File.ReadAllBytesAsync(snapshot.Path, cancellationToken).ConfigureAwait(false);
      if (Convert.ToHexStringLower(SHA256.HashData(bytes)) != snapshot.ContentHash) return false;
    }
    return true;
  }
}
