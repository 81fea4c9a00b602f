/*
 * Removes generated PWR_FLAG parts whose single net the compiler already reports as power-output
 * driven, and returns whether anything was removed so the caller can prepare the design again.
 */
using TorlaVo.AI.Ir;
using TorlaVo.Core.Model.Schematic;
using System.Linq;

namespace TorlaVo.AI.Specification;

internal static class SpecificationSchematicPowerFlags
{
    internal static bool RemoveRedundantGeneratedFlags(
        BoardDesign design,
        IReadOnlyDictionary<string, LibSymbol> symbols,
        IReadOnlySet<string> declaredReferences)
    {
        var driven = SchematicCompiler.ComputePowerOutputNets(design, symbols);
        // Flags declared in the specification are kept, as are flags with a footprint, hidden
        // fields or more than one pin.
        return design.Parts.RemoveAll(part =>
            !declaredReferences.Contains(part.RefDes) &&
            part.RefDes.StartsWith("#FLG", StringComparison.Ordinal) &&
            part.SemanticSymbolLibId == "power:PWR_FLAG" &&
            part.FootprintLibId.Length == 0 &&
            part.HiddenFields.Count == 0 &&
            part.PinNets.Count == 1 &&
            driven.Contains(part.PinNets.Values.Single())) > 0;
    }
}
