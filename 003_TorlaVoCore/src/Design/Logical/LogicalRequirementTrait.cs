/*
 * Builds one immutable trait that links a requirement to a design target. The constructor checks
 * the identifiers, the trait type text and the quantity entries before the object exists, and
 * passes extension data to the base record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Core.Design.Logical;

public sealed record LogicalRequirementTrait : ExtensibleDesignRecord
{
    [JsonConstructor]
    public LogicalRequirementTrait(
        DesignRequirementTraitId id,
        DesignRequirementId requirementId,
        StableDesignId targetId,
        string traitType,
        bool isRequired,
        IReadOnlyList<DesignQuantity>? quantities = null,
        IReadOnlyDictionary<string, JsonElement>? extensionData = null)
        : base(extensionData)
    {
        // If any one of the three identifiers is unknown, the whole trait is rejected before any
        // property is assigned.
        if (!id.IsKnown || !requirementId.IsKnown || !targetId.IsKnown)
        {
            throw new ArgumentException("Trait, requirement, and target IDs must be known.", nameof(id));
        }

        Id = id;
        RequirementId = requirementId;
        TargetId = targetId;
        TraitType = ContractPrimitives.RequireText(traitType, nameof(traitType));
        IsRequired = isRequired;
        Quantities = ContractPrimitives.Freeze(quantities);
        // The null scan runs on the frozen list, after conversion, so it checks exactly what the
        // Quantities property will expose.
        if (Quantities.Any(value => value is null))
        {
            throw new ArgumentException("Trait quantities cannot contain null values.", nameof(quantities));
        }
    }

    public DesignRequirementTraitId Id { get; }
    public DesignRequirementId RequirementId { get; }
    public StableDesignId TargetId { get; }
    public string TraitType { get; }
    public bool IsRequired { get; }

    /// <summary>
    /// The attribute marks the quantities as a set for canonical handling, so their order is not
    /// meant to carry meaning.
    /// </summary>
    [CanonicalCollection(CanonicalCollectionSemantics.Set)]
    public IReadOnlyList<DesignQuantity> Quantities { get; }
}
