namespace TorlaVo.Core.Geometry;

/// <summary>
/// Axis-aligned integer box given by its top-left <see cref="Position"/> and its <see cref="Size"/>,
/// in the same internal units as <see cref="Vector2L"/>.
/// </summary>
public readonly record struct Box2L(Vector2L Position, Vector2L Size)
{
    public long Left => Position.X;
    public long Top => Position.Y;
    public long Right => Position.X + Size.X;
    public long Bottom => Position.Y + Size.Y;
    public long Width => Size.X;
    public long Height => Size.Y;

    /// <summary>The box spanning two corners given in any order.</summary>
    public static Box2L FromCorners(Vector2L a, Vector2L b)
    {
        var minX = Math.Min(a.X, b.X);
        var minY = Math.Min(a.Y, b.Y);
        return new(new(minX, minY), new(Math.Max(a.X, b.X) - minX, Math.Max(a.Y, b.Y) - minY));
    }

    /// <summary>True when the point lies inside or on the edge of the box.</summary>
    public bool Contains(Vector2L p) => p.X >= Left && p.X <= Right && p.Y >= Top && p.Y <= Bottom;

    /// <summary>True when <paramref name="other"/> lies wholly inside this box.</summary>
    public bool Contains(Box2L other) =>
        other.Left >= Left && other.Right <= Right && other.Top >= Top && other.Bottom <= Bottom;

    /// <summary>True when the boxes overlap or touch.</summary>
    public bool IntersectsWith(Box2L other) =>
        other.Left <= Right && other.Right >= Left && other.Top <= Bottom && other.Bottom >= Top;

    /// <summary>The smallest box holding both boxes.</summary>
    public Box2L Union(Box2L other) => FromCorners(
        new(Math.Min(Left, other.Left), Math.Min(Top, other.Top)),
        new(Math.Max(Right, other.Right), Math.Max(Bottom, other.Bottom)));

    /// <summary>The box grown by <paramref name="amount"/> on every side (shrunk when negative).</summary>
    public Box2L Inflate(long amount) =>
        new(new(Position.X - amount, Position.Y - amount), new(Size.X + 2 * amount, Size.Y + 2 * amount));
}
