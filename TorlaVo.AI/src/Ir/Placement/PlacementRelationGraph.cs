using System.Collections.Immutable;
using TorlaVo.Core.DesignQuality.Rules;

namespace TorlaVo.AI.Ir.Placement;

/// <summary>
/// The validated relation graph (T0130).  Attach edges pass through every
/// admission test; group and flow relations contribute only their roots, so
/// a population that admits nothing is disconnected by construction.
/// </summary>
public sealed class PlacementRelationGraph
{
    public static readonly ImmutableHashSet<ObligationClass> RequiredClasses =
        ImmutableHashSet.Create(
            ObligationClass.LoadCapToCrystal, ObligationClass.CrystalToIc,
            ObligationClass.Decoupling, ObligationClass.Bulk,
            ObligationClass.ResistorToWatchedPin, ObligationClass.DividerResistor,
            ObligationClass.PullupDownToWatchedPin);

    /// <summary>Depth ceiling: one IC, its local network, and one dependent.</summary>
    private const int MaxDepth = 3;

    private readonly Dictionary<string, string> _blockOf;

    private PlacementRelationGraph(ImmutableArray<AdmittedEdge> admitted,
        ImmutableArray<RejectedEdge> rejected, Dictionary<string, string> blockOf,
        ImmutableArray<string> roots, ImmutableArray<GroupRelation> groups,
        ImmutableArray<string> flow)
    {
        Admitted = admitted;
        Rejected = rejected;
        _blockOf = blockOf;
        Roots = roots;
        Groups = groups;
        Flow = flow;
        // Each admitted edge gets one ledger entry, marked required when its final class is in
        // RequiredClasses.
        Ledger = [.. admitted.Select(e => new Obligation(e, RequiredClasses.Contains(e.Edge.Class)))];
    }

    public ImmutableArray<AdmittedEdge> Admitted { get; }
    public ImmutableArray<RejectedEdge> Rejected { get; }
    /// <summary>Refusals from Asserted relations only; a caller fault must
    /// fail the build rather than degrade silently.</summary>
    public ImmutableArray<RejectedEdge> AssertionFailures =>
        [.. Rejected.Where(r => r.Source == RelationSource.Asserted)];
    public ImmutableArray<string> Roots { get; }
    public ImmutableArray<GroupRelation> Groups { get; }
    public ImmutableArray<string> Flow { get; }
    public ImmutableArray<Obligation> Ledger { get; }

    /// <summary>
    /// Throws KeyNotFoundException for a reference not among the view's parts.
    /// </summary>
    public string BlockOf(string reference) => _blockOf[reference];

    public static PlacementRelationGraph Build(CircuitView view, RelationInputs inputs)
    {
        ArgumentNullException.ThrowIfNull(view);
        ArgumentNullException.ThrowIfNull(inputs);

        var admitted = new List<AdmittedEdge>();
        var rejected = new List<RejectedEdge>();
        var ownerOf = new Dictionary<string, string>(StringComparer.Ordinal);

        // T0130 1.1: one admission path, fed asserted, arranged, proposed and
        // deterministic relations alike; a relation transcribes its members'
        // pins and discovers nothing.  Order keeps the topology deterministic.
        foreach (var (edge, source) in Ordered(inputs))
        {
            var reason = Refusal(view, inputs, ownerOf, edge, out var validity);
            if (reason != null)
            {
                rejected.Add(new RejectedEdge(edge, source, reason));
                continue;
            }
            // Recorded before the next edge is tested, so later edges in the same pass see this
            // attachment in their duplicate, cycle and depth checks.
            ownerOf[edge.Member] = edge.Owner;
            admitted.Add(new AdmittedEdge(edge with { Class = ClassOf(view, edge) },
                source, validity.TerminalMap, AttachKind.Adjacent));
        }

        // T0130 1.2: a member's block joins the driver's block when every
        // part in it is passive support; otherwise the member stays adjacent.
        var blockOf = view.Parts.ToDictionary(
            p => p.Reference, p => p.Block, StringComparer.Ordinal);
        var kinds = new List<AdmittedEdge>();
        // Roots first: shallowest members are decided before their dependents,
        // ties in admission order.
        foreach (var edge in admitted
            .OrderBy(e => Depth(ownerOf, e.Edge.Member))
            .ThenBy(e => admitted.IndexOf(e)))
        {
            var memberBlock = blockOf[edge.Edge.Member];
            // Cotenants are read through the current blockOf, so a block already merged into a
            // driver is judged as a whole, including parts merged in by earlier edges.
            var cotenant = view.Parts.Where(p => blockOf[p.Reference] == memberBlock);
            // A support part has two pins or is a crystal; a single multi-pin part in the member's
            // block keeps the edge Adjacent and the block separate.
            var shares = memberBlock == blockOf[edge.Edge.Owner] || cotenant.All(IsSupportPart);
            if (shares)
            {
                var drivers = blockOf[edge.Edge.Owner];
                foreach (var reference in
                    blockOf.Where(kv => kv.Value == memberBlock).Select(kv => kv.Key).ToList())
                    blockOf[reference] = drivers;
            }
            kinds.Add(edge with { Kind = shares ? AttachKind.SameBlock : AttachKind.Adjacent });
        }

        // Admission order is restored here, since kinds was built in depth order; this assumes
        // edge keys are unique among admitted edges.
        admitted = [.. admitted.Select(a =>
            kinds.First(k => k.Edge.Key == a.Edge.Key))];

        // T0130 1.3: one root per non-anchor block, after the merges above.
        var deterministicRoots = view.Parts
            .Where(p => !p.IsAnchorConnector)
            .Select(p => blockOf[p.Reference]).Distinct(StringComparer.Ordinal).ToArray();
        var roots = deterministicRoots.ToImmutableArray();

        // T0130 1.4: group and flow terms come from the arranged relations;
        // without any, they fall back to the deterministic relation.
        var layoutSource = inputs.Arranged.Groups.Length + inputs.Arranged.Flow.Length > 0
            ? inputs.Arranged : inputs.Deterministic;
        var rootSet = roots.ToHashSet(StringComparer.Ordinal);
        // Flow keeps only surviving roots, first occurrence wins; roots the layout source omits
        // are appended in root order, so every root appears exactly once.
        var flow = layoutSource.Flow.Where(rootSet.Contains).Distinct(StringComparer.Ordinal).ToList();
        flow.AddRange(roots.Where(r => !flow.Contains(r, StringComparer.Ordinal)));

        var groups = layoutSource.Groups
            .Select(g => g with { Roots = [.. g.Roots.Where(rootSet.Contains).Distinct(StringComparer.Ordinal)] })
            .Where(g => g.Roots.Length >= 2)
            .ToImmutableArray();

        return new PlacementRelationGraph(
            admitted.ToImmutableArray(), rejected.ToImmutableArray(),
            blockOf, roots, groups, [.. flow]);
    }

