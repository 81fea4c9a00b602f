using TorlaVo.Core.Geometry;

namespace TorlaVo.Core.DesignQuality.Repair;

/// <summary>
/// A line a field's lead box may be aligned to: a left edge at X = <paramref name="Value"/> when
/// <paramref name="Vertical"/>, else a top edge at Y = <paramref name="Value"/>. An aligned box
/// slides along the line in steps of <paramref name="StepIu"/>.
/// </summary>
public sealed record AlignTarget(bool Vertical, long Value, long StepIu = 6350)
{
    /// <summary>True when the box's edge lies on the line.</summary>
    public bool Matches(Box2L lead) => (Vertical ? lead.Left : lead.Top) == Value;

    /// <summary>The move that puts the box's edge on the line, across it only.</summary>
    public Vector2L Shift(Box2L lead) =>
        Vertical ? new Vector2L(Value - lead.Left, 0) : new Vector2L(0, Value - lead.Top);

    /// <summary>The move of <paramref name="steps"/> steps along the line (negative steps go back).</summary>
    public Vector2L Slide(int steps) =>
        Vertical ? new Vector2L(0, steps * StepIu) : new Vector2L(steps * StepIu, 0);
}
