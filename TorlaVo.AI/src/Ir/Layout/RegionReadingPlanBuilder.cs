using System.Collections.Immutable;

using TorlaVo.AI.Ir.Intent;

namespace TorlaVo.AI.Ir.Layout;

/// <summary>
/// Derives the agent's reading plan structurally from the real design: connector loops
/// ([<see cref="ConnectorAnchoredLayoutPlanner.ReadingBlocks"/>]) plus net boundaries read
/// from pin connectivity. Emits one [<see cref="RegionReadingPlan"/>] per loop with its channel
/// signature. No placement math: the existing planner does that.
/// </summary>
internal static class RegionReadingPlanBuilder
{
    internal static ImmutableArray<RegionReadingPlan> Build(BoardDesign design)
    {
        ArgumentNullException.ThrowIfNull(design);
        var partsOnNet = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        foreach (var part in design.Parts)
        {
            foreach (var net in part.PinNets.Values)
            {
                if (!partsOnNet.TryGetValue(net, out var set)) partsOnNet[net] = set = new HashSet<string>(StringComparer.Ordinal);
                set.Add(part.RefDes);
            }
        }

        // Decoupling cap owners, resolved once over the whole design.
        var decoupling = DecouplingCapOwnership.Resolve(design.Parts).ResolvedOwners;
        return [.. ConnectorAnchoredLayoutPlanner.ReadingBlocks(design).Select(block => BuildOne(block, partsOnNet, decoupling))];
    }

    private static RegionReadingPlan BuildOne(ConnectorAnchoredLayoutPlanner.FunctionalBlock block, Dictionary<string, HashSet<string>> partsOnNet, ImmutableDictionary<string, string> decoupling)
    {
        var members = block.Parts.Select(p => p.RefDes).ToHashSet(StringComparer.Ordinal);

        // Boundary nets: non-rail nets that also touch a part outside the region.
        var nets = block.Parts.SelectMany(p => p.PinNets.Values).Where(n => !IsRail(n)).ToHashSet(StringComparer.Ordinal);
        // Every non-rail net here came from a region part, so it always has an entry in
        // partsOnNet; a net shared only among members is not a boundary net.
        var boundary = nets.Where(n => partsOnNet[n].Any(r => !members.Contains(r))).ToHashSet(StringComparer.Ordinal);

        var steps = MainSequence(block.Parts, boundary);
        // Boundary nets follow their first appearance in the reading sequence; a net never reached
        // as a step sorts last through int.MaxValue, and ties fall back to ordinal name order.
        var boundaryNets = boundary.OrderBy(net => FirstStep(steps, net)).ThenBy(net => net, StringComparer.Ordinal).ToImmutableArray();
        // Interior nets are non-boundary nets with at least two pin uses inside the region; a net
        // on one pin, or shared only with parts outside, is left out.
        var interior = nets.Where(n => !boundary.Contains(n) && block.Parts.Sum(p => p.PinNets.Values.Count(v => v.Equals(n, StringComparison.Ordinal))) >= 2).Order(StringComparer.Ordinal).ToImmutableArray();

        var (topologyFamily, roles) = Roles(block.Parts);
        return new RegionReadingPlan(
            block.Instance,
            topologyFamily,
            steps,
            SupportOwners(block.Parts, decoupling),
            interior,
            boundaryNets,
            ChannelIsomorphism.Signature(block.Parts),
            block.Anchor.Header is { } header ? [header.RefDes] : ImmutableArray<string>.Empty,
            [.. block.Parts.Select(p => p.RefDes).Order(StringComparer.Ordinal)],
            roles);
    }

