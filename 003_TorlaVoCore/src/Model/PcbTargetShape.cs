namespace TorlaVo.Core.Model;

/// <summary>The cosmetic shape drawn at a target-pad footprint location.</summary>
public enum PcbTargetShape
{
    /// <summary>
    /// Plus is zero, so an unset target shape draws as Plus.
    /// </summary>
    Plus,
    X
}
