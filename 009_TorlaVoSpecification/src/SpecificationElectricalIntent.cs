using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Logical;

namespace TorlaVo.Specification;

/// <summary>
/// The reviewed electrical intent for a prepared circuit: one choice for every proposed part with
/// its pins, and one for every declared net.
/// </summary>
public sealed record SpecificationElectricalIntent(
    IReadOnlyList<SpecificationElectricalPartChoice> Parts,
    IReadOnlyList<SpecificationElectricalNetChoice> Nets)
{
    /// <summary>
    /// Throws ArgumentException on the first gap: every reviewed part, pin and net needs exactly one
    /// explicit choice, in an existing block, with its policy, descriptor and connection reviewed.
    /// </summary>
    public void Validate(SpecificationSnapshot snapshot, SpecificationConnectionReview review)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(review);
        if (Parts is null || Nets is null || Parts.Any(part => part is null || part.Pins is null) || Nets.Any(net => net is null))
            throw new ArgumentException("Review every proposed part and net.");
        if (Parts.Count != review.Parts.Count || !Parts.Select(part => part.Reference).ToHashSet(StringComparer.Ordinal)
                .SetEquals(review.Parts.Select(part => part.Reference)))
            throw new ArgumentException("Review every proposed part exactly once.");
        var modules = snapshot.Root.LogicalDesignGraph.Modules.Select(module => module.Id).ToHashSet();
        // A pin's net is the one the review connects it to; pins no net claims are unconnected.
        var netOf = review.Connections.GroupBy(endpoint => (endpoint.Reference, endpoint.Number))
            .ToDictionary(group => group.Key, group => group.First().Net);
        var declared = review.Connections.Select(endpoint => endpoint.Net).ToHashSet(StringComparer.Ordinal);
        if (Nets.Count != declared.Count || !Nets.Select(net => net.Name).ToHashSet(StringComparer.Ordinal).SetEquals(declared))
            throw new ArgumentException("Review every declared net exactly once.");
        var netKinds = Nets.ToDictionary(net => net.Name, net => net.Kind, StringComparer.Ordinal);
        foreach (var part in Parts)
        {
            var source = review.Parts.Single(candidate => candidate.Reference == part.Reference);
            if (!modules.Contains(part.ModuleId)) throw new ArgumentException($"Choose the functional block of {part.Reference}.");
            SpecificationIntake.RequireText(part.Role, 200, $"Role of {part.Reference}");
            if (part.BindingPolicy == "exact")
                SpecificationIntake.RequireText(part.ManufacturerPartNumber, 200, $"Manufacturer part number of {part.Reference}");
            else if (part.BindingPolicy == "generic")
            {
                if (part.GenericPolicy is not ("allow-equivalent" or "family-qualified" or "user-approved-substitution"))
                    throw new ArgumentException($"Choose how {part.Reference} may be substituted.");
            }
            else throw new ArgumentException($"Choose an exact or generic part policy for {part.Reference}.");
            if (part.Pins.Count != source.Pins.Select(pin => pin.Number).Distinct(StringComparer.Ordinal).Count() ||
                !part.Pins.Select(pin => pin.Number).ToHashSet(StringComparer.Ordinal).SetEquals(source.Pins.Select(pin => pin.Number)))
                throw new ArgumentException($"Review every pin of {part.Reference} exactly once.");
            foreach (var pin in part.Pins)
            {
                string label = part.Reference + "." + pin.Number;
                if (string.IsNullOrWhiteSpace(pin.Direction) || string.IsNullOrWhiteSpace(pin.SignalType) || string.IsNullOrWhiteSpace(pin.ElectricalDomain))
                    throw new ArgumentException($"Choose the direction, signal type and domain of pin {label}.");
                SpecificationIntake.RequireText(pin.Function, 300, $"Function of pin {label}");
                string? net = netOf.GetValueOrDefault((part.Reference, pin.Number));
                // Only a pin that no net claims may be left intentionally open, and then with a reason.
                if (pin.NoConnectReason is not null)
                {
                    if (net is not null) throw new ArgumentException($"Pin {label} is connected to {net} and cannot be left open.");
                    SpecificationIntake.RequireText(pin.NoConnectReason, 1000, $"Reason pin {label} is left open");
                }
                pin.Voltage?.ValidateSource(snapshot);
                SpecificationPinInputTie.Validate(pin.InputTie, net is null ? null : netKinds.GetValueOrDefault(net), pin.NoConnectReason);
            }
        }
        SpecificationCircuitReferenceAssignment.Validate(snapshot, Parts);
        var existing = snapshot.Root.LogicalDesignGraph.Nets.Select(net => net.Id).ToHashSet();
        foreach (var net in Nets)
        {
            if (!SpecificationElectricalNetEditor.Kinds.Contains(net.Kind) || string.IsNullOrWhiteSpace(net.ElectricalDomain))
                throw new ArgumentException($"Choose the kind and domain of net {net.Name}.");
            if (net.Destination is { } destination)
            {
                SpecificationIntake.RequireText(destination.Name, 200, $"Board name of net {net.Name}");
                SpecificationIntake.RequireText(destination.Rationale, 1000, $"Reason for the board signal of {net.Name}");
                if (destination.ExistingNetId is { } id && !existing.Contains(id))
                    throw new ArgumentException($"Net {net.Name} joins a signal that is not in this specification.");
            }
        }
    }
}

