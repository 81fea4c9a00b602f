using System.Globalization;
using TorlaVo.Core.Design.Contracts;

namespace TorlaVo.Core.Design.Requirements;

/// <summary>A unit a numeric requirement may be stated in, and its factor to the rule's base unit.</summary>
public sealed record RequirementUnit(string Unit, decimal ScaleToBaseUnit);

/// <summary>Schema of one kind of numeric requirement: its ID, the quantity it anchors on, and its units.</summary>
public sealed record RequirementSchemaRule(string SchemaId, string AnchorKey, string BaseUnit, IReadOnlyList<RequirementUnit> Units);

/// <summary>
/// The numeric requirement schemas, one per quantity, "torlavo.requirement.&lt;quantity&gt;-limit.v1".
/// Units follow <see cref="Logical.DesignUnitCatalog"/>.
/// </summary>
public static class RequirementSchemaCatalog
{
    public static IReadOnlyList<RequirementSchemaRule> All { get; } =
    [
        Rule("voltage", "V", ("V", 1m), ("mV", 0.001m), ("uV", 0.000001m)),
        Rule("current", "A", ("A", 1m), ("mA", 0.001m), ("uA", 0.000001m)),
        Rule("power", "W", ("W", 1m), ("mW", 0.001m)),
        Rule("resistance", "ohm", ("ohm", 1m), ("kohm", 1_000m), ("Mohm", 1_000_000m)),
        Rule("capacitance", "F", ("F", 1m), ("mF", 0.001m), ("uF", 0.000001m), ("nF", 0.000000001m), ("pF", 0.000000000001m)),
        Rule("inductance", "H", ("H", 1m), ("mH", 0.001m), ("uH", 0.000001m), ("nH", 0.000000001m)),
        Rule("frequency", "Hz", ("Hz", 1m), ("kHz", 1_000m), ("MHz", 1_000_000m), ("GHz", 1_000_000_000m)),
        Rule("length", "m", ("m", 1m), ("mm", 0.001m), ("um", 0.000001m), ("nm", 0.000000001m)),
        Rule("time", "s", ("s", 1m), ("ms", 0.001m), ("us", 0.000001m), ("ns", 0.000000001m), ("ps", 0.000000000001m)),
        Rule("temperature", "degC", ("degC", 1m))
    ];

    /// <exception cref="DesignContractException">Thrown with NotFound for an unknown schema ID.</exception>
    public static RequirementSchemaRule GetRequired(string schemaId) =>
        All.SingleOrDefault(rule => rule.SchemaId == schemaId)
        ?? throw new DesignContractException(DesignContractError.NotFound, $"Requirement schema '{schemaId}' is not in the catalog.");

    private static RequirementSchemaRule Rule(string quantity, string baseUnit, params (string Unit, decimal Scale)[] units) =>
        new($"torlavo.requirement.{quantity}-limit.v1", quantity, baseUnit, units.Select(unit => new RequirementUnit(unit.Unit, unit.Scale)).ToArray());
}

/// <summary>A numeric requirement as entered: which requirement, subject, condition, unit, and target or bounds.</summary>
public sealed record RequirementCandidate(
    StableDesignId RequirementId,
    string Subject,
    string Condition,
    string Unit,
    decimal? Value,
    decimal? Minimum,
    decimal? Maximum);

/// <summary>Writes the anchor text that identifies a numeric requirement input.</summary>
public static class RequirementAnchorFormatter
{
    /// <summary>
    /// "anchor|requirement|subject|condition|unit|value|minimum|maximum", numbers in invariant
    /// culture and empty when absent, so equal inputs give equal text.
    /// </summary>
    public static string Format(string anchorKey, RequirementCandidate candidate)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(anchorKey);
        ArgumentNullException.ThrowIfNull(candidate);
        static string Number(decimal? value) => value?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        return string.Join('|', anchorKey, candidate.RequirementId.ToString(), candidate.Subject, candidate.Condition,
            candidate.Unit, Number(candidate.Value), Number(candidate.Minimum), Number(candidate.Maximum));
    }
}
