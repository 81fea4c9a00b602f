namespace TorlaVo.Simulation;

/// <summary>What a pin of an unmodeled part does, as far as its stub is concerned.</summary>
public enum SpiceStubPinRole
{
    Unknown,
    Signal,
    PowerSupply,
    Ground,

    /// <summary>The positive supply pin; the same role as <see cref="PowerSupply"/>.</summary>
    Vcc = PowerSupply,
}

/// <summary>Supplies a behavioural SPICE stub for a part that has no model.</summary>
public interface ISpiceStubProvider
{
    bool TryGetStub(SpiceStubRequest request, out SpiceStub stub);
}
