using System.Globalization;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model;

namespace TorlaVo.Specification;

/// <summary>A connector origin derived from a board edge: position and rotation, and how it was found.</summary>
public sealed record SpecificationConnectorAnchor(decimal X, decimal Y, decimal Rotation, string Explanation);

/// <summary>One board edge a connector can face, with the anchor that puts it there.</summary>
public sealed record SpecificationConnectorOption(SpecificationBoardEdge Edge, SpecificationConnectorAnchor Anchor);

/// <summary>
/// Places a connector against a board edge: turned so its inferred mating face points out through
/// the edge, its body's face the given inset inside the edge (negative overhangs), centred along
/// the edge within the outline's bounding box.
/// </summary>
public static class SpecificationConnectorPlacement
{
    /// <summary>Every edge the connector can face with its body on the board, in edge order.</summary>
    public static IReadOnlyList<SpecificationConnectorOption> Offer(SpecificationBoardOutline outline, Footprint footprint, decimal insetMm)
    {
        var options = new List<SpecificationConnectorOption>();
        foreach (var edge in Enum.GetValues<SpecificationBoardEdge>())
        {
            try { options.Add(new(edge, Derive(outline, footprint, edge, insetMm))); }
            catch (InvalidOperationException) { }
        }
        return options;
    }

    /// <summary>The anchor that puts the connector's mating face against one edge.</summary>
    public static SpecificationConnectorAnchor Derive(SpecificationBoardOutline outline, Footprint footprint, SpecificationBoardEdge edge, decimal insetMm)
    {
        ArgumentNullException.ThrowIfNull(outline);
        ArgumentNullException.ThrowIfNull(footprint);
        if (insetMm is < -10m or > 50m) throw new ArgumentException("Use an inset between -10 and 50 mm.", nameof(insetMm));
        var inference = ConnectorMatingGeometry.TryInfer(footprint, out var reason)
            ?? throw new InvalidOperationException(reason ?? "The connector's mating side cannot be inferred.");
        var outward = edge switch
        {
            SpecificationBoardEdge.Left => new Vector2L(-1, 0),
            SpecificationBoardEdge.Upper => new Vector2L(0, -1),
            SpecificationBoardEdge.Right => new Vector2L(1, 0),
            _ => new Vector2L(0, 1)
        };
        var rotation = (decimal)(ConnectorMatingGeometry.RotationFacingDirection(inference.Direction, outward)
            ?? throw new InvalidOperationException("The connector's mating side does not lie along a board axis."));
        // The body measured at the origin with the chosen rotation; the origin then moves so the
        // body's mating face sits at the inset and its middle on the middle of the edge.
        var body = SpecificationPlacedFootprint.Outline(footprint, 0, 0, rotation, "top");
        if (body.Count == 0) throw new InvalidOperationException("The connector has neither a courtyard nor pads to measure.");
        decimal left = body.Min(point => point.X), right = body.Max(point => point.X), top = body.Min(point => point.Y), bottom = body.Max(point => point.Y);
        var (x, y, width, height) = SpecificationOutlineGeometry.Bounds(outline);
        var (originX, originY) = edge switch
        {
            SpecificationBoardEdge.Left => (x + insetMm - left, y + height / 2 - (top + bottom) / 2),
            SpecificationBoardEdge.Right => (x + width - insetMm - right, y + height / 2 - (top + bottom) / 2),
            SpecificationBoardEdge.Upper => (x + width / 2 - (left + right) / 2, y + insetMm - top),
            _ => (x + width / 2 - (left + right) / 2, y + height - insetMm - bottom)
        };
        originX = decimal.Round(originX, 3);
        originY = decimal.Round(originY, 3);
        if (!SpecificationOutlineGeometry.Contains(SpecificationOutlineGeometry.Exterior(outline), new SpecificationBoardPoint(originX, originY)))
            throw new InvalidOperationException($"The connector's origin falls outside the board at the {edge.ToString().ToLowerInvariant()} edge.");
        var explanation = string.Create(CultureInfo.InvariantCulture,
            $"mating face {insetMm:G29} mm inside the {edge.ToString().ToLowerInvariant()} edge, centred along it, rotated {rotation:G29}°") +
            (inference.IsUsbCReceptacle ? "; keep the USB-C plug's clearance in front of it" : "");
        return new SpecificationConnectorAnchor(originX, originY, rotation, explanation);
    }
}
