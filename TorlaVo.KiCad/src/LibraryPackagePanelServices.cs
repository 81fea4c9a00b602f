using Avalonia.Threading;
using TorlaVo.KiCad.Core;
using TorlaVo.KiCad.Core.Companion;

namespace TorlaVo.KiCad;

/// <summary>
/// Explicit effect boundary supplied by the live plugin runtime. No client type, process state, shortcut, or store is stored globally.
/// </summary>
public sealed class LibraryPackagePanelServices
{
    /// <summary>
    /// Each service is a factory invoked on demand, so the panel reads the current runtime value
    /// instead of keeping its own copy.
    /// </summary>
    public required Func<string> Endpoint { get; init; }
    public required Func<LibraryPackageStore> Store { get; init; }
    public required Func<ProjectLibraryInstaller> Installer { get; init; }
    /// <summary>
    /// Install, Recover and Copy all take the session context this returns, so the receiving editor
    /// is captured before any of them runs.
    /// </summary>
    public required Func<CancellationToken, Task<KicadSessionContext>> CaptureReceivingEditor { get; init; }
    public required Func<ProjectLibraryInstaller, ProjectLibraryInstallPlan, KicadSessionContext, CancellationToken, Task<LibraryInstallationReceipt>> Install { get; init; }
    public required Func<ProjectLibraryInstaller, Guid, KicadSessionContext, CancellationToken, Task> Recover { get; init; }
    /// <summary>
    /// Used when CopyWithFinalAuthorization is not supplied; the int argument is passed through as
    /// given.
    /// </summary>
    public required Func<VerifiedLibraryPackage, int, KicadSessionContext, CancellationToken, Task> Copy { get; init; }
    /// <summary>
    /// Optional direct-copy effect that additionally receives a final authorization callback.
    /// </summary>
    public Func<VerifiedLibraryPackage, int, KicadSessionContext, Func<Task>?, CancellationToken, Task>? CopyWithFinalAuthorization { get; init; }
    /// <summary>
    /// Optional effect that issues a signed offline authorization together with its verifier.
    /// </summary>
    public Func<LibraryContext, LibraryPlacementPackage, LibraryPolicyVersions, CancellationToken, Task<(LibraryOfflineAuthorizationVerifier Verifier, LibrarySignedOfflineAuthorization Record)>>? IssueOfflineAuthorization { get; init; }
}
