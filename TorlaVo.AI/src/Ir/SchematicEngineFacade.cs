using TorlaVo.AI.Ir.Layout;
using TorlaVo.AI.Tools;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir;

/// <summary>
/// The narrow surface through which eval cases reach into the schematic
/// engine. Everything here is a stable, deliberate API — eval code must never
/// touch the engine's internals; if a case needs something that isn't below,
/// it becomes another stable method here.
/// </summary>
internal static class SchematicEngineFacade
{
    /// <summary>
    /// The TextDeconfliction pull-up-rail-entry consolidation toggle, exposed
    /// for ablation eval cases: they flip it off to measure what the pass
    /// alone contributes over the planned net-label entries. Production
    /// callers never touch it.
    /// </summary>
    internal static bool PullupRailConsolidation
    {
        // This reads and writes shared static state on the pass, so a case that flips it affects
        // every later run in the process until it is set back.
        get => TextDeconflictionPass.EnablePullupRailConsolidation;
        // Setting false only disables the consolidation; the planned net-label entries are still
        // produced.
        set => TextDeconflictionPass.EnablePullupRailConsolidation = value;
    }

    /// <summary>
    /// The intent blocks — with their synthesized local convergence rails —
    /// exactly as the Layout pass sees them at these externals. Eval cases
    /// assert on these; the planner itself stays internal.
    /// </summary>
    internal static List<(string Id, IReadOnlyList<DesignPart> Parts)> IntentBlocks(
        BoardDesign design)
        => ConnectorAnchoredLayoutPlanner.SynthesizedIntentBlocks(design);
}
