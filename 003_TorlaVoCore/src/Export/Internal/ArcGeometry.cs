/*
 * Converts three-point arcs in integer coordinates into a center, radius and direction for export.
 * TryComputeCircumcircle runs the slope-based center solve in TryComputeKiCadCenter, rounds the
 * center half away from zero, and measures the radius from the first point.
 * TryComputeAxisAlignedQuarterArcCenter is a separate path for near-square quarter arcs: it
 * searches a small integer grid around the two corners of the chord's bounding box. The other
 * helpers test turn direction and near-collinearity, and snap an end point onto the circle through
 * the start point. All methods are stateless and share only the private rounding and
 * error-propagation helpers.
 */
using System;
using TorlaVo.Core.Geometry;

namespace TorlaVo.Core.Export.Internal;

internal static class ArcGeometry
{
    internal static bool TryComputeCircumcircle(
        Vector2L p1,
        Vector2L p2,
        Vector2L p3,
        out long cx,
        out long cy,
        out double radius)
    {
        // On failure all outputs are zero, so callers must check the return value rather than
        // treat (0, 0) with radius 0 as a circle.
        if (!TryComputeKiCadCenter(p1, p2, p3, out double centerX, out double centerY))
        {
            cx = 0;
            cy = 0;
            radius = 0;
            return false;
        }

        cx = RoundKiCad(centerX);
        cy = RoundKiCad(centerY);

        // The radius is measured to the unrounded center, so it can differ slightly from the
        // distance to the rounded (cx, cy) returned alongside it.
        var dx = p1.X - centerX;
        var dy = p1.Y - centerY;
        radius = Math.Sqrt((dx * dx) + (dy * dy));

        return true;
    }

    internal static bool IsCounterClockwiseInGerber(
        Vector2L start,
        Vector2L mid,
        long cx,
        long cy)
    {
        // The sign of the cross product of the center-to-start and center-to-mid vectors gives the
        // turn. Example: center (0,0), start (10,0), mid (0,10) gives 100, so false. A negative
        // value, which is clockwise in a y-up frame, returns true, and zero also returns false.
        var (startX, startY) = ((double)(start.X - cx), (double)(start.Y - cy));
        var (midX, midY) = ((double)(mid.X - cx), (double)(mid.Y - cy));

        var shoelace = (startX * midY) - (startY * midX);

        return shoelace < 0;
    }

    internal static Vector2L ProjectEndPointOntoCircle(
        Vector2L start,
        Vector2L end,
        long cx,
        long cy)
    {
        // The start point sets the radius, and the end point is moved along its ray from the
        // center out to that radius. Example: center (0,0), start (100,0), end (0,98) gives scale
        // 100/98 and returns (0,100).
        var radius = Math.Sqrt(((double)start.X - cx) * (start.X - cx) + ((double)start.Y - cy) * (start.Y - cy));

        double dx = end.X - cx;
        double dy = end.Y - cy;
        var endDist = Math.Sqrt((dx * dx) + (dy * dy));

        // If start or end sits on the center there is no radius or direction, so end is returned
        // unchanged instead of dividing by zero.
        if (radius <= 0 || endDist <= 0)
        {
            return end;
        }

        var scale = radius / endDist;

        return new Vector2L(RoundKiCad(cx + (dx * scale)), RoundKiCad(cy + (dy * scale)));
    }

    internal static bool IsEffectivelyLinear(
        Vector2L start,
        Vector2L mid,
        Vector2L end,
        double maxDeviationIu = 1.0)
    {
        double chordDx = end.X - start.X;
        double chordDy = end.Y - start.Y;
        var chordLength = Math.Sqrt((chordDx * chordDx) + (chordDy * chordDy));

        // If start and end coincide there is no chord to measure against, so the points count as
        // linear whatever mid is.
        if (chordLength <= 0)
        {
            return true;
        }

        // The cross product divided by the chord length is mid's perpendicular distance from the
        // chord. Example: start (0,0), end (100,0), mid (50,1) gives cross −100, and 100/100 = 1,
        // which is within the default tolerance.
        var cross = (double)(mid.X - start.X) * (end.Y - start.Y)
                  - (double)(mid.Y - start.Y) * (end.X - start.X);

        return Math.Abs(cross) / chordLength <= maxDeviationIu;
    }

