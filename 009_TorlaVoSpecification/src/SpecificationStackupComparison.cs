/*
 * Compares a written board stack intent with stack rows read from CAD and returns an ordered list
 * of checks, each marked Matches, Differs or Not checked and tied to the board setup id. Source
 * issues stop the comparison early, and so does a missing detailed physical intent. Otherwise it
 * compares summary values, overall order and finish fields, then each intended row by position.
 * Every check passes through the local Add helper and the shared Format rules.
 */
using System.Globalization;
using TorlaVo.Core.Design.Contracts;

namespace TorlaVo.Specification;

/// <summary>Deterministically compares written stack intent with observed CAD rows.</summary>
public static class SpecificationStackupComparison
{
    public static IReadOnlyList<SpecificationArtifactCheck> Compare(
        SpecificationBoardStackup intent,
        SpecificationCadStackup actual,
        StableDesignId boardSetup,
        bool includeBoardSummary = true)
    {
        var checks = new List<SpecificationArtifactCheck>();
        // Any source issue makes the observed rows unreliable, so one Not checked entry with the
        // joined issue text replaces every other check.
        if (actual.Issues.Count > 0)
        {
            checks.Add(new("stack-source", "Physical stack source", "Not checked", "Unambiguous written stack fields",
                string.Join(" ", actual.Issues), [boardSetup]));
            return checks;
        }
        if (includeBoardSummary)
        {
            Add("stack-copper-count", "Copper layer count", intent?.CopperLayerCount, actual.CopperCount);
            Add("stack-board-thickness", "Finished board thickness (mm)", intent?.ThicknessMm, actual.ThicknessMm);
        }
        // With no detailed physical intent, the result is the optional summary checks plus a note
        // that the observed rows can seed an intent.
        var physical = intent?.Physical; if (physical is null)
        {
            checks.Add(new("stack-intent", "Detailed physical stack", "Not checked", "No detailed intent recorded",
                $"{actual.Layers.Count} observed rows can be used as an editable starting point.", [boardSetup]));
            return checks;
        }
        Add("stack-row-count", "Physical row count", physical.Layers.Count, actual.Layers.Count);
        // Each row becomes "layer:kind", for example "F.Cu:copper"; a row with no board layer
        // becomes "insulation:dielectric" when its kind is "dielectric".
        Add("stack-order", "Front-to-back physical order", string.Join(" → ", physical.Layers.Select(Key)),
            string.Join(" → ", actual.Layers.Select(row => Key(row.Value))));
        Add("stack-finish", "Copper finish", physical.CopperFinish, actual.CopperFinish);
        Add("stack-dielectric", "Dielectric constraints", physical.DielectricConstraints, actual.DielectricConstraints);
        Add("stack-edge", "Edge connector treatment", physical.EdgeConnectorConstraint, actual.EdgeConnectorConstraint);
        Add("stack-plating", "Edge plating", physical.EdgePlating, actual.EdgePlating);
        // Rows are paired by index and only intended rows are walked, so surplus observed rows
        // surface only through the row-count and order checks. A missing observed row yields null
        // values shown as Not recorded.
        for (var i = 0; i < physical.Layers.Count; i++)
        {
            var wanted = physical.Layers[i]; var found = actual.Layers.ElementAtOrDefault(i)?.Value;
            var prefix = "stack-row-" + wanted.Id + "-"; var label = $"Layer {i + 1} · {wanted.BoardLayer ?? wanted.Kind} · ";
            // An "Undecided" kind is passed as null, so it reports Not checked rather than
            // Differs.
            Add(prefix + "kind", label + "Type", wanted.Kind == "Undecided" ? null : wanted.Kind, found?.Kind);
            Add(prefix + "layer", label + "Board layer", wanted.BoardLayer, found?.BoardLayer);
            Add(prefix + "thickness", label + "Thickness (mm)", wanted.ThicknessMm, found?.ThicknessMm);
            Add(prefix + "locked", label + "Thickness lock", wanted.ThicknessLocked, found?.ThicknessLocked);
            Add(prefix + "material", label + "Material wording", wanted.Material, found?.Material);
            Add(prefix + "epsilon", label + "Relative permittivity", wanted.EpsilonR, found?.EpsilonR);
            Add(prefix + "loss", label + "Loss tangent", wanted.LossTangent, found?.LossTangent);
            Add(prefix + "color", label + "Color", wanted.Color, found?.Color);
            // A ground role or a plane net can't be confirmed from the CAD layer type, so these
            // rows are always Not checked.
            if (wanted.CopperRole == "Ground" || wanted.PlaneNetName is not null)
                checks.Add(new(prefix + "role", label + "Plane role and net", "Not checked",
                    (wanted.CopperRole ?? "Undecided") + " " + wanted.PlaneNetName,
                    "A KiCad power-layer declaration does not establish ground or the connected plane net.",
                    [boardSetup]));
            else Add(prefix + "role", label + "Copper role", wanted.CopperRole, found?.CopperRole);
        }
        return checks;

        void Add(string id, string title, object? wanted, object? found)
        {
            // A null intended value overrides the equality result, so undecided fields never count
            // as Differs.
            var status = Equals(wanted, found) ? "Matches" : "Differs"; if (wanted is null) status = "Not checked";
            checks.Add(new(id, title, status, Format(wanted, "Undecided"), Format(found, "Not recorded"), [boardSetup]));
        }
    }

    private static string Key(SpecificationPhysicalLayer row) => (row.BoardLayer ?? "insulation") + ":" + row.Kind;

    /// <summary>
    /// Invariant culture keeps numbers such as 1.6 from becoming "1,6" under other locales, so the
    /// output stays deterministic.
    /// </summary>
    private static string Format(object? value, string fallback) => value switch
    {
        null => fallback,
        bool boolean => boolean ? "Yes" : "No",
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() is { Length: > 0 } text ? text : "Empty text"
    };
}
