using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.Core.DesignQuality;

/// <summary>
/// Pin descriptor used by the design-quality rules, expressed directly in
/// <see cref="Vector2L"/> internal coordinates.
/// </summary>
public readonly record struct QualityPin(
    string PinName,
    string PinNumber,
    Vector2L World,
    Vector2L OutwardDir,
    PinElectricalType Type);

/// <summary>Box + the field name (e.g. "Reference", "Value") the box belongs to.</summary>
public readonly record struct NamedTextBox(Box2L Box, string FieldName);
