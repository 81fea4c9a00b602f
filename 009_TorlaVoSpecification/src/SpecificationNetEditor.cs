using TorlaVo.Core.Design.Logical;
using TorlaVo.Core.Design.Contracts;
using System.Runtime.CompilerServices;

namespace TorlaVo.Specification;

/// <summary>A compact, reviewable electrical signal editor for an existing signal or a new signal.</summary>
public sealed class SpecificationNetEditor : SpecificationViewForm
{
    private string _name;
    private string _kind;
    private string _domain;
    private bool _reviewed, _remove;
    private readonly string _originalName;
    private readonly string _originalKind;
    private readonly string _originalDomain;
    private readonly HashSet<DesignPinId> _originalPins;
    /// <summary>Explains an invalid change and requires another review.</summary>
    public string Problem { get; private set; } = "";

    /// <summary>Initialises selection and confirmation state from the supplied specification and signal.</summary>
    public SpecificationNetEditor(SpecificationSnapshot snapshot, DesignNetId? id)
    {
        Snapshot = snapshot;
        Id = id;
        var graph = snapshot.Root.LogicalDesignGraph;
        // Single throws when a supplied id matches no net, so the id must come from this snapshot.
        var net = id is { } selected ? graph.Nets.Single(net => net.Id == selected) : null;
        _originalName = _name = net?.Name ?? "";
        _originalKind = _kind = net?.Kind ?? "signal";
        _originalDomain = _domain = net?.ElectricalDomain ?? "";
        // A pin counts as an original member only when its id value is among the net's endpoints;
        // for a new signal this set is empty.
        _originalPins = graph.Pins.Where(pin => net?.EndpointIds.Contains(pin.Id.Value) == true).Select(pin => pin.Id).ToHashSet();
        // ToDictionary throws if two receipts list the same part id.
        var names = SpecificationElectricalReader.Read(snapshot).SelectMany(receipt => receipt.Parts).ToDictionary(part => part.PartId, part => part.Reference);
        Pins = graph.Pins.Select(pin =>
        {
            // Parts missing from the electrical reader fall back to their role, and Single throws
            // unless exactly one part in the graph has that id.
            var owner = names.GetValueOrDefault(pin.PartId) ?? graph.Parts.Single(part => part.Id == pin.PartId).Role;
            // SingleOrDefault throws if a pin sits on more than one net; a pin on no net reads as
            // intentionally open only when a no-connect names it.
            var wiredTo = graph.Nets.SingleOrDefault(value => value.EndpointIds.Contains(pin.Id.Value))?.Name
                ?? (graph.NoConnects.Any(open => open.EndpointId == pin.Id.Value) ? "Intentionally open" : "Unresolved");
            return new SpecificationNetPin(pin.Id, owner + " · Pin " + pin.SymbolPinKey + " · " + pin.Function,
                wiredTo + " · " + pin.Descriptor.ElectricalDomain, _originalPins.Contains(pin.Id), !pin.PortId.HasValue);
        })
        .OrderBy(pin => pin.Label, StringComparer.Ordinal).ToArray();
        // Toggling any pin's membership clears the problem text and the review, so a reviewed
        // state always matches the shown pin choices.
        foreach (var pin in Pins) pin.PropertyChanged += (_, _) => Invalidate();
        // A new signal has no net, so the null comparison is false and it can never be removed; an
        // existing net is removable only with zero endpoints.
        CanRemove = net?.EndpointIds?.Count == 0;
    }

