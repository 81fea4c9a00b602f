using TorlaVo.Core.Library;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir.Blocks.Declarative;

/// <summary>
/// Resolves a block part's symbol through a scanned <see cref="LibraryService"/>: a query in
/// <c>Library:Symbol</c> form is loaded by that id; free text takes the library symbol whose name
/// equals it, else the first whose name or description contains it; when the query finds nothing
/// the fallback id is loaded. Nothing found at all is an error the caller reports.
/// </summary>
public sealed class LibraryBlockSymbolLookup(LibraryService library) : IBlockSymbolLookup
{
    private const int SearchLimit = 25;

    public async Task<LibSymbol> ResolveAsync(string symbolQuery, string fallbackSymbolLibId, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(library);
        ct.ThrowIfCancellationRequested();
        if (!string.IsNullOrWhiteSpace(symbolQuery))
        {
            if (await TryLoadAsync(symbolQuery).ConfigureAwait(false) is { } byId)
                return byId;
            if (!symbolQuery.Contains(':', StringComparison.Ordinal))
            {
                var hits = await library.SearchSymbolsAsync(symbolQuery.Trim(), SearchLimit).ConfigureAwait(false);
                var hit = hits.FirstOrDefault(h => string.Equals(h.Name, symbolQuery.Trim(), StringComparison.OrdinalIgnoreCase))
                    ?? hits.FirstOrDefault();
                if (hit is not null && await library.GetSymbolAsync(hit.LibraryName, hit.Name).ConfigureAwait(false) is { } found)
                    return found;
            }
        }

        ct.ThrowIfCancellationRequested();
        return await TryLoadAsync(fallbackSymbolLibId).ConfigureAwait(false)
            ?? throw new InvalidOperationException(
                $"Neither '{symbolQuery}' nor the fallback '{fallbackSymbolLibId}' resolves to a library symbol.");
    }

    private Task<LibSymbol?> TryLoadAsync(string libId) =>
        libId.Split(':') is [{ Length: > 0 } lib, { Length: > 0 } name]
            ? library.GetSymbolAsync(lib, name)
            : Task.FromResult<LibSymbol?>(null);
}
