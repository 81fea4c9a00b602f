/*
 * Checks whether a design port is still referenced anywhere in a snapshot's logical design graph.
 */
using System.Linq;
using TorlaVo.Core.Design.Contracts;

namespace TorlaVo.Specification;

internal static class SpecificationInterfaceEditing
{

    /// <summary>
    /// Nets and no-connects hold raw values, so they are compared with id.Value, while pins hold
    /// the typed id.
    /// </summary>
    internal static bool IsInUse(SpecificationSnapshot snapshot, DesignPortId id)
        => snapshot.Root.LogicalDesignGraph.Nets.Any(net => net.EndpointIds.Contains(id.Value))
           || snapshot.Root.LogicalDesignGraph.Pins.Any(pin => pin.PortId == id)
           || snapshot.Root.LogicalDesignGraph.NoConnects.Any(open => open.EndpointId == id.Value);

}
