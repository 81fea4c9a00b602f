using TorlaVo.Simulation;

namespace TorlaVo.AI.Ir.Blocks;

/// <summary>
/// Parametric MCU GPIO-driven LED: a current-limit resistor (sized by
/// <see cref="UnitsCalculator.LedSeriesResistor"/>, snapped to E24) in series
/// with an LED, tied to the signal coming out of an MCU GPIO pin. Exposes
/// the signal as a GPIO interface so hosts compose it with an MCU block.
/// </summary>
public sealed class LedGpioBlock : ICircuitBlock
{
    public string Id => "led_gpio";

    public IrModule Build(BlockInputs inputs)
    {
        string label = inputs.InstanceLabel;
        // Without a host signal the block invents its own net, which is also the interface name
        // used below.
        string sig = inputs.SignalNet ?? label + "_GPIO";
        string mid = label + "_a";
        string gnd = inputs.GroundNet;

        // R = (Vcc - Vf) / I_LED with a 2 V forward drop and a 10 mA target.
        var sol = UnitsCalculator.LedSeriesResistor(vSupplyV: inputs.SupplyVoltageV, vForwardV: 2.0, iLedA: 0.010);
        // Example: a 5 V supply gives (5 - 2) / 0.010 = 300 ohm before snapping to the nearest E24
        // value.
        double rohm = PassiveConstraintSolver.NearestE24(sol.Value);
        string res = BlockNets.FormatOhms(rohm);

        var module = new IrModule(Id, "GPIO LED");
        var r = new IrPart("R", res, "Device:R", "Resistor_SMD:R_0805_2012Metric");
        r.PinNets["1"] = sig; r.PinNets["2"] = mid;
        // The colour only changes the value text; symbol and footprint stay the same.
        var q = new IrPart("LED", inputs.LedColor ?? "Red", "Device:LED", "LED_SMD:LED_0805_2012Metric");
        q.PinNets["A"] = mid; q.PinNets["K"] = gnd;
        module.Parts.Add(r);
        module.Parts.Add(q);

        string iface = label + "_GPIO";
        module.Interfaces.Add(new GpioInterface(iface));
        module.InterfaceNets[iface] = sig;
        return module;
    }
}
