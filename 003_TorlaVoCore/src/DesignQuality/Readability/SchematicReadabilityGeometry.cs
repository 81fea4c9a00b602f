using TorlaVo.Core.Geometry;

namespace TorlaVo.Core.DesignQuality.Readability;

/// <summary>
/// Drawn ink as the readability rules see it: a stroke from <see cref="Start"/> to
/// <see cref="End"/> with round ends, <see cref="DiameterIu"/> wide (schematic units).
/// </summary>
public readonly record struct SchematicReadabilityCapsule(Vector2L Start, Vector2L End, long DiameterIu)
{
    /// <summary>Half the stroke width, the reach of the ink around its centre line.</summary>
    public double RadiusIu => DiameterIu / 2.0;
}

/// <summary>Distances between inks and boxes for the readability clearance rules.</summary>
public static class SchematicReadabilityGeometry
{
    /// <summary>
    /// The gap between two inks: the distance between their centre lines less both half-widths,
    /// rounded down; negative when the inks overlap.
    /// </summary>
    public static long SignedDistanceIu(SchematicReadabilityCapsule first, SchematicReadabilityCapsule second)
    {
        var centre = Math.Sqrt(SegmentGeometry.SquaredSegmentToSegmentDistance(
            first.Start, first.End, second.Start, second.End));
        return (long)Math.Floor(centre - first.RadiusIu - second.RadiusIu);
    }

    /// <summary>
    /// The gap between an ink and a box: the distance from the centre line to the box less the
    /// half-width, rounded down; negative when the ink reaches into the box.
    /// </summary>
    public static long SignedDistanceIu(SchematicReadabilityCapsule capsule, Box2L box)
    {
        var corners = new[]
        {
            new Vector2L(box.Left, box.Top),
            new Vector2L(box.Right, box.Top),
            new Vector2L(box.Right, box.Bottom),
            new Vector2L(box.Left, box.Bottom),
        };
        double centre;
        if (box.Contains(capsule.Start) || box.Contains(capsule.End))
        {
            centre = 0;
        }
        else
        {
            centre = double.MaxValue;
            for (var i = 0; i < corners.Length; i++)
            {
                centre = Math.Min(centre, SegmentGeometry.SquaredSegmentToSegmentDistance(
                    capsule.Start, capsule.End, corners[i], corners[(i + 1) % corners.Length]));
            }
            centre = Math.Sqrt(centre);
        }
        return (long)Math.Floor(centre - capsule.RadiusIu);
    }
}

/// <summary>How one measured clearance compares with the rule's minimum.</summary>
public enum SchematicReadabilityOpenCalibrationComparatorOutcome
{
    Pass,
    Fail,
    IncompleteEvidence,
    /// <summary>The row is left out of the rule (a label drawn on the wire it names): neither pass nor fail.</summary>
    Blocking,
}

/// <summary>The open-calibration comparators of the readability clearance rules.</summary>
public static partial class SchematicReadabilityOpenCalibrationPolicy
{
    /// <summary>A gap below <paramref name="minimumIu"/> fails; a gap at or above it passes.</summary>
    public static SchematicReadabilityOpenCalibrationComparatorOutcome CompareMinimumClearance(
        long signedDistanceIu, long minimumIu)
        => signedDistanceIu < minimumIu
            ? SchematicReadabilityOpenCalibrationComparatorOutcome.Fail
            : SchematicReadabilityOpenCalibrationComparatorOutcome.Pass;
}
