namespace TorlaVo.AI.Configuration;

/// <summary>
/// Well-known TorlaVo-AI Web URLs and defaults.
/// </summary>
public static class TorlaVoWebDefaults
{
    /// <summary>
    /// Base address used for the TorlaVoWeb provider type.
    /// </summary>
    public const string ApiBaseUrl = "https://api.boardservice.example/v1";
}
