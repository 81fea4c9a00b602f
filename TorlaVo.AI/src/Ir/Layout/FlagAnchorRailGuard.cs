using TorlaVo.Core.Erc;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir.Layout;

/// <summary>
/// Checks that a flag symbol sits ON the net it declares.
///
/// The check reads the compiled net graph of the sheet: the net holding one of the flag's
/// pins must carry the declared name. A disagreement is returned as a finding to the caller.
/// </summary>
internal static class FlagAnchorRailGuard
{
    /// <summary>
    /// null when the flag's pin lies ON <paramref name="declaredNet"/>; a finding when it
    /// does not - the flag is on no net, or on a net of a different name.
    /// </summary>
    internal static FlagAnchorRailFinding? Check(Schematic sheet, SchSymbol flag,
        string declaredNet)
    {
        ArgumentNullException.ThrowIfNull(sheet);
        ArgumentNullException.ThrowIfNull(flag);
        ArgumentNullException.ThrowIfNull(declaredNet);

        // The net graph is rebuilt on every call, so checking many flags on one sheet rebuilds it
        // each time.
        SchematicNetGraph graph = SchematicNetGraph.Build(sheet);
        // Only the first net that holds any of the flag's pins is read, matched by symbol
        // identity. A flag with pins on several nets is judged by that one net alone.
        string? actual = graph.Nets.Values
            .FirstOrDefault(n => n.Pins.Any(p => ReferenceEquals(p.Symbol, flag)))
            ?.Name;
        // An unnamed or missing net gives a finding with actual set to null.
        return actual is not null && SingletonNetLabelGuard.NamesMatch(actual, declaredNet)
            ? null
            : new FlagAnchorRailFinding(declaredNet, flag.Reference, actual);
    }
}
