using TorlaVo.Simulation;

namespace TorlaVo.AI.Ir.Blocks;

/// <summary>
/// Parametric 3.3 V LDO regulator (AP2112K-3.3, fixed output): input capacitor
/// (1 uF on VIN), output capacitor (1 uF on VOUT), exposing a 5 V input power
/// interface and a 3.3 V output power interface for composition by hosts.
/// </summary>
public sealed class Ldo3V3From5VBlock : ICircuitBlock
{
    public string Id => "ldo_3v3_from_5v";

    public IrModule Build(BlockInputs inputs)
    {
        string label = inputs.InstanceLabel;
        // Input and output nets are fixed at 5 V and 3.3 V whatever SupplyVoltageV says, matching
        // the fixed-output part.
        string vin = BlockNets.PowerNetName(5.0);
        string vout = BlockNets.PowerNetName(3.3);
        string gnd = inputs.GroundNet;

        var module = new IrModule(Id, "3V3 LDO")
        {
            Traits = ModuleTrait.RequiresDecoupling,
        };

        var reg = new IrPart("U", "AP2112K-3.3", "Regulator_Linear:AP2112K-3.3", "Package_TO_SOT_SMD:SOT-23-5");
        // EN is tied to VIN so the regulator is always enabled.
        reg.PinNets["VIN"] = vin; reg.PinNets["EN"] = vin; reg.PinNets["VOUT"] = vout; reg.PinNets["GND"] = gnd;

        // One capacitor per side, each returning to the same ground net as the regulator.
        var cin = new IrPart("C", "1uF", "Device:C", "Capacitor_SMD:C_0805_2012Metric");
        cin.PinNets["1"] = vin; cin.PinNets["2"] = gnd;
        var cout = new IrPart("C", "1uF", "Device:C", "Capacitor_SMD:C_0805_2012Metric");
        cout.PinNets["1"] = vout; cout.PinNets["2"] = gnd;

        module.Parts.Add(reg);
        module.Parts.Add(cin);
        module.Parts.Add(cout);

        string ifaceIn = label + "_IN";
        string ifaceOut = label + "_OUT";
        // Both interfaces advertise 0.6 A; the output net name is the one other blocks get for a
        // 3.3 V supply, so they join this rail by name.
        module.Interfaces.Add(new PowerInterface(ifaceIn, 5.0, 0.6));
        module.Interfaces.Add(new PowerInterface(ifaceOut, 3.3, 0.6));
        module.InterfaceNets[ifaceIn] = vin;
        module.InterfaceNets[ifaceOut] = vout;
        return module;
    }
}
