/*
 * Holds one proposed part from a connection review as editable state: its board reference, logical
 * module, role, binding policy with its dependent fields, and one pin editor per distinct pin
 * number. Any pin edit is raised again as a Pins change, so a listener on this form also sees
 * pin-level edits. Build turns the current state into a part choice and drops the fields that the
 * chosen policy does not use.
 */
using TorlaVo.Core.Design.Logical;

namespace TorlaVo.Specification;

public sealed class SpecificationElectricalPartEditor : SpecificationViewForm
{
    LogicalModule _module;
    string _boardReference, _role = "", _policy = "", _mpn = "", _generic = "", _referenceRationale = "";
    public SpecificationElectricalPartEditor(SpecificationConnectionPart part, IReadOnlyList<LogicalModule> modules,
        SpecificationConnectionReview review, SpecificationSnapshot snapshot = null,
        IReadOnlyList<SpecificationReviewSourceChoice> sources = null)
    {
        // The board reference starts equal to the source reference, so ReferenceChanged stays
        // false until it is edited.
        Source = part; Modules = modules; _boardReference = part.Reference;
        sources ??= SpecificationPinVoltageEditor.ResolveSources(snapshot);
        // Only the first pin of each number is kept, and it gets the comma-joined names of all
        // nets the review connects to it, for example "VCC, VBUS".
        Pins = part.Pins.DistinctBy(pin => pin.Number).Select(pin => new SpecificationElectricalPinEditor(pin,
            string.Join(", ", review.Connections.Where(endpoint => endpoint.Reference == part.Reference && endpoint.Number == pin.Number).Select(endpoint => endpoint.Net)),
            snapshot, sources)).ToArray();
        foreach (var pin in Pins) pin.PropertyChanged += (_, _) => Changed(nameof(Pins));
    }
    public SpecificationConnectionPart Source { get; }
    public string Reference => Source.Reference;
    public string Label => ReferenceLabel + " · " + Source.Value;
    public string ReferenceLabel => ReferenceChanged ? Reference + " → " + BoardReference : Reference;
    public string BoardReference
    {
        get => _boardReference;
        set { Set(ref _boardReference, value); Changed(nameof(ReferenceChanged)); Changed(nameof(ReferenceLabel)); Changed(nameof(Label)); }
    }
    public string ReferenceRationale { get => _referenceRationale; set => Set(ref _referenceRationale, value); }
    /// <summary>
    /// Uses an ordinal, case-sensitive comparison, so changing U1 to u1 counts as a change, even
    /// though the editor's reference suggestions compare references case-insensitively.
    /// </summary>
    public bool ReferenceChanged => BoardReference != Reference;
    public IReadOnlyList<LogicalModule> Modules { get; }
    public LogicalModule Module { get => _module; set => Set(ref _module, value); }
    public string Role { get => _role; set => Set(ref _role, value); }
    public string BindingPolicy { get => _policy; set { Set(ref _policy, value); Changed(nameof(IsExact)); Changed(nameof(IsGeneric)); } }
    public static IReadOnlyList<string> Policies { get; } = ["exact", "generic"];
    public bool IsExact => BindingPolicy == "exact"; public bool IsGeneric => BindingPolicy == "generic";
    public string ManufacturerPartNumber { get => _mpn; set => Set(ref _mpn, value); }
    public static IReadOnlyList<string> GenericPolicies { get; } = ["allow-equivalent", "family-qualified", "user-approved-substitution"];
    public string GenericPolicy { get => _generic; set => Set(ref _generic, value); }
    public IReadOnlyList<SpecificationElectricalPinEditor> Pins { get; }
    /// <summary>
    /// With no module chosen, the default id is sent; the part number is kept only under "exact"
    /// and the generic policy only under "generic".
    /// </summary>
    public SpecificationElectricalPartChoice Build() => new(Reference, (Module?.Id ?? default),
        Role, BindingPolicy, IsExact ? ManufacturerPartNumber : null, IsGeneric ? GenericPolicy : null,
        Pins.Select(pin => pin.Build()).ToArray())
    {
        // A reference assignment carrying the rationale is attached only when the board reference
        // differs from the source reference.
        ReferenceAssignment = ReferenceChanged ? new SpecificationCircuitReferenceAssignment(BoardReference, ReferenceRationale) : null
    };
}
