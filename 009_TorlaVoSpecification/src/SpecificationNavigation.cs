/*
 * Builds an indexed tree of specification nodes from one snapshot's logical design graph and
 * design contract, then answers lookups, child lists and root-first paths against it. The
 * constructor creates all nodes up front and keeps them in the order their kinds are added.
 * Resolve accepts a selection only if it carries this snapshot's package id and revision hash, and
 * only then looks up its object id. Children and Breadcrumbs both start from Resolve, so they
 * throw on the same stale or unknown selections.
 */
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Traceability;

namespace TorlaVo.Specification;

public sealed class SpecificationNavigation
{
    private readonly SpecificationSnapshot _snapshot;
    private readonly Dictionary<StableDesignId, SpecificationNode> _nodes;
    public SpecificationNavigation(SpecificationSnapshot snapshot)
    {
        _snapshot = snapshot ?? throw new ArgumentNullException(nameof(snapshot));
        DesignRevisionRoot root = snapshot.Root;
        // Each node is stamped with this snapshot's package and revision hash. It also collects
        // the source ids of "requirement-to-design" edges that target it, sorted by ordinal string
        // form so the list order does not depend on edge order.
        SpecificationNode CreateNode(StableDesignId id,string kind,string label,StableDesignId? parent,string? status=null)=>new(new SpecificationSelection(root.PackageId,snapshot.RevisionHash,id),kind,label,parent,Array.AsReadOnly(root.TraceGraph.Edges.Where(edge=>edge.Kind=="requirement-to-design"&&edge.TargetId==id).Select(edge=>edge.SourceId).OrderBy(value=>value.ToString(),StringComparer.Ordinal).ToArray()),status);
        List<SpecificationNode> all=new();
        all.AddRange(root.LogicalDesignGraph.Modules.Select(module=>CreateNode(module.Id.Value,"module",module.Name,module.ParentModuleId?.Value)));
        all.AddRange(root.LogicalDesignGraph.Interfaces.Select(value=>CreateNode(value.Id.Value,"interface",value.Name,value.ModuleId.Value)));
        all.AddRange(root.LogicalDesignGraph.Ports.Select(value=>CreateNode(value.Id.Value,"port",value.Name,value.InterfaceId.Value)));
        // ToDictionary throws if two receipts report the same part id.
        Dictionary<DesignPartId,SpecificationElectricalPartIdentity> references=SpecificationElectricalReader.Read(snapshot).SelectMany(receipt=>receipt.Parts).ToDictionary(part=>part.PartId);
        // A part with an electrical identity is labelled "reference · value", such as "R1 · 10k".
        // A part without one falls back to its role.
        all.AddRange(root.LogicalDesignGraph.Parts.Select(part=>CreateNode(part.Id.Value,"part",references.TryGetValue(part.Id,out SpecificationElectricalPartIdentity? identity) ? $"{identity.Reference} · {identity.Value}" : part.Role,part.ModuleId.Value)));
        all.AddRange(root.LogicalDesignGraph.Pins.Select(pin=>CreateNode(pin.Id.Value,"pin","Pin "+pin.SymbolPinKey+" · "+(pin.Function??"Unspecified function"),pin.PartId.Value)));
        // Nets, requirements, questions and decisions get a null parent, so they are roots for
        // Breadcrumbs.
        all.AddRange(root.LogicalDesignGraph.Nets.Select(net=>CreateNode(net.Id.Value,"net",net.Name,null)));
        all.AddRange(root.DesignContract.Requirements.Select(value=>CreateNode(value.Id.Value,"requirement",value.Statement??"Untitled requirement",null)));
        all.AddRange(root.DesignContract.Assumptions.Select(value=>CreateNode(value.Id.Value,"question",value.Statement??"Untitled question",null,value.Status)));
        all.AddRange(root.DesignContract.Decisions.Select(value=>CreateNode(value.Id.Value,"decision",value.Topic??"Untitled decision",null,value.Status)));
        // Object ids must be unique across every kind; a module and a net sharing an id would make
        // this throw.
        _nodes=all.ToDictionary(node=>node.Selection.ObjectId);
        Nodes=Array.AsReadOnly(all.ToArray());
    }
    public IReadOnlyList<SpecificationNode> Nodes { get; }
    internal SpecificationSnapshot Snapshot => _snapshot;
    public SpecificationNode Resolve(SpecificationSelection selection)
    {
        ArgumentNullException.ThrowIfNull(selection);
        // A selection from another revision is rejected even if the same object id exists here.
        if(selection.PackageId!=_snapshot.Root.PackageId||selection.RevisionHash!=_snapshot.RevisionHash)throw new InvalidOperationException("Selection belongs to a different package or revision. Refresh before editing.");
        if (!_nodes.TryGetValue(selection.ObjectId, out SpecificationNode? node))
            throw new KeyNotFoundException("The object is absent or is not yet exposed by this view.");
        return node;
    }
    /// <summary>
    /// Scans every node and returns matches in Nodes order.
    /// </summary>
    public IReadOnlyList<SpecificationNode> Children(SpecificationSelection selection){SpecificationNode parent=Resolve(selection);return Array.AsReadOnly(Nodes.Where(node=>node.ParentId==parent.Selection.ObjectId).ToArray());}
    /// <summary>
    /// Walks parent links upward through the index, which throws if a parent id has no node.
    /// Reversing the list puts the root first: pin, part, module becomes module, part, pin.
    /// </summary>
    public IReadOnlyList<SpecificationNode> Breadcrumbs(SpecificationSelection selection){SpecificationNode? current=Resolve(selection);List<SpecificationNode> result=new(){current};while(current.ParentId is { } parentId){current=_nodes[parentId];result.Add(current);}result.Reverse();return result.AsReadOnly();}
}
