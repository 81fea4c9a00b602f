namespace TorlaVo.Core.Geometry;

/// <summary>
/// Integer 2D vector in internal units: 1 unit = 1 nm on boards, 100 nm in schematics.
/// Y grows downwards, as in KiCad.
/// </summary>
public readonly record struct Vector2L(long X, long Y)
{
    public static readonly Vector2L Zero = new(0, 0);

    public static Vector2L operator +(Vector2L a, Vector2L b) => new(a.X + b.X, a.Y + b.Y);
    public static Vector2L operator -(Vector2L a, Vector2L b) => new(a.X - b.X, a.Y - b.Y);
    public static Vector2L operator -(Vector2L a) => new(-a.X, -a.Y);
    public static Vector2L operator *(Vector2L a, long k) => new(a.X * k, a.Y * k);

    /// <summary>Squared distance to <paramref name="other"/>, exact in integers.</summary>
    public long SquaredDistanceTo(Vector2L other)
    {
        var dx = X - other.X;
        var dy = Y - other.Y;
        return dx * dx + dy * dy;
    }

    /// <summary>Euclidean distance to <paramref name="other"/>.</summary>
    public double DistanceTo(Vector2L other) => Math.Sqrt(SquaredDistanceTo(other));

    /// <summary>
    /// Rotates <paramref name="v"/> about the origin by <paramref name="angle"/>, counter-clockwise on
    /// screen as KiCad does (Y down), rounding to the nearest unit. Multiples of 90° are exact.
    /// </summary>
    public static Vector2L Rotate(Vector2L v, Angle angle) => Rotate(v, angle.Degrees);

    public static Vector2L Rotate(Vector2L v, double degrees)
    {
        var d = degrees % 360.0;
        if (d < 0) d += 360.0;
        if (d == 0) return v;
        if (d == 90) return new(v.Y, -v.X);
        if (d == 180) return new(-v.X, -v.Y);
        if (d == 270) return new(-v.Y, v.X);
        var r = d * Math.PI / 180.0;
        var c = Math.Cos(r);
        var s = Math.Sin(r);
        return new((long)Math.Round(v.X * c + v.Y * s), (long)Math.Round(-v.X * s + v.Y * c));
    }

    public override string ToString() => $"({X}, {Y})";
}
