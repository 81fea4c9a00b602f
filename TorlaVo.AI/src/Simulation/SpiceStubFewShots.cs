using System.Collections.Generic;
using TorlaVo.Simulation;

namespace TorlaVo.AI.Simulation
{
    /// <summary>
    /// The seed library of worked (request, stub) pairs handed to the authoring LLM
    /// verbatim each call. Hand-authored and deliberately small per the
    /// plan's risk: budget a few pairs, don't boil the ocean.
    /// </summary>
    public static class SpiceStubFewShots
    {
        /// <summary>A V-pin supply load + a fixed-logic GPIO output at a static 3.3 V.</summary>
        public static SpiceStubFewShot ThreeV3GpioDevice { get; } = BuildThreeV3GpioDevice();

        /// <summary>A high-impedance input pin that just needs a well-defined DC operating point.</summary>
        public static SpiceStubFewShot HiZInputPin { get; } = BuildHiZInputPin();

        /// <summary>
        /// Order matters here: the property initializers run top to bottom, so both examples are
        /// built before this array reads them; moving this above them would put nulls in the list.
        /// </summary>
        public static IReadOnlyList<SpiceStubFewShot> All { get; } = new[]
        {
            ThreeV3GpioDevice,
            HiZInputPin,
        };

        private static SpiceStubFewShot BuildThreeV3GpioDevice()
        {
            var pins = new[]
            {
                new SpiceStubPin("1", "VDD", "VDD_NET", SpiceStubPinRole.Vcc),
                new SpiceStubPin("2", "GND", "GND_NET", SpiceStubPinRole.Ground),
                new SpiceStubPin("3", "GPIO", "GPIO_NET", SpiceStubPinRole.Signal),
            };
            var request = new SpiceStubRequest("U_FEWSHOT1", pins, "3V3_GPIO_DEVICE",
                "MCU_Module:Generic_3V3_GPIO", "GND_NET", "VDD_NET");
            // The subcircuit name after .subckt and .ends must match the stub name, and the port
            // order VDD GND GPIO follows the pin names in the request.
            var stub = new SpiceStub("STUB_3V3_GPIO_DEVICE", new[]
            {
                ".subckt STUB_3V3_GPIO_DEVICE VDD GND GPIO",
                "RVDD VDD GND 10k",
                "VGPIO GPIOINT GND DC 3.3",
                "RGPIO GPIO GPIOINT 220",
                ".ends STUB_3V3_GPIO_DEVICE",
            });
            return new SpiceStubFewShot(
                "3V3 GPIO device (fixed logic-high output via V + series R)",
                "VDD gets a modest resistive supply load; GPIO is driven statically HIGH"
                    + " through an ideal 3.3V source and a 220 ohm series resistor -- no"
                    + " input-dependent behavior.",
                request,
                stub);
        }

        private static SpiceStubFewShot BuildHiZInputPin()
        {
            var pins = new[]
            {
                new SpiceStubPin("1", "SIG", "SIG_NET", SpiceStubPinRole.Signal),
                new SpiceStubPin("2", "GND", "GND_NET", SpiceStubPinRole.Ground),
            };
            // This request has no supply net (null), which shows the model a part with only signal
            // and ground pins.
            var request = new SpiceStubRequest("U_FEWSHOT2", pins, "HIZ_INPUT_PIN",
                "Device:Generic_HiZ_Input", "GND_NET", null);
            var stub = new SpiceStub("STUB_HIZ_INPUT_PIN", new[]
            {
                ".subckt STUB_HIZ_INPUT_PIN SIG GND",
                "RSIG SIG GND 1meg",
                ".ends STUB_HIZ_INPUT_PIN",
            });
            return new SpiceStubFewShot(
                "Hi-Z input pin",
                "A high-impedance input pin terminated to ground through a large resistor --"
                    + " draws negligible current, gives the node a defined DC operating point.",
                request,
                stub);
        }
    }
}
