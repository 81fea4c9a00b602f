using System.Text;

namespace TorlaVo.AI.Services.Workflow;

/// <summary>A symbol a design needs: its KiCad library nickname and symbol name.</summary>
public sealed record RequiredSymbol(string Library, string Name);

/// <summary>A footprint library a design needs, by its KiCad nickname.</summary>
public sealed record RequiredFootprint(string Nickname);

/// <summary>What a harvest found (<c>Library:Name</c> for symbols, nicknames for footprint libraries) and what it could not.</summary>
public sealed record BoardAssetLibraryResult(
    IReadOnlyList<string> ResolvedSymbols,
    IReadOnlyList<string> UnresolvedSymbols,
    IReadOnlyList<string> ResolvedFootprints,
    IReadOnlyList<string> UnresolvedFootprints);

/// <summary>
/// Gives a generated project the KiCad libraries its design names: each symbol library that
/// holds a required symbol is copied into the project and listed in its <c>sym-lib-table</c>
/// (<c>${KIPRJMOD}</c>), each required footprint library is listed in its <c>fp-lib-table</c> at
/// the installed KiCad footprint folder. The installed libraries are found through KiCad's
/// <c>KICAD*_SYMBOL_DIR</c>/<c>KICAD*_FOOTPRINT_DIR</c> variables, else the system share folders
/// (Debian's kicad-symbols and kicad-footprints). Entries the project tables already hold are kept.
/// </summary>
public static class BoardAssetLibraryBuilder
{
    private static readonly string[] s_shareRoots = ["/usr/share/kicad", "/usr/local/share/kicad"];

    public static string? LocateSymbolRoot() => Locate("_SYMBOL_DIR", "symbols");

    public static string? LocateFootprintRoot() => Locate("_FOOTPRINT_DIR", "footprints");

    public static async Task<BoardAssetLibraryResult> BuildProjectLibrariesAsync(
        string projectDir,
        IReadOnlyList<RequiredSymbol> symbols,
        IReadOnlyList<RequiredFootprint> footprints)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectDir);
        ArgumentNullException.ThrowIfNull(symbols);
        ArgumentNullException.ThrowIfNull(footprints);
        Directory.CreateDirectory(projectDir);
        var resolvedSymbols = new List<string>();
        var unresolvedSymbols = new List<string>();
        var symbolLibraries = new List<string>();
        string? symbolRoot = LocateSymbolRoot();
        foreach (var library in symbols.GroupBy(s => s.Library, StringComparer.Ordinal))
        {
            string? source = symbolRoot is null ? null : Path.Combine(symbolRoot, library.Key + ".kicad_sym");
            string? text = source is not null && File.Exists(source) ? await File.ReadAllTextAsync(source).ConfigureAwait(false) : null;
            foreach (var symbol in library.DistinctBy(s => s.Name))
            {
                bool found = text is not null && text.Contains($"(symbol \"{symbol.Name}\"", StringComparison.Ordinal);
                (found ? resolvedSymbols : unresolvedSymbols).Add($"{symbol.Library}:{symbol.Name}");
            }

            if (text is not null && library.Any(s => resolvedSymbols.Contains($"{s.Library}:{s.Name}")))
            {
                await File.WriteAllTextAsync(Path.Combine(projectDir, library.Key + ".kicad_sym"), text).ConfigureAwait(false);
                symbolLibraries.Add(library.Key);
            }
        }

        var resolvedFootprints = new List<string>();
        var unresolvedFootprints = new List<string>();
        var footprintLibraries = new List<(string Name, string Path)>();
        string? footprintRoot = LocateFootprintRoot();
        foreach (string nickname in footprints.Select(f => f.Nickname).Distinct(StringComparer.Ordinal))
        {
            string? folder = footprintRoot is null ? null : Path.Combine(footprintRoot, nickname + ".pretty");
            if (folder is not null && Directory.Exists(folder))
            {
                resolvedFootprints.Add(nickname);
                footprintLibraries.Add((nickname, folder));
            }
            else
            {
                unresolvedFootprints.Add(nickname);
            }
        }

        await WriteTableAsync(Path.Combine(projectDir, "sym-lib-table"), "sym_lib_table",
            symbolLibraries.Select(name => (name, $"${{KIPRJMOD}}/{name}.kicad_sym"))).ConfigureAwait(false);
        await WriteTableAsync(Path.Combine(projectDir, "fp-lib-table"), "fp_lib_table", footprintLibraries).ConfigureAwait(false);
        return new BoardAssetLibraryResult(resolvedSymbols, unresolvedSymbols, resolvedFootprints, unresolvedFootprints);
    }

    private static string? Locate(string variableSuffix, string shareFolder)
    {
        var fromEnvironment = Environment.GetEnvironmentVariables().Keys.OfType<string>()
            .Where(name => name.StartsWith("KICAD", StringComparison.Ordinal) && name.EndsWith(variableSuffix, StringComparison.Ordinal))
            .OrderByDescending(name => name, StringComparer.Ordinal)
            .Select(Environment.GetEnvironmentVariable);
        return fromEnvironment.Concat(s_shareRoots.Select(root => Path.Combine(root, shareFolder)))
            .FirstOrDefault(path => !string.IsNullOrWhiteSpace(path) && Directory.Exists(path));
    }

    private static async Task WriteTableAsync(string path, string tableName, IEnumerable<(string Name, string Uri)> libraries)
    {
        var lines = File.Exists(path)
            ? (await File.ReadAllLinesAsync(path).ConfigureAwait(false)).Where(line => line.TrimStart().StartsWith("(lib ", StringComparison.Ordinal)).ToList()
            : [];
        foreach (var (name, uri) in libraries)
        {
            if (!lines.Any(line => line.Contains($"(name \"{name}\")", StringComparison.Ordinal)))
            {
                lines.Add($"  (lib (name \"{name}\")(type \"KiCad\")(uri \"{uri}\")(options \"\")(descr \"\"))");
            }
        }

        var text = new StringBuilder($"({tableName}\n  (version 7)\n");
        foreach (var line in lines)
        {
            text.Append(line).Append('\n');
        }

        await File.WriteAllTextAsync(path, text.Append(")\n").ToString()).ConfigureAwait(false);
    }
}
