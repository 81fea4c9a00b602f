namespace TorlaVo.AI.Ir.Blocks;

/// <summary>
/// Inputs a <see cref="ICircuitBlock"/> realisation needs: which rail it draws,
/// the signal net it hangs off (so the emitted circuit is embeddable into a host
/// board verbatim), and the block's own label. The defaults describe a
/// standalone block.
/// </summary>
public sealed class BlockInputs
{
    /// <summary>Instance label prefixed to the block's net and interface names.</summary>
    public string InstanceLabel { get; init; } = "";

    /// <summary>Supply rail in volts; drives the default VDD net name and every rail-relative formula.</summary>
    public double SupplyVoltageV { get; init; } = 5.0;

    /// <summary>Ground reference net.</summary>
    public string GroundNet { get; init; } = "GND";

    /// <summary>
    /// The signal net a block terminates on (e.g. an MCU GPIO for an LED block).
    /// When null the block invents its own internal net; when set the block
    /// attaches to this net so it wires into a host composition.
    /// </summary>
    public string? SignalNet { get; init; }

    /// <summary>Optional output current in amps.</summary>
    public double? OutputCurrentA { get; init; }

    /// <summary>Optional LED colour (e.g. "Red", "Blue") for <see cref="LedGpioBlock"/>.</summary>
    public string? LedColor { get; init; }
}