    // Resolve the center for the common axis-aligned 90-degree case directly. This avoids
    // reusing a point on a slightly offset circle and making KiCad re-project the points.
    internal static bool TryComputeAxisAlignedQuarterArcCenter(
        Vector2L start,
        Vector2L mid,
        Vector2L end,
        out long cx,
        out long cy,
        out double radius)
    {
        cx = 0;
        cy = 0;
        radius = 0;

        var dx = end.X - start.X;
        var dy = end.Y - start.Y;

        // The method accepts only chords with both axes nonzero and with absolute x and y extents
        // that differ by at most 50 units; any other chord returns false.
        if (dx == 0 || dy == 0 || Math.Abs(Math.Abs(dx) - Math.Abs(dy)) > 50)
        {
            return false;
        }

        var candidateA = new Vector2L(start.X, end.Y); // Vertical then horizontal
        var candidateB = new Vector2L(end.X, start.Y); // Horizontal then vertical

        // The arc can bulge toward either corner, so both are tried, and the score picks the
        // corner whose circle best fits all three points, mid included.
        var hasA = TryRefineQuarterArcCenter(candidateA, start, mid, end, out var cxA, out var cyA, out var radiusA, out var scoreA);
        var hasB = TryRefineQuarterArcCenter(candidateB, start, mid, end, out var cxB, out var cyB, out var radiusB, out var scoreB);

        if (!hasA && !hasB)
        {
            return false;
        }

        // Candidate A wins a tie.
        if (!hasB || (hasA && scoreA <= scoreB))
        {
            cx = cxA;
            cy = cyA;
            radius = radiusA;
            return true;
        }

        cx = cxB;
        cy = cyB;
        radius = radiusB;
        return true;
    }

    private static bool TryRefineQuarterArcCenter(
        Vector2L baseCenter,
        Vector2L start,
        Vector2L mid,
        Vector2L end,
        out long cx,
        out long cy,
        out double radius,
        out double score)
    {
        cx = 0;
        cy = 0;
        radius = 0;
        score = double.PositiveInfinity;

        // The search covers a 5×5 grid of integer centers, each within two units of the base
        // corner on each axis.
        for (long offsetX = -2; offsetX <= 2; offsetX++)
        {
            for (long offsetY = -2; offsetY <= 2; offsetY++)
            {
                var candidate = new Vector2L(baseCenter.X + offsetX, baseCenter.Y + offsetY);

                var rS = candidate.DistanceTo(start);
                var rM = candidate.DistanceTo(mid);
                var rE = candidate.DistanceTo(end);

                var maxDelta = Math.Max(Math.Abs(rS - rM), Math.Max(Math.Abs(rS - rE), Math.Abs(rM - rE)));

                // If all 25 candidates are rejected here, score stays infinite and the method
                // returns false.
                if (maxDelta > 5)
                {
                    continue;
                }

                var candidateRadius = (rS + rM + rE) / 3;
                // Prefer the most uniform circle, using a tiny tie-breaker to stay close to the original center.
                var candidateScore = Math.Pow(rS - candidateRadius, 2)
                    + Math.Pow(rM - candidateRadius, 2)
                    + Math.Pow(rE - candidateRadius, 2)
                    + ((offsetX * offsetX) + (offsetY * offsetY)) * 1e-6;

                // Because the comparison is strict, the first candidate found keeps an exact tie.
                if (candidateScore >= score)
                {
                    continue;
                }

                cx = candidate.X;
                cy = candidate.Y;
                radius = candidateRadius;
                score = candidateScore;
            }
        }

        return !double.IsPositiveInfinity(score);
    }

