using TorlaVo.Core.Library;

namespace TorlaVo.Core.Power.Materialization;

/// <summary>
/// Resolves a regulator's symbol from the scanned libraries: the symbol named after the part
/// number (case-insensitive), else the first whose name contains it, with the footprint its
/// "Footprint" property names. Null when no library holds one.
/// </summary>
public sealed class LibrarySymbolResolver(LibraryService library) : IRegulatorSymbolSource
{
    public async Task<ResolvedSymbol> ResolveAsync(SymbolRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();
        var hits = await library.SearchSymbolsAsync(request.Mpn, 50).ConfigureAwait(false);
        var hit = hits.FirstOrDefault(h => h.Name.Equals(request.Mpn, StringComparison.OrdinalIgnoreCase))
            ?? hits.FirstOrDefault(h => h.Name.Contains(request.Mpn, StringComparison.OrdinalIgnoreCase));
        var symbol = hit is null ? null : await library.GetSymbolAsync(hit.LibraryName, hit.Name).ConfigureAwait(false);
        if (hit is null || symbol is null)
        {
            return null!;
        }

        string footprint = symbol.Properties.FirstOrDefault(p => p.Name == "Footprint")?.Value ?? string.Empty;
        return new ResolvedSymbol(symbol, $"{hit.LibraryName}:{hit.Name}", footprint, SymbolOrigin.Library);
    }
}
