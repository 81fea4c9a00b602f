namespace TorlaVo.KiCad.Core;

/// <summary>
/// Reads a revision's lifecycle and its lifecycle binding, and confirms a new binding under a
/// browser-verified lifecycle session.
/// </summary>
public interface ILibraryLifecycleClient
{
    Task<LibraryLifecycleResponse> GetAsync(LibraryContext context, Guid component, Guid revision, CancellationToken cancellationToken = default);
    Task<LibraryLifecycleBindingResponse> GetBindingAsync(LibraryContext context, Guid component, Guid revision, CancellationToken cancellationToken = default);
    LibraryLifecycleCommand Prepare(LibraryContext context, LibraryLifecycleBindingResponse snapshot, LibraryLifecycleBindingQuery identity, string reason, string? idempotencyKey = null);
    Task<LibraryLifecycleBindingResponse> ConfirmAsync(LibraryContext context, LibraryLifecycleCommand command, LibraryLifecycleSession session, CancellationToken cancellationToken = default);
    Task<LibraryLifecycleSession> RequestAuthorizationAsync(LibraryContext context, Guid component, Guid revision, CancellationToken cancellationToken = default);
    Task<LibraryLifecycleAuthorizationDocument> RefreshAuthorizationAsync(LibraryContext context, LibraryLifecycleSession session, CancellationToken cancellationToken = default);
}