    private static bool TryComputeKiCadCenter(
        Vector2L start,
        Vector2L mid,
        Vector2L end,
        out double centerX,
        out double centerY)
    {
        var yDelta1 = (double)mid.Y - start.Y;
        var xDelta1 = (double)mid.X - start.X;
        var yDelta2 = (double)end.Y - mid.Y;
        var xDelta2 = (double)end.X - mid.X;

        // One chord is horizontal and the other vertical, so the angle at mid is a right angle and
        // the center is the midpoint of start and end (Thales).
        if ((xDelta1 == 0.0 && yDelta2 == 0.0) || (yDelta1 == 0.0 && xDelta2 == 0.0))
        {
            centerX = ((double)start.X + end.X) / 2;
            centerY = ((double)start.Y + end.Y) / 2;
            return true;
        }

        // A vertical chord gets a tiny substitute run (machine epsilon) instead of a division by
        // zero, so its slope is very steep but finite.
        if (xDelta1 == 0.0)
        {
            xDelta1 = Math.BitIncrement(1.0) - 1.0;
        }

        if (xDelta2 == 0.0)
        {
            xDelta2 = -(Math.BitIncrement(1.0) - 1.0);
        }

        var slope1 = yDelta1 / xDelta1;
        var slope2 = yDelta2 / xDelta2;

        if (double.IsNaN(slope1) || double.IsNaN(slope2))
        {
            centerX = 0;
            centerY = 0;
            return false;
        }

        // Each delta is treated as uncertain by half a unit, so the slope's error is the slope
        // times the root-sum-square of 0.5/dy and 0.5/dx.
        var slope1UncertaintyRatio = ComputeSlopeUncertainty(slope1, yDelta1, xDelta1);
        var slope2UncertaintyRatio = ComputeSlopeUncertainty(slope2, yDelta2, xDelta2);

        // Equal slopes mean the two chords are parallel. If start equals end, the points describe
        // a full circle through start and mid, so the center is their midpoint. Otherwise the
        // slopes are nudged by double.Epsilon in opposite directions.
        if (slope1 == slope2)
        {
            if (start == end)
            {
                centerX = ((double)start.X + mid.X) / 2;
                centerY = ((double)start.Y + mid.Y) / 2;
                return true;
            }

            slope1 += double.Epsilon;
            slope2 -= double.Epsilon;
        }

        // slope1 is a divisor when the x offset is computed below, so a zero slope becomes 1e-10.
        if (slope1 == 0.0)
        {
            slope1 = 1e-10;
        }

        if (slope2 == 0.0)
        {
            slope2 = 1e-10;
        }

        // Mirror KiCad's second-stage solve so that exported integer centers land on the same values.
        var candidateYNumerator = slope1 * slope2 * (start.Y - end.Y);
        var candidateYNumeratorUncertainty = PropagateProductUncertainty(
            candidateYNumerator,
            RelativeSquare(slope1UncertaintyRatio, slope1),
            RelativeSquare(slope2UncertaintyRatio, slope2),
            RelativeSquare(Math.Sqrt(2) * 0.5, start.Y - end.Y));

        var candidateXNumerator = slope2 * (start.X + mid.X);
        var candidateXNumeratorUncertainty = PropagateProductUncertainty(
            candidateXNumerator,
            RelativeSquare(slope2UncertaintyRatio, slope2),
            RelativeSquare(Math.Sqrt(2) * 0.5, start.X + mid.X));

        var xNumerator = slope1 * (mid.X + end.X);
        var xNumeratorUncertainty = PropagateProductUncertainty(
            xNumerator,
            RelativeSquare(slope1UncertaintyRatio, slope1),
            RelativeSquare(Math.Sqrt(2) * 0.5, mid.X + end.X));

        var denominator = 2 * (slope2 - slope1);
        var denominatorUncertainty = 2 * Math.Sqrt((slope2UncertaintyRatio * slope2UncertaintyRatio)
            + (slope1UncertaintyRatio * slope1UncertaintyRatio));
        var centerYNumerator = candidateYNumerator + candidateXNumerator - xNumerator;
        var centerYNumeratorUncertainty = Math.Sqrt(
            (candidateYNumeratorUncertainty * candidateYNumeratorUncertainty)
            + (candidateXNumeratorUncertainty * candidateXNumeratorUncertainty)
            + (xNumeratorUncertainty * xNumeratorUncertainty));

        // Although it is named preciseCenterY, this value is the center's x coordinate, from
        // (m1·m2·(y1−y3) + m2·(x1+x2) − m1·(x2+x3)) / (2·(m2−m1)). It is the value assigned to
        // centerX below.
        var preciseCenterY = centerYNumerator / denominator;
        var preciseCenterYUncertainty = PropagateProductUncertainty(
            preciseCenterY,
            RelativeSquare(centerYNumeratorUncertainty, centerYNumerator),
            RelativeSquare(denominatorUncertainty, denominator));

        var halfCenterXNumerator = ((start.X + mid.X) / 2.0) - preciseCenterY;
        var halfCenterXNumeratorUncertainty = Math.Sqrt(0.125 + (preciseCenterYUncertainty * preciseCenterYUncertainty));
        // Dividing ((x1+x2)/2 − cx) by m1 gives the offset along the perpendicular bisector of
        // start–mid. Adding that chord's midpoint y on the next step yields the center's y
        // coordinate.
        var preciseCenterX = halfCenterXNumerator / slope1;
        var preciseCenterXUncertainty = PropagateProductUncertainty(
            preciseCenterX,
            RelativeSquare(halfCenterXNumeratorUncertainty, halfCenterXNumerator),
            RelativeSquare(slope1UncertaintyRatio, slope1));

        var preciseCenterY2 = preciseCenterX + ((start.Y + mid.Y) / 2.0);
        var preciseCenterY2Uncertainty = Math.Sqrt((preciseCenterXUncertainty * preciseCenterXUncertainty) + 0.125);

        // Each axis is rounded half up to a multiple of 100, or failing that of 10. A snapped pair
        // is used only if both axes stay within their propagated uncertainty; otherwise the raw
        // values are kept. Example: x = 1234.5 with uncertainty 40 snaps to 1200, which is 34.5
        // away.
        var nominalCenterX = Math.Floor((preciseCenterY + 50.0) / 100.0) * 100.0;
        var nominalCenterY = Math.Floor((preciseCenterY2 + 50.0) / 100.0) * 100.0;
        var fallbackCenterX = Math.Floor((preciseCenterY + 5.0) / 10.0) * 10.0;
        var fallbackCenterY = Math.Floor((preciseCenterY2 + 5.0) / 10.0) * 10.0;

        var nominalDeltaX = Math.Abs(nominalCenterX - preciseCenterY);
        var nominalDeltaY = Math.Abs(nominalCenterY - preciseCenterY2);

        if (nominalDeltaX < preciseCenterYUncertainty && nominalDeltaY < preciseCenterY2Uncertainty)
        {
            centerX = nominalCenterX;
            centerY = nominalCenterY;
        }
        else
        {
            var fallbackDeltaX = Math.Abs(fallbackCenterX - preciseCenterY);
            var fallbackDeltaY = Math.Abs(fallbackCenterY - preciseCenterY2);

            if (fallbackDeltaX < preciseCenterYUncertainty && fallbackDeltaY < preciseCenterY2Uncertainty)
            {
                centerX = fallbackCenterX;
                centerY = fallbackCenterY;
            }
            else
            {
                centerX = preciseCenterY;
                centerY = preciseCenterY2;
            }
        }

        // The solve fails only when the chosen center is NaN or infinite.
        return !double.IsNaN(centerX) && !double.IsNaN(centerY) && !double.IsInfinity(centerX) && !double.IsInfinity(centerY);
    }

    private static double ComputeSlopeUncertainty(double slope, double yDelta, double xDelta)
        => slope * Math.Sqrt(Math.Pow(0.5 / yDelta, 2) + Math.Pow(0.5 / xDelta, 2));

    /// <summary>
    /// Product-rule error propagation: the root of the summed squared relative errors, scaled by
    /// the value. The sign of value carries into the result.
    /// </summary>
    private static double PropagateProductUncertainty(double value, params double[] relativeTermsSquared)
    {
        var total = 0.0;

        foreach (var relativeTermSquared in relativeTermsSquared)
        {
            total += relativeTermSquared;
        }

        return value * Math.Sqrt(total);
    }

    /// <summary>
    /// When value is zero the term is 0, so it drops out instead of dividing by zero.
    /// </summary>
    private static double RelativeSquare(double delta, double value)
        => value == 0.0 ? 0.0 : (delta / value) * (delta / value);

    /// <summary>
    /// Midpoints round away from zero, so 2.5 gives 3 and −2.5 gives −3, whereas the default
    /// rounding to even gives 2 and −2.
    /// </summary>
    private static long RoundKiCad(double value)
        => (long)Math.Round(value, MidpointRounding.AwayFromZero);
}
