using System.Globalization;

namespace TorlaVo.Specification;

/// <summary>The measured body of a fixed part on the board: its corners in millimetres.</summary>
public sealed record SpecificationPlacedBody(string Reference, IReadOnlyList<SpecificationBoardPoint> Corners);

/// <summary>The outline of a fixed part's body on the diagram, as an SVG points list.</summary>
public sealed record SpecificationComponentPositionOutline(string Reference, string Points, bool IsSelected, string Side);

/// <summary>A positioned part others may be grouped beside: its origin, body and nets.</summary>
public sealed record SpecificationGroupingAnchor(
    string Reference,
    decimal X,
    decimal Y,
    IReadOnlyList<SpecificationBoardPoint> Body,
    IReadOnlyCollection<string> Nets);

/// <summary>A part still free to place: the room it needs in millimetres and its nets.</summary>
public sealed record SpecificationGroupingPart(string Reference, decimal Width, decimal Height, IReadOnlyCollection<string> Nets);

/// <summary>A spot offered for one part beside the anchor it shares the most nets with.</summary>
public sealed record SpecificationGroupingPlacement(
    string Reference,
    decimal X,
    decimal Y,
    string Anchor,
    int SharedNets,
    string Explanation);

/// <summary>The spots offered by one grouping run and the parts it declined to place.</summary>
public sealed record SpecificationGroupingOffer(
    IReadOnlyList<SpecificationGroupingPlacement> Placements,
    IReadOnlyList<SpecificationGroupingRefusal> Refusals)
{
    public string Summary => string.Create(CultureInfo.InvariantCulture,
        $"{Placements.Count} parts can be placed beside a connected part · {Refusals.Count} left for you to place");
}
