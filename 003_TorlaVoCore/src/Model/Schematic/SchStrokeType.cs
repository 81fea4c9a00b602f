namespace TorlaVo.Core.Model.Schematic;

/// <summary>Stroke styles per KiCad stroke_type.</summary>
public enum SchStrokeType { Default, Solid, Dash, Dot, DashDot, DashDotDot }
