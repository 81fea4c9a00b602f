namespace TorlaVo.Specification;

/// <summary>A port offered for a proposed connection, by its id.</summary>
public sealed class SpecificationConnectionPortChoice : SpecificationViewForm
{
    private bool _selected;

    public SpecificationConnectionPortChoice(string id, bool selected)
    {
        Id = id;
        _selected = selected;
    }

    public string Id { get; }
    public bool Selected { get => _selected; set => Set(ref _selected, value); }
}

/// <summary>
/// Reviews a proposed signal between existing ports: its net name, electrical kind and domain, and
/// which unassigned ports it joins.
/// </summary>
public sealed class SpecificationConnectionEditor : SpecificationViewForm
{
    private readonly SpecificationSnapshot _snapshot;
    private readonly string _targetInterface;
    private string _name, _kind, _domain;

    public SpecificationConnectionEditor(SpecificationSnapshot snapshot, string? targetInterface, string name, SpecificationConnectionProposal proposal)
    {
        _snapshot = snapshot;
        _targetInterface = targetInterface ?? throw new ArgumentException("Choose the interface that owns this connection.", nameof(targetInterface));
        (_name, _kind, _domain) = (name, proposal.Kind, proposal.Domain);
        var graph = snapshot.Root.LogicalDesignGraph;
        // Ports already joined, left open on purpose or assigned to a pin are not offered; the
        // proposal's own ports stay listed so a stale choice is visible and fails on review.
        Ports = graph.Ports
            .Where(port => proposal.PortIds.Contains(port.Id.ToString(), StringComparer.Ordinal) ||
                !graph.Nets.Any(net => net.EndpointIds.Contains(port.Id.Value)) &&
                !graph.NoConnects.Any(open => open.EndpointId == port.Id.Value) && !graph.Pins.Any(pin => pin.PortId == port.Id))
            .Select(port => new SpecificationConnectionPortChoice(port.Id.ToString(),
                proposal.PortIds.Contains(port.Id.ToString(), StringComparer.Ordinal)))
            .ToArray();
        foreach (var port in Ports) port.PropertyChanged += (_, _) => Changed(nameof(Ports));
    }

    public IReadOnlyList<string> Kinds => SpecificationElectricalNetEditor.Kinds;
    public IReadOnlyList<SpecificationConnectionPortChoice> Ports { get; }
    public string Name { get => _name; set => Set(ref _name, value); }
    public string Kind { get => _kind; set => Set(ref _kind, value); }
    public string Domain { get => _domain; set => Set(ref _domain, value); }

    /// <summary>The reviewed connection, checked against the snapshot under the edited name.</summary>
    public SpecificationConnectionProposal Build()
    {
        var proposal = new SpecificationConnectionProposal(Kind, Domain, Ports.Where(port => port.Selected).Select(port => port.Id).ToArray());
        SpecificationArchitectureProposal.Connection(_snapshot, _targetInterface, Name, proposal);
        return proposal;
    }
}
