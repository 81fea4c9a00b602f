using TorlaVo.AI.Models.Workflow;

namespace TorlaVo.AI.Ir;

/// <summary>
/// The GPIO pins an assembled design takes its LED, button and fallback interface signals from,
/// in the order they are offered, per design archetype. Signal nets are named after the pin they
/// ride on (header pins and MCU port pins carry their net labels by convention).
/// </summary>
internal static class GpioPinPools
{
    /// <summary>
    /// The Arduino Uno header: digital D2..D13 (D0/D1 carry the serial port), then analog A0..A3
    /// (A4/A5 carry I2C).
    /// </summary>
    private static readonly string[] ArduinoShield =
    [
        .. Enumerable.Range(2, 12).Select(n => "D" + n),
        .. Enumerable.Range(0, 4).Select(n => "A" + n),
    ];

    /// <summary>
    /// The STM32F103C8's free port pins: port A but PA11/PA12 (USB) and PA13/PA14 (SWD), port B
    /// but PB2 (BOOT1), then PC13. PC14/PC15 stay free for a 32 kHz crystal.
    /// </summary>
    private static readonly string[] McuModule =
    [
        .. Enumerable.Range(0, 16).Where(n => n is not (11 or 12 or 13 or 14)).Select(n => "PA" + n),
        .. Enumerable.Range(0, 16).Where(n => n != 2).Select(n => "PB" + n),
        "PC13",
    ];

    /// <summary>A module with no MCU brings its signals out on numbered header pins.</summary>
    private static readonly string[] StandaloneModule =
        [.. Enumerable.Range(1, 8).Select(n => "GPIO" + n)];

    internal static IReadOnlyList<string> For(DesignArchetype archetype) => archetype switch
    {
        DesignArchetype.ArduinoShield => ArduinoShield,
        DesignArchetype.McuModule => McuModule,
        DesignArchetype.StandaloneModule => StandaloneModule,
        _ => throw new ArgumentOutOfRangeException(nameof(archetype), archetype,
            "Only assembled archetypes have a GPIO pin pool; a synthesized design allocates its own pins."),
    };
}
