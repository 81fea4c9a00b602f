using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Specification;

/// <summary>
/// The typed numeric limit a requirement carries as its payload: the reviewed input, the
/// requirement meaning it was reviewed against, the retained input and rule sources, and an
/// optional CAD measurement check (schema v2).
/// </summary>
public sealed record SpecificationMeasurement(
    string SchemaVersion,
    SpecificationMeasurementInput Input,
    SpecificationReviewedRequirement ReviewedRequirement,
    ArtifactRef Source,
    ArtifactRef RuleSource,
    SpecificationCadMeasurement? CadCheck)
{
    /// <summary>True when two references name the same retained artifact in every recorded field.</summary>
    public static bool SameSource(ArtifactRef left, ArtifactRef right) =>
        CanonicalDesignJson.Serialize(left) == CanonicalDesignJson.Serialize(right);

    /// <summary>The measurement a requirement carries, or null when its payload is not a measurement.</summary>
    public static SpecificationMeasurement? Read(DesignRequirement requirement)
    {
        ArgumentNullException.ThrowIfNull(requirement);
        if (requirement.PayloadSchemaId is not ("torlavo.specification.measurement.v1" or "torlavo.specification.measurement.v2") ||
            requirement.Payload is not { } payload)
            return null;
        return CanonicalDesignJson.Deserialize<SpecificationMeasurement>(payload.GetRawText());
    }

    /// <summary>The requirement meaning a measurement is reviewed against: its kind, statement and acceptance method.</summary>
    public static SpecificationReviewedRequirement Meaning(DesignRequirement requirement) =>
        new(requirement.Kind, requirement.Statement, requirement.AcceptanceMethod);
}

/// <summary>The requirement kind, statement and acceptance method a measurement was reviewed against.</summary>
public sealed record SpecificationReviewedRequirement(string Kind, string Statement, string? AcceptanceMethod);
