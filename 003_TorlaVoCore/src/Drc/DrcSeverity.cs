namespace TorlaVo.Core.Drc;

/// <summary>
/// How serious a design-rule finding is; Ignore turns a rule off.
/// </summary>
public enum DrcSeverity
{
    Error,
    Warning,
    Ignore
}
