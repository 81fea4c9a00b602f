using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorlaVo.AI.Configuration;

/// <summary>
/// Reads the AI provider settings of a headless run: <c>ai-settings.json</c> (the
/// <see cref="AiProviderSettings"/> properties, any case) in the TorlaVo settings folder
/// (<c>TORLAVO_AI_SETTINGS_DIR</c>, else the user's application-data <c>TorlaVo</c> folder), then
/// <c>TORLAVO_AI_KEY</c> and <c>TORLAVO_AI_ENDPOINT</c> over the file's key and gateway address.
/// A missing file gives the defaults.
/// </summary>
public sealed class AiSettingsStore
{
    public const string FileName = "ai-settings.json";

    private static readonly JsonSerializerOptions s_json = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public AiSettingsStore(string? directory = null)
    {
        Directory = directory
            ?? Environment.GetEnvironmentVariable("TORLAVO_AI_SETTINGS_DIR")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorlaVo");
    }

    public string Directory { get; }

    public string FilePath => Path.Combine(Directory, FileName);

    public AiProviderSettings Load()
    {
        AiProviderSettings settings = File.Exists(FilePath)
            ? JsonSerializer.Deserialize<AiProviderSettings>(File.ReadAllText(FilePath), s_json) ?? new AiProviderSettings()
            : new AiProviderSettings();
        if (Environment.GetEnvironmentVariable("TORLAVO_AI_KEY") is { Length: > 0 } key)
        {
            settings.ApiKey = key;
        }

        if (Environment.GetEnvironmentVariable("TORLAVO_AI_ENDPOINT") is { Length: > 0 } endpoint)
        {
            settings.Endpoint = endpoint;
        }

        return settings;
    }
}
