using TorlaVo.Core.Geometry;

namespace TorlaVo.Core.DesignQuality;

/// <summary>What a boundary port of a region carries.</summary>
public enum QualityPortRole
{
    Input,
    Output,
    Power
}

/// <summary>What anchors a boundary port on the sheet.</summary>
public enum QualityPortEndpoint
{
    Pin,
    Label,
    PowerSymbol
}

/// <summary>Function of a component within its region.</summary>
public enum QualityComponentRoleKind
{
    SignalPath,
    PowerConditioning,
    Decoupling
}

/// <summary>Where a net crosses a region boundary: net, position, role, anchor, and the member pin it attaches to.</summary>
public sealed record QualityPort(
    string Net,
    Vector2L Position,
    QualityPortRole Role,
    QualityPortEndpoint Endpoint,
    string? Reference = null,
    string? Pin = null);

/// <summary>
/// A functional block of the sheet: its members by reference, bounds, boundary ports and how many
/// wires may cross its boundary.
/// </summary>
public sealed record QualityRegion(
    string Id,
    Box2L Bounds,
    IReadOnlyList<string> Members,
    IReadOnlyList<QualityPort> BoundaryPorts,
    int AllowedCrossings);

/// <summary>Role of one component: its kind, primary pins, pin polarities and flow axis when recorded.</summary>
public sealed record QualityComponentRole(
    string Reference,
    QualityComponentRoleKind Kind,
    IReadOnlyList<string> PrimaryPins,
    IReadOnlyList<string> Polarities,
    string? FlowAxis);

/// <summary>Design intent the schematic rules can use: functional regions and component roles.</summary>
public sealed record SchematicQualityAnnotations(IReadOnlyList<QualityRegion> Regions, IReadOnlyList<QualityComponentRole> Roles)
{
    public static SchematicQualityAnnotations Empty { get; } = new([], []);
}
