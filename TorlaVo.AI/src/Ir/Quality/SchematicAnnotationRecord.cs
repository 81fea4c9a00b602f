using TorlaVo.Core.DesignQuality;

namespace TorlaVo.AI.Ir.Quality;

/// <summary>
/// The quality annotations of a design recorded before compilation, by reference designator
/// and net only, so they can be reattached to the schematic once it is re-parsed.
/// </summary>
public sealed record SchematicAnnotationRecord(IReadOnlyList<RecordedRegion> Regions);

/// <summary>
/// One recorded region (a block instance): member references, component roles, boundary ports
/// and the net crossings it is allowed.
/// </summary>
public sealed record RecordedRegion(
    string Id,
    IReadOnlyList<string> Members,
    IReadOnlyList<QualityComponentRole> ComponentRoles,
    IReadOnlyList<RecordedBoundaryPort> BoundaryPorts,
    int AllowedCrossings);

/// <summary>
/// A boundary port by net: its role and endpoint type, the single attach pin when one is known,
/// and every member pin on the net.
/// </summary>
public sealed record RecordedBoundaryPort(
    string Net,
    QualityPortRole Role,
    QualityPortEndpoint EndpointType,
    string? Reference = null,
    string? Pin = null,
    IReadOnlyList<RecordedPortMemberPin>? MemberPins = null);

/// <summary>A member pin on a boundary port's net.</summary>
public sealed record RecordedPortMemberPin(string Reference, string Pin);
