/*
 * Builds, for each supporting input of a specification snapshot, a map from every design object
 * the input reaches to a readable path explaining how it got there. The constructor does all the
 * work: it follows parent-to-child links from each directly related object, and follows
 * requirement-to-design trace edges in one direction or the other depending on the starting
 * object's kind. Replacing, ForObject and Describe then only read those stored maps, so an input
 * linked to the root module counts as relevant to every object.
 */
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Traceability;

namespace TorlaVo.Specification;

public sealed class SpecificationSupportingInputScope
{
    private readonly SpecificationSupportingInputs _inputs;
    private readonly string _root;
    /// <summary>
    /// Per input id, maps each reached object id to the first path text recorded for it; later
    /// paths never overwrite an earlier one.
    /// </summary>
    private readonly Dictionary<Guid, Dictionary<string, string>> _paths = [];
    public SpecificationSupportingInputScope(SpecificationSnapshot snapshot)
    {
        _inputs = SpecificationSupportingInputs.Read(snapshot);
        // The root is the first module with no parent; First throws if the graph has none.
        _root = snapshot.Root.LogicalDesignGraph.Modules.First(module => !module.ParentModuleId.HasValue).Id.ToString();
        // With no inputs the maps stay empty, and the lookups below are never built.
        if (_inputs.Items.Count == 0) return;
        SpecificationNavigation ids = new(snapshot);
        Dictionary<string, SpecificationNode> all = ids.Nodes.ToDictionary(node => node.Selection.ObjectId.ToString(), StringComparer.Ordinal);
        ILookup<string, SpecificationNode> children = ids.Nodes.Where(node => node.ParentId.HasValue).ToLookup(node => node.ParentId!.Value.ToString(), StringComparer.Ordinal);
        // Only "requirement-to-design" edges are used; forward indexes them by requirement,
        // reverse by design target.
        DesignTraceEdge[] requirements = [.. snapshot.Root.TraceGraph.Edges.Where(edge => edge.Kind == "requirement-to-design")];
        ILookup<string, DesignTraceEdge> forward = requirements.ToLookup(edge => edge.SourceId.ToString(), StringComparer.Ordinal);
        ILookup<string, DesignTraceEdge> reverse = requirements.ToLookup(edge => edge.TargetId.ToString(), StringComparer.Ordinal);
        foreach (SpecificationSupportingInput input in _inputs.Items)
        {
            Dictionary<string, string> reasons = new(StringComparer.Ordinal);
            // Related ids are walked in ordinal order, so when two of them reach the same object,
            // the one that sorts first supplies its reason.
            foreach (string objectId in input.RelatedObjectIds.Order(StringComparer.Ordinal))
            {
                if (!all.TryGetValue(objectId, out SpecificationNode? selected)) { reasons.TryAdd(objectId, "Originally linked object is absent from this revision."); continue; }
                reasons.TryAdd(objectId, $"Directly linked: {selected.Label}");
                Queue<(SpecificationNode Node, string Reason)> queue = [];
                HashSet<string> seen = new(StringComparer.Ordinal);
                queue.Enqueue((selected, selected.Label));
                // A requirement starts its walk both at itself and at each design object its trace
                // edges point to.
                if (selected.Kind == "requirement") foreach (string target in forward[objectId].Select(edge => edge.TargetId.ToString())) if (all.TryGetValue(target, out SpecificationNode? targetNode)) queue.Enqueue((targetNode, $"{selected.Label} → linked design: {targetNode.Label}"));
                while (queue.TryDequeue(out (SpecificationNode Node, string Reason) current))
                {
                    string currentId = current.Node.Selection.ObjectId.ToString();
                    // seen is reset for each related object and stops repeat visits within one
                    // walk.
                    if (!seen.Add(currentId)) continue;
                    reasons.TryAdd(currentId, current.Reason);
                    foreach (SpecificationNode child in children[currentId].OrderBy(node => node.Selection.ObjectId.ToString(), StringComparer.Ordinal)) queue.Enqueue((child, $"{current.Reason} → {child.Label}"));
                    // For a non-requirement start, requirements tracing to any visited node are
                    // recorded, but the walk does not continue from them.
                    if (selected.Kind != "requirement") foreach (string requirement in reverse[currentId].Select(edge => edge.SourceId.ToString()))
                        if (all.TryGetValue(requirement, out SpecificationNode? req)) reasons.TryAdd(requirement, $"{current.Reason} → linked requirement: {req.Label}");
                }
            }
            _paths.Add(input.Id, reasons);
        }
    }
    public IReadOnlyList<SpecificationSupportingInput> Replacing(ArtifactRef source, IEnumerable<string> objectIds)
    {
        HashSet<string> objects = objectIds.ToHashSet(StringComparer.Ordinal);
        // Matches when the changed objects include the root, the input links to the root, or any
        // changed object lies on the input's reach map.
        return [.. _inputs.Replacing(source).Where(input => objects.Contains(_root) || input.RelatedObjectIds.Contains(_root, StringComparer.Ordinal) || objects.Any(_paths[input.Id].ContainsKey))];
    }
    public IReadOnlyList<SpecificationSupportingInput> ForObject(StableDesignId id) => [.. _inputs.Items.Where(input => input.RelatedObjectIds.Contains(_root, StringComparer.Ordinal) || _paths[input.Id].ContainsKey(id.ToString()))];
    public IReadOnlyList<string> Describe(Guid inputId)
    {
        // Only input ids read from this snapshot are accepted; any other id throws.
        if (!_paths.TryGetValue(inputId, out Dictionary<string, string>? paths)) throw new ArgumentException("Choose an input in this specification revision.", nameof(inputId));
        // Lines are sorted by object id and capped at 128; with 130 entries, 128 lines are
        // followed by "2 additional linked objects…".
        List<string> lines = [.. paths.OrderBy(pair => pair.Key, StringComparer.Ordinal).Take(128).Select(pair => $"Review source dependency: {pair.Value}")];
        if (paths.Count > 128) lines.Add($"{paths.Count - 128} additional linked objects are included in source review checks.");
        return lines;
    }
}
