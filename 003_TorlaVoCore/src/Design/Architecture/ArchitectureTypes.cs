namespace TorlaVo.Core.Design.Architecture;

/// <summary>Gates every architecture alternative must pass; each one is mandatory.</summary>
public enum ArchitectureGateKind
{
    ElectricalFeasibility,
    PowerBudget,
    AreaReservation,
    Routability,
    ManufacturingRules
}

public enum ArchitectureGateOutcome
{
    Pass,
    Reject,
    Indeterminate
}

public enum ArchitectureAlternativeDisposition
{
    Qualified,
    Rejected,
    Indeterminate
}

public enum ArchitectureFrontierOutcome
{
    Qualified,
    Indeterminate
}

public enum ArchitectureAssumptionResolution
{
    Unresolved,
    Confirmed,
    Refuted
}

/// <summary>Why an alternative is not simply qualified, or a notice about it.</summary>
public enum ArchitectureFrontierIssue
{
    RequirementRevisionNotAuthoritative,
    RequirementRevisionHashMismatch,
    ProposalHashInvalid,
    RequirementTraceMissing,
    RequirementTraceForeign,
    ProposalNodeReferenceMissing,
    AssumptionUnresolved,
    GateAssessmentMissing,
    GateAssessmentInvalid,
    GateRejected,
    GateIndeterminate,
    UntrustedSupportedUniverseClaimIgnored
}

/// <summary>The closed verifier build that may issue each gate's assessments.</summary>
public static class ArchitectureGateCatalog
{
    public const string Version = "v1";

    public static string VerifierId(ArchitectureGateKind kind) => kind switch
    {
        ArchitectureGateKind.ElectricalFeasibility => "torlavo.architecture.electrical-feasibility",
        ArchitectureGateKind.PowerBudget => "torlavo.architecture.power-budget",
        ArchitectureGateKind.AreaReservation => "torlavo.architecture.area-reservation",
        ArchitectureGateKind.Routability => "torlavo.architecture.routability",
        ArchitectureGateKind.ManufacturingRules => "torlavo.architecture.manufacturing-rules",
        _ => throw new ArgumentOutOfRangeException(nameof(kind), "Architecture gate kind is not supported.")
    };

    public static string VerifierVersion(ArchitectureGateKind kind) =>
        Enum.IsDefined(kind) ? Version : throw new ArgumentOutOfRangeException(nameof(kind), "Architecture gate kind is not supported.");
}

/// <summary>Argument rules shared by the architecture records.</summary>
public static class ArchitectureContractGuards
{
    /// <exception cref="ArgumentException">Thrown for blank text or text longer than maxLength.</exception>
    public static string RequireText(string? value, string parameterName, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("A non-empty value is required.", parameterName);
        if (value.Length > maxLength) throw new ArgumentException($"The value exceeds {maxLength} characters.", parameterName);
        return value;
    }
}

/// <summary>A caller's claim of the supported design universe; the evaluator never trusts it.</summary>
public sealed record ArchitectureSupportedUniverseClaim(string UniverseId, string Statement);
