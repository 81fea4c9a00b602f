/*
 * Supplies the default delegates that the add-in update UI uses to check for, download, verify and
 * install a release, and lets each one be replaced at initialization. The check, download and
 * prepare delegates each open their own AddInReleaseClient from the connection's web URL and
 * loopback flag, and dispose it when the call ends. Installation is gated twice:
 * InstallationBlocker reports why installation can't proceed, and PrepareInstallation rediscovers
 * the installation before launching. The version and platform strings come from the running
 * assembly and process.
 */
using TorlaVo.KiCad.Core;

namespace TorlaVo.KiCad;

/// <summary>
/// The hosted update service, verification, storage, and KiCad-owned installer.
/// </summary>
public sealed partial class AddInUpdateUiServices
{
    private static string InstalledVersion(Version? version) => version?.ToString(version.Revision > 0 ? 4 : 3) ?? "0.0.0";

    public string CurrentVersion { get; init; } = InstalledVersion(typeof(
        KiCad.Program).Assembly.GetName().Version);

    private static string CurrentPlatform()
    {
        // Any OS other than Windows or macOS is reported as linux, and any architecture other than
        // Arm64 as x64, so a Windows x64 process yields "win-x64".
        var operatingSystem = OperatingSystem.IsWindows() ? "win" :
            OperatingSystem.IsMacOS() ? "osx" : "linux";
        var architecture = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture ==
            System.Runtime.InteropServices.Architecture.Arm64 ? "arm64" : "x64";
        return operatingSystem + "-" + architecture;
    }

    public string Platform { get; init; } = CurrentPlatform();

    public string StorageDirectory { get; init; } = Path.Combine(Settings.DirectoryPath, "add-in-updates");

    public Func<string, CancellationToken, Task<AddInInstallStatus>> InstallationStatus { get; init; } =
        AddInUpdateInstaller.ReadInstallStatusAsync;

    public Func<AddInUpdateConnection, string, string, CancellationToken, Task<AddInRelease>> Check { get; init; } =
        async (connection, platform, channel, ct) =>
        {
            using var client = new AddInReleaseClient(connection.WebUrl, connection.AllowLoopbackDevelopment);
            return await client.GetActiveReleaseAsync(platform, channel, ct);
        };

    public Func<AddInUpdateConnection, AddInRelease, string, IProgress<long>, CancellationToken,
        Task<VerifiedAddInPackage>> Download { get; init; } = async (connection, release, directory, progress, ct) =>
        {
            using var client = new AddInReleaseClient(connection.WebUrl, connection.AllowLoopbackDevelopment);
            return await client.DownloadAsync(release, directory, progress, ct);
        };

    public Func<string, CancellationToken, Task<string?>> InstallationBlocker { get; init; } = (version, ct) =>
        Task.Run<string?>(() =>
        {
            // Other platforms get manual-install instructions without any installation discovery.
            if (CurrentPlatform() != "win-x64")
                return "Automatic installation is available on Windows x64. Download the package and install it using KiCad's Plugin and Content Manager.";

            var availability = new AddInUpdateInstaller().DiscoverInstallation(AppContext.BaseDirectory, version);
            // A null result means nothing blocks installation.
            return availability.CanInstall ? null : availability.Explanation;
        }, ct);

    public Func<AddInUpdateConnection, VerifiedAddInPackage, string, string, CancellationToken,
        Task<AddInInstallLaunch>> PrepareInstallation { get; init; } = async (connection, package, version, directory, ct) =>
        {
            using var client = new AddInReleaseClient(connection.WebUrl, connection.AllowLoopbackDevelopment);
            var installer = new AddInUpdateInstaller();
            var availability = await Task.Run(
                () => installer.DiscoverInstallation(AppContext.BaseDirectory, version), ct);
            // Discovery runs again here instead of relying on an earlier InstallationBlocker
            // result. An unusable or missing installation becomes a PluginException that carries
            // the explanation.
            if (!availability.CanInstall || availability.Installation is null)
                throw new PluginException(availability.Explanation);

            return await installer.PrepareAndLaunchAsync(
                package, availability.Installation, client, directory, ct);
        };

    /// <summary>
    /// This opens the folder that contains the archive, not the archive itself.
    /// </summary>
    public Action<string> ShowDownloadFolder { get; init; } =
        archive => BrowserSignIn.OpenBrowser(Path.GetDirectoryName(archive));
}
