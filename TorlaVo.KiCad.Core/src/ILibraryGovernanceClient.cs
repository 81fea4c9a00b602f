namespace TorlaVo.KiCad.Core;

/// <summary>
/// Reads and updates organization policy and project overrides; updates are prepared as frozen
/// commands and then submitted.
/// </summary>
public interface ILibraryGovernanceClient
{
    Task<OrganizationLibraryPolicyResponse> GetOrganizationAsync(LibraryContext context, CancellationToken cancellationToken = default);
    Task<ProjectLibraryPolicyResponse> GetProjectAsync(LibraryContext context, CancellationToken cancellationToken = default);
    OrganizationLibraryPolicyUpdate PrepareOrganizationUpdate(LibraryContext context, OrganizationLibraryPolicyDocument policy, string reason, string idempotencyKey = null);
    ProjectLibraryPolicyUpdate PrepareProjectUpdate(LibraryContext context, ProjectLibraryPolicyDocument overrides, long expectedOrganizationVersion, string reason, string idempotencyKey = null);
    Task<OrganizationLibraryPolicyResponse> SubmitAsync(LibraryContext context, OrganizationLibraryPolicyUpdate command, CancellationToken cancellationToken = default);
    Task<ProjectLibraryPolicyResponse> SubmitAsync(LibraryContext context, ProjectLibraryPolicyUpdate command, CancellationToken cancellationToken = default);
}
