/*
 * Measures how much of a spec's planned parts and nets reached a design. It extracts the plan from
 * the spec again, then compares planned reference designators with the design's parts and planned
 * net names with the design's net list.
 */
using TorlaVo.AI.Models.Workflow;

namespace TorlaVo.AI.Ir.Synthesis;

public static class SpecFidelityAnalyzer
{
    /// <summary>
    /// Computes how much of the planned spec made it onto the design.
    /// </summary>
    public static SpecFidelityReport Analyze(DesignSpec spec, BoardDesign design)
    {
        ArgumentNullException.ThrowIfNull(spec);
        ArgumentNullException.ThrowIfNull(design);

        SpecExtraction extraction = SpecPartExtractor.Extract(spec);
        // Parts whose value is "PWR_FLAG" are left out, so a planned designator held only by such
        // a part counts as missing.
        HashSet<string> presentRefs = design.Parts
            .Where(static p => p.Value != "PWR_FLAG")
            .Select(static p => p.RefDes)
            .ToHashSet(StringComparer.Ordinal);

        List<string> missingRefs = extraction.Parts.Where(p => !presentRefs.Contains(p.RefDes)).Select(static p => p.RefDes).ToList();
        List<string> missingNets = extraction.Nets.Where(n => !design.Nets.Contains(n.Name)).Select(static n => n.Name).ToList();

        bool nothingPlanned = extraction.Parts.Count == 0;
        // Example: 4 planned parts with 1 missing gives 3/4 = 0.75. With no planned parts both
        // ratios are null, even when nets were planned.
        double? partCoverage = nothingPlanned ? null : (double)(extraction.Parts.Count - missingRefs.Count) / extraction.Parts.Count;
        // When parts are planned but no nets are, net coverage is 1.0 rather than a division by
        // zero.
        double? netCoverage = nothingPlanned ? null : extraction.Nets.Count == 0
            ? 1.0
            : (double)(extraction.Nets.Count - missingNets.Count) / extraction.Nets.Count;

        return new SpecFidelityReport(partCoverage, netCoverage, missingRefs, missingNets);
    }
}
