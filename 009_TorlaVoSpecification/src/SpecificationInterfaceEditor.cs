using TorlaVo.Core.Design.Contracts;

namespace TorlaVo.Specification;

/// <summary>One signal port of an interface as edited. A port without an id is new; removal only applies to existing ports.</summary>
public sealed class SpecificationInterfacePortEditor : SpecificationViewForm
{
    private string _name, _direction, _signalType, _domain;
    private bool _remove;

    public SpecificationInterfacePortEditor(DesignPortId? id, string name, string direction, string signalType, string domain, bool remove = false)
    {
        Id = id;
        (_name, _direction, _signalType, _domain, _remove) = (name, direction, signalType, domain, remove);
    }

    public DesignPortId? Id { get; }
    public string Name { get => _name; set => Set(ref _name, value); }
    public string Direction { get => _direction; set => Set(ref _direction, value); }
    public string SignalType { get => _signalType; set => Set(ref _signalType, value); }
    public string Domain { get => _domain; set => Set(ref _domain, value); }
    public bool Remove { get => _remove; set => Set(ref _remove, value && Id is not null); }
}

/// <summary>
/// Reviews an interface and its signal ports: either a new interface the model proposed for a
/// block, or a revision of an existing interface in which every existing port is kept, changed or
/// explicitly removed.
/// </summary>
public sealed class SpecificationInterfaceEditor : SpecificationViewForm
{
    private readonly List<SpecificationInterfacePortEditor> _ports = [];
    private string _name, _direction, _signalType, _domain;

    /// <summary>A new interface as proposed, named by the suggestion text.</summary>
    public SpecificationInterfaceEditor(string name, SpecificationInterfaceProposal proposal)
    {
        (_name, _direction, _signalType, _domain) = (name, proposal.Direction, proposal.SignalType, proposal.Domain);
        foreach (var port in proposal.Ports)
            Track(new SpecificationInterfacePortEditor(null, port.Name, port.Direction, port.SignalType, port.Domain));
    }

    /// <summary>An existing interface of the snapshot, with its ports as saved.</summary>
    public SpecificationInterfaceEditor(SpecificationSnapshot snapshot, DesignInterfaceId id)
    {
        var graph = snapshot.Root.LogicalDesignGraph;
        var item = graph.Interfaces.SingleOrDefault(value => value.Id == id) ?? throw new ArgumentException("Choose an existing interface.", nameof(id));
        Id = id;
        (_name, _direction, _signalType, _domain) = (item.Name, item.Descriptor.Direction, item.Descriptor.SignalType, item.Descriptor.ElectricalDomain);
        foreach (var port in graph.Ports.Where(port => port.InterfaceId == id))
            Track(new SpecificationInterfacePortEditor(port.Id, port.Name, port.Descriptor.Direction, port.Descriptor.SignalType, port.Descriptor.ElectricalDomain));
    }

    /// <summary>The existing interface under revision; null for a new one.</summary>
    public DesignInterfaceId? Id { get; }
    public IReadOnlyList<SpecificationInterfacePortEditor> Ports => _ports;
    public string Name { get => _name; set => Set(ref _name, value); }
    public string Direction { get => _direction; set => Set(ref _direction, value); }
    public string SignalType { get => _signalType; set => Set(ref _signalType, value); }
    public string Domain { get => _domain; set => Set(ref _domain, value); }

    /// <summary>
    /// Loads a proposed revision of this interface for review: its name, descriptor and port rows
    /// replace the saved ones.
    /// </summary>
    public void Explore(SpecificationInterfaceChange change)
    {
        if (Id is null || change.Id != Id) throw new ArgumentException("Explore a revision of this interface.", nameof(change));
        (Name, Direction, SignalType, Domain) = (change.Name, change.Direction, change.SignalType, change.Domain);
        _ports.Clear();
        foreach (var port in change.Ports)
            Track(new SpecificationInterfacePortEditor(port.Id, port.Name, port.Direction, port.SignalType, port.Domain, port.Remove));
        Changed(nameof(Ports));
    }

    /// <summary>The reviewed new interface, checked for one to sixteen distinct valid ports.</summary>
    public SpecificationInterfaceProposal Build()
    {
        var proposal = new SpecificationInterfaceProposal(Direction, SignalType, Domain,
            _ports.Where(port => !port.Remove).Select(port => new SpecificationPortProposal(port.Name, port.Direction, port.SignalType, port.Domain)).ToArray());
        SpecificationArchitectureProposal.Interface(Name, proposal);
        return proposal;
    }

    /// <summary>The reviewed revision of the existing interface, listing every port once.</summary>
    public SpecificationInterfaceChange BuildChange()
    {
        if (Id is not { } id) throw new InvalidOperationException("Only an existing interface can be revised.");
        return new(id, Name, Direction, SignalType, Domain,
            _ports.Select(port => new SpecificationInterfacePortChange(port.Id, port.Name, port.Direction, port.SignalType, port.Domain, port.Remove)).ToArray());
    }

    private void Track(SpecificationInterfacePortEditor port)
    {
        _ports.Add(port);
        port.PropertyChanged += (_, _) => Changed(nameof(Ports));
    }
}
