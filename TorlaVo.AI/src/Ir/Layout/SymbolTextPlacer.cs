using TorlaVo.Core;
using TorlaVo.Core.DesignQuality.Rules;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir.Layout;

/// <summary>
/// Computes symbol reference/value text offsets per <see cref="SymbolTextConvention"/>, relative to
/// the IR header's origin. The stacked conventions place the fields at x = 0 above and/or below the
/// body; <c>ValueRightOfBody</c> instead centres both vertically beside the body's right edge.
/// </summary>
public static class SymbolTextPlacer
{
    /// <summary>
    /// Kind labels the candidate, and Dx/Dy are unit signs scaled by the outward distance. JustifyH
    /// applies to both fields.
    /// </summary>
    private readonly record struct PairDirection(
        string Kind,
        int Dx,
        int Dy,
        TextJustifyH JustifyH);

    // Side-first pair family: right-of-body, above, below, left, then compound diagonals.
    private static readonly PairDirection[] PairDirections =
    [
        new("right", 1, 0, TextJustifyH.Left),
        new("above", 0, -1, TextJustifyH.Center),
        new("below", 0, 1, TextJustifyH.Center),
        new("left", -1, 0, TextJustifyH.Right),
        new("upper-right", 1, -1, TextJustifyH.Left),
        new("lower-right", 1, 1, TextJustifyH.Left),
        new("upper-left", -1, -1, TextJustifyH.Right),
        new("lower-left", -1, 1, TextJustifyH.Right),
    ];

    private readonly record struct PairGeometry(
        TextPlacement Placement,
        TextJustifyH ReferenceJustifyH,
        TextJustifyH ValueJustifyH)
    {
        internal static PairGeometry From(SymbolTextPairCandidate candidate) =>
            new(candidate.Placement, candidate.ReferenceJustifyH, candidate.ValueJustifyH);
    }

    /// <summary>Conservative text height used for field boxes and for each outward step.</summary>
    private const long TextHeightIu = 12_700L;

    /// <summary>The standard gap between a symbol's body edge and its adjacent field text.</summary>
    private const long Grid = 25_400L;

    /// <summary>A nominal text width used for the field boxes checked against the body and for the
    /// outer field of a stacked pair.</summary>
    private const long NominalTextWidthIu = 2L * Grid;

    /// <summary>Largest number of outward steps tried per pair direction.</summary>
    private const int MaxPairOutwardStep = 3;

    /// <summary>Computes a header-relative placement for <paramref name="convention"/> and checks that
    /// it clears the body the way <see cref="TextNotOverlappingRule"/> does.</summary>
    public static TextPlacement Place(Box2L bodyBox, Vector2L origin, SymbolTextConvention convention)
    {
        // Stacked and any convention not listed fall through to the default reference-above,
        // value-below layout.
        var placement = convention switch
        {
            SymbolTextConvention.ValueRightOfBody => RightOfBody(bodyBox, origin),
            SymbolTextConvention.StackedAbove => StackedAbove(bodyBox, origin),
            _ => Stacked(bodyBox, origin),
        };

        ValidateClearsBody(placement, bodyBox, origin, convention);
        return placement;
    }

    /// <summary>Enumerates immediate-first deterministic pair geometries (deduplicated). The caller
    /// checks each against the complete body-and-collaborator-label context.</summary>
    internal static IEnumerable<SymbolTextPairCandidate> EnumeratePairCandidates(Box2L bodyBox, Vector2L origin)
    {
        // Record-struct value equality compares only placement and justifications. A later
        // direction or step that lands on an already-offered geometry is dropped under the earlier
        // kind and step.
        var seen = new HashSet<PairGeometry>();
        // The stacked placement is always offered first, before any pair expansion.
        var single = SnapPlacement(Place(bodyBox, origin, SymbolTextConvention.Stacked), origin);
        var unchanged = new SymbolTextPairCandidate("owner-local-stacked", 0, single,
            TextJustifyH.Center, TextJustifyH.Center);
        if (seen.Add(PairGeometry.From(unchanged))) yield return unchanged;

        foreach (var direction in PairDirections)
        {
            var immediate = ImmediatePair(bodyBox, origin, direction);
            for (var outwardStep = 0; outwardStep <= MaxPairOutwardStep; outwardStep++)
            {
                // Step 0 is the immediate pair itself. Steps run 0 to 3, so the farthest shift is
                // 3 × 12 700 = 38 100 along each nonzero axis. A diagonal moves that far on both
                // axes.
                var distance = outwardStep * TextHeightIu;
                var outward = new Vector2L(direction.Dx * distance, direction.Dy * distance);
                // Both fields share the selected outward vector.
                var moved = SnapPlacement(new TextPlacement(
                    immediate.ReferenceOffset + outward, immediate.ValueOffset + outward), origin);
                var candidate = new SymbolTextPairCandidate(
                    direction.Kind, outwardStep, moved, direction.JustifyH, direction.JustifyH);
                if (seen.Add(PairGeometry.From(candidate))) yield return candidate;
            }
        }
    }

