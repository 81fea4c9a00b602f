/*
 * Describes the electrical type of pins and ports as immutable records and decides whether each
 * one qualifies for the v1 logical graph. Constructors require text fields and reject null
 * quantities, so malformed records fail when they are built. Unknown tokens still build and only
 * make IsSupportedForQualification false. LogicalEndpointDescriptor's qualification check combines
 * its own lookups in LogicalV1Tokens with the checks of its range, each quantity and its input
 * tie. Any extension data disqualifies a record at either level.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Core.Design.Logical;

/// <summary>Static level an input is held at ("high" or "low") and why.</summary>
public sealed record LogicalInputTie : ExtensibleDesignRecord
{
    /// <summary>
    /// Level and reason both go through RequireText, but the level is not checked against high or
    /// low here, so a tie at any level constructs and only qualification rejects it.
    /// </summary>
    [JsonConstructor]
    public LogicalInputTie(string level, string reason, IReadOnlyDictionary<string, JsonElement>? extensionData = null)
        : base(extensionData)
    {
        Level = ContractPrimitives.RequireText(level, nameof(level));
        Reason = ContractPrimitives.RequireText(reason, nameof(reason));
    }

    public string Level { get; }

    public string Reason { get; }

    /// <summary>
    /// Matching is exact and case-sensitive: "high" qualifies, "High" or "HIGH" does not, and any
    /// extension data disqualifies even a valid level.
    /// </summary>
    [JsonIgnore]
    public bool IsSupportedForQualification => Level is "high" or "low" && ExtensionData.Count == 0;
}

/// <summary>
/// Electrical type of an endpoint (pin or port): direction, signal type, electrical domain, the
/// operating range and other quantities, and an optional held input level.
/// </summary>
public sealed record LogicalEndpointDescriptor : ExtensibleDesignRecord
{
    [JsonConstructor]
    public LogicalEndpointDescriptor(
        string direction,
        string signalType,
        string electricalDomain,
        DesignRange? operatingRange = null,
        IReadOnlyList<DesignQuantity>? quantities = null,
        IReadOnlyDictionary<string, JsonElement>? extensionData = null,
        LogicalInputTie? inputTie = null)
        : base(extensionData)
    {
        Direction = ContractPrimitives.RequireText(direction, nameof(direction));
        SignalType = ContractPrimitives.RequireText(signalType, nameof(signalType));
        ElectricalDomain = ContractPrimitives.RequireText(electricalDomain, nameof(electricalDomain));
        OperatingRange = operatingRange;
        Quantities = ContractPrimitives.Freeze(quantities);
        // The check runs on the list returned by Freeze, so a list such as [q1, null] throws
        // ArgumentException naming quantities instead of failing later when qualification reads
        // each quantity.
        if (Quantities.Any(value => value is null)) throw new ArgumentException("Quantities cannot contain null values.", nameof(quantities));
        InputTie = inputTie;
    }

    public string Direction { get; }

    public string SignalType { get; }

    public string ElectricalDomain { get; }

    public DesignRange? OperatingRange { get; }

    [CanonicalCollection(CanonicalCollectionSemantics.Set)]
    public IReadOnlyList<DesignQuantity> Quantities { get; }

    public LogicalInputTie? InputTie { get; }

    /// <summary>
    /// ElectricalDomain is only required to be text and is not checked here; a null OperatingRange
    /// or InputTie counts as supported, and an empty Quantities list passes All.
    /// </summary>
    [JsonIgnore]
    public bool IsSupportedForQualification =>
        ExtensionData.Count == 0 &&
        LogicalV1Tokens.IsKnownDirection(Direction) &&
        LogicalV1Tokens.IsKnownSignalType(SignalType) &&
        (OperatingRange is null || OperatingRange.IsSupportedForQualification) &&
        Quantities.All(value => value.IsSupportedForQualification) &&
        (InputTie is null || InputTie.IsSupportedForQualification);
}

/// <summary>The tokens the v1 logical graph qualifies; any other token builds but does not qualify.</summary>
public static class LogicalV1Tokens
{
    /// <summary>
    /// All sets compare ordinally, so tokens are case-sensitive: "Input" is not a known direction.
    /// </summary>
    private static readonly HashSet<string> BindingPolicies = new(StringComparer.Ordinal) { "exact", "generic" };
    private static readonly HashSet<string> GenericPolicies = new(StringComparer.Ordinal) { "allow-equivalent", "family-qualified", "user-approved-substitution" };
    private static readonly HashSet<string> Directions = new(StringComparer.Ordinal) { "input", "output", "bidirectional", "passive", "power-input", "power-output", "open-drain" };
    private static readonly HashSet<string> SignalTypes = new(StringComparer.Ordinal) { "analog", "digital", "power", "ground", "passive", "clock", "differential" };
    private static readonly HashSet<string> NetKinds = new(StringComparer.Ordinal) { "signal", "digital", "analog", "power", "ground", "clock", "bus-member", "differential-member", "mixed" };

    /// <summary>
    /// A null value returns false without reaching the set.
    /// </summary>
    public static bool IsKnownBindingPolicy(string? value) => value is not null && BindingPolicies.Contains(value);

    public static bool IsKnownGenericPolicy(string? value) => value is not null && GenericPolicies.Contains(value);

    public static bool IsKnownDirection(string? value) => value is not null && Directions.Contains(value);

    public static bool IsKnownSignalType(string? value) => value is not null && SignalTypes.Contains(value);

    public static bool IsKnownNetKind(string? value) => value is not null && NetKinds.Contains(value);
}
