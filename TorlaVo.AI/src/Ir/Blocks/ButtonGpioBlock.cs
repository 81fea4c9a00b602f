/*
 * Builds a push-button module: a switch from the signal net to ground and a pull-up resistor from
 * the signal net to the supply net, so the line reads high until the button is pressed.
 */
using TorlaVo.AI.Ir;

namespace TorlaVo.AI.Ir.Blocks;

/// <summary>Momentary switch to ground with a pull-up to Vcc on the signal line.</summary>
public sealed class ButtonGpioBlock : ICircuitBlock
{
    public string Id => "button_gpio";

    public IrModule Build(BlockInputs inputs)
    {
        string label = inputs.InstanceLabel, signal = inputs.SignalNet ?? label + "_BTN",
               gnd = inputs.GroundNet, vcc = BlockNets.PowerNetName(inputs.SupplyVoltageV);
        var m = new IrModule(Id, "GPIO Button");

        var sw = new IrPart("SW", "SW_Push", "Switch:SW_Push", "Button_Switch_SMD:SW_SPST_PTS645Sx43SMTR92")
        { PinNets = { ["1"] = signal, ["2"] = gnd } };
        var r = new IrPart("R", BlockNets.FormatOhms(PassiveConstraintSolver.NearestE24(10_000)), "Device:R",
                           "Resistor_SMD:R_0805_2012Metric") { PinNets = { ["1"] = signal, ["2"] = vcc } };
        m.Parts.Add(sw); m.Parts.Add(r);

        // The interface name always comes from the label, even when the caller supplied its own
        // SignalNet, and InterfaceNets maps that name to the net actually used.
        string gpio = label + "_BTN";
        m.Interfaces.Add(new GpioInterface(gpio));
        m.InterfaceNets[gpio] = signal;
        return m;
    }
}
