using System.Text.RegularExpressions;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.Core.Library;

/// <summary>
/// The symbol and footprint libraries a KiCad project can use, read from its sym-lib-table and
/// fp-lib-table (and KiCad's global tables): listing, symbol search, and loading one symbol or
/// footprint. Paths in the tables may use ${VARIABLE}s; ${KIPRJMOD} is the project folder.
/// </summary>
public sealed partial class LibraryService
{
    string? _projectDirectory;
    string? _globalTableDirectory;
    readonly Dictionary<string, SymbolLibrary> _symbolCache = new(StringComparer.Ordinal);

    /// <summary>The libraries found by the last scan, project tables first.</summary>
    public List<LibraryEntry> Libraries { get; } = [];

    /// <summary>
    /// Sets the project folder (a .kicad_pro path is taken as its folder) and the folder of
    /// KiCad's global library tables (null: the newest KiCad configuration folder of the user).
    /// </summary>
    public void Configure(string? projectPath, string? globalTableDirectory = null)
    {
        _projectDirectory = projectPath is not null && File.Exists(projectPath) ? Path.GetDirectoryName(projectPath) : projectPath;
        _globalTableDirectory = globalTableDirectory ?? DefaultGlobalTableDirectory();
        _symbolCache.Clear();
    }

    /// <summary>Reads the library tables again; a library named in the project table hides a global one of that name.</summary>
    public Task ScanLibrariesAsync() => Task.Run(() =>
    {
        var found = new List<LibraryEntry>();
        foreach (var (type, file) in new[] { (LibraryType.Symbol, "sym-lib-table"), (LibraryType.Footprint, "fp-lib-table") })
        {
            foreach (var dir in new[] { _projectDirectory, _globalTableDirectory })
            {
                if (dir is null || !File.Exists(Path.Combine(dir, file))) continue;
                foreach (var entry in ReadTable(Path.Combine(dir, file), type))
                    if (!found.Any(e => e.Type == type && e.Name == entry.Name)) found.Add(entry);
            }
        }
        lock (Libraries)
        {
            Libraries.Clear();
            Libraries.AddRange(found);
        }
        _symbolCache.Clear();
    });

    /// <summary>Whether a footprint library can be used: listed, enabled, and its folder present.</summary>
    public FootprintLibraryStatus InspectFootprintLibrary(string nickname)
    {
        var entry = Libraries.FirstOrDefault(l => l.Type == LibraryType.Footprint && l.Name == nickname);
        if (entry is null) return FootprintLibraryStatus.NotListed;
        if (entry.IsDisabled) return FootprintLibraryStatus.Disabled;
        return Directory.Exists(entry.ResolvedPath) ? FootprintLibraryStatus.Available : FootprintLibraryStatus.Missing;
    }

    /// <summary>Symbols whose name or description contains <paramref name="query"/> (case-insensitive), up to <paramref name="maxResults"/>.</summary>
    public async Task<IReadOnlyList<LibraryItemSummary>> SearchSymbolsAsync(string query, int maxResults)
    {
        var results = new List<LibraryItemSummary>();
        foreach (var entry in Libraries.Where(l => l.Type == LibraryType.Symbol && !l.IsDisabled).ToList())
        {
            var library = await LoadSymbolLibraryAsync(entry).ConfigureAwait(false);
            if (library is null) continue;
            foreach (var symbol in library.Symbols)
            {
                var description = symbol.Properties.FirstOrDefault(p => p.Name == "Description")?.Value ?? "";
                if (!symbol.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                    && !description.Contains(query, StringComparison.OrdinalIgnoreCase)) continue;
                results.Add(new LibraryItemSummary(entry.Name, symbol.Name, LibraryType.Symbol, description));
                if (results.Count >= maxResults) return results;
            }
        }
        return results;
    }

    /// <summary>A symbol definition, named "Library:Symbol" as a schematic embeds it; null when not found.</summary>
    public async Task<LibSymbol?> GetSymbolAsync(string libraryName, string symbolName)
    {
        var entry = Libraries.FirstOrDefault(l => l.Type == LibraryType.Symbol && l.Name == libraryName && !l.IsDisabled);
        if (entry is null) return null;
        var library = await LoadSymbolLibraryAsync(entry).ConfigureAwait(false);
        var symbol = library?.Symbols.FirstOrDefault(s => s.Name == symbolName);
        if (symbol is null) return null;
        var copy = KicadSchParser.ParseLibSymbolDefinition(KicadSchSerializer.SerializeLibSymbolDefinition(symbol));
        copy.Name = $"{libraryName}:{symbolName}";
        copy.SourceLibraryName = libraryName;
        return copy;
    }

