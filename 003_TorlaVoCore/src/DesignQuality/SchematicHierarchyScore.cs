using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.Core.DesignQuality;

/// <summary>Scores a whole schematic hierarchy with the default schematic quality engine.</summary>
public static class SchematicHierarchyScore
{
    /// <summary>
    /// Runs the default engine on every sheet of the hierarchy (each once) and averages the
    /// overall scores weighted by each sheet's non-power symbol count, so a large sheet weighs more
    /// than a small one; a hierarchy without such symbols averages its sheets equally. Annotations
    /// apply to the root sheet.
    /// </summary>
    public static double ScoreOverall(Schematic root, QualitySettings settings, SchematicQualityAnnotations? annotations = null)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(settings);
        var engine = SchematicQualityEngine.CreateDefault();
        var scored = SchematicHierarchy.EnumerateSheets(root)
            .Select(sheet =>
            {
                var score = engine.Run(sheet.Schematic, settings, ReferenceEquals(sheet.Schematic, root) ? annotations : null, sheetName: sheet.Path);
                var geometry = SchematicGeometry.Build(sheet.Schematic);
                return (score.Overall, Weight: sheet.Schematic.Symbols.Count(symbol => !geometry.IsPowerSymbol(symbol)));
            })
            .ToArray();
        if (scored.Length == 0) return 100.0;
        var total = scored.Sum(item => item.Weight);
        return total == 0
            ? scored.Average(item => item.Overall)
            : scored.Sum(item => item.Overall * item.Weight) / total;
    }
}
