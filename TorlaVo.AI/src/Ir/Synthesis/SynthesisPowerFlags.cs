using TorlaVo.AI.Ir.Layout;
using TorlaVo.Core.Model;

namespace TorlaVo.AI.Ir.Synthesis;

/// <summary>
/// Adds a KiCad PWR_FLAG part to every power and ground rail so ERC sees each
/// supply as driven, then records the symbol libraries and footprint
/// nicknames the design requires.
/// </summary>
public static class SynthesisPowerFlags
{
    public static void Emit(BoardDesign design, IReadOnlyList<SynthesisRail>? declared = null)
    {
        ArgumentNullException.ThrowIfNull(design);
        // Rails are deduplicated and sorted ordinally so #FLG numbering is stable across runs
        // regardless of net insertion order.
        var rails = design.Nets.Where(n => LayoutNets.IsPositiveRail(n) || LayoutNets.IsGround(n))
            .Distinct(StringComparer.Ordinal).OrderBy(n => n, StringComparer.Ordinal).ToList();
        // Explicit board contracts may provide low-voltage or non-positive
        // rails that are not inferable from the old supply-name shape.
        // Flag them once, in ordinal order, after the conventional rails;
        // the conventional rails above still receive their historical #FLG numbers.
        var explicitlyDeclared = (declared ?? Array.Empty<SynthesisRail>())
            .Select(rail => rail.Name)
            .Where(name => design.Nets.Contains(name) && !rails.Contains(name, StringComparer.Ordinal))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(name => name, StringComparer.Ordinal)
            .ToList();
        // Numbering starts at 1 and continues across both lists, so conventional rails take the
        // lowest numbers and declared rails follow, for example two conventional rails give #FLG1
        // and #FLG2, then one declared rail gets #FLG3.
        int flag = 1;
        foreach (string net in rails.Concat(explicitlyDeclared))
        {
            design.Parts.Add(new DesignPart
            {
                RefDes = $"#FLG{flag++}", Value = "PWR_FLAG", SymbolLibId = "power:PWR_FLAG", FootprintLibId = "",
                BlockInstance = "POWER", PinNets = new(StringComparer.Ordinal) { ["1"] = net },
            });
            // Only conventional rails join PowerNets; declared rails get a flag but no power:<net>
            // symbol requirement below.
            if (!explicitlyDeclared.Contains(net, StringComparer.Ordinal)) design.PowerNets.Add(net);
        }
        // Sorted sets give deduplicated, ordinally ordered library lists; this runs after the
        // flags are added so power:PWR_FLAG is included.
        var symbols = new SortedSet<string>(StringComparer.Ordinal);
        var footprints = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var part in design.Parts)
        {
            symbols.Add(part.SymbolLibId);
            if (!string.IsNullOrEmpty(part.FootprintLibId))
            {
                // Only the nickname before the first colon is recorded; ids with no colon or a
                // leading colon, and the flags' empty footprint, add nothing.
                int colon = part.FootprintLibId.IndexOf(':', StringComparison.Ordinal);
                if (colon > 0) footprints.Add(part.FootprintLibId[..colon]);
            }
        }
        // Each power net adds a symbol id built from its name, which assumes a same-named symbol
        // exists in the power library.
        foreach (string net in design.PowerNets) symbols.Add($"power:{net}");
        // These append rather than replace, so calling Emit twice duplicates entries as well as
        // flags.
        design.RequiredSymbolLibIds.AddRange(symbols);
        design.RequiredFootprintNicknames.AddRange(footprints);
    }
}
