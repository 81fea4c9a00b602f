using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Specification;

/// <summary>
/// A length limit's check against saved board CAD: the board dimension to measure, why it measures
/// the requirement, the basis (reviewed meaning and limit) it was recorded for, and the retained
/// source of that choice.
/// </summary>
public sealed record SpecificationCadMeasurement(string Metric, string Rationale, ArtifactHash BasisHash, ArtifactRef Source)
{
    /// <summary>The board dimensions a length limit can be checked against, by key, with their labels.</summary>
    public static IReadOnlyDictionary<string, string> Metrics { get; } = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["board-width-x"] = "Board width (X extent of the outline)",
        ["board-height-y"] = "Board height (Y extent of the outline)",
        ["board-thickness"] = "Board thickness (stackup)",
    };

    /// <summary>The label of this check's metric.</summary>
    public string Label => Metrics[Metric];

    /// <summary>The hash binding a CAD check to the requirement meaning and numeric limit it was chosen for.</summary>
    public static ArtifactHash Basis(SpecificationReviewedRequirement reviewed, SpecificationMeasurementInput input) =>
        CanonicalDesignJson.ComputeHash(new { reviewed, input });

    /// <summary>True while the requirement meaning and limit are the ones the check was chosen for.</summary>
    public bool IsCurrent(SpecificationReviewedRequirement reviewed, SpecificationMeasurementInput input) => BasisHash == Basis(reviewed, input);
}

/// <summary>The retained record of a CAD check choice: its schema, metric, rationale and basis.</summary>
public sealed record SpecificationCadMeasurementSource(string SchemaId, string Metric, string Rationale, ArtifactHash Basis);
