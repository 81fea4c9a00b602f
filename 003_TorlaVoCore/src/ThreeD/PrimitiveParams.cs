/*
 * Holds init-only size, radius, angle and side-count settings with defaults, so callers override
 * only the values they need through object initializers or with-expressions.
 */
using System.Numerics;

namespace TorlaVo.Core.ThreeD;

/// <summary>
/// Parameters for parametric primitive generation.
/// </summary>
public sealed record PrimitiveParams
{
    public float Length { get; init; } = 10f;
    public float Width { get; init; } = 10f;
    public float Height { get; init; } = 10f;
    public float Radius { get; init; } = 5f;
    public float Radius2 { get; init; } = 2f;
    public float Angle { get; init; } = 360f;
    public int Sides { get; init; } = 32;
}