    /// <summary>A footprint as its .kicad_mod file holds it; null when not found.</summary>
    public Task<Footprint?> GetFootprintAsync(string nickname, string footprintName) => Task.Run(() =>
    {
        var entry = Libraries.FirstOrDefault(l => l.Type == LibraryType.Footprint && l.Name == nickname && !l.IsDisabled);
        var path = entry is null ? null : Path.Combine(entry.ResolvedPath, footprintName + ".kicad_mod");
        return path is not null && File.Exists(path) ? KicadModParser.Parse(File.ReadAllText(path)) : null;
    });

    /// <summary>
    /// A footprint ready to place on a board: fresh ids for it and its items, library id set.
    /// </summary>
    public async Task<Footprint?> GetFootprintForPlacementAsync(string nickname, string footprintName)
    {
        var footprint = await GetFootprintAsync(nickname, footprintName).ConfigureAwait(false);
        if (footprint is null) return null;
        footprint.LibraryId = $"{nickname}:{footprintName}";
        footprint.Id = Guid.NewGuid();
        foreach (var pad in footprint.Pads) pad.Id = Guid.NewGuid();
        foreach (var item in footprint.Graphics) item.Id = Guid.NewGuid();
        foreach (var text in footprint.PropertyTexts) text.Id = Guid.NewGuid();
        // A legacy library footprint keeps its reference and value as fp_text items mirrored into
        // its property texts; on a board they are the properties alone, as KiCad places them.
        footprint.Graphics.RemoveAll(item => item is PcbText { FpTextKind: FpTextKind.Reference or FpTextKind.Value } text
            && footprint.PropertyTexts.Exists(property => property.FpTextKind == text.FpTextKind));
        return footprint;
    }

    async Task<SymbolLibrary?> LoadSymbolLibraryAsync(LibraryEntry entry)
    {
        lock (_symbolCache)
            if (_symbolCache.TryGetValue(entry.Name, out var cached)) return cached;
        if (!File.Exists(entry.ResolvedPath)) return null;
        var library = KicadSymLibParser.Parse(await File.ReadAllTextAsync(entry.ResolvedPath).ConfigureAwait(false));
        lock (_symbolCache) _symbolCache[entry.Name] = library;
        return library;
    }

    /// <summary>(sym_lib_table (lib (name "X") (type "KiCad") (uri "...") (options "") (descr "") [(disabled)]) ...).</summary>
    IEnumerable<LibraryEntry> ReadTable(string path, LibraryType type)
    {
        var root = SExprParser.Parse(File.ReadAllText(path));
        foreach (var lib in root.FindChildren("lib"))
        {
            var uri = lib.FindChild("uri")?.GetChildValue(1) ?? "";
            yield return new LibraryEntry(
                lib.FindChild("name")?.GetChildValue(1) ?? "",
                type,
                uri,
                ExpandVariables(uri),
                lib.FindChild("disabled") is not null,
                lib.FindChild("descr")?.GetChildValue(1) ?? "");
        }
    }

    string ExpandVariables(string uri) => VariablePattern().Replace(uri, m =>
    {
        var name = m.Groups[1].Value;
        if (name == "KIPRJMOD") return _projectDirectory ?? "";
        return Environment.GetEnvironmentVariable(name) ?? m.Value;
    });

    /// <summary>The newest ~/.config/kicad/&lt;version&gt; folder (the user's KiCad settings on Linux), if any.</summary>
    static string? DefaultGlobalTableDirectory()
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "kicad");
        if (!Directory.Exists(root)) return null;
        return Directory.GetDirectories(root)
            .Where(d => Version.TryParse(Path.GetFileName(d), out _))
            .OrderByDescending(d => Version.Parse(Path.GetFileName(d)))
            .FirstOrDefault();
    }

    [GeneratedRegex(@"\$\{([A-Za-z0-9_]+)\}")]
    private static partial Regex VariablePattern();
}

/// <summary>A row of a library table: nickname, kind, path as written and as resolved.</summary>
public sealed record LibraryEntry(string Name, LibraryType Type, string Uri, string ResolvedPath, bool IsDisabled, string Description);

/// <summary>One search hit: library nickname, item name and kind.</summary>
public sealed record LibraryItemSummary(string LibraryName, string Name, LibraryType Type, string Description);

/// <summary>Symbol (.kicad_sym file) or footprint (.pretty folder) library.</summary>
public enum LibraryType
{
    Symbol,
    Footprint
}

/// <summary>Whether a footprint library can be used.</summary>
public enum FootprintLibraryStatus
{
    Available,
    NotListed,
    Disabled,
    Missing
}
