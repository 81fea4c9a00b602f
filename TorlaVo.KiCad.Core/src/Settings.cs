/*
 * Loads and saves the plugin's settings as settings.json in a per-user directory, and every
 * property has a default for when the file is absent. Load reads the file, normalizes the web and
 * API URLs, validates the external MCP server entries, calls ConnectionProfiles.MigrateLegacy when
 * the JSON has no selected_environment property, and then applies the active connection profile.
 * Save runs the same validation before writing.
 */
namespace TorlaVo.KiCad.Core;

using System.Collections.Generic;
using System.Text.Json;

public sealed record Settings
{
    public string SelectedEnvironment { get; set; } = "prod";
    public string AddInUpdateChannel { get; set; } = "testing";
    public string DevelopmentWebUrl { get; set; } = "";
    public string DevelopmentApiUrl { get; set; } = "";
    public bool McpEnabled { get; set; } = false;
    public List<ExternalMcpServerConfig> ExternalMcpServers { get; set; } = new();
    public string WebUrl { get; set; } = "https://torlavo.com";
    public string ApiUrl { get; set; } = "https://api.torlavo.com";
    public string Workspace { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "TorlaVoKiCADProjects");
    public string KicadExecutable { get; set; } = "";
    public string ChecklistOrganizationLibraryDirectory { get; set; } = "";
    public bool RememberKey { get; set; } = false;

    public static string DirectoryPath
    {
        get
        {
            // A non-empty value replaces the default location, and GetFullPath resolves a relative
            // value against the current working directory.
            var overrideDirectory = Environment.GetEnvironmentVariable("TORLAVO_KICAD_CONFIG_HOME");
            if (!string.IsNullOrEmpty(overrideDirectory))
            {
                return Path.GetFullPath(overrideDirectory);
            }

            // On macOS this is ~/Library/Application Support, and on other systems it is the
            // ApplicationData folder.
            var home = OperatingSystem.IsMacOS()
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support")
                : Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return Path.Combine(home, "TorlaVoKiCADPlugin");
        }
    }

    public static Settings Load(string? directory = null, bool? debugConnectionEnvironmentsEnabled = null)
    {
        var path = Path.Combine(directory ?? DirectoryPath, "settings.json");
        try
        {
            var json = File.Exists(path) ? File.ReadAllText(path) : null;
            // A file holding the JSON literal null deserializes to null, so the next line throws
            // NullReferenceException, which the catch filter turns into PluginException.
            var settings = json is null ? new Settings() : JsonSerializer.Deserialize<Settings>(json, CloudTransport.Json)!;
            settings.WebUrl = ServerUrl.Normalize(settings.WebUrl, false);
            settings.ApiUrl = ServerUrl.Normalize(settings.ApiUrl, true);
            ExternalMcpConfiguration.ValidateAll(settings.ExternalMcpServers);
            // The raw JSON is checked because after deserializing, SelectedEnvironment already
            // holds its default "prod" whether or not the file set it.
            if (json is not null)
            {
                using var document = JsonDocument.Parse(json);
                if (!document.RootElement.TryGetProperty("selected_environment", out _))
                {
                    ConnectionProfiles.MigrateLegacy(settings);
                }
            }

            ConnectionProfiles.ApplyActive(settings, debugConnectionEnvironmentsEnabled);
            return settings;
        }
        catch (Exception exception) when (exception is JsonException or IOException or ArgumentException or NullReferenceException)
        {
            throw new PluginException("Cannot read settings.json. Correct or rename it and reopen the plugin.");
        }
    }

    public void Save(string? directory = null)
    {
        // Validation happens before the write, matching the check Load applies after reading.
        ExternalMcpConfiguration.ValidateAll(this.ExternalMcpServers);
        Files.WriteJson(Path.Combine(directory ?? DirectoryPath, "settings.json"), this);
    }
}
