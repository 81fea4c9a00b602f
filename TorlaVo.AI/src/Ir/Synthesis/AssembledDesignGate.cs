/*
 * Scores an assembled schematic against the board design it came from by counting ERC errors with
 * the default engine and default settings, and by checking that the schematic's nets match the
 * connectivity the design expects. EvaluateResolved picks the hierarchical path when a sheet
 * embeds a sub-schematic and the flat path otherwise. Both paths return the error count and the
 * consistency flag in one report.
 */
using TorlaVo.AI.Ir.Quality;
using TorlaVo.Core.Erc;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir.Synthesis;

public static class AssembledDesignGate
{
    public static AssembledDesignGateReport EvaluateResolved(
        BoardDesign design,
        Core.Model.Schematic.Schematic root)
    {
        ArgumentNullException.ThrowIfNull(design);
        ArgumentNullException.ThrowIfNull(root);

        // Exists stops at the first sheet with a sub-schematic, so a root with no sheets or only
        // leaf sheets takes the flat check.
        return root.Sheets.Exists(sheet => sheet.SubSchematic is not null)
            ? EvaluateHierarchy(design, root)
            : Evaluate(design, root);
    }

    public static AssembledDesignGateReport Evaluate(
        BoardDesign design,
        Core.Model.Schematic.Schematic schematic)
    {
        ArgumentNullException.ThrowIfNull(design);
        ArgumentNullException.ThrowIfNull(schematic);

        int ercErrors = ErcEngine.CreateDefault()
            .Run(schematic, new ErcSettings())
            .ErrorCount;
        SemanticConnectivityReport semantic = SemanticConnectivityChecker.Check(
            SemanticConnectivityExpectation.FromDesign(design),
            SchematicNetGraph.Build(schematic));
        return new AssembledDesignGateReport(ercErrors, semantic.IsConsistent);
    }

    private static AssembledDesignGateReport EvaluateHierarchy(
        BoardDesign design, Core.Model.Schematic.Schematic root)
    {
        ArgumentNullException.ThrowIfNull(design);
        ArgumentNullException.ThrowIfNull(root);

        int ercErrors = ErcEngine.CreateDefault()
            .RunHierarchy(root, new ErcSettings())
            .ErrorCount;
        SemanticConnectivityReport semantic = SemanticConnectivityChecker.CheckHierarchy(
            SemanticConnectivityExpectation.FromDesign(design),
            root);
        return new AssembledDesignGateReport(ercErrors, semantic.IsConsistent);
    }
}