    private static IEnumerable<(AttachRelation Edge, RelationSource Source)> Ordered(RelationInputs inputs)
    {
        var sources = new (PlacementRelations Set, RelationSource Source)[]
        {
            (inputs.Asserted, RelationSource.Asserted),
            (inputs.Arranged, RelationSource.Arranged),
            (inputs.Proposed, RelationSource.Proposed),
            (inputs.Deterministic, RelationSource.Deterministic),
        };
        // Sources are visited in the order asserted, arranged, proposed, deterministic, and each
        // set is sorted by member, owner, then joined owner pins, so the same inputs always admit
        // the same edges.
        return sources.SelectMany(s => s.Set.Attach
            .OrderBy(e => e.Member, StringComparer.Ordinal)
            .ThenBy(e => e.Owner, StringComparer.Ordinal)
            .ThenBy(e => string.Join(",", e.OwnerPins), StringComparer.Ordinal)
            .Select(e => (e, s.Source)));
    }

    /// <summary>T0130 1.1: first failing test names the refusal.</summary>
    private static string? Refusal(CircuitView view, RelationInputs inputs,
        Dictionary<string, string> ownerOf, AttachRelation edge,
        out AttachValidity validity)
    {
        validity = AttachValidity.Check(view, edge);
        // Checks run in a fixed order and the first failure is the reason recorded, so withdrawal
        // outranks an invalid edge and both outrank a duplicate member.
        if (inputs.Withdrawn.Contains(edge.Key)) return "withdrawn by the caller";
        if (!validity.Valid) return validity.Reason;
        // A member takes only one owner; the first admitted edge for it wins, so the earlier
        // sources in Ordered take precedence.
        if (ownerOf.ContainsKey(edge.Member)) return "member already attached";

        // The chain through the new edge must be acyclic and span at most
        // MaxDepth links.
        if (RootChain(ownerOf, edge.Owner).Contains(edge.Member, StringComparer.Ordinal))
            return "would close a cycle";
        // Counts links, not parts: an owner at depth 1 plus this link plus a member that already
        // has one child gives 1 + 1 + 1 = 3, which passes; one more level fails.
        if (Depth(ownerOf, edge.Owner) + 1 + Height(ownerOf, edge.Member) > MaxDepth)
            return "chain depth over three";
        return null;
    }

    private static List<string> RootChain(Dictionary<string, string> ownerOf, string part)
    {
        var chain = new List<string> { part };
        // The Contains guard stops the walk on a loop, so a cyclic map still returns a finite
        // chain and Depth stays bounded.
        while (ownerOf.TryGetValue(chain[^1], out var owner)
            && !chain.Contains(owner, StringComparer.Ordinal))
            chain.Add(owner);
        return chain;
    }

    private static int Depth(Dictionary<string, string> ownerOf, string part)
        => RootChain(ownerOf, part).Count - 1;

    private static int Height(Dictionary<string, string> ownerOf, string part)
    {
        var children = ownerOf.Where(kv => kv.Value == part).Select(kv => kv.Key).ToList();
        return children.Count == 0 ? 0 : 1 + children.Max(c => Height(ownerOf, c));
    }

    private static ObligationClass ClassOf(CircuitView view, AttachRelation edge)
    {
        if (edge.Class != ObligationClass.Other) return edge.Class;
        var member = view.ByReference[edge.Member];
        var owner = view.ByReference[edge.Owner];
        if (IsCrystal(member)) return ObligationClass.CrystalToIc;
        // A termination carries no class of its own; the crystal it loads does.
        return IsCrystal(owner) && member.Pins.Length == 2
            ? ObligationClass.LoadCapToCrystal : ObligationClass.Other;
    }

    internal static bool IsCrystal(CircuitPart part)
        => TorlaVo.Core.DesignQuality.Rules.SupportOwnershipClassification
            .IsCrystalSemanticOwner(part.Reference, part.LibId, part.Pins.Length);

    private static bool IsSupportPart(CircuitPart part)
        => part.Pins.Length == 2 || IsCrystal(part);
}
