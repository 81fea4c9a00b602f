using System.Text;

namespace TorlaVo.KiCad.Core;

/// <summary>
/// Public symbol and footprint library over the cloud API: searching by name, downloading one
/// component with its attribution and licence, and keeping the original download on disk.
/// </summary>
public sealed class LibraryClient(CloudTransport transport)
{
    /// <summary>Most results one search returns.</summary>
    public const int SearchLimit = 100;

    /// <summary>Components whose name matches <paramref name="query"/>, at most <see cref="SearchLimit"/>.</summary>
    public async Task<List<LibraryComponent>> SearchAsync(string query, CancellationToken cancellationToken = default) =>
        await transport.SendAsync<List<LibraryComponent>?>(HttpMethod.Get,
            $"/v1/library/search?q={Uri.EscapeDataString(query.Trim())}&limit={SearchLimit}",
            cancellationToken: cancellationToken).ConfigureAwait(false) ?? [];

    /// <summary>
    /// Downloads the component's library file. The reply is bounded by the declared size (content
    /// travels as base64) and must carry content.
    /// </summary>
    public async Task<LibraryFile> DownloadAsync(LibraryComponent component, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(component);
        var file = await transport.SendAsync<LibraryFile?>(HttpMethod.Get,
            $"/v1/library/items/{Uri.EscapeDataString(component.Handle)}/download", cancellationToken: cancellationToken,
            options: new CloudRequestOptions { MaximumResponseBytes = (int)Math.Min(int.MaxValue, component.SizeBytes * 2 + 65536) }).ConfigureAwait(false);
        return file is { Content.Length: > 0 } ? file : throw new PluginException("The library returned no content for this component.");
    }

    /// <summary>
    /// Saves the downloaded file unchanged, with a text file holding its attribution and licence
    /// verbatim, under the settings directory, one folder per server, library and component.
    /// Returns that folder.
    /// </summary>
    public static string SaveSource(string settingsDirectory, string endpoint, LibraryComponent component, LibraryFile file)
    {
        var directory = Path.Combine(settingsDirectory, "library-sources", Safe(new Uri(endpoint).Host), Safe(component.LibraryName), Safe(component.Name));
        Directory.CreateDirectory(directory);
        var extension = component.Kind.Equals("symbol", StringComparison.OrdinalIgnoreCase) ? ".kicad_sym" : ".kicad_mod";
        File.WriteAllBytes(Path.Combine(directory, Safe(component.Name) + extension), file.Content);
        var notice = new StringBuilder()
            .AppendLine($"{component.LibraryName}:{component.Name} ({component.Kind}, source {component.SourceId}, release {component.Release})")
            .AppendLine($"Downloaded from {endpoint}")
            .AppendLine($"Attribution: {file.Attribution}")
            .AppendLine($"Licence: {file.License}")
            .AppendLine($"Licence text: {file.LicenseUrl}");
        if (file.ShareAlike) notice.AppendLine("Share-alike: derivatives must keep these licence terms.");
        File.WriteAllText(Path.Combine(directory, "ATTRIBUTION.txt"), notice.ToString());
        return directory;
    }

    private static string Safe(string name)
    {
        var safe = string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)).Trim().TrimStart('.');
        return safe.Length == 0 ? "_" : safe;
    }
}
