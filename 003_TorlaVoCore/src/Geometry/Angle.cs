namespace TorlaVo.Core.Geometry;

/// <summary>
/// A rotation in degrees, counter-clockwise as KiCad writes it.
/// </summary>
public readonly record struct Angle(double Degrees)
{
    public static readonly Angle Zero = new(0);

    /// <summary>The same angle brought into [0, 360).</summary>
    public Angle Normalize()
    {
        var d = Degrees % 360.0;
        if (d < 0) d += 360.0;
        return new(d == 360.0 ? 0 : d);
    }

    public static Angle operator +(Angle a, Angle b) => new(a.Degrees + b.Degrees);
    public static Angle operator -(Angle a) => new(-a.Degrees);
}
