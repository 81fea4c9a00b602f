using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Requirements;

namespace TorlaVo.Specification;

/// <summary>
/// A numeric limit as the reviewer entered it: the requirement schema rule, what is measured and
/// under which condition, the unit, and a nominal value or a minimum and maximum (each optional).
/// </summary>
public sealed record SpecificationMeasurementInput(
    string RuleId,
    string Subject,
    string Condition,
    string Unit,
    decimal? Value,
    decimal? Minimum,
    decimal? Maximum)
{
    /// <summary>This input as the candidate of the requirement it limits.</summary>
    public RequirementCandidate Candidate(DesignRequirementId requirementId) =>
        new(requirementId.Value, Subject, Condition, Unit, Value, Minimum, Maximum);
}

/// <summary>A reviewed change of a requirement's numeric limit: the new input (null removes it) and the CAD check change, if any.</summary>
public sealed record SpecificationMeasurementChange(SpecificationMeasurementInput? Input, SpecificationCadMeasurementChange? CadCheck);

/// <summary>A change of a length limit's CAD measurement: the metric to measure (null removes the check) and why it measures the requirement.</summary>
public sealed record SpecificationCadMeasurementChange(string? Metric, string? Rationale);