    /// <summary>
    /// Groups region plans by channel signature. Within a group, the first plan by region id is
    /// canonical; a plan joins the group when it is the canonical one or its parts map onto the
    /// canonical parts. Only groups with at least two regions are kept.
    /// </summary>
    internal static ImmutableArray<ReadingChannelGroup> ChannelGroups(ImmutableArray<RegionReadingPlan> plans, BoardDesign design)
    {
        ArgumentNullException.ThrowIfNull(design);
        var byRef = design.Parts.ToDictionary(p => p.RefDes, StringComparer.Ordinal);
        var groups = new List<ReadingChannelGroup>();
        foreach (var group in plans.GroupBy(p => p.ChannelSignature, StringComparer.Ordinal))
        {
            var ordered = group.OrderBy(p => p.RegionId, StringComparer.Ordinal).ToArray();
            // The canonical plan is the first by region id; every plan's movable parts must exist
            // in the design, or the lookup throws.
            var canonical = ordered[0].MovableParts.Select(r => byRef[r]).ToList();
            var followers = ImmutableArray.ToImmutableArray(ordered
                .Where(p => p == ordered[0] || ChannelIsomorphism.TryMapParts(canonical, p.MovableParts.Select(r => byRef[r]).ToList(), out _, out _))
                .Select(p => p.RegionId));
            // A signature shared by plans whose parts fail to map can leave a single region, and
            // such groups are dropped.
            if (followers.Length >= 2) groups.Add(new ReadingChannelGroup(group.Key, followers));
        }

        // Groups are ordered by their first region id, which is also their canonical region.
        return [.. groups.OrderBy(g => g.RegionIds[0], StringComparer.Ordinal)];
    }

    private static bool IsRail(string net) => LayoutNets.IsPositiveRail(net) || LayoutNets.IsGround(net) || LayoutNets.IsNoConnect(net);

    private static int FirstStep(ImmutableArray<ReadingStep> steps, string net)
    {
        // FirstOrDefault gives a default step when nothing matches, and IndexOf then yields -1
        // unless a real step equals that default.
        var index = steps.IndexOf(steps.FirstOrDefault(step => step.Net.Equals(net, StringComparison.Ordinal)));
        return index < 0 ? int.MaxValue : index;
    }

