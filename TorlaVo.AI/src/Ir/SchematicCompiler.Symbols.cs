using TorlaVo.Core.Library;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir;

/// <summary>
/// Loading the library symbols a design names from the project's symbol libraries, flattened
/// (a derived symbol carries its parent's drawing) and embedded in the sheet being built.
/// </summary>
internal static partial class SchematicCompiler
{
    /// <summary>
    /// Loads each part's symbol in part order, then every other required symbol, embeds each in
    /// <paramref name="schematic"/>'s library symbols and returns the same definitions keyed by
    /// library id. A symbol no library holds is left out with a warning.
    /// </summary>
    internal static Task<Dictionary<string, LibSymbol>> LoadSymbolsAsync(
        BoardDesign design, LibraryService library, Schematic schematic, List<string> warnings)
        => LoadSymbolsWithCancellationAsync(design, library, schematic, warnings, CancellationToken.None);

    /// <summary>The production <see cref="SchematicPreparationSymbolLoader"/>.</summary>
    internal static async Task<Dictionary<string, LibSymbol>> LoadSymbolsWithCancellationAsync(
        BoardDesign design,
        LibraryService library,
        Schematic schematic,
        List<string> warnings,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(design);
        ArgumentNullException.ThrowIfNull(library);
        ArgumentNullException.ThrowIfNull(schematic);
        ArgumentNullException.ThrowIfNull(warnings);
        var loaded = new Dictionary<string, LibSymbol>(StringComparer.Ordinal);
        var requested = design.Parts.Select(part => part.SymbolLibId)
            .Concat(design.RequiredSymbolLibIds)
            .Distinct(StringComparer.Ordinal);
        foreach (var libId in requested)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var colon = libId.IndexOf(':');
            if (colon <= 0 || colon == libId.Length - 1)
            {
                warnings.Add($"Symbol '{libId}' is not a 'Library:Symbol' id; it was not loaded.");
                continue;
            }
            var symbol = await LoadFlattenedSymbolAsync(library, libId[..colon], libId[(colon + 1)..], warnings)
                .ConfigureAwait(false);
            if (symbol is null)
                continue;
            schematic.LibSymbols[libId] = symbol;
            loaded[libId] = symbol;
        }
        return loaded;
    }

    /// <summary>
    /// One symbol named "nick:name" with its parent's units copied in when it extends another
    /// symbol of the same library; null, with a warning, when no library holds it.
    /// </summary>
    internal static async Task<LibSymbol?> LoadFlattenedSymbolAsync(
        LibraryService library, string nick, string symName, List<string> warnings)
    {
        ArgumentNullException.ThrowIfNull(library);
        ArgumentNullException.ThrowIfNull(warnings);
        var symbol = await library.GetSymbolAsync(nick, symName).ConfigureAwait(false);
        if (symbol is null)
        {
            warnings.Add($"Symbol '{nick}:{symName}' was not found in the project's symbol libraries.");
            return null;
        }

        var seen = new HashSet<string>(StringComparer.Ordinal) { symName };
        while (symbol.Extends is { } parentName)
        {
            if (!seen.Add(parentName))
            {
                warnings.Add($"Symbol '{nick}:{symName}' extends itself through '{parentName}'.");
                return null;
            }
            var parent = await library.GetSymbolAsync(nick, parentName).ConfigureAwait(false);
            if (parent is null)
            {
                warnings.Add($"Symbol '{nick}:{symName}' extends '{parentName}', which library '{nick}' does not hold.");
                return null;
            }
            symbol.SubSymbols.Clear();
            foreach (var sub in parent.SubSymbols)
            {
                if (sub.Name.StartsWith(parentName + "_", StringComparison.Ordinal))
                    sub.Name = symName + sub.Name[parentName.Length..];
                symbol.SubSymbols.Add(sub);
            }
            // The child's own fields win; the parent's other fields are inherited.
            foreach (var field in parent.Properties)
            {
                if (!symbol.Properties.Any(own => own.Name == field.Name))
                    symbol.Properties.Add(field);
            }
            symbol.IsPower |= parent.IsPower;
            symbol.Extends = parent.Extends;
        }
        return symbol;
    }
}
