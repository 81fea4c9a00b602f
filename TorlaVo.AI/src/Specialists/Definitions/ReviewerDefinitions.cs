/*
 * Registers six read-only reviewer specialists into a catalog, one per row of a fixed table, all
 * on the same fallback route. Each reviewer's system prompt is its focus text followed by one
 * shared block of rules, so editing those rules changes every reviewer at once.
 */
namespace TorlaVo.AI.Specialists.Definitions;

/// <summary>
/// The reviewer pack: one read-only specialist per quality category the master planner assigns
/// (its ids are the knowledge catalog's specialist ids), each on the reviewer route.
/// </summary>
public static class ReviewerDefinitions
{
    /// <summary>The reviewers' fallback route when no reviewer route is configured.</summary>
    public const string DefaultRoute = "pcb-assist-lite";

    /// <summary>
    /// Appended after each reviewer's focus sentence, so it must read on from "You review a PCB
    /// design for {focus}."
    /// </summary>
    private const string CommonRules =
        "You are a read-only reviewer: you never edit the design. Report each finding with its severity " +
        "(error, warning, info), the part or net it concerns and the fix you suggest. State no figure you " +
        "were not given or did not compute with a tool; name every assumption you make as an assumption.";

    /// <summary>
    /// The Focus text is spliced in mid-sentence and followed by a period, so it should stay a
    /// lowercase phrase without its own full stop. For example, "manufacturability" gets "You
    /// review a PCB design for prototype release readiness: ... assembly side." and then the common
    /// rules.
    /// </summary>
    private static readonly (string Id, string Title, string Focus)[] s_reviewers =
    [
        ("power_integrity", "Power integrity review", "rail voltages and currents, regulator choice, decoupling and bulk capacitance, power flags and the power tree"),
        ("signal_wiring", "Signal wiring review", "net connectivity, pull-ups and terminations, bus wiring, unconnected and single-pin nets"),
        ("schematic_readability", "Schematic readability review", "sheet structure, symbol placement, label and text legibility, wire crossings and signal flow"),
        ("placement_review", "Placement review", "stackup and floorplan, part grouping by function, decoupling proximity and thermal spreading of high-current parts"),
        ("routing_review", "Routing review", "routing domains, trace widths against current, return paths, EMC and ESD/surge protection routing"),
        ("manufacturability", "Manufacturability review", "prototype release readiness: DFM/DFA/DFT rules, footprints, fiducials, test points and assembly side"),
    ];

    /// <summary>Registers every reviewer into <paramref name="catalog"/>.</summary>
    public static void RegisterAll(SpecialistCatalog catalog)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        foreach (var (id, title, focus) in s_reviewers)
        {
            // Unlike the power designer, these definitions set no ToolSet. Each is registered in
            // table order.
            catalog.Register(new SpecialistDefinition
            {
                Id = id,
                Title = title,
                Kind = SpecialistKind.Reviewer,
                ModelRoute = DefaultRoute,
                SystemPrompt = $"You review a PCB design for {focus}. {CommonRules}",
            });
        }
    }
}
