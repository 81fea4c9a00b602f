namespace TorlaVo.Core.Model.Schematic;

/// <summary>Electrical type of a symbol pin per KiCad 10.</summary>
public enum PinElectricalType
{
    /// <summary>
    /// Input is zero, so default(PinElectricalType) is Input rather than Unspecified.
    /// </summary>
    Input,
    Output,
    Bidirectional,
    TriState,
    Passive,
    Free,
    Unspecified,
    PowerIn,
    PowerOut,
    OpenCollector,
    OpenEmitter,
    NotConnected
}
