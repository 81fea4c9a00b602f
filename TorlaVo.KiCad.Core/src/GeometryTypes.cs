namespace TorlaVo.KiCad.Core;

/// <summary>
/// Provides two-dimensional canvas coordinates in millimeters for KiCad library editor rendering.
/// </summary>
/// <param name="X">Horizontal canvas coordinate in millimeters.</param>
/// <param name="Y">Vertical canvas coordinate in millimeters.</param>
public sealed record LibraryCadPoint(decimal X, decimal Y);

/// <summary>
/// Provides the inclusive geometry bounds for a CAD canvas fragment in millimeters.
/// </summary>
/// <param name="MinX">Minimum horizontal coordinate.</param>
/// <param name="MinY">Minimum vertical coordinate.</param>
/// <param name="MaxX">Maximum horizontal coordinate.</param>
/// <param name="MaxY">Maximum vertical coordinate.</param>
public sealed record LibraryCadBounds(
	decimal MinX,
	decimal MinY,
	decimal MaxX,
	decimal MaxY);
