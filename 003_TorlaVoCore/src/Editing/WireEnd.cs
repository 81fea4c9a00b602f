namespace TorlaVo.Core.Editing;

/// <summary>
/// Where a wire to be drawn ends: on a symbol pin (reference and pin number) or at a point given
/// in millimetres.
/// </summary>
public abstract record WireEnd
{
    WireEnd()
    {
    }

    public sealed record Pin(string Ref, string Number) : WireEnd;

    public sealed record Point(double X, double Y) : WireEnd;
}
