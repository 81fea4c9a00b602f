namespace TorlaVo.Core.Model;

/// <summary>Ordered footprint text-item phases used by KiCad's s-expression writer.</summary>
public enum SExprPhase
{
    /// <summary>
    /// Members run in ascending phase order; Unspecified, at zero, is the default.
    /// </summary>
    Unspecified,
    PreDescr,
    Early,
    Mid,
    PrePad,
    PostPad
}
