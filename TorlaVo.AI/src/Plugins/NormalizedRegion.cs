namespace TorlaVo.AI.Plugins;

/// <summary>A region as fractions (0..1) of the rendered sheet: offset from its origin and size.</summary>
internal sealed record NormalizedRegion(double X, double Y, double Width, double Height);
