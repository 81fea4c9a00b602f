namespace TorlaVo.Core.Model.Schematic;

/// <summary>Geometric shape of a schematic label body per KiCad 10 <c>label_shape</c>.</summary>
public enum LabelShape
{
    /// <summary>
    /// Input is zero, so an unset label shape reads as Input.
    /// </summary>
    Input,
    Output,
    Bidirectional,
    TriState,
    Passive,
    Dot,
    Round,
    Diamond,
    FlagRectangle
}
