namespace TorlaVo.Specification;

/// <summary>
/// A bounded computed trace of one pin's net through the retained schematic hierarchy: the focus it
/// was computed for, the net's name, up to 16 endpoints and up to 16 limitations, with the totals
/// before truncation. It is not accepted intent or an electrical verification.
/// </summary>
public sealed record SpecificationCadTraceContext(
    string ProjectionVersion,
    SpecificationCadTraceFocus Focus,
    string? NetName,
    IReadOnlyList<SpecificationCadTraceEndpoint> Endpoints,
    int TotalEndpoints,
    IReadOnlyList<string> Limitations,
    int TotalLimitations);

/// <summary>
/// One pin on a traced net, in its own sheet instance: the component observation it belongs to, the
/// source and its hash, the reference shown in that instance, and the library pin's name and type.
/// </summary>
public sealed record SpecificationCadTraceEndpoint(
    string InstancePath,
    string ObservationKey,
    string SourceName,
    string SourceHash,
    string Reference,
    string Value,
    string PinNumber,
    string PinName,
    string PinType);

/// <summary>The imported CAD of one snapshot, read once, with its sheet hierarchy.</summary>
public sealed class SpecificationCadWorkbench
{
    public SpecificationCadWorkbench(SpecificationSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var files = snapshot.ExportFiles();
        var document = SpecificationCadDocument.Read(snapshot) ?? throw new InvalidDataException("Import the CAD sources before exploring them.");
        Hierarchy = new SpecificationCadHierarchy(document, files, document.Inspect(files));
    }

    public SpecificationCadHierarchy Hierarchy { get; }
}
