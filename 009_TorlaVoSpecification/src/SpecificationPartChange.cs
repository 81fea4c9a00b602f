using System.Text.Json.Serialization;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Logical;

namespace TorlaVo.Specification;

/// <summary>
/// The reviewed choices of one component: role, binding policy with its part number or generic
/// policy, and an optional move to another block.
/// </summary>
public sealed record SpecificationPartChange(
    DesignPartId PartId,
    string Role,
    string BindingPolicy,
    string? ManufacturerPartNumber,
    string? GenericPolicy)
{
    /// <summary>The block the component moves to, or null when it stays.</summary>
    public SpecificationPartModuleChange? Module { get; init; }

    /// <summary>The part's stable id.</summary>
    public StableDesignId Part => PartId.Value;

    /// <summary>The part's id, under the name the intake edit matches parts by.</summary>
    [JsonIgnore]
    public DesignPartId BlockId => PartId;

    /// <summary>Checks the choices: a role, a known policy, and the part number or generic policy it requires.</summary>
    public void Validate()
    {
        SpecificationIntake.RequireText(Role, 300, nameof(Role));
        if (!LogicalV1Tokens.IsKnownBindingPolicy(BindingPolicy))
            throw new ArgumentException("Choose an exact or generic binding policy.");
        if (BindingPolicy == "exact") SpecificationIntake.RequireText(ManufacturerPartNumber, 200, nameof(ManufacturerPartNumber));
        if (BindingPolicy == "generic" && !LogicalV1Tokens.IsKnownGenericPolicy(GenericPolicy))
            throw new ArgumentException("Choose a generic part policy.");
    }
}
