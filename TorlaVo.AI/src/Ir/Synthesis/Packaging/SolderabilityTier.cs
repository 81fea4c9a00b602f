using TorlaVo.AI.Ir.Synthesis.Tier0;

namespace TorlaVo.AI.Ir.Synthesis.Packaging;

/// <summary>
/// How demanding a package family is to solder, ordered from hand-solderable to BGA.
/// </summary>
public enum SolderabilityTier
{
    /// <summary>
    /// Declared in order of increasing difficulty, so comparing values compares how hard a family
    /// is to solder.
    /// </summary>
    HandSolderable,
    ReflowStandard,
    ReflowFinePitch,
    Bga
}
