namespace TorlaVo.Core.Power.Decoupling;

/// <summary>
/// The decoupling a design still needs: capacitors per integrated circuit (targets are reference
/// designators) and per power rail (targets are rail nets). An empty plan asks for none.
/// </summary>
public sealed record DecouplingPlan
{
    /// <summary>Gets the per-IC items.</summary>
    public IReadOnlyList<DecouplingItem> PerIc { get; init; } = [];

    /// <summary>Gets the per-rail items.</summary>
    public IReadOnlyList<DecouplingItem> PerRail { get; init; } = [];
}

/// <summary>
/// One decoupling need: its target (a reference designator or a rail net), a description that
/// names the capacitor value (e.g. "100nF X7R at VDD"), and whether the design already meets it.
/// </summary>
public sealed record DecouplingItem(string Target, string Description, bool Satisfied);
