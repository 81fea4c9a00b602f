using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.Core.Power.Decoupling;

/// <summary>
/// Proposes decoupling for an integrated circuit.
/// </summary>
public interface IDecouplingAdvisor
{
    /// <summary><paramref name="ic"/> is the integrated circuit as stored on the schematic; <paramref name="powerPinCount"/> is how many symbol pins the suggestion serves.</summary>
    DecouplingAdvice Advise(SchSymbol ic, int powerPinCount);
}
