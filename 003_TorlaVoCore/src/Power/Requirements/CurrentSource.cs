namespace TorlaVo.Core.Power.Requirements;

/// <summary>
/// Where a domain load figure came from, stored per load rather than on the profile so one load's estimate can never masquerade as another's measurement
/// </summary>
public enum CurrentSource
{
    // Authored explicitly by the schematic's existing domain annotation
    Annotation,

    // Derived from per-IC demand with switching and idle states kept apart
    Estimated,

    // Taken directly from a datasheet ingestion result
    Datasheet,

    // Typed by the user in answer to the voltages-and-currents question
    UserStated
}
