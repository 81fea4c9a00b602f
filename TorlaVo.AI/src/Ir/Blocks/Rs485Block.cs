using TorlaVo.Simulation;

namespace TorlaVo.AI.Ir.Blocks;

/// <summary>
/// Parametric RS-485 transceiver (MAX485E): VCC, GND, the RO/DI data pins and a
/// shared DE/~RE direction pin, a 120 ohm termination resistor across A/B,
/// fail-safe bias resistors, and a bus screw terminal.
/// </summary>
public sealed class Rs485Block : ICircuitBlock
{
    public string Id => "rs485";

    public IrModule Build(BlockInputs inputs)
    {
        string label = inputs.InstanceLabel;
        string vcc = BlockNets.PowerNetName(inputs.SupplyVoltageV);
        string gnd = inputs.GroundNet;

        string ro = label + "_RO";
        string di = label + "_DI";
        string dir = label + "_DIR";     // shared DE / ~RE: high = drive, low = receive
        string a = label + "_A";
        string b = label + "_B";

        var module = new IrModule(Id, "RS485 Interface")
        {
            Traits = ModuleTrait.RequiresDecoupling,
        };

        var chip = new IrPart("U", "MAX485E", "Interface_UART:MAX485E", "Package_SO:SOIC-8_3.9x4.9mm_P1.27mm");
        // DE and ~RE share one net, so the chip either drives or receives and one control line
        // selects the direction.
        chip.PinNets["RO"] = ro; chip.PinNets["~{RE}"] = dir; chip.PinNets["DE"] = dir;
        chip.PinNets["DI"] = di; chip.PinNets["GND"] = gnd; chip.PinNets["A"] = a; chip.PinNets["B"] = b; chip.PinNets["VCC"] = vcc;

        var cap = new IrPart("C", "100nF", "Device:C", "Capacitor_SMD:C_0805_2012Metric");
        cap.PinNets["1"] = vcc; cap.PinNets["2"] = gnd;

        // 120 ohm differential termination across A/B.
        var term = new IrPart("R", BlockNets.FormatOhms(PassiveConstraintSolver.NearestE24(120.0)), "Device:R", "Resistor_SMD:R_0805_2012Metric");
        term.PinNets["1"] = a; term.PinNets["2"] = b;

        // Fail-safe biasing so a floating bus reads a defined idle state.
        string biasRes = BlockNets.FormatOhms(PassiveConstraintSolver.NearestE24(560.0));
        // A pull-up on A and a pull-down on B hold A above B when no driver is active, which sets
        // the idle state.
        var biasA = new IrPart("R", biasRes, "Device:R", "Resistor_SMD:R_0805_2012Metric");
        biasA.PinNets["1"] = vcc; biasA.PinNets["2"] = a;
        var biasB = new IrPart("R", biasRes, "Device:R", "Resistor_SMD:R_0805_2012Metric");
        biasB.PinNets["1"] = b; biasB.PinNets["2"] = gnd;

        // Bus connector carrying A, B and GND.
        var conn = new IrPart("J", "RS485", "Connector:Screw_Terminal_01x03", "TerminalBlock:TerminalBlock_MaiXu_MX126-5.0-03P_1x03_P5.00mm");
        // Ground travels with the pair so both ends of the bus share a reference.
        conn.PinNets["1"] = a; conn.PinNets["2"] = b; conn.PinNets["3"] = gnd;

        module.Parts.Add(chip);
        module.Parts.Add(cap);
        module.Parts.Add(term);
        module.Parts.Add(biasA);
        module.Parts.Add(biasB);
        module.Parts.Add(conn);

        // RO/DI/DIR are plain control-net connections, not synchronous-serial
        // buses, so they map as GPIO interfaces rather than SPI/I2C.
        foreach (string sig in new[] { ro, di, dir })
        {
            module.Interfaces.Add(new GpioInterface(sig));
            // Each interface maps to a net of the same name, so hosts connect to these pins by
            // name.
            module.InterfaceNets[sig] = sig;
        }
        return module;
    }
}
