namespace TorlaVo.KiCad.Core;

/// <summary>
/// The cloud environments a connection can target: production always, and the development
/// environment (development_web_url / development_api_url in settings.json) only when debug
/// environments are enabled. The active profile's addresses are copied into WebUrl and ApiUrl.
/// </summary>
public static class ConnectionProfiles
{
    public const string ProductionId = "prod";
    public const string DevelopmentId = "dev";

    private static readonly Settings Defaults = new();

    private static readonly ConnectionProfile Production = new(ProductionId, "TorlaVo", Defaults.WebUrl, Defaults.ApiUrl);

    /// <summary>
    /// The selectable profiles; only Id and DisplayName are meaningful here, GetActive gives the
    /// addresses in force.
    /// </summary>
    public static IReadOnlyList<ConnectionProfile> Available { get; } =
        [Production, new(DevelopmentId, "Development", "", "")];

    /// <summary>
    /// TORLAVO_KICAD_DEBUG_ENVIRONMENTS=1 offers the development environment.
    /// </summary>
    public static bool DebugEnvironmentsEnabled =>
        Environment.GetEnvironmentVariable("TORLAVO_KICAD_DEBUG_ENVIRONMENTS") == "1";

    /// <summary>
    /// The development profile needs debug environments and both development addresses (the web
    /// address https, as Settings.Load requires of web_url; the API may be plain http on this
    /// computer); anything else is production, with the stored addresses while production was
    /// selected and the defaults after leaving another environment.
    /// </summary>
    public static ConnectionProfile GetActive(Settings settings, bool? debugEnvironmentsEnabled = null)
    {
        if (settings.SelectedEnvironment == DevelopmentId && (debugEnvironmentsEnabled ?? DebugEnvironmentsEnabled)
            && settings.DevelopmentWebUrl.Length > 0 && settings.DevelopmentApiUrl.Length > 0)
            return new(DevelopmentId, "Development",
                ServerUrl.Normalize(settings.DevelopmentWebUrl, false), ServerUrl.Normalize(settings.DevelopmentApiUrl, true));
        return settings.SelectedEnvironment == ProductionId ? Production with { WebUrl = settings.WebUrl, ApiUrl = settings.ApiUrl } : Production;
    }

    public static void ApplyActive(Settings settings, bool? debugEnvironmentsEnabled = null)
    {
        var profile = GetActive(settings, debugEnvironmentsEnabled);
        settings.SelectedEnvironment = profile.Id;
        settings.WebUrl = profile.WebUrl;
        settings.ApiUrl = profile.ApiUrl;
    }

    /// <summary>
    /// Switches to the profile id; production returns to the default addresses. The development
    /// profile must be available and configured.
    /// </summary>
    public static void Select(Settings settings, string id, bool? debugEnvironmentsEnabled = null)
    {
        if (id == ProductionId)
        {
            settings.SelectedEnvironment = ProductionId;
            settings.WebUrl = Production.WebUrl;
            settings.ApiUrl = Production.ApiUrl;
            return;
        }
        if (id != DevelopmentId || !(debugEnvironmentsEnabled ?? DebugEnvironmentsEnabled))
            throw new PluginException("This environment is not available.");
        if (settings.DevelopmentWebUrl.Length == 0 || settings.DevelopmentApiUrl.Length == 0)
            throw new PluginException("Set development_web_url and development_api_url in settings.json first.");
        settings.SelectedEnvironment = DevelopmentId;
        ApplyActive(settings, debugEnvironmentsEnabled);
    }

    /// <summary>
    /// Files from before environments existed kept a development server in web_url/api_url; a
    /// loopback address there moves to the development addresses.
    /// </summary>
    public static void MigrateLegacy(Settings settings)
    {
        if (!IsLoopback(settings.ApiUrl) && !IsLoopback(settings.WebUrl)) return;
        settings.DevelopmentWebUrl = settings.WebUrl;
        settings.DevelopmentApiUrl = settings.ApiUrl;
        settings.SelectedEnvironment = DevelopmentId;

        static bool IsLoopback(string url) => Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.IsLoopback;
    }
}
