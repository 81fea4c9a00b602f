/*
 * Edits how one named net is mapped onto the board: either as a new separate signal or as a
 * connection to one of the supplied existing nets. The constructor builds the destination choices,
 * and the view properties are derived from the chosen destination and the board name. Setters for
 * Destination and BoardName call Changed for every property derived from them. Build turns the
 * current state into a SpecificationElectricalNetChoice.
 */
using System.Text.Json;

namespace TorlaVo.Specification;

public sealed class SpecificationElectricalNetEditor : SpecificationViewForm
{
    private string _boardName;
    private SpecificationCircuitSignalOption _destination;
    private string _kind = "";
    private string _domain = "";
    private string _rationale = "";

    public SpecificationElectricalNetEditor(string name, IReadOnlyList<SpecificationNetView>? signals = null, IReadOnlyList<string>? pins = null)
    {
        Name = name;
        _boardName = name;
        // The "new" option is always first and has a null Net, so IsNew and every derived property
        // treat a null Net as meaning "create a separate signal".
        Destinations = new[] { new SpecificationCircuitSignalOption("new", "Create a separate board signal", null) }
            .Concat((signals ?? Array.Empty<SpecificationNetView>()).Select(net => new SpecificationCircuitSignalOption(net.Id.ToString(), "Connect to " + net.Name, net))).ToArray();
        // Starts on the "new" option, so the editor opens creating a separate signal named after
        // the net.
        _destination = Destinations[0];
        SourcePins = string.Join(" · ", pins ?? Array.Empty<string>());
    }
    public string Name { get; }
    public string SourcePins { get; }
    public IReadOnlyList<SpecificationCircuitSignalOption> Destinations { get; }
    /// <summary>
    /// A value not found in Destinations is silently ignored, so Destination always stays one of
    /// the constructor's options.
    /// </summary>
    public SpecificationCircuitSignalOption Destination { get => _destination; set { if (!Destinations.Contains(value)) return; Set(ref _destination, value); Changed(nameof(IsNew)); Changed(nameof(IsExisting)); Changed(nameof(NeedsRationale)); Changed(nameof(ConnectionLabel)); Changed(nameof(DestinationSummary)); Changed(nameof(ExistingEndpoints)); Changed(nameof(ExistingConnectionText)); } }
    public bool IsNew => Destination.Net is null;
    public bool IsExisting => !IsNew;
    public string BoardName { get => _boardName; set { Set(ref _boardName, value); Changed(nameof(NeedsRationale)); Changed(nameof(ConnectionLabel)); } }
    /// <summary>
    /// Example: Name "CLK" with the "new" option and BoardName "CLK" gives false; renaming
    /// BoardName to "CLK_A" makes it true.
    /// </summary>
    public bool NeedsRationale => IsExisting || BoardName != Name;
    public string Rationale { get => _rationale; set => Set(ref _rationale, value); }
    public string ConnectionLabel => Name + " → " + (Destination.Net?.Name ?? BoardName);
    public string DestinationSummary => Destination.Net?.Summary ?? "A new signal, electrically separate from existing board signals.";
    public IReadOnlyList<string> ExistingEndpoints => Destination.Net?.Endpoints ?? Array.Empty<string>();
    public string ExistingConnectionText => string.Join(Environment.NewLine, ExistingEndpoints);
    /// <summary>
    /// Does nothing while the "new" option is selected.
    /// </summary>
    public void UseDestinationDescriptor() { if (Destination.Net is { } net) { Kind = net.Kind; ElectricalDomain = net.Domain; } }
    public string Kind { get => _kind; set => Set(ref _kind, value); }
    public string ElectricalDomain { get => _domain; set => Set(ref _domain, value); }
    public static IReadOnlyList<string> Kinds { get; } = ["signal", "digital", "analog", "power", "ground", "clock", "bus-member", "differential-member", "mixed"];
    /// <summary>
    /// Destination is left null only for an unrenamed new signal. For "new" with BoardName "CLK_A",
    /// it gets name "CLK_A", a null id and Rationale.
    /// </summary>
    public SpecificationElectricalNetChoice Build() => new(Name, Kind, ElectricalDomain) { Destination = NeedsRationale ? new SpecificationCircuitNetDestination(Destination.Net?.Name ?? BoardName, Destination.Net?.Id, Rationale) : null };
}
