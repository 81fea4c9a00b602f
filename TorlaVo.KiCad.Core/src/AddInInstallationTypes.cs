namespace TorlaVo.KiCad.Core;

/// <summary>
/// A published Companion release for one platform and channel: the package size and SHA-256 it
/// must match and the oldest KiCad it runs on.
/// </summary>
public sealed record AddInRelease(
    string Version,
    string Channel,
    string Platform,
    string MinimumKiCadVersion,
    long SizeBytes,
    string Sha256,
    string ReleaseNotes = "");

/// <summary>
/// A downloaded package whose size, hash and contents matched its release from WebOrigin.
/// </summary>
public sealed record VerifiedAddInPackage(AddInRelease Release, string ArchivePath, string WebOrigin);

/// <summary>
/// A KiCad Plugin and Content Manager installation of Companion, pinned by the hashes of its
/// registry record and installed folders; any change makes a fresh discovery unequal.
/// </summary>
public sealed record AddInInstallation(
    string BaseDirectory,
    string PluginDirectory,
    string ResourcesDirectory,
    string RegistryPath,
    string Version,
    string KiCadDirectoryVersion,
    string? KiCadProductVersion,
    string RegistrySha256,
    string PluginSha256,
    string ResourcesSha256);

/// <summary>
/// The installation that can be updated automatically, or null with the reason it cannot.
/// </summary>
public sealed record AddInInstallAvailability(AddInInstallation? Installation, string Explanation)
{
    public bool CanInstall => Installation is not null;
}

/// <summary>
/// The request and status files of a launched installer helper.
/// </summary>
public sealed record AddInInstallLaunch(string RequestPath, string StatusPath);

/// <summary>
/// What a validated package expands to: its total uncompressed size and its PCM metadata.
/// </summary>
public sealed record AddInPackageInspection(long ExpandedBytes, string MetadataJson);

/// <summary>
/// Process operations of the installer, replaceable in tests.
/// </summary>
public interface IAddInInstallerProcessHost
{
    bool IsHelperProcess(string helperDirectory);
    Task WaitForApplicationsExitAsync(string installedExecutable, TimeSpan timeout, CancellationToken cancellationToken);
    void LaunchInstaller(string helperExecutable, string requestPath);
}

/// <summary>
/// The moves and replacements the installer makes in KiCad's folders, replaceable in tests.
/// </summary>
public interface IAddInInstallerFileOperations
{
    void MoveDirectory(string source, string destination);
    void ReplaceFile(string source, string destination, string backup);
}
