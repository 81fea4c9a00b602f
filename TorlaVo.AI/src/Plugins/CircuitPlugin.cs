using TorlaVo.AI.Ir;
using TorlaVo.Core.Library;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Plugins;

/// <summary>The circuit tools' access to the project's symbol libraries.</summary>
public static class CircuitPlugin
{
    /// <summary>
    /// A loader of "Library:Symbol" ids over the library the provider hands out at each call,
    /// giving a derived symbol with its parent's units; null when the id is malformed or no
    /// library holds the symbol.
    /// </summary>
    public static Func<string, CancellationToken, Task<LibSymbol?>> LibraryLoader(Func<LibraryService> library)
    {
        ArgumentNullException.ThrowIfNull(library);
        return async (libId, ct) =>
        {
            ct.ThrowIfCancellationRequested();
            int colon = libId.IndexOf(':', StringComparison.Ordinal);
            if (colon <= 0 || colon == libId.Length - 1)
                return null;
            return await SchematicCompiler.LoadFlattenedSymbolAsync(
                library(), libId[..colon], libId[(colon + 1)..], new List<string>()).ConfigureAwait(false);
        };
    }
}
