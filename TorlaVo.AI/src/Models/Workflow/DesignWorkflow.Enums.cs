using System.Text.Json.Serialization;

namespace TorlaVo.AI.Models.Workflow;

/// <summary>Functional role of one connector pin. None means the requirements named no function
/// for this pin: not asserted, not inferred.</summary>
public enum PinFunction
{
    /// <summary>
    /// None is the default value, so an unset pin reads as "no function named" and never as a
    /// guessed function.
    /// </summary>
    None,
    GpioInput,
    GpioOutput,
    Pwm,
    AnalogIn,
    I2c,
    Spi,
    Uart,
    Interrupt
}

/// <summary>What kind of design a request is — proposed for review, never assumed or
/// auto-started. There is no undetermined case.</summary>
public enum DesignArchetype { ArduinoShield, StandaloneModule, McuModule, Synthesized }
