using TorlaVo.Core.Model.Schematic;
using TorlaVo.KiCad.Core;

namespace TorlaVo.KiCad.Engineering;

/// <summary>The saved local KiCad project (its .kicad_pro) whose files a where-used read covers.</summary>
public sealed record LocalComponentUsageTarget(string SavedProjectPath);

/// <summary>
/// One where-used question: the normalized cloud endpoint the project's libraries must come from,
/// the component, and its revision (null for every revision).
/// </summary>
public sealed record LocalComponentUsageQuery(string Endpoint, Guid ComponentId, Guid? RevisionId);

/// <summary>
/// One placed unit of the component on one sheet instance. ComponentId and RevisionId are the
/// pinned package's identity. A multi-unit part counts its design quantity once, on its lowest
/// unit; a DNP or nonphysical occurrence populates nothing.
/// </summary>
public sealed record LocalComponentUsageOccurrence(
  string SchematicPath,
  string SheetInstancePath,
  Guid SymbolUuid,
  int Unit,
  string Reference,
  bool IsDnp,
  bool IsNonPhysical,
  bool AnnotationIncomplete,
  Guid? ComponentId,
  Guid? RevisionId,
  LocalComponentUsageMappingStatus MappingStatus,
  string MappingCode,
  int DesignQuantity,
  int PopulatedQuantity);

/// <summary>
/// What the saved files of one local project say about one component. IsComplete is false when a
/// sheet of the hierarchy could not be read; such a snapshot is not a result.
/// UnmappedOccurrenceCount counts the hierarchy's symbols that no pinned library explains.
/// </summary>
public sealed record LocalComponentUsageSnapshot(
  LocalComponentUsageTarget Target,
  LocalComponentUsageQuery Query,
  bool IsComplete,
  DateTime CapturedAtUtc,
  int SchematicFileCount,
  int SheetInstanceCount,
  int UnmappedOccurrenceCount,
  IReadOnlyList<LocalComponentUsageOccurrence> Occurrences)
{
  public int TotalOccurrenceCount => Occurrences.Count;
  public int DesignQuantity => Occurrences.Sum(occurrence => occurrence.DesignQuantity);
  public int PopulatedQuantity => Occurrences.Sum(occurrence => occurrence.PopulatedQuantity);
  public int AnnotationIncompleteCount => Occurrences.Count(occurrence => occurrence.AnnotationIncomplete);
}

/// <summary>
/// Reads where a library component is used in a saved local project: the schematic hierarchy from
/// the root sheet beside the .kicad_pro, and the packages pinned in its torlavo-library.lock.json.
/// A symbol belongs to a package when its lib_id names the package's library alias. Nothing is
/// written and unsaved editor state is not seen.
/// </summary>
public sealed class LocalComponentUsageService
{
  public async Task<LocalComponentUsageSnapshot> ReadAsync(LocalComponentUsageTarget target, LocalComponentUsageQuery query,
    CancellationToken cancellationToken = default)
  {
    ArgumentNullException.ThrowIfNull(target);
    ArgumentNullException.ThrowIfNull(query);
    var captured = DateTime.UtcNow;
    var projectPath = Path.GetFullPath(target.SavedProjectPath);
    var directory = Path.GetDirectoryName(projectPath)!;
    var index = await new DesignNavigationService().LoadAsync(directory, projectPath, cancellationToken).ConfigureAwait(false);
    var pinned = await LibraryPinnedProjectLibraries.ReadLockAsync(LibraryProjectFiles.Root(directory), cancellationToken).ConfigureAwait(false);
    // Packages pinned for another server, or whose installed files changed, identify their
    // symbols only as unverified.
    var sameEndpoint = pinned is not null && pinned.EndpointSha256 == Files.Hash(query.Endpoint);
    var packages = new Dictionary<string, (LibraryPlacementPackage Package, bool Verified)>(StringComparer.Ordinal);
    foreach (var package in pinned?.Packages ?? [])
    {
      var verified = sameEndpoint;
      if (verified)
      {
        try { await LibraryPinnedProjectLibraries.ReadInstalledAsync(directory, package, cancellationToken).ConfigureAwait(false); }
        catch (PluginException) { verified = false; }
      }
      packages[package.LibraryAlias] = (package, verified);
    }

    var occurrences = new List<LocalComponentUsageOccurrence>();
    var unmapped = 0;
    foreach (var component in index.Components.Where(component => component.Kind == DesignKind.Schematic))
    {
      cancellationToken.ThrowIfCancellationRequested();
      if (index.GetSnapshot(component)?.Schematic?.Symbols.FirstOrDefault(symbol => symbol.Id == component.ItemId) is not { } symbol) continue;
      var alias = symbol.LibId.IndexOf(':') is var colon and > 0 ? symbol.LibId[..colon] : "";
      if (!packages.TryGetValue(alias, out var found)) { unmapped++; continue; }
      var package = found.Package;
      if (package.ComponentId != query.ComponentId || query.RevisionId is { } revision && package.RevisionId != revision) continue;
      var instance = symbol.Instances.FirstOrDefault(item => string.Equals(item.Path, component.SheetKey, StringComparison.OrdinalIgnoreCase));
      // KiCad writes lib_name when the placed symbol no longer equals its library definition.
      var (status, code) = !found.Verified ? (LocalComponentUsageMappingStatus.Unverified, sameEndpoint ? "installed_files_changed" : "other_endpoint")
        : symbol.LibName is not null ? (LocalComponentUsageMappingStatus.Modified, "symbol_modified")
        : (LocalComponentUsageMappingStatus.Exact, "pinned_library");
      var nonPhysical = !symbol.OnBoard && !symbol.InBom;
      occurrences.Add(new LocalComponentUsageOccurrence(
        Path.GetRelativePath(directory, component.FilePath).Replace('\\', '/'), component.SheetKey, symbol.Id, instance?.Unit ?? symbol.Unit,
        component.Reference, symbol.Dnp, nonPhysical, component.Reference.Length == 0 || component.Reference.EndsWith('?'),
        package.ComponentId, package.RevisionId, status, code, 0, 0));
    }
    // Units of one annotated part share its reference; each unannotated unit counts on its own.
    var counted = occurrences
      .GroupBy(occurrence => occurrence.AnnotationIncomplete ? occurrence.SheetInstancePath + "/" + occurrence.SymbolUuid.ToString("D") : occurrence.Reference, StringComparer.Ordinal)
      .Select(part => part.OrderBy(occurrence => occurrence.Unit).First())
      .ToHashSet();
    var rows = occurrences
      .Select(occurrence => counted.Contains(occurrence) && !occurrence.IsNonPhysical
        ? occurrence with { DesignQuantity = 1, PopulatedQuantity = occurrence.IsDnp ? 0 : 1 }
        : occurrence)
      .OrderBy(occurrence => occurrence.Reference, StringComparer.Ordinal).ThenBy(occurrence => occurrence.Unit)
      .ToArray();
    return new LocalComponentUsageSnapshot(target, query,
      index.Sheets.Count > 0 && index.Sheets.All(sheet => sheet.Snapshot is not null), captured,
      index.Sheets.Select(sheet => sheet.FilePath).Distinct(StringComparer.Ordinal).Count(), index.Sheets.Count, unmapped, Array.AsReadOnly(rows));
  }
}
