/*
 * Builds a low-side buzzer driver. The signal net drives the FET gate through a series resistor,
 * and the FET's source is grounded. Its drain pulls the buzzer's low side down, while the buzzer's
 * other side sits on the supply net.
 */
using TorlaVo.AI.Ir;

namespace TorlaVo.AI.Ir.Blocks;

/// <summary>N-FET low-side switch driving a buzzer.</summary>
public sealed class BuzzerDriverBlock : ICircuitBlock
{
    public string Id => "buzzer_driver";

    public IrModule Build(BlockInputs inputs)
    {
        // The gate and drain nets belong to this instance alone and are named from the label, so
        // label "BZ1" gives "BZ1_G" and "BZ1_D".
        string label = inputs.InstanceLabel, signal = inputs.SignalNet ?? label + "_BUZ",
               driven = label + "_G", drain = label + "_D", vcc = BlockNets.PowerNetName(inputs.SupplyVoltageV), gnd = inputs.GroundNet;
        var m = new IrModule(Id, "Buzzer Driver");

        var rGate = new IrPart("R", BlockNets.FormatOhms(PassiveConstraintSolver.NearestE24(1000)), "Device:R",
                               "Resistor_SMD:R_0805_2012Metric") { PinNets = { ["1"] = signal, ["2"] = driven } };
        var q = new IrPart("Q", "BSS138", "Transistor_FET:BSS138", "Package_TO_SOT_SMD:SOT-23")
        { PinNets = { ["G"] = driven, ["S"] = gnd, ["D"] = drain } };
        var bz = new IrPart("BZ", "Buzzer", "Device:Buzzer", "Buzzer_Beeper:Buzzer_12x9.5RM7.6")
        { PinNets = { ["1"] = vcc, ["2"] = drain } };

        m.Parts.Add(rGate); m.Parts.Add(q); m.Parts.Add(bz);

        string gpio = label + "_BUZ";
        m.Interfaces.Add(new GpioInterface(gpio));
        m.InterfaceNets[gpio] = signal;
        return m;
    }
}
