using TorlaVo.Core.Geometry;

namespace TorlaVo.Core.DesignQuality.Repair;

/// <summary>Spots a symbol field may be moved to, around the symbol body and off a wire it hit.</summary>
internal static class FieldPlacementSearch
{
    /// <summary>The space left between a field box and what it is placed beside.</summary>
    public const long GapIu = 2540;

    /// <summary>
    /// Anchor positions that put <paramref name="box"/> (drawn with its anchor at
    /// <paramref name="anchor"/>) just above, below, right of and left of <paramref name="body"/>,
    /// first keeping the field's own offset along that side and then centred on it; then, when a
    /// wire was hit, just above, below, right of and left of that wire's box.
    /// </summary>
    public static IEnumerable<Vector2L> Candidates(Vector2L anchor, Box2L box, Box2L? hitWire, Box2L body)
    {
        var around = new List<Box2L> { body };
        if (hitWire is { } wire) around.Add(wire);
        foreach (var near in around)
        {
            long midX = near.Left + near.Width / 2 - box.Width / 2;
            long midY = near.Top + near.Height / 2 - box.Height / 2;
            foreach (long x in new[] { box.Left, midX })
            {
                yield return anchor + (new Vector2L(x, near.Top - GapIu - box.Height) - box.Position);
                yield return anchor + (new Vector2L(x, near.Bottom + GapIu) - box.Position);
            }

            foreach (long y in new[] { box.Top, midY })
            {
                yield return anchor + (new Vector2L(near.Right + GapIu, y) - box.Position);
                yield return anchor + (new Vector2L(near.Left - GapIu - box.Width, y) - box.Position);
            }
        }
    }
}
