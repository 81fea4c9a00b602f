/*
 * Holds one named connection's display name, web URL and API URL.
 */
namespace TorlaVo.KiCad.Core;

public sealed record ConnectionProfile(
    string Id,
    string DisplayName,
    string WebUrl,
    string ApiUrl)
{
    /// <summary>
    /// Appends "/v1" to ApiUrl as it stands; for example, "api" becomes "api/v1".
    /// </summary>
    public string AiEndpoint => $"{ApiUrl}/v1";
    public override string ToString() => DisplayName;
}
