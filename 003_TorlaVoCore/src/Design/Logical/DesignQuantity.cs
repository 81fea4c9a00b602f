/*
 * Holds a quantity that is checked when it is built. Kind and unit must be text, and at least one
 * of a nominal value or an operating range must be given. A tolerance needs a nominal value and
 * cannot be negative. A range must use exactly the same kind and unit strings. Provenance is
 * frozen and serialized as a set, so its order does not change canonical JSON.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Contracts;

namespace TorlaVo.Core.Design.Logical;

/// <summary>
/// A physical quantity of one kind and unit: a nominal value with an absolute tolerance, a range,
/// or both, with the artifacts it was taken from.
/// </summary>
public sealed record DesignQuantity : ExtensibleDesignRecord
{
    [JsonConstructor]
    public DesignQuantity(
        string quantityKind,
        string unit,
        decimal? value = null,
        decimal? tolerance = null,
        DesignRange? operatingRange = null,
        IReadOnlyList<ArtifactRef>? provenance = null,
        IReadOnlyDictionary<string, JsonElement>? extensionData = null)
        : base(extensionData)
    {
        QuantityKind = ContractPrimitives.RequireText(quantityKind, nameof(quantityKind));
        Unit = ContractPrimitives.RequireText(unit, nameof(unit));
        // Either one alone is enough: a range with no nominal value passes, and so does a value of
        // 3.3 with no range; only both null throws.
        if (value is null && operatingRange is null) throw new ArgumentException("A quantity needs a nominal value or a range.", nameof(value));
        if (tolerance is not null && (value is null || tolerance < 0))
            throw new ArgumentException("A tolerance is non-negative and needs a nominal value.", nameof(tolerance));
        // The range is stated in the quantity's own kind and unit; nothing is converted.
        if (operatingRange is not null && (operatingRange.QuantityKind != QuantityKind || operatingRange.Unit != Unit))
            throw new ArgumentException("The range must use the quantity's kind and unit.", nameof(operatingRange));
        Value = value;
        Tolerance = tolerance;
        OperatingRange = operatingRange;
        Provenance = ContractPrimitives.Freeze(provenance);
    }

    public string QuantityKind { get; }

    public string Unit { get; }

    /// <summary>
    /// This is null only when OperatingRange is set, because the constructor rejects having both
    /// absent.
    /// </summary>
    public decimal? Value { get; }

    public decimal? Tolerance { get; }

    public DesignRange? OperatingRange { get; }

    [Serialization.CanonicalCollection(Serialization.CanonicalCollectionSemantics.Set)]
    public IReadOnlyList<ArtifactRef> Provenance { get; }

    /// <summary>
    /// This is left out of JSON because it is derived. A quantity with no range qualifies when its
    /// kind and unit are in the catalog and it has no extension members.
    /// </summary>
    [JsonIgnore]
    public bool IsSupportedForQualification =>
        DesignUnitCatalog.IsSupported(QuantityKind, Unit) &&
        ExtensionData.Count == 0 &&
        (OperatingRange is null || OperatingRange.IsSupportedForQualification);
}
