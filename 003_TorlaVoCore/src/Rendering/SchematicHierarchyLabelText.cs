using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.Core.Rendering;

/// <summary>
/// Kind of one native schematic text item projected by
/// <see cref="SchematicModel.HierarchyLabelTextItems"/>.
/// </summary>
public enum SchematicHierarchyTextKind
{
    GlobalLabel,
    HierarchicalLabel,
    SheetField,
    SheetPin
}

/// <summary>
/// Endpoint cap of one native schematic label connector segment.
/// </summary>
public enum SchematicHierarchyTextEndpointCap
{
    /// <summary>
    /// Round is the zero default.
    /// </summary>
    Round,
    Horizontal,
    SymmetricVertical
}

/// <summary>
/// Kind of one native schematic text occurrence inside a library symbol.
/// </summary>
public enum SchematicLibraryTextOccurrenceKind
{
    /// <summary>
    /// GraphicText is zero, so an unset occurrence kind reads as graphic text.
    /// </summary>
    GraphicText,
    PinName,
    PinNumber
}
