/*
 * Collects, as init-only delegate properties, the services the connection code reaches for:
 * browser sign-in, access checks, one factory per library client built on a CloudTransport, local
 * stores and directories under the settings folder, and actions for settings and native
 * credentials. Every property but CaptureLibraryReceivingEditor has a working default, so a caller
 * overrides only what it needs in an object initializer. Factories build a new object on each
 * call. The path functions read Settings.DirectoryPath when they are invoked, not when this object
 * is constructed.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using TorlaVo.KiCad.Core;
namespace TorlaVo.KiCad;

public sealed class ConnectionServices
{
    /// <summary>
    /// Defaults to one CredentialStore per ConnectionServices instance, shared by everything that
    /// reads this property from that instance.
    /// </summary>
    public ICredentialStore Credentials { get; init; } = new CredentialStore();

    /// <summary>
    /// Takes the web URL and resolves to the string WaitAsync returns. The browser opens only after
    /// the sign-in object exists, and the using declaration keeps that object alive until the await
    /// completes, throws or is cancelled, then disposes it.
    /// </summary>
    public Func<string, CancellationToken, Task<string>> SignIn { get; init; } =
        static async (webUrl, cancellationToken) =>
        {
            using var signIn = new BrowserSignIn(webUrl);
            BrowserSignIn.OpenBrowser(signIn.Url);
            return await signIn.WaitAsync(cancellationToken);
        };

    /// <summary>
    /// Points straight at ConnectionAccess.CheckAsync; replace it to control the access result.
    /// </summary>
    public Func<CloudTransport, CancellationToken, Task<ConnectionAccess>> CheckAccess { get; init; } =
        ConnectionAccess.CheckAsync;

    /// <summary>
    /// Each client factory wraps the caller's transport in a new client and caches nothing, so each
    /// call yields a separate client over the given transport.
    /// </summary>
    public Func<CloudTransport, ILibraryContextReader> CreateLibraryContextClient { get; init; } =
        static transport => new LibraryContextClient(transport);

    public Func<CloudTransport, ILibraryGovernanceClient> CreateLibraryGovernanceClient { get; init; } =
        static transport => new LibraryGovernanceClient(transport);

    public Func<CloudTransport, ILibraryCatalogClient> CreateLibraryCatalogClient { get; init; } =
        static transport => new LibraryCatalogClient(transport);

    public Func<CloudTransport, ILibraryComponentDetailClient> CreateLibraryComponentDetailClient { get; init; } =
        static transport => new LibraryComponentDetailClient(transport);

    public Func<CloudTransport, ILibraryDiscoveryClient> CreateLibraryDiscoveryClient { get; init; } =
        static transport => new LibraryDiscoveryClient(transport);

    public Func<CloudTransport, ILibraryReviewClient> CreateLibraryReviewClient { get; init; } =
        static transport => new LibraryReviewClient(transport);

    public Func<CloudTransport, ILibraryReviewRequestClient> CreateLibraryReviewRequestClient { get; init; } =
        static transport => new LibraryReviewRequestClient(transport);

    public Func<CloudTransport, ILibraryLifecycleClient> CreateLibraryLifecycleClient { get; init; } =
        static transport => new LibraryLifecycleClient(transport);

    public Func<CloudTransport, ILibraryLifecycleBindingCandidateClient> CreateLibraryLifecycleBindingCandidateClient { get; init; } =
        static transport => new LibraryLifecycleBindingCandidateClient(transport);

    public Func<CloudTransport, ILibraryPackageClient> CreateLibraryPackageClient { get; init; } =
        static transport => new LibraryPackageClient(transport);

    public Func<CloudTransport, ILibraryHistoricalIdentityClient> CreateLibraryHistoricalIdentityClient { get; init; } =
        static transport => new LibraryHistoricalIdentityClient(transport);

    public Func<CloudTransport, Core.Companion.ILibraryProjectSourceIdentityClient> CreateLibraryProjectSourceIdentityClient { get; init; } =
        static transport => new Core.Companion.LibraryProjectSourceIdentityClient(transport);

    /// <summary>
    /// The binding store is rooted at cloud-library/task-source-bindings under the settings
    /// directory and is built anew on each call.
    /// </summary>
    public Func<Core.Companion.CompanionCloudProjectBindingStore> CreateLibraryTaskBindingStore { get; init; } =
        static () => new Core.Companion.CompanionCloudProjectBindingStore(Path.Combine(
            Settings.DirectoryPath, "cloud-library", "task-source-bindings"));

    /// <summary>
    /// Only a path is returned; nothing in this class creates the directory.
    /// </summary>
    public Func<string> LibraryRevisionRecoveryDirectory { get; init; } = static () =>
        Path.Combine(Settings.DirectoryPath, "cloud-library", "revision-recovery");

    public Func<CloudTransport, ILibraryNativeConnectionClient> CreateLibraryNativeConnectionClient { get; init; } =
        static transport => new LibraryNativeConnectionClient(transport);

    public Func<CloudTransport, ILibraryWhereUsedClient> CreateLibraryWhereUsedClient { get; init; } =
        static transport => new LibraryWhereUsedClient(transport);

    public Func<CloudTransport, ILibraryFootprintSelectionClient> CreateLibraryFootprintSelectionClient { get; init; } =
        static transport => new LibraryFootprintSelectionClient(transport);

    /// <summary>
    /// Packages and the installer's recovery data sit in sibling folders under cloud-library, apart
    /// from the revision-recovery folder above.
    /// </summary>
    public Func<LibraryPackageStore> CreateLibraryPackageStore { get; init; } =
        static () => new LibraryPackageStore(Path.Combine(
            Settings.DirectoryPath, "cloud-library", "packages"));

    public Func<ProjectLibraryInstaller> CreateLibraryInstaller { get; init; } =
        static () => new ProjectLibraryInstaller(Path.Combine(
            Settings.DirectoryPath, "cloud-library", "recovery"));

    public Func<string> LibraryInstallationLockDirectory { get; init; } =
        static () => Path.Combine(Settings.DirectoryPath, "cloud-library", "installation-locks");

    public Func<string> LibraryNativeConfigurationDirectory { get; init; } =
        static () => Path.Combine(Settings.DirectoryPath, "cloud-library", "native-connections");

    /// <summary>
    /// By default this calls settings.Save(); override it to intercept saves.
    /// </summary>
    public Action<Settings> SaveSettings { get; init; } = static settings => settings.Save();

    /// <summary>
    /// Takes an endpoint and a key. Both credential actions build a fresh NativeGitCredentials on
    /// each call, so no object carries over between refresh and forget.
    /// </summary>
    public Action<string, string> RefreshNativeCredentials { get; init; } =
        static (endpoint, key) => new NativeGitCredentials().Refresh(endpoint, key);

    public Action<string> ForgetNativeCredentials { get; init; } =
        static endpoint => new NativeGitCredentials().Forget(endpoint);

    /// <summary>
    /// This is the only property with no default, so it stays null unless set in the initializer.
    /// </summary>
    public Func<CancellationToken, Task<Core.Companion.KicadSessionContext>> CaptureLibraryReceivingEditor
    { get; init; }
}
