namespace TorlaVo.Core.Model.Schematic;

/// <summary>
/// Fill modes per KiCad fill_type.
/// </summary>
public enum SchFillType { None, Outline, Background, Color }