/// <summary>
/// The reviewed choice for one proposed part: its block, role, binding policy with the part number
/// or substitution policy, its pins, and a new board reference where the proposal's is taken.
/// </summary>
public sealed record SpecificationElectricalPartChoice(
    string Reference,
    DesignModuleId ModuleId,
    string Role,
    string BindingPolicy,
    string? ManufacturerPartNumber,
    string? GenericPolicy,
    IReadOnlyList<SpecificationElectricalPinChoice> Pins)
{
    public SpecificationCircuitReferenceAssignment? ReferenceAssignment { get; init; }

    /// <summary>The reference the part takes on the board.</summary>
    public string BoardReference => ReferenceAssignment?.Reference ?? Reference;
}

/// <summary>The reviewed descriptor of one pin, its function, why it is left open, its voltage range change and held input level.</summary>
public sealed record SpecificationElectricalPinChoice(
    string Number,
    string Direction,
    string SignalType,
    string ElectricalDomain,
    string Function,
    string? NoConnectReason,
    SpecificationPinVoltageChange? Voltage,
    LogicalInputTie? InputTie);

/// <summary>A board reference given to a proposed part in place of its proposal reference, and why.</summary>
public sealed record SpecificationCircuitReferenceAssignment(string Reference, string Rationale)
{
    /// <summary>
    /// Every board reference is distinct from the others and from the references already on the
    /// board, ignoring case; a new reference needs a reason.
    /// </summary>
    public static void Validate(SpecificationSnapshot snapshot, IReadOnlyList<SpecificationElectricalPartChoice> parts)
    {
        var existing = SpecificationElectricalReader.Read(snapshot).SelectMany(receipt => receipt.Parts)
            .Select(part => part.Reference).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var part in parts)
        {
            if (part.ReferenceAssignment is { } assignment)
            {
                SpecificationIntake.RequireText(assignment.Reference, 50, $"Board reference of {part.Reference}");
                SpecificationIntake.RequireText(assignment.Rationale, 1000, $"Reason for the board reference of {part.Reference}");
            }
            if (existing.Contains(part.BoardReference))
                throw new ArgumentException($"{part.BoardReference} is already on the board. Choose an unused board reference for {part.Reference}.");
            if (!used.Add(part.BoardReference))
                throw new ArgumentException($"{part.BoardReference} is given to two parts. Choose a distinct board reference.");
        }
    }

    /// <summary>
    /// The lowest free reference of the same family: for example "R3" with R1 to R4 occupied gives "R5".
    /// </summary>
    public static string Next(string reference, IReadOnlySet<string> occupied)
    {
        string family = reference.TrimEnd("0123456789".ToCharArray());
        if (family.Length == 0) family = "U";
        for (int number = 1; ; number++)
        {
            string candidate = family + number;
            if (!occupied.Contains(candidate)) return candidate;
        }
    }
}
