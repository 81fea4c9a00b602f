namespace TorlaVo.Core.Model;

/// <summary>
/// How a closed board shape is filled: not at all, solid, or hatched (KiCad's fill none/solid/hatch).
/// </summary>
public enum FillType
{
    NoFill,
    Solid,
    Hatch
}
