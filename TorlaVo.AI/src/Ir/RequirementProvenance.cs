namespace TorlaVo.AI.Ir;

/// <summary>The spec requirement a design fact was derived from, copied field by field so the fact
/// keeps its origin after the spec changes.</summary>
public sealed record RequirementProvenance(
    string Id,
    string Description,
    string Type,
    string Status,
    string Source);
