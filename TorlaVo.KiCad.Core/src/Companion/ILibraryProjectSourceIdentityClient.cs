/*
 * Declares one async call that verifies a project source identity request within a library context
 * and returns the identity.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorlaVo.KiCad.Core.Companion;

public interface ILibraryProjectSourceIdentityClient
{
    Task<LibraryProjectSourceIdentity> VerifyAsync(
        LibraryContext context,
        LibraryProjectSourceIdentityRequest request,
        CancellationToken cancellationToken = default);
}
