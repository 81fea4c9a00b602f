using System.Text;
using System.Text.Json;

namespace TorlaVo.KiCad.Core;

/// <summary>
/// torlavo-library.lock.json: the packages a project has installed, one per library alias, and
/// the hash of the cloud endpoint they came from.
/// </summary>
internal sealed record LibraryProjectLock(
    int SchemaVersion,
    string EndpointSha256,
    IReadOnlyList<LibraryPlacementPackage> Packages);

/// <summary>
/// Reads the packages pinned in a project's lock file back from the installed files.
/// </summary>
public static class LibraryPinnedProjectLibraries
{
    internal const string LockFile = "torlavo-library.lock.json";
    private const int MaximumLockBytes = 16 * 1024 * 1024;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true, RespectRequiredConstructorParameters = true, MaxDepth = 32 };

    /// <summary>
    /// The expected package must be pinned under its alias with the same identity, and every one
    /// of its assets must still be installed byte for byte.
    /// </summary>
    public static async Task<VerifiedLibraryPackage> ReadInstalledAsync(string projectDirectory, LibraryPlacementPackage expected, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(expected);
        var root = LibraryProjectFiles.Root(projectDirectory);
        var pinned = (await ReadLockAsync(root, cancellationToken).ConfigureAwait(false))?.Packages.SingleOrDefault(package => package.LibraryAlias == expected.LibraryAlias);
        if (pinned is null || !SameIdentity(pinned, expected)) throw Mismatch();
        var assets = new Dictionary<Guid, byte[]>();
        foreach (var asset in expected.Assets)
            assets[asset.AssetId] = await LibraryProjectFiles.ReadOptionalAsync(root, asset.ProjectRelativePath, (int)LibraryPackageValidation.MaximumAssetBytes, cancellationToken).ConfigureAwait(false) ?? throw Mismatch();
        try { return VerifiedLibraryPackage.Verify(expected, assets); }
        catch (PluginException) { throw Mismatch(); }
    }

    internal static async Task<LibraryProjectLock?> ReadLockAsync(string root, CancellationToken cancellationToken)
    {
        var bytes = await LibraryProjectFiles.ReadOptionalAsync(root, LockFile, MaximumLockBytes, cancellationToken).ConfigureAwait(false);
        if (bytes is null) return null;
        try
        {
            var value = JsonSerializer.Deserialize<LibraryProjectLock>(bytes, Json);
            return value is { SchemaVersion: 1, Packages: not null } ? value : throw Mismatch();
        }
        catch (JsonException) { throw Mismatch(); }
    }

    internal static byte[] WriteLock(LibraryProjectLock value) => Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value, Json) + "\n");

    /// <summary>
    /// Two packages are the same installation when revision, content, materialization, validator,
    /// fingerprint and manifest agree.
    /// </summary>
    internal static bool SameIdentity(LibraryPlacementPackage first, LibraryPlacementPackage second) =>
        first.ComponentId == second.ComponentId && first.RevisionId == second.RevisionId && first.ContentKey == second.ContentKey && first.MaterializationId == second.MaterializationId &&
        first.ValidatorVersion == second.ValidatorVersion && first.EngineeringFingerprint == second.EngineeringFingerprint && first.ManifestSha256 == second.ManifestSha256;

    internal static PluginException Mismatch() => new("The installed component library files do not match the verified package.", null, "library_installation_mismatch");
}
