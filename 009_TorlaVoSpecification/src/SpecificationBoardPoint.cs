namespace TorlaVo.Specification;

/// <summary>A point of the board outline in millimetres.</summary>
public sealed record SpecificationBoardPoint(decimal X, decimal Y);
