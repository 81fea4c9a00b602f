namespace TorlaVo.KiCad.Core;

public sealed partial class LibraryInstallationLease : ILibraryInstallationTarget
{
    /// <summary>
    /// Routes the interface call to the lease's own BeforePublishAsync, passing the path and token
    /// through unchanged.
    /// </summary>
    Task<string> ILibraryInstallationTarget.BeforePublishAsync(string relativePath, CancellationToken cancellationToken) =>
        BeforePublishAsync(relativePath, cancellationToken);
}
