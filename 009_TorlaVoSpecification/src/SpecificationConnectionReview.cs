using TorlaVo.Core.Design.Artifacts;

namespace TorlaVo.Specification;

/// <summary>
/// A checked circuit: the workflow configuration and specification input it was checked against,
/// its resolved parts, every net endpoint resolved to a pin, the pins no net claims, and the
/// problems found while resolving.
/// </summary>
public sealed record SpecificationConnectionReview(
    string Schema,
    string WorkflowId,
    ArtifactHash ConfigurationHash,
    string? SpecificationInputHash,
    IReadOnlyList<SpecificationConnectionPart> Parts,
    IReadOnlyList<SpecificationConnectionEndpoint> Connections,
    IReadOnlyList<string> Unconnected,
    IReadOnlyList<string> Problems)
{
    /// <summary>
    /// Checks the review's shape: its schema, distinct part references, and endpoints that name a
    /// pin of one of its parts, each pin on one net only.
    /// </summary>
    public void ValidateStructure()
    {
        if (Schema != "torlavo.specification.connection-review.v1" || string.IsNullOrWhiteSpace(WorkflowId) ||
            Parts is null || Connections is null || Unconnected is null || Problems is null ||
            Parts.Any(part => part is null || part.Pins is null) || Connections.Any(endpoint => endpoint is null))
            throw new InvalidDataException("The circuit connection review is incomplete or unsupported.");
        if (Parts.Select(part => part.Reference).Distinct(StringComparer.Ordinal).Count() != Parts.Count)
            throw new InvalidDataException("The circuit connection review repeats a part reference.");
        var pins = Parts.SelectMany(part => part.Pins.Select(pin => (part.Reference, pin.Number))).ToHashSet();
        if (Connections.Any(endpoint => !pins.Contains((endpoint.Reference, endpoint.Number))) ||
            Connections.GroupBy(endpoint => (endpoint.Reference, endpoint.Number)).Any(group => group.Select(endpoint => endpoint.Net).Distinct(StringComparer.Ordinal).Count() > 1))
            throw new InvalidDataException("Every circuit endpoint must name one pin of a reviewed part, on one net only.");
    }
}

/// <summary>One net endpoint: the net, the part reference, the pin as requested, and the pin number and name it resolved to.</summary>
public sealed record SpecificationConnectionEndpoint(string Net, string Reference, string Pin, string Number, string Name);
