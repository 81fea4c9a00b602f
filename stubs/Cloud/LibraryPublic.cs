// The library stand-in's public source assets (Library.cs): symbols and footprints searched by
// name in KiCad's own libraries as Debian's kicad-symbols and kicad-footprints install them
// (<kicad-library>, default /usr/share/kicad), a few libraries of each; a symbol downloads as a
// symbol library holding that one symbol, a footprint as its .kicad_mod file.
using System.Text;
using System.Text.RegularExpressions;

namespace TorlaVo.CloudStub;

public static partial class Library
{
    private static readonly string[] SymbolLibraries = ["Timer", "Amplifier_Operational", "Device"];
    private static readonly string[] FootprintLibraries = ["Package_DIP", "Resistor_SMD", "Capacitor_SMD"];
    private const string Licence = "CC-BY-SA-4.0", LicenceUrl = "https://creativecommons.org/licenses/by-sa/4.0/", Attribution = "KiCad Libraries Team (kicad-symbols, kicad-footprints 6.0)";

    private sealed record PublicItem(string Handle, string Name, string LibraryName, string Kind, string Path, int Count, long SizeBytes);

    private static void MapPublicSources(WebApplication app)
    {
        app.MapGet("/v1/library/search", (string? q, int? limit, HttpContext context, CloudData data, IConfiguration configuration) =>
        {
            if (Account.Guard(context, data) is { } denied) return denied;
            var text = q?.Trim() ?? "";
            if (text.Length == 0) return Results.Json(Array.Empty<object>());
            return Results.Json(PublicItems(configuration).Where(i => i.Name.Contains(text, StringComparison.OrdinalIgnoreCase))
                .Take(Math.Clamp(limit ?? 100, 1, 100)).Select(i => new
                {
                    handle = i.Handle, name = i.Name, library_name = i.LibraryName, kind = i.Kind, source_id = "kicad-" + i.Kind + "s", release = "6.0",
                    pin_count = i.Kind == "symbol" ? i.Count : (int?)null, pad_count = i.Kind == "footprint" ? i.Count : (int?)null, size_bytes = i.SizeBytes
                }));
        });

        app.MapGet("/v1/library/items/{handle}/download", (string handle, HttpContext context, CloudData data, IConfiguration configuration) =>
        {
            if (Account.Guard(context, data) is { } denied) return denied;
            if (PublicItems(configuration).FirstOrDefault(i => i.Handle == handle) is not { } item) return Account.Error(404, "not_found", "No such library item.");
            return Results.Json(new
            {
                content = Convert.ToBase64String(Content(item)), attribution = Attribution, license = Licence, license_url = LicenceUrl, share_alike = true
            });
        });
    }

    private static byte[] Content(PublicItem item) => item.Kind == "symbol"
        ? Encoding.UTF8.GetBytes(SymbolLibrary(item.Path, item.Name) ?? "")
        : File.ReadAllBytes(item.Path);

    /// <summary>
    /// The symbol library text holding only the named top-level symbol of a KiCad 6 symbol library.
    /// </summary>
    public static string? SymbolLibrary(string path, string name)
    {
        var text = File.ReadAllText(path);
        var start = text.IndexOf($"\n  (symbol \"{name}\"", StringComparison.Ordinal);
        if (start < 0) return null;
        var depth = 0;
        for (var i = start + 1; i < text.Length; i++)
        {
            if (text[i] == '"') { for (i++; i < text.Length && text[i] != '"'; i++) if (text[i] == '\\') i++; continue; }
            if (text[i] == '(') depth++;
            else if (text[i] == ')' && --depth == 0)
                return text[..text.IndexOf('\n')] + "\n" + text[(start + 1)..(i + 1)] + "\n)\n";
        }
        return null;
    }

    private static List<PublicItem> PublicItems(IConfiguration configuration)
    {
        var root = configuration["kicad-library"] ?? "/usr/share/kicad";
        var items = new List<PublicItem>();
        foreach (var library in SymbolLibraries)
        {
            var path = Path.Combine(root, "symbols", library + ".kicad_sym");
            if (!File.Exists(path)) continue;
            var text = File.ReadAllText(path);
            var names = Regex.Matches(text, "^  \\(symbol \"([^\"]+)\"", RegexOptions.Multiline);
            for (var n = 0; n < names.Count; n++)
            {
                var body = text[names[n].Index..(n + 1 < names.Count ? names[n + 1].Index : text.Length)];
                var name = names[n].Groups[1].Value;
                items.Add(new PublicItem($"sym-{library}-{Sha256(name)[..16]}", name, library, "symbol", path,
                    Regex.Matches(body, "\\(pin ").Count, Encoding.UTF8.GetByteCount(body)));
            }
        }
        foreach (var library in FootprintLibraries)
        {
            var folder = Path.Combine(root, "footprints", library + ".pretty");
            if (!Directory.Exists(folder)) continue;
            foreach (var path in Directory.GetFiles(folder, "*.kicad_mod").Order(StringComparer.Ordinal))
            {
                var name = Path.GetFileNameWithoutExtension(path);
                items.Add(new PublicItem($"fp-{library}-{Sha256(name)[..16]}", name, library, "footprint", path,
                    Regex.Matches(File.ReadAllText(path), "\\(pad ").Count, new FileInfo(path).Length));
            }
        }
        return items;
    }
}
