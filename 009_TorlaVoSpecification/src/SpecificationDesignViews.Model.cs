using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Specification;

/// <summary>
/// The reviewable design views of a specification: behavior and signal walkthroughs, the mission
/// energy budget, rehearsed scenarios, power rails and analog signal chains. They are saved as one
/// canonical JSON preparation artifact.
/// </summary>
public sealed partial record SpecificationDesignViews(
    string SchemaId,
    string SchemaVersion,
    IReadOnlyList<SpecificationFlow> Flows,
    SpecificationEnergyBudget Energy,
    IReadOnlyList<SpecificationBehaviorScenario>? Scenarios,
    IReadOnlyList<SpecificationPowerRail>? PowerRails,
    IReadOnlyList<SpecificationAnalogChain>? AnalogChains)
{
    /// <summary>The canonical bytes saved as the design-views artifact.</summary>
    public byte[] ExportBytes() => CanonicalDesignJson.SerializeToUtf8Bytes(this);
}
