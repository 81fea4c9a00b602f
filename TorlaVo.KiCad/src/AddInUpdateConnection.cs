namespace TorlaVo.KiCad;

/// <summary>
/// The website that add-in releases are checked at, its display name, and whether a loopback
/// address is allowed (only for the development profile).
/// </summary>
public sealed record AddInUpdateConnection(string WebUrl, string DisplayName, bool AllowLoopbackDevelopment);
