namespace TorlaVo.Core.Power;

/// <summary>The regulator topology of a power converter.</summary>
public enum ConverterKind
{
    /// <summary>
    /// Ldo is zero, so default(ConverterKind) selects a linear regulator.
    /// </summary>
    Ldo,
    Buck,
    Boost,
    BuckBoost
}
