using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir.Layout;

/// <summary>
/// Where a symbol's reference and value fields sit, as offsets from the symbol origin.
/// </summary>
public readonly record struct TextPlacement(Vector2L ReferenceOffset, Vector2L ValueOffset);

/// <summary>
/// One part placed on the sheet: its origin, rotation in degrees, mirror, field placement and
/// whether its value field is hidden.
/// </summary>
public sealed record PlacedSymbol(
    DesignPart Part,
    Vector2L Position,
    double Orientation,
    MirrorDirection Mirror,
    TextPlacement Text,
    bool HideValue = false);

/// <summary>A straight wire segment; <see cref="Net"/> is null where no net is known.</summary>
public sealed record PlannedWire(Vector2L Start, Vector2L End, string? Net = null);

/// <summary>A junction dot where three or more wire ends meet.</summary>
public sealed record PlannedJunction(Vector2L Position);

/// <summary>
/// A power symbol of <see cref="Net"/> whose pin sits at <see cref="At"/>, pointing away from its
/// host pin along <see cref="HostToSymbolDir"/>, rotated by <see cref="Orientation"/> degrees.
/// </summary>
public sealed record PlannedPowerSymbol(string Net, Vector2L At, Vector2L HostToSymbolDir, double Orientation = 0);

/// <summary>A global or hierarchical label carrying a net across the sheet boundary.</summary>
public sealed record PlannedBoundaryLabel(string Net, Vector2L At, double Orientation, LabelShape Shape);

/// <summary>
/// A power flag of <see cref="Net"/> drawn at <see cref="FlagOrigin"/> and tied to its rail at
/// <see cref="RailPoint"/>.
/// </summary>
public sealed record PlannedFlagAnchor(string Net, Vector2L FlagOrigin, double Orientation, Vector2L RailPoint);

/// <summary>A local net label.</summary>
public sealed record PlannedLabel(
    string Net,
    Vector2L Position,
    double Orientation,
    TextJustifyH JustifyH,
    TextJustifyV JustifyV = TextJustifyV.Bottom);

/// <summary>A no-connect marker on an unused pin.</summary>
public sealed record PlannedNoConnect(Vector2L Position);

/// <summary>
/// A point where a block takes its feed of <see cref="Net"/> from outside. A value type: a
/// missing feed reads as the default (zero) point.
/// </summary>
public readonly record struct FeedPoint(string Net, Vector2L At);
