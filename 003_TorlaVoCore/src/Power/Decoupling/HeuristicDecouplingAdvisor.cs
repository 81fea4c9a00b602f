using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.Core.Power.Decoupling;

/// <summary>
/// The rule-of-thumb advisor: a 100nF X7R ceramic beside every supply pin of an integrated circuit.
/// </summary>
public sealed class HeuristicDecouplingAdvisor : IDecouplingAdvisor
{
    public DecouplingAdvice Advise(SchSymbol ic, int powerPinCount)
    {
        ArgumentNullException.ThrowIfNull(ic);
        return new DecouplingAdvice(Enumerable.Repeat("100nF X7R", Math.Max(0, powerPinCount)).ToList());
    }
}
