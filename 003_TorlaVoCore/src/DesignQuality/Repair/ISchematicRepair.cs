namespace TorlaVo.Core.DesignQuality.Repair;

/// <summary>A repair that edits a schematic to clear what the schematic quality rules report.</summary>
public interface ISchematicRepair
{
}

/// <summary>A schematic repair that works on a chosen part of the sheet (one symbol and its fields).</summary>
public interface IScopedSchematicRepair
{
}
