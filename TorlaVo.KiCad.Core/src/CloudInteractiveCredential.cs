namespace TorlaVo.KiCad.Core;

/// <summary>
/// Browser-approved proof sent with one library request: the verifier always, the authorization
/// id only when signing off or confirming.
/// </summary>
public sealed record CloudInteractiveCredential(Guid? AuthorizationId, string Verifier);