    /// <summary>
    /// Numeric pin names sort by value, so "2" comes before "10"; non-numeric names sort after all
    /// numeric ones, by ordinal text. NumberStyles.None rejects signs and whitespace, so "-1"
    /// counts as non-numeric.
    /// </summary>
    private static IEnumerable<KeyValuePair<string, string>> PinsInOrder(DesignPart part) => part.PinNets.OrderBy(kv => int.TryParse(kv.Key, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : int.MaxValue).ThenBy(kv => kv.Key, StringComparer.Ordinal);

    /// <summary>
    /// Breadth-first walk starting from boundary-touching parts: at each part, its signal pins in
    /// pin order, each net queueing its not-yet-visited in-region users before moving on (the
    /// "how to read" ladder); remaining parts are walked afterwards in reference order.
    /// </summary>
    private static ImmutableArray<ReadingStep> MainSequence(IReadOnlyList<DesignPart> parts, HashSet<string> boundary)
    {
        // Boundary-touching parts come first, then every part in reference order, so parts
        // unreachable through signal nets still get walked; Visit skips any part already visited.
        var roots = parts.Where(p => p.PinNets.Values.Any(boundary.Contains))
            .OrderBy(p => p.RefDes, StringComparer.Ordinal)
            .Concat(parts.OrderBy(p => p.RefDes, StringComparer.Ordinal));

        var visited = new HashSet<string>(StringComparer.Ordinal);
        ImmutableArray<ReadingStep>.Builder sequence = ImmutableArray.CreateBuilder<ReadingStep>();
        foreach (var root in roots) Visit(root, parts, visited, sequence);
        return sequence.ToImmutable();
    }

    private static void Visit(DesignPart start, IReadOnlyList<DesignPart> parts, HashSet<string> visited, ImmutableArray<ReadingStep>.Builder steps)
    {
        // A root reached by an earlier walk is skipped here, so each part contributes its steps
        // exactly once.
        if (!visited.Add(start.RefDes)) return;

        var queue = new Queue<DesignPart>();
        queue.Enqueue(start);
        while (queue.Count > 0)
        {
            var part = queue.Dequeue();
            // Rail and no-connect pins produce no steps and queue no neighbours, so parts joined
            // only by power or ground are not linked by the walk.
            foreach (var (pin, net) in PinsInOrder(part).Where(kv => !IsRail(kv.Value)))
            {
                steps.Add(new ReadingStep(part.RefDes, pin, net));
                // The candidate list is materialised before marking, and parts are marked visited
                // at enqueue time, so a part sharing several nets with the current one is queued
                // only once.
                foreach (var next in parts.Where(q => !visited.Contains(q.RefDes) && q.PinNets.ContainsValue(net)).OrderBy(q => q.RefDes, StringComparer.Ordinal).ToList())
                {
                    visited.Add(next.RefDes);
                    queue.Enqueue(next);
                }
            }
        }
    }

    /// <summary>
    /// The region's support population: design-wide decoupling owners that lie in the region,
    /// then resistor and capacitor pull-ups or shunts owned by the first in-region multi-pin,
    /// non-connector part on their signal net.
    /// </summary>
    private static ImmutableDictionary<string, string> SupportOwners(IReadOnlyList<DesignPart> parts, ImmutableDictionary<string, string> decoupling)
    {
        var members = parts.Select(p => p.RefDes).ToHashSet(StringComparer.Ordinal);
        var owners = ImmutableDictionary.CreateBuilder<string, string>(StringComparer.Ordinal);

        // Decoupling ownership is kept only where the owner belongs to this region.
        foreach (var kv in decoupling.Where(kv => members.Contains(kv.Value))) owners[kv.Key] = kv.Value;

        // Signal loads around a hub: a two-terminal support resolved as a pull-up or shunt on a
        // signal net is owned by the in-region hub that shares that net.
        foreach (var part in parts.Where(p => !owners.ContainsKey(p.RefDes) && (p.SemanticSymbolLibId is "Device:R" or "Device:C")))
        {
            // The pull-up reading is tried before the shunt reading, so a part matching both is
            // treated as a pull-up.
            var signal = ComponentRoleClassifier.TryResolvePullup(part, out var pullSignal, out _) ? pullSignal
                : ComponentRoleClassifier.TryResolveShunt(part, out var shuntSignal, out _) ? shuntSignal : null;
            if (signal is null) continue;
            // The hub is the first part by reference with more than two pins, not a connector, and
            // on the same signal net; a part without such a neighbour gets no owner.
            var hub = parts.Where(q => !q.RefDes.Equals(part.RefDes, StringComparison.Ordinal) && q.PinNets.Count > 2 && !q.SemanticSymbolLibId.StartsWith("Connector", StringComparison.Ordinal) && q.PinNets.ContainsValue(signal)).OrderBy(q => q.RefDes, StringComparer.Ordinal).FirstOrDefault();
            if (hub is not null) owners[part.RefDes] = hub.RefDes;
        }

        return owners.ToImmutable();
    }

    /// <summary>Named family roles from the relay-driver or RS-485 classifier, then a pose role for every part not yet named.</summary>
    private static (string TopologyFamily, ImmutableDictionary<string, string> Roles) Roles(IReadOnlyList<DesignPart> parts)
    {
        var roles = ImmutableDictionary.CreateBuilder<string, string>(StringComparer.Ordinal);
        string? topologyFamily = null;
        // Relay-driver classification is tried first; when it succeeds, the RS-485 classifier is
        // never consulted.
        if (RelayDriverLayout.TryClassify(parts, out var relay) && relay is not null)
        {
            topologyFamily = "relay-driver";
            roles[relay.Relay.RefDes] = "relay";
            roles[relay.Bjt.RefDes] = "driver";
            roles[relay.BaseRes.RefDes] = "base-resistor";
            roles[relay.Flyback.RefDes] = "flyback";
            roles[relay.Terminal.RefDes] = "terminal";
        }
        else if (Rs485Layout.TryClassify(parts, out var rs485) && rs485 is not null)
        {
            topologyFamily = "rs485";
            roles[rs485.Transceiver.RefDes] = "transceiver";
            roles[rs485.Terminal.RefDes] = "terminal";
            roles[rs485.Cap.RefDes] = "bulk-cap";
            roles[rs485.BiasUp.RefDes] = "bias-up";
            roles[rs485.Termination.RefDes] = "termination";
            roles[rs485.BiasDown.RefDes] = "bias-down";
        }

        // Pose for the rest: a part already in a named role keeps it.
        foreach (var (part, pose) in parts.Where(p => !roles.ContainsKey(p.RefDes)).Select(p => (p, pose: ComponentRoleClassifier.ClassifyPose(p))).Where(t => t.pose is not null).Select(t => (t.p, t.pose!.Value)))
            roles[part.RefDes] = pose.ToString().ToLowerInvariant();
        // The topology family stays null when neither classifier matches.
        return (topologyFamily, roles.ToImmutable());
    }
}
