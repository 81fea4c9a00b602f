using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.Core.DesignQuality.Repair;

/// <summary>The sheet a repair edits and the geometry of its symbols.</summary>
public sealed class SchematicRepairContext(Schematic schematic, SchematicGeometry geometry)
{
    public Schematic Schematic { get; } = schematic;

    public SchematicGeometry Geometry { get; } = geometry;
}
