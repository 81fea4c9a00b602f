using TorlaVo.Core.Design.Contracts;

namespace TorlaVo.Specification;

/// <summary>
/// The receipt an accepted electrical intent leaves in a revision: the research plan it came from,
/// the board identity of every part it created, and the id of every net it created by name.
/// </summary>
public sealed record SpecificationElectricalReceipt(
    string SchemaId,
    SpecificationRunPlanIdentity Plan,
    IReadOnlyList<SpecificationElectricalPartIdentity> Parts,
    IReadOnlyList<SpecificationElectricalNetIdentity> Nets);

/// <summary>
/// A part created from a reviewed circuit: its board reference, value, library symbol and
/// footprint, and its design id; the reviewed reference is kept when the board renamed it.
/// </summary>
public sealed record SpecificationElectricalPartIdentity(string Reference, string Value, string Symbol, string Footprint, DesignPartId PartId)
{
    public string? SourceReference { get; init; }

    /// <summary>The reference the part had in the reviewed circuit preparation.</summary>
    public string PreparationReference => SourceReference ?? Reference;
}

/// <summary>A net created from a reviewed circuit, by name and design id.</summary>
public sealed record SpecificationElectricalNetIdentity(string Name, DesignNetId NetId);
