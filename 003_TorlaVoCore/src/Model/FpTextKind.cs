namespace TorlaVo.Core.Model;

/// <summary>
/// The role of a footprint text: its reference designator, its value, or free user text.
/// </summary>
public enum FpTextKind
{
    Reference,
    Value,
    User
}
