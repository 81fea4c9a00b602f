namespace TorlaVo.Specification;

public sealed partial class SpecificationScenarioTimelineCard
{
    /// <summary>Whether the visit has a known start and end, so the chip shows its timing.</summary>
    public bool IsPlaced => visit.StartSeconds is not null && visit.EndSeconds is not null;
}
