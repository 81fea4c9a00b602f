using TorlaVo.KiCad.Core;

namespace TorlaVo.KiCad;

/// <summary>The cloud connection the settings configure, for the signed-in account's key.</summary>
public static class ConfiguredCloudTransport
{
    /// <summary>A transport to the configured API URL with the key; null while no key is signed in.</summary>
    public static CloudTransport? Create(Settings settings, string? key) =>
        string.IsNullOrEmpty(key) ? null : new CloudTransport(settings.ApiUrl, key);
}
