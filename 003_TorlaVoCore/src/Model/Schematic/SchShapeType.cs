namespace TorlaVo.Core.Model.Schematic;

/// <summary>Graphic shape categories per KiCad schematic s-expressions.</summary>
public enum SchShapeType { Arc, Circle, Rectangle, Polyline, Bezier }
