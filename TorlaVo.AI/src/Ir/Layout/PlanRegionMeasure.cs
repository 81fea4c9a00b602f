using System.Collections.Immutable;
using TorlaVo.AI.Ir.Quality;
using TorlaVo.AI.Ir.Render;
using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir.Layout;

/// <summary>
/// Non-LLM compile-and-measure step for a computed plan — compiles the exact
/// geometry the drafter emitted into a transient schematic with aggregated per-region
/// wiring counts, so the drafter revises against real numbers instead of inferring from
/// the raw JSON. Compile notes are returned alongside the counts.
/// </summary>
internal static class PlanRegionMeasure
{
    /// <summary>
    /// Compiles the plan onto a throwaway A3 schematic and measures it per region. Nothing is
    /// written back to the plan or design, so calling it repeatedly while revising is fine.
    /// </summary>
    internal static PlanRegionReport Measure(
        SchematicLayoutPlan plan,
        Dictionary<string, LibSymbol> loaded,
        BoardDesign design)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(loaded);
        ArgumentNullException.ThrowIfNull(design);

        var schematic = new Schematic { Paper = "A3" };
        // The compiler resolves symbols from this sheet's own library table, so every loaded
        // symbol is copied in before rendering; a later duplicate name overwrites an earlier one.
        foreach (var (name, sym) in loaded) schematic.LibSymbols[name] = sym;
        var notes = new List<string>();
        var placements = new List<(string Ref, TorlaVo.Core.Geometry.Box2L Box)>();
        var session = new SchematicUuidSession(null, "plan-region-measure");
        var sheetGuid = schematic.Uuid.ToString("D");
        SchematicCompiler.RenderPlan(
            schematic, plan, loaded, "/" + sheetGuid, "plan-region-measure",
            notes, placements, session, CancellationToken.None);

        // Region membership is recorded from the design and then reattached to the new sheet, so
        // the regions measured match the design's grouping rather than anything inferred from the
        // layout.
        var annotations = SchematicAnnotationBuilder.Reattach(
            SchematicAnnotationBuilder.RecordFlatMembership(design), schematic);
        var counts = SheetRegionMeasure.Measure(schematic, annotations)
            .Select(c => new PlanRegionCounts(
                c.RegionId, c.PinCount, c.CrossingBudget, c.Crossings,
                c.WiresThroughText, c.Wraps, c.ExcessCorners))
            .ToImmutableArray();
        // Compile notes travel with the counts so the drafter sees why a placement may be missing
        // or changed.
        return new PlanRegionReport(counts, notes.ToImmutableArray());
    }
}
