using TorlaVo.AI.Ir.Repairs;
using TorlaVo.AI.Ir.Synthesis;
using TorlaVo.AI.Ir.Synthesis.Packaging;
using TorlaVo.AI.Models.Workflow;
using TorlaVo.Core.Library;
using TorlaVo.Specification;

namespace TorlaVo.AI.Specification;

/// <summary>
/// The accepted electrical intent of a frozen specification as generation uses it: the reviewed
/// parts (reference, value, library symbol and footprint) and the nets joining their pins. Generation
/// starts from exactly these parts and connections, with the libraries that were reviewed.
/// </summary>
public sealed class SpecificationElectricalGeneration
{
    private readonly SpecificationSnapshot _snapshot;

    private SpecificationElectricalGeneration(SpecificationSnapshot snapshot, IReadOnlyList<SpecificationElectricalPartIdentity> parts)
    {
        _snapshot = snapshot;
        Parts = parts;
    }

    /// <summary>The accepted parts, in receipt order.</summary>
    public IReadOnlyList<SpecificationElectricalPartIdentity> Parts { get; }

    /// <summary>The accepted electrical intent of a snapshot, or null when none was accepted.</summary>
    public static SpecificationElectricalGeneration? Create(SpecificationSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var receipts = SpecificationElectricalReader.Read(snapshot);
        if (receipts.Count == 0) return null;
        var parts = receipts.SelectMany(receipt => receipt.Parts).ToArray();
        if (parts.Length == 0 || parts.Select(part => part.Reference).Distinct(StringComparer.Ordinal).Count() != parts.Length)
            throw new InvalidDataException("The accepted circuit names no parts or repeats a reference.");
        return new(snapshot, parts);
    }

    /// <summary>
    /// The design setup of the accepted circuit: one PART requirement per part and one NET
    /// requirement per accepted net with the pads it joins, as a reviewed circuit proposal writes them.
    /// </summary>
    public DesignSpec Configuration()
    {
        var graph = _snapshot.Root.LogicalDesignGraph;
        var contract = _snapshot.Root.DesignContract;
        var configuration = new DesignSpec
        {
            Archetype = DesignArchetype.Synthesized,
            BoardFamily = contract.ProductName ?? "",
        };
        // The board-wide setup is the reviewed shared setup, or the accepted circuit's own before one is reviewed.
        if ((SpecificationSharedSetup.Read(_snapshot)?.Values ?? SpecificationSharedSetupSource.Read(_snapshot).FirstOrDefault()?.Values) is { } setup)
        {
            (configuration.PowerSource, configuration.AssemblyStyle, configuration.StackingHeaderChoice) = (setup.PowerSource, setup.AssemblyStyle, setup.StackingHeaderChoice);
            (configuration.RailAssumptions, configuration.Interfaces, configuration.ReservedPins) = ([.. setup.RailAssumptions], [.. setup.Interfaces], [.. setup.ReservedPins]);
            configuration.PackagePreference = Enum.Parse<PackagePreference>(setup.PackagePreference);
        }
        foreach (var part in Parts)
        {
            configuration.AdditionalRequirements.Add(new Requirement
            {
                Id = part.PartId.ToString(),
                Type = "functional",
                Description = $"PART {part.Reference} {part.Value} {part.Symbol} {part.Footprint}",
                Source = "specification"
            });
        }
        var references = Parts.ToDictionary(part => part.PartId, part => part.Reference);
        foreach (var net in graph.Nets.OrderBy(net => net.Name, StringComparer.Ordinal))
        {
            var pins = graph.Pins
                .Where(pin => net.EndpointIds.Contains(pin.Id.Value) && references.ContainsKey(pin.PartId))
                .Select(pin => references[pin.PartId] + "." + pin.FootprintPadKey)
                .ToArray();
            if (pins.Length == 0) continue;
            configuration.AdditionalRequirements.Add(new Requirement
            {
                Id = net.Id.ToString(),
                Type = "interface",
                Description = $"NET {net.Name} {string.Join(" ", pins)}",
                Source = "specification"
            });
        }
        return configuration;
    }

    /// <summary>Throws unless every accepted symbol and footprint resolves in the given library.</summary>
    public void RequireLibrary(LibraryService library, string projectPath)
    {
        ArgumentNullException.ThrowIfNull(library);
        foreach (var part in Parts)
        {
            var (symbolLibrary, symbol) = Split(part.Symbol);
            var (footprintLibrary, footprint) = Split(part.Footprint);
            if (library.GetSymbolAsync(symbolLibrary, symbol).GetAwaiter().GetResult() is null)
                throw new InvalidOperationException(
                    $"{part.Reference}: the accepted symbol {part.Symbol} is not installed for {projectPath}. Restore the reviewed libraries before generation.");
            if (library.GetFootprintAsync(footprintLibrary, footprint).GetAwaiter().GetResult() is null)
                throw new InvalidOperationException(
                    $"{part.Reference}: the accepted footprint {part.Footprint} is not installed for {projectPath}. Restore the reviewed libraries before generation.");
        }
    }

    /// <summary>Scans the project's libraries and requires every accepted symbol and footprint among them.</summary>
    public void RequireInstalled(string projectPath)
    {
        var library = new LibraryService();
        library.Configure(projectPath);
        library.ScanLibrariesAsync().GetAwaiter().GetResult();
        RequireLibrary(library, projectPath);
    }

    /// <summary>
    /// Binds synthesis to the accepted symbols of the workflow's frozen specification (by
    /// reference); a workflow without accepted electrical intent keeps the context it has.
    /// </summary>
    public static SynthesisContext BindSourceSymbols(DesignWorkflow workflow, SynthesisContext context)
    {
        ArgumentNullException.ThrowIfNull(workflow);
        ArgumentNullException.ThrowIfNull(context);
        var baseline = SpecificationRunBinding.Read(workflow);
        var electrical = baseline is null ? null : Create(baseline.Snapshot);
        return electrical is null
            ? context
            : context with { SourceSymbolLibIds = electrical.Parts.ToDictionary(part => part.Reference, part => part.Symbol, StringComparer.Ordinal) };
    }

    /// <summary>
    /// Accepted electrical intent is frozen: saved design deltas that add parts or blocks would
    /// change it, so they are refused; placement, zone and board-size deltas remain allowed.
    /// </summary>
    public static void RequireCompatibleDeltas(DesignWorkflow workflow)
    {
        ArgumentNullException.ThrowIfNull(workflow);
        var deltas = DesignDeltaStore.LoadAsync(workflow.ProjectPath, workflow.WorkflowId).GetAwaiter().GetResult();
        var changing = deltas.FirstOrDefault(delta => delta.Kind is DesignDeltaKind.AddDecoupling
            or DesignDeltaKind.InsertBlock or DesignDeltaKind.InsertRailBlock);
        if (changing is not null)
            throw new InvalidOperationException(
                $"A saved {changing.Kind} change to {changing.Target} would alter the accepted circuit. Accept it in a new specification baseline instead.");
    }

    private static (string Library, string Name) Split(string id)
    {
        var colon = id?.IndexOf(':') ?? -1;
        if (colon <= 0 || colon == id!.Length - 1)
            throw new InvalidDataException("An accepted library id must read Library:Name.");
        return (id[..colon], id[(colon + 1)..]);
    }
}
