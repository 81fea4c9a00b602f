namespace TorlaVo.Core.Model.Schematic;

/// <summary>Horizontal justification per KiCad 10 library symbol property.</summary>
public enum TextJustifyH
{
    /// <summary>
    /// Center is zero in both enums, so default justification is centred.
    /// </summary>
    Center,
    Left,
    Right
}

/// <summary>Vertical justification per KiCad 10 library symbol property.</summary>
public enum TextJustifyV
{
    Center,
    Top,
    Bottom
}
