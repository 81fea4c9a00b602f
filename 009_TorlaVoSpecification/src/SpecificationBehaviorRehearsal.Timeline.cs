namespace TorlaVo.Specification;

public sealed partial class SpecificationBehaviorRehearsal
{
    /// <summary>Whether the timeline is zoomed onto a visit rather than showing the whole scenario.</summary>
    public bool HasTimelineFocus => _timelineEnd is not null;
}