    /// <summary>Reviewable project snapshot being changed.</summary>
    public SpecificationSnapshot Snapshot { get; }
    /// <summary>Existing signal being refined. Empty for a new signal.</summary>
    public DesignNetId? Id { get; }
    /// <summary>Every endpoint in the current specification with its edited membership.</summary>
    public IReadOnlyList<SpecificationNetPin> Pins { get; }
    /// <summary>Accepted signal types.</summary>
    public static IReadOnlyList<string> Kinds => SpecificationElectricalNetEditor.Kinds;
    /// <summary>Human signal name. No net names are guessed.</summary>
    public string Name { get => _name; set => Update(ref _name, value); }
    /// <summary>Signal type chosen from the accepted values.</summary>
    public string Kind { get => _kind; set => Update(ref _kind, value); }
    /// <summary>Electrical domain chosen from existing or human-entered value.</summary>
    public string Domain { get => _domain; set => Update(ref _domain, value); }
    /// <summary>Deletion is a separate choice.</summary>
    public bool Remove { get => _remove; set { Update(ref _remove, value); Changed(nameof(Keep)); } }
    /// <summary>True while the signal is kept.</summary>
    public bool Keep => !Remove;
    /// <summary>True only when the signal is empty and deletion makes sense.</summary>
    public bool CanRemove { get; }
    /// <summary>Selected endpoint count and relationship to the original signal.</summary>
    public string Membership => Count(Pins.Count(pin => pin.Selected), "pin") + " selected · " + Count(Pins.Count(pin => pin.Selected != _originalPins.Contains(pin.Id)), "connection change");
    /// <summary>Every endpoint whose signal relationship changes.</summary>
    public string ChangeSummary { get { var changes = Pins.Where(pin => pin.Selected != _originalPins.Contains(pin.Id)).Select(pin => pin.Label + " · " + pin.Current + " → " + (pin.Selected ? Name : "Unresolved")).ToArray(); return string.Join("\n", changes.Take(6)) + (changes.Length > 6 ? "\n" + Count(changes.Length - 6, "more connection change") + " below." : ""); } }
    /// <summary>The project stays untouched until something changes.</summary>
    public bool HasChanges => !Id.HasValue || Remove || Name != _originalName || Kind != _originalKind || Domain != _originalDomain || Pins.Any(pin => pin.Selected != _originalPins.Contains(pin.Id));
    /// <summary>Marks the current detailed choices as reviewed. Any later edit clears this.</summary>
    public bool Reviewed
    {
        get => _reviewed;
        // CanSave depends on Reviewed, so it is raised again on every review change, including the
        // reset done by Invalidate.
        set { Set(ref _reviewed, value); Changed(nameof(CanSave)); }
    }
    /// <summary>Save is available only after complete, changed, reviewed intent.</summary>
    public bool CanSave => Reviewed && HasChanges && (Remove ? CanRemove : !string.IsNullOrWhiteSpace(Name) && !string.IsNullOrWhiteSpace(Domain));
    /// <summary>Dialog title chosen from the task.</summary>
    public string Title => Id is null ? "Create a signal" : "Refine " + _originalName;

    /// <summary>Builds the replayable signal intent after a reviewed save.</summary>
    public SpecificationNetChange Build()
    {
        // The same gate as the Save button, so Build cannot bypass review or produce a blank name
        // or domain.
        if (!CanSave) throw new InvalidOperationException("Complete and review the signal choices before saving.");
        // Removal still carries the name, type, domain and selected pins; the Remove flag is what
        // tells the change apart.
        return new(Id, Name, Kind, Domain, Pins.Where(pin => pin.Selected).Select(pin => pin.Id).ToArray(), Remove);
    }

    /// <summary>Keeps the dialog open and marks review stale after a domain error.</summary>
    public void ReportProblem(string message)
    {
        Problem = message;
        // A reported error forces another review, but the edits themselves are kept.
        Reviewed = false;
        Changed(nameof(Problem));
    }

    private void Update<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Assigning an equal value neither raises a change nor clears the review.
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        Set(ref field, value, name);
        Invalidate();
    }

    private void Invalidate()
    {
        Problem = "";
        Reviewed = false;
        Changed(nameof(Problem));
        Changed(nameof(Membership));
        Changed(nameof(ChangeSummary));
        Changed(nameof(HasChanges));
    }

    /// <summary>
    /// Adds an "s" except for exactly one, so 0 pins, 1 pin and 2 pins.
    /// </summary>
    private static string Count(int count, string word) => count + " " + word + (count == 1 ? "" : "s");
}
