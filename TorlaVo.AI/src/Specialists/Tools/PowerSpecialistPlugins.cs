namespace TorlaVo.AI.Specialists.Tools;

using TorlaVo.AI.Ir.Blocks.Declarative;
using TorlaVo.AI.Power;

using TorlaVo.Core.Model.Schematic;

using Microsoft.SemanticKernel;

/// <summary>Composition root for the power specialist's kernel plugins — the thin Kernel seam the pure cores + the mutating authoring tool run through.</summary>
public static class PowerSpecialistPlugins
{
    /// <summary>
    /// Builds the ordered plugin list: the engine-free rail-budget calculators, the datasheet + intent requirement capture, the topology advisor, the seeded regulator catalog, and the gated rail-block materializer (<see cref="PowerSynthesisTools"/>).
    /// </summary>
    /// <param name="workflowDirectoryProvider">Supplies the open workflow directory (nullable until a project is open); the datasheet tool reads a deposited headless-render capture there.</param>
    /// <param name="blockCatalogProvider">Supplies the declarative block catalog for the rail-block synthesis tools.</param>
    /// <param name="assembleProjectDirectoryProvider">Supplies the workspace directory of the open design for the mutating rail-block materializer tool (null until a design is open); the tool reports honestly that no design is open rather than fabricating a target.</param>
    /// <param name="schematicProvider">Supplies the project's live schematic for the requirements tool; null (default) leaves it unbound.</param>
    /// <param name="datasheetTierFactory">
    /// Builds the datasheet-current tier adapter handed to the requirements tool, or null (default) for tests / no exposed tier. Invoked once while the plugin list is built.
    /// </param>
    public static IReadOnlyList<object> Create(
        Func<string?> workflowDirectoryProvider,
        Func<CancellationToken, Task<BlockCatalog?>> blockCatalogProvider,
        Func<string?> assembleProjectDirectoryProvider,
        Func<Schematic?>? schematicProvider = null,
        Func<DatasheetCurrentTierAdapter?>? datasheetTierFactory = null)
    {
        // Only these three providers are required; the schematic provider and the tier factory may
        // be null, and the requirements tool then gets null for each.
        ArgumentNullException.ThrowIfNull(workflowDirectoryProvider);
        ArgumentNullException.ThrowIfNull(blockCatalogProvider);
        ArgumentNullException.ThrowIfNull(assembleProjectDirectoryProvider);
        // The order of this list is the order the plugins are registered in. The tier factory is
        // invoked exactly once, here, so every requirements call shares the one adapter it
        // returns. It is not rebuilt per call, and a null factory or a null result both leave the
        // tier unset.
        return
        [
            new PowerCalculationTools(),
            new PowerRequirementsTools(
                workflowDirectoryProvider,
                schematicProvider,
                datasheetTierFactory?.Invoke()),
            new TopologyAdvisorTools(),
            new RegulatorCatalogTools(),
            new PowerSynthesisTools(blockCatalogProvider, assembleProjectDirectoryProvider),
        ];
    }
}
