namespace TorlaVo.AI.Ir.Hierarchy;

/// <summary>How a net is carried across the hierarchy, and the sheets (ordinal order) it touches.</summary>
public sealed record NetScope(NetKind Kind, IReadOnlyList<string> Sheets);
