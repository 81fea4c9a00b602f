namespace TorlaVo.AI.Ir;

/// <summary>
/// Binds a decoupling capacitor to the part it decouples (by reference designator), with the
/// spec requirement the relationship came from.
/// </summary>
public sealed record DecouplingOwnerBinding(string OwnerRefDes, RequirementProvenance Provenance);
