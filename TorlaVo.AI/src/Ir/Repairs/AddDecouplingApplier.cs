/*
 * Adds one 100 nF decoupling capacitor for each positive supply rail of a named IC that lacks one.
 * Each capacitor goes between that rail and the first ground net found on the IC's pins, and
 * records the IC as its owner. Apply finds the target by exact reference designator, collects the
 * distinct rails in ordinal order, skips rails already covered by a capacitor the IC owns, and
 * numbers new parts after the highest existing C designator. It changes the design's parts, nets
 * and required library lists in place.
 */
using System.Globalization;
using TorlaVo.Core.DesignQuality;

namespace TorlaVo.AI.Ir.Repairs;

// Applies an AddDecoupling delta whose target is an IC reference designator: every positive rail
// on that IC's pins that no capacitor bound to it already decouples gets one 100 nF capacitor
// from the rail to the IC's ground, bound to the IC as its decoupling owner.
public static class AddDecouplingApplier
{
    private const string CapacitorValue = "100nF";
    private const string CapacitorSymbol = "Device:C";
    private const string CapacitorFootprint = "Capacitor_SMD:C_0603_1608Metric";

    /// <summary>Every outcome is returned as a DeltaOutcome, never thrown.</summary>
    public static DeltaOutcome Apply(BoardDesign design, string target)
    {
        ArgumentNullException.ThrowIfNull(design);
        // A null target is treated like an empty one, and surrounding whitespace is removed before
        // the case-sensitive ordinal match below.
        string reference = (target ?? "").Trim();
        DesignPart? ic = design.Parts.FirstOrDefault(p => string.Equals(p.RefDes, reference, StringComparison.Ordinal));
        if (ic == null)
            return NotApplied(reference, $"AddDecoupling target '{reference}' is not a part of the design.");

        // Only the first ground net the pin map enumerates is used, so an IC with several ground
        // nets gets every capacitor on that one.
        string? ground = ic.PinNets.Values.FirstOrDefault(PowerNetClassifier.IsGround);
        if (ground == null)
            return NotApplied(reference, $"'{reference}' has no ground pin to decouple against.");

        // Rails are deduplicated so several pins on one rail yield one capacitor, and sorted
        // ordinally so numbering follows rail name order; for example rails 3V3 and 1V8 get C(n)
        // on 1V8, then C(n+1) on 3V3.
        var rails = ic.PinNets.Values.Where(PowerNetClassifier.IsPositiveRail).Distinct(StringComparer.Ordinal).OrderBy(n => n, StringComparer.Ordinal).ToList();
        if (rails.Count == 0)
            return NotApplied(reference, $"'{reference}' has no positive supply pin to decouple.");

        var added = new List<string>();
        // The number is computed once and then incremented locally, so capacitors added in this
        // loop are not rescanned and each gets a fresh designator.
        int next = NextCapacitorNumber(design);
        foreach (string rail in rails)
        {
            // A capacitor already bound to this IC across the rail makes the repair idempotent.
            bool decoupled = design.Parts.Any(p =>
                p.DecouplingOwner?.OwnerRefDes == reference
                && p.PinNets.Values.Contains(rail, StringComparer.Ordinal)
                && p.PinNets.Values.Contains(ground, StringComparer.Ordinal));
            // Any part owned by this IC that has both nets on any of its pins counts, whichever
            // pin carries which net.
            if (decoupled)
                continue;

            string refDes = "C" + next.ToString(CultureInfo.InvariantCulture);
            next++;
            design.Parts.Add(new DesignPart
            {
                RefDes = refDes,
                Value = CapacitorValue,
                SymbolLibId = CapacitorSymbol,
                FootprintLibId = CapacitorFootprint,
                BlockInstance = ic.BlockInstance,
                Description = $"Decoupling for {reference} on {rail}",
                PinNets = { ["1"] = rail, ["2"] = ground },
                DecouplingOwner = new DecouplingOwnerBinding(reference, new RequirementProvenance(
                    "repair:add-decoupling:" + reference, $"Decoupling of {reference} on {rail}", "decoupling", "repair", "AddDecoupling")),
            });
            // Both nets are registered with the design as well as on the new part's pins.
            design.Nets.Add(rail);
            design.Nets.Add(ground);
            added.Add(refDes);
        }

        // This is reached only when every rail was already decoupled, and it still reports
        // Applied, so repeating the repair is a successful no-op.
        if (added.Count == 0)
            return new DeltaOutcome(DeltaFor(reference), true, $"'{reference}' is already decoupled on {string.Join(", ", rails)}.");

        // Library requirements are added only when at least one capacitor was placed, and never
        // twice.
        if (!design.RequiredSymbolLibIds.Contains(CapacitorSymbol, StringComparer.Ordinal))
            design.RequiredSymbolLibIds.Add(CapacitorSymbol);
        // The footprint nickname is the text before the first colon of the footprint id, here
        // Capacitor_SMD.
        string nickname = CapacitorFootprint[..CapacitorFootprint.IndexOf(':', StringComparison.Ordinal)];
        if (!design.RequiredFootprintNicknames.Contains(nickname, StringComparer.Ordinal))
            design.RequiredFootprintNicknames.Add(nickname);
        return new DeltaOutcome(DeltaFor(reference), true, $"Added {string.Join(", ", added)} ({CapacitorValue}) decoupling {reference} on {string.Join(", ", rails)}.");
    }

    /// <summary>
    /// A designator such as C12 gives 12, a C followed by anything other than plain digits counts
    /// as 0, and with no C parts the result is 1; C1, C7 and CX give a maximum of 7, so the next
    /// number is 8.
    /// </summary>
    private static int NextCapacitorNumber(BoardDesign design) => design.Parts
        .Select(p => p.RefDes)
        .Where(r => r.Length > 1 && r[0] == 'C')
        .Select(r => int.TryParse(r.AsSpan(1), NumberStyles.None, CultureInfo.InvariantCulture, out int n) ? n : 0)
        .DefaultIfEmpty(0)
        .Max() + 1;

    /// <summary>
    /// The delta only identifies the kind and the target; its value and rationale are left empty.
    /// </summary>
    private static DesignDelta DeltaFor(string target) => new(DesignDeltaKind.AddDecoupling, target, Value: "", Rationale: "");

    private static DeltaOutcome NotApplied(string target, string detail) => new(DeltaFor(target), Applied: false, Detail: detail);
}
