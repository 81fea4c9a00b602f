using TorlaVo.AI.Ir.Layout;
using TorlaVo.Core.Model;

namespace TorlaVo.AI.Ir.Synthesis;

/// <summary>
/// Emits instance functional-tree metadata before board evolution. The board
/// serializer already preserves <see cref="DesignPart.BlockInstance"/> as an
/// S-expression footprint property; the live tree therefore comes from the
/// same deterministic string that generated connector clusters.
/// </summary>
public static class SynthesisFunctionalGrouping
{
    /// <summary>
    /// Leaves the board untouched when any part is already an anchor connector; otherwise every
    /// member of each synthesized intent block has its BlockInstance overwritten with that block's
    /// name.
    /// </summary>
    public static void Apply(BoardDesign design)
    {
        ArgumentNullException.ThrowIfNull(design);
        // An anchored design is assumed to carry its grouping already, so this is a complete no-op
        // rather than a merge.
        if (design.Parts.Exists(static p => p.IsAnchorConnector))
        {
            return;
        }
        foreach (var (block, members) in ConnectorAnchoredLayoutPlanner.SynthesizedIntentBlocks(design))
        {
            foreach (var part in members) part.BlockInstance = block;
        }
    }
}
