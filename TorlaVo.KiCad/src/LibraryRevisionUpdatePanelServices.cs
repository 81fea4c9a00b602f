/*
 * Groups, as init-only delegates, the services and callbacks for a library revision update; every
 * member except DiscardProposal must be set when the object is created, and each service is
 * obtained only when its delegate is called.
 */
using TorlaVo.KiCad.AI;
using TorlaVo.KiCad.Core;
using TorlaVo.KiCad.Core.Companion;

namespace TorlaVo.KiCad;

public sealed class LibraryRevisionUpdatePanelServices
{
    public required Func<CancellationToken, Task<LibraryRevisionTaskTarget>> CaptureTask { get; init; }
    public required Func<CompanionRevisionUpdateService> Coordinator { get; init; }
    public required Func<CompanionCloudProjectBindingStore> Bindings { get; init; }
    public required Func<ILibraryProjectSourceIdentityClient> SourceClient { get; init; }
    public required Func<ILibraryPackageClient> Packages { get; init; }
    public required Func<LibraryPackageStore> PackageStore { get; init; }
    public required Func<string> Endpoint { get; init; }
    public required Func<Guid, Task> RefreshTask { get; init; }
    /// <summary>
    /// This is the only optional member and can stay null, so callers must check it before invoking
    /// it.
    /// </summary>
    public Action<Guid>? DiscardProposal { get; init; }
}