    /// <summary>Resolves the outward justification of a reference/value pair placed beside the body,
    /// or null when the fields are not in that side-beside arrangement.</summary>
    internal static TextJustifyH? ResolveLateralOutwardJustification(SchSymbol symbol, SchField reference,
        SchField value, Box2L body)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        ArgumentNullException.ThrowIfNull(reference);
        ArgumentNullException.ThrowIfNull(value);
        // Normalises to [0, 360) so negative angles are caught too, e.g. -90 becomes 270 and is
        // rejected. Only near-zero rotation within 0.1 degrees passes, so 359.95 is also rejected.
        var orientation = ((symbol.Orientation % 360.0) + 360.0) % 360.0;
        if (orientation > 0.1 || symbol.Mirror != MirrorDirection.None ||
            reference.IsHidden || value.IsHidden ||
            string.IsNullOrEmpty(reference.Value) || string.IsNullOrEmpty(value.Value) ||
            Math.Abs(reference.Orientation) > 0.1 || Math.Abs(value.Orientation) > 0.1 ||
            reference.IsMirrored || value.IsMirrored)
            return null;
        // Header y grows downward. The side-beside shape needs a shared x, the reference above the
        // body's top edge and the value below its bottom edge.
        if (reference.Position.X != value.Position.X ||
            reference.Position.Y >= body.Position.Y ||
            value.Position.Y <= body.Bottom) return null;
        // Justification points away from the body. A column right of the body grows rightward from
        // its anchor, and one left of it grows leftward.
        if (reference.Position.X > body.Right) return TextJustifyH.Left;
        if (reference.Position.X < body.Position.X) return TextJustifyH.Right;
        // An x inside the body's horizontal span is not a side arrangement.
        return null;
    }

    private static TextPlacement Stacked(Box2L bodyBox, Vector2L origin)
    {
        var refY = LayoutGrid.SnapCoord(bodyBox.Position.Y - Grid) - origin.Y;
        var valueY = LayoutGrid.SnapCoord(bodyBox.Bottom + Grid) - origin.Y;
        return new TextPlacement(new Vector2L(0, refY), new Vector2L(0, valueY));
    }

    private static TextPlacement StackedAbove(Box2L bodyBox, Vector2L origin)
    {
        var valueY = LayoutGrid.SnapCoord(bodyBox.Position.Y - Grid) - origin.Y;
        // Above the body the value is nearest, one Grid over the top edge, and the reference sits
        // at two Grids (50 800).
        var refY = LayoutGrid.SnapCoord(bodyBox.Position.Y - NominalTextWidthIu) - origin.Y;
        return new TextPlacement(new Vector2L(0, refY), new Vector2L(0, valueY));
    }

    private static TextPlacement RightOfBody(Box2L bodyBox, Vector2L origin)
    {
        // The origin is subtracted before snapping, unlike the stacked helpers. The y offsets are
        // a fixed ±25 400 around the origin, not derived from the body.
        var columnX = LayoutGrid.SnapCoord(bodyBox.Right - origin.X + Grid);
        return new TextPlacement(new Vector2L(columnX, -Grid), new Vector2L(columnX, Grid));
    }

    /// <summary>Immediate candidate for a direction: the horizontal component picks the right- or
    /// left-of-body column, the vertical component the above or below stack; a diagonal direction
    /// combines the column's x offsets with the stack's y offsets.</summary>
    private static TextPlacement ImmediatePair(Box2L bodyBox, Vector2L origin, PairDirection direction)
    {
        var horizontal = direction.Dx > 0
            ? RightOfBody(bodyBox, origin)
            : direction.Dx < 0 ? LeftOfBody(bodyBox, origin) : default;
        var vertical = direction.Dy < 0
            ? StackedAbove(bodyBox, origin)
            : direction.Dy > 0 ? StackedBelow(bodyBox, origin) : default;
        if (direction.Dx == 0) return vertical;
        if (direction.Dy == 0) return horizontal;
        // A diagonal takes x from the side column and y from the matching stack, e.g. upper-right
        // uses the right column with the above stack's y offsets.
        return new TextPlacement(new Vector2L(horizontal.ReferenceOffset.X, vertical.ReferenceOffset.Y),
            new Vector2L(horizontal.ValueOffset.X, vertical.ValueOffset.Y));
    }

    private static TextPlacement LeftOfBody(Box2L bodyBox, Vector2L origin)
    {
        var columnX = LayoutGrid.SnapCoord(bodyBox.Position.X - origin.X - Grid);
        return new TextPlacement(new Vector2L(columnX, -Grid), new Vector2L(columnX, Grid));
    }

    private static TextPlacement StackedBelow(Box2L bodyBox, Vector2L origin)
    {
        // Below the body the reference abuts the body and the value sits one step further out.
        // Under IR's y-down header coordinates: smaller offsets are above; larger offsets are below.
        var refY = LayoutGrid.SnapCoord(bodyBox.Bottom + Grid) - origin.Y;
        // With Grid = 25 400 the value sits 50 800 below the bottom edge, one Grid beyond the
        // reference.
        var valueY = LayoutGrid.SnapCoord(bodyBox.Bottom + NominalTextWidthIu) - origin.Y;
        return new TextPlacement(new Vector2L(0, refY), new Vector2L(0, valueY));
    }

    /// <summary>
    /// The absolute position is snapped and then re-expressed relative to the origin, so fields
    /// land on the grid even when the origin itself is off-grid.
    /// </summary>
    private static TextPlacement SnapPlacement(TextPlacement placement, Vector2L origin) =>
        new(LayoutGrid.Snap(origin + placement.ReferenceOffset) - origin,
            LayoutGrid.Snap(origin + placement.ValueOffset) - origin);

    // Recomputes the nominal field boxes and checks them against the body as TextNotOverlappingRule does.
    private static void ValidateClearsBody(TextPlacement placement, Box2L bodyBox, Vector2L origin,
        SymbolTextConvention convention)
    {
        var reference = FieldBox(origin + placement.ReferenceOffset, rightOfBody: convention == SymbolTextConvention.ValueRightOfBody);
        var value = FieldBox(origin + placement.ValueOffset, rightOfBody: convention == SymbolTextConvention.ValueRightOfBody);
        // A zero separation is passed, and a box whose centre falls inside the body is also
        // rejected.
        if (TextNotOverlappingRule.BoxesWithinSeparation(reference, bodyBox, 0)
            || TextNotOverlappingRule.BoxesWithinSeparation(value, bodyBox, 0)
            || TextNotOverlappingRule.BoxCentreInside(reference, bodyBox)
            || TextNotOverlappingRule.BoxCentreInside(value, bodyBox))
        {
            // A failure here means the offsets computed above disagree with the rule, so it throws
            // rather than return a placement the rule would flag.
            throw new SchematicCompilerContractException(
                $"SymbolTextPlacer: {convention} placement for body {bodyBox} at origin {origin} does not clear " +
                "the body per TextNotOverlappingRule — the field offsets are miscomputed.");
        }
    }

    /// <summary>
    /// A right-of-body box starts at the anchor and extends 50 800 rightward. Any other box spans
    /// anchor.X ± 25 400. Height is centred, so anchor.Y ± 6 350.
    /// </summary>
    private static Box2L FieldBox(Vector2L anchor, bool rightOfBody) =>
        new(new Vector2L(rightOfBody ? anchor.X : anchor.X - Grid, anchor.Y - TextHeightIu / 2),
            new Vector2L(NominalTextWidthIu, TextHeightIu));
}
