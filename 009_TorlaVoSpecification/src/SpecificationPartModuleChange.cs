using TorlaVo.Core.Design.Contracts;

namespace TorlaVo.Specification;

/// <summary>A component move to another block, with its rationale and the interface pins the user agreed to clear.</summary>
public sealed record SpecificationPartModuleChange(DesignModuleId ModuleId, string Rationale, IReadOnlyList<DesignPinId> ClearInterfacePins)
{
    /// <summary>
    /// Checks the move against the current graph: an existing other block, a rationale, and exactly
    /// the part's port-mapped pins acknowledged for clearing.
    /// </summary>
    public void Validate(SpecificationSnapshot snapshot, DesignPartId partId)
    {
        var graph = snapshot.Root.LogicalDesignGraph;
        var part = graph.Parts.Single(value => value.Id == partId);
        if (ModuleId == part.ModuleId || graph.Modules.All(module => module.Id != ModuleId))
            throw new ArgumentException("Choose another existing block for the component.");
        SpecificationIntake.RequireText(Rationale, 4000, nameof(Rationale));
        if (!graph.Pins.Where(pin => pin.PartId == partId && pin.PortId is not null).Select(pin => pin.Id).ToHashSet()
                .SetEquals(ClearInterfacePins ?? []))
            throw new ArgumentException("Review every interface assignment the move clears.");
    }
}
