using System.Text.Json;
using TorlaVo.KiCad.Core;

namespace TorlaVo.KiCad;

/// <summary>
/// Local cache of downloaded placement packages, one folder per materialization holding the
/// package description and its asset bytes. A package is verified again whenever it is read, so a
/// changed or incomplete folder is never used.
/// </summary>
public sealed class LibraryPackageStore(string root)
{
    public string Root { get; } = Path.GetFullPath(root);

    private string FolderFor(LibraryPlacementPackage package) => Path.Combine(Root, package.MaterializationId.ToString("N"));

    public async Task<VerifiedLibraryPackage> SaveAsync(LibraryPlacementPackage package, IReadOnlyDictionary<Guid, byte[]> assets,
        CancellationToken cancellationToken = default)
    {
        // Verification comes first so nothing unverified is ever written.
        var verified = VerifiedLibraryPackage.Verify(package, assets);
        var folder = FolderFor(package);
        var staging = folder + ".tmp-" + Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(staging);
        try
        {
            foreach (var (id, bytes) in assets)
                await File.WriteAllBytesAsync(Path.Combine(staging, id.ToString("N")), bytes, cancellationToken);
            await File.WriteAllTextAsync(Path.Combine(staging, "package.json"), JsonSerializer.Serialize(package, CloudTransport.Json), cancellationToken);
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            Directory.Move(staging, folder);
        }
        finally { if (Directory.Exists(staging)) Directory.Delete(staging, true); }
        return verified;
    }

    /// <summary>The cached copy of this exact package, or null when none is stored or it no longer verifies.</summary>
    public async Task<VerifiedLibraryPackage?> LoadAsync(LibraryPlacementPackage package, CancellationToken cancellationToken = default)
    {
        var folder = FolderFor(package);
        if (!File.Exists(Path.Combine(folder, "package.json"))) return null;
        var stored = JsonSerializer.Deserialize<LibraryPlacementPackage>(await File.ReadAllTextAsync(Path.Combine(folder, "package.json"), cancellationToken), CloudTransport.Json);
        if (stored is null || stored.ManifestSha256 != package.ManifestSha256 || stored.ContentKey != package.ContentKey) return null;
        var assets = new Dictionary<Guid, byte[]>();
        foreach (var asset in package.Assets)
        {
            var path = Path.Combine(folder, asset.AssetId.ToString("N"));
            if (!File.Exists(path)) return null;
            assets[asset.AssetId] = await File.ReadAllBytesAsync(path, cancellationToken);
        }
        try { return VerifiedLibraryPackage.Verify(package, assets); }
        catch (PluginException) { return null; }
    }
}
