namespace TorlaVo.Specification;

/// <summary>A fixed part drawn on the positioning diagram at its projected origin.</summary>
public sealed record SpecificationComponentPositionMarker(
    SpecificationComponentPositionRow Row,
    double U,
    double V,
    double Rotation,
    bool IsSelected);
