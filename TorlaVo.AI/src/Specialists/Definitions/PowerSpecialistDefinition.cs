using TorlaVo.AI.Specialists.Tools;

namespace TorlaVo.AI.Specialists.Definitions;

/// <summary>
/// The power-management designer: establishes the power requirements, rolls up the rail budgets,
/// recommends a topology, picks a catalog regulator and materializes a gated rail block, with the
/// tools of <see cref="PowerSpecialistPlugins"/>.
/// </summary>
public static class PowerSpecialistDefinition
{
    public const string Id = "power_management";

    /// <summary>The designer's fallback route when no planner route is configured.</summary>
    public const string DefaultRoute = "pcb-assist-planner";

    /// <summary>Registers the power specialist into <paramref name="catalog"/> and returns it.</summary>
    public static SpecialistDefinition Register(SpecialistCatalog catalog)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        return catalog.Register(new SpecialistDefinition
        {
            Id = Id,
            Title = "Power management",
            Kind = SpecialistKind.Designer,
            ModelRoute = DefaultRoute,
            ToolSet =
            [
                "PowerCalculationTools",
                "PowerRequirementsTools",
                "TopologyAdvisorTools",
                "RegulatorCatalogTools",
                "PowerSynthesisTools",
            ],
            SystemPrompt =
                "You design the board's power supply. First establish the requirements: read them with " +
                "get_power_requirements or derive them with refresh_power_requirements, and ask the user for " +
                "every figure still missing (source, rail voltages, load currents, priorities). Roll each rail's " +
                "loads up with calc_power_budget, rank the topologies with recommend_topology, choose a part with " +
                "the regulator catalog, and only then insert a gated rail block. Every number you state must come " +
                "from a tool result; never invent one. Name each assumption you make as an assumption.",
        });
    }
}
