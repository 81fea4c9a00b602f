namespace TorlaVo.Core.Model.Connectivity;

/// <summary>Selects which end of a track or via drives joint analysis.</summary>
public enum JointEnd
{
    /// <summary>
    /// Declaration order gives Start 0, End 1 and Position 2.
    /// </summary>
    Start,
    End,
    Position
}
