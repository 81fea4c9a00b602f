using TorlaVo.Core.Geometry;

namespace TorlaVo.Core.Routing.Guidance;

// Bodies of the learned route-guidance calls of the web API (waypoints, route guides, congestion,
// net order, candidate scores). Positions are board coordinates in nanometres.

/// <summary>One learned suggestion along a connection: a bend point, via, layer change or corridor.</summary>
public sealed class RouteHint
{
    public RouteHintKind Kind { get; set; }
    public Vector2L Position { get; set; }
    public string? Layer { get; set; }
}

/// <summary>An unrouted connection of a net, from one pad to another.</summary>
public sealed class Airwire
{
    public string NetName { get; set; } = string.Empty;
    public Vector2L Start { get; set; }
    public Vector2L End { get; set; }
    public string? Layer { get; set; }
}

public sealed class WaypointRequest
{
    public Airwire Connection { get; set; } = new();
}

public sealed class WaypointResponse
{
    public float Confidence { get; set; }
    public List<RouteHint> Waypoints { get; set; } = [];
}

public sealed class BatchRouteGuideRequest
{
    public List<Airwire> Airwires { get; set; } = [];
}

public sealed class RouteGuide
{
    public string NetName { get; set; } = string.Empty;
    public float Confidence { get; set; }
    public List<RouteHint> Waypoints { get; set; } = [];
}

public sealed class BatchRouteGuideResponse
{
    public List<RouteGuide> Guides { get; set; } = [];
}

public sealed class CongestionRequest
{
    public List<Airwire> Airwires { get; set; } = [];
}

/// <summary>Predicted congestion per net (0 = free, 1 = blocked).</summary>
public sealed class CongestionResponse
{
    public Dictionary<string, double> NetCongestion { get; set; } = [];
}

public sealed class NetOrderRequest
{
    public List<Airwire> Airwires { get; set; } = [];
}

public sealed class NetOrderResponse
{
    /// <summary>Net names, the one to route first first.</summary>
    public List<string> Order { get; set; } = [];
}

public sealed class CandidateScoreRequest
{
    public Airwire Connection { get; set; } = new();
    public List<List<RouteHint>> Candidates { get; set; } = [];
}

public sealed class CandidateScoreResponse
{
    /// <summary>One score per candidate, in request order.</summary>
    public List<double> Scores { get; set; } = [];
}
