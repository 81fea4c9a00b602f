namespace TorlaVo.Core.Model;

/// <summary>
/// How a via is built – whether it must connect the full stack or a restricted span.
/// </summary>
public enum ViaType
{
    /// <summary>
    /// Through, the zero value and default, is the full-stack kind.
    /// </summary>
    Through,
    BlindBuried,
    Micro
}
