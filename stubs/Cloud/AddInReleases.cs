// Stand-in for the TorlaVo website's add-in release routes (web_url, no key): the active release of
// a platform and channel and its package, read from the release folder (--releases, default
// <data>/releases) laid out as <version>/release.json ({"channel","minimumKiCadVersion",
// "releaseNotes"}) beside <version>/<platform>.zip. Size and SHA-256 are those of the zip, unless a
// <platform>.zip.sha256 beside it declares another hash (a release published with a wrong hash).
using System.Security.Cryptography;
using System.Text.Json;

namespace TorlaVo.CloudStub;

public static class AddInReleases
{
    public static void Map(WebApplication app)
    {
        // The newest version published for the platform on that channel; 404 when there is none.
        app.MapGet("/api/add-in/releases/active", (string? platform, string? channel, CloudData data) =>
        {
            if (string.IsNullOrEmpty(platform) || string.IsNullOrEmpty(channel)) return Account.Error(400, "invalid_request", "platform and channel are required.");
            var active = Published(data)
                .Where(r => r.Channel == channel && File.Exists(Package(data, r.Version, platform)))
                .MaxBy(r => Version.Parse(r.Version));
            if (active is null) return Account.Error(404, "release_not_found", "No release is published for this platform and channel.");
            var package = Package(data, active.Version, platform);
            var declared = package + ".sha256";
            using var stream = File.OpenRead(package);
            var sha256 = File.Exists(declared) ? File.ReadAllText(declared).Trim().ToLowerInvariant() : Convert.ToHexStringLower(SHA256.HashData(stream));
            return Results.Json(new
            {
                version = active.Version, channel, platform, minimumKiCadVersion = active.MinimumKiCadVersion,
                sizeBytes = stream.Length, sha256, releaseNotes = active.ReleaseNotes
            });
        });

        app.MapGet("/api/add-in/releases/{version}/{platform}/package", (string version, string platform, CloudData data) =>
            Published(data).Any(r => r.Version == version) && File.Exists(Package(data, version, platform))
                ? Results.File(Package(data, version, platform), "application/zip", $"TorlaVoKiCADPlugin-{version}-{platform}.zip")
                : Account.Error(404, "release_not_found", "No such package."));
    }

    private sealed record Release(string Version, string Channel, string MinimumKiCadVersion, string ReleaseNotes);

    /// <summary>
    /// Every version folder with a readable release.json and a plain d.d.d name.
    /// </summary>
    private static IEnumerable<Release> Published(CloudData data)
    {
        if (!Directory.Exists(data.Releases)) yield break;
        foreach (var folder in Directory.GetDirectories(data.Releases))
        {
            var version = Path.GetFileName(folder);
            var path = Path.Combine(folder, "release.json");
            if (!File.Exists(path) || !Version.TryParse(version, out _) || !version.All(c => char.IsAsciiDigit(c) || c == '.')) continue;
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            var root = document.RootElement;
            yield return new Release(version, Text(root, "channel") ?? "stable", Text(root, "minimumKiCadVersion") ?? "8.0.0", Text(root, "releaseNotes") ?? "");
        }
    }

    private static string Package(CloudData data, string version, string platform) =>
        Path.Combine(data.Releases, Path.GetFileName(version), Path.GetFileName(platform) + ".zip");

    private static string? Text(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
