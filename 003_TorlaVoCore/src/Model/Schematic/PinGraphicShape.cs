namespace TorlaVo.Core.Model.Schematic;

/// <summary>Drawn pin end configuration per KiCad 10 <c>pin_shape</c>.</summary>
public enum PinGraphicShape
{
    /// <summary>
    /// Line is zero and is both the plain pin end and the default.
    /// </summary>
    Line,
    Inverted,
    Clock,
    InvertedClock,
    InputLow,
    ClockLow,
    OutputLow,
    EdgeClockHigh,
    NonLogic
}
