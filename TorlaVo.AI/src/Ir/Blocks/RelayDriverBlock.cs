using TorlaVo.Simulation;

namespace TorlaVo.AI.Ir.Blocks;

/// <summary>
/// Parametric NPN driver for a signal relay (G5LE-1): a 1 k base resistor, a
/// low-side driver transistor, the relay coil, a flyback diode across the coil,
/// and a screw terminal bringing out the relay contacts.
/// </summary>
public sealed class RelayDriverBlock : ICircuitBlock
{
    public string Id => "relay_driver";

    public IrModule Build(BlockInputs inputs)
    {
        string label = inputs.InstanceLabel;
        string sig = inputs.SignalNet ?? label + "_RLY";
        string baseNet = label + "_B";
        string coilNet = label + "_COIL";
        string com = label + "_COM";
        string no = label + "_NO";
        string nc = label + "_NC";

        // The coil's +V follows SupplyVoltageV, so the relay's coil rating has to suit the chosen
        // rail.
        string vcc = BlockNets.PowerNetName(inputs.SupplyVoltageV);
        string gnd = inputs.GroundNet;

        var module = new IrModule(Id, "Relay Driver");

        // 1 k base resistor drives the transistor into saturation from a logic-level signal.
        var rBase = new IrPart("R", BlockNets.FormatOhms(PassiveConstraintSolver.NearestE24(1000.0)), "Device:R", "Resistor_SMD:R_0805_2012Metric");
        rBase.PinNets["1"] = sig; rBase.PinNets["2"] = baseNet;

        var q = new IrPart("Q", "MMBT2222A", "Transistor_BJT:MMBT2222A", "Package_TO_SOT_SMD:SOT-23");
        // Low-side switch: with the emitter on ground, the collector pulls the coil's lower end
        // down, energising the coil while the signal is high.
        q.PinNets["B"] = baseNet; q.PinNets["E"] = gnd; q.PinNets["C"] = coilNet;

        // G5LE-1: coil between pin 5 (+V) and pin 2 (driver collector); SPDT contacts COM/NO/NC on pins 1/3/4.
        var relay = new IrPart("K", "G5LE-1", "Relay:G5LE-1", "Relay_THT:Relay_SPDT_Omron-G5LE-1");
        relay.PinNets["1"] = com; relay.PinNets["2"] = coilNet; relay.PinNets["3"] = no; relay.PinNets["4"] = nc; relay.PinNets["5"] = vcc;

        // Flyback diode, cathode at the +V terminal: reverse-biased while the coil
        // is driven, it clamps the inductive kick when the transistor turns off.
        var d = new IrPart("D", "1N4148W", "Device:D", "Diode_SMD:D_SOD-123");
        d.PinNets["K"] = vcc; d.PinNets["A"] = coilNet;

        // Output terminal bringing the relay contacts out to the load.
        var term = new IrPart("J", "RelayOut", "Connector:Screw_Terminal_01x03", "TerminalBlock:TerminalBlock_MaiXu_MX126-5.0-03P_1x03_P5.00mm");
        // Terminal pins 1, 2 and 3 carry COM, NO and NC, which are relay pins 1, 3 and 4.
        term.PinNets["1"] = com; term.PinNets["2"] = no; term.PinNets["3"] = nc;

        module.Parts.Add(rBase);
        module.Parts.Add(q);
        module.Parts.Add(relay);
        module.Parts.Add(d);
        module.Parts.Add(term);

        // This interface name matches the default signal net used when SignalNet is null.
        string iface = label + "_RLY";
        module.Interfaces.Add(new GpioInterface(iface));
        module.InterfaceNets[iface] = sig;
        return module;
    }
}
