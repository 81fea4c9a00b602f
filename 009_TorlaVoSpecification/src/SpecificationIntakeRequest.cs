using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Specification;

/// <summary>
/// One model call of a specification conversation: the package and revision it was made against,
/// the system text, the context JSON, the reply format, and, for circuit drawings, the attached
/// retained images paired by index with their visual references.
/// </summary>
public sealed record SpecificationIntakeRequest(
    PackageId PackageId,
    DesignRevisionHash RevisionHash,
    string SystemInstruction,
    string ContextJson,
    SpecificationStructuredResponseFormat? ResponseFormat)
{
    public IReadOnlyList<SpecificationSourceImage>? SourceImages { get; init; }
    public IReadOnlyList<SpecificationCircuitVisualReference>? CircuitVisualReferences { get; init; }

    /// <summary>The project guidance records supplied with the request, which suggestions may cite.</summary>
    public SpecificationKnowledgeContext? Knowledge { get; init; }

    /// <summary>The traced CAD pin the request discusses; its computed trace is in the "cadTrace" context section.</summary>
    public SpecificationCadTraceFocus? CadTraceFocus { get; init; }
}
