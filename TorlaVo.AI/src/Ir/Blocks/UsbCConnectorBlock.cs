using TorlaVo.Simulation;

namespace TorlaVo.AI.Ir.Blocks;

/// <summary>
/// Parametric USB-C receptacle in UFP (device / sink) configuration: VBUS and
/// both GND aggregates, the D+ / D- pairs strapped together for full-speed
/// USB 2.0, and 5.1 kΩ pull-downs on CC1 / CC2 that advertise the board as a
/// sink. Exposes VBUS as a 5 V power interface.
/// </summary>
public sealed class UsbCConnectorBlock : ICircuitBlock
{
    public string Id => "usb_c_connector";

    public IrModule Build(BlockInputs inputs)
    {
        ArgumentNullException.ThrowIfNull(inputs);

        string label = inputs.InstanceLabel;
        // VBUS always uses the 5 V rail name, so it merges with every other 5 V net, such as the
        // LDO input.
        string vbus = BlockNets.PowerNetName(5.0);
        string gnd = inputs.GroundNet;
        string cc1 = label + "_CC1";
        string cc2 = label + "_CC2";

        var module = new IrModule(Id, "USB-C Inlet");

        // 16-pin USB-C 2.0 receptacle. A4/A9 and B4/B9 are VBUS; A1/A12/
        // B1/B12 plus the shield (SH) are GND.
        var conn = new IrPart("J", "USB_C_Receptacle", "Connector:USB_C_Receptacle_USB2.0_16P", "Connector_USB:USB_C_Receptacle_GCT_USB4105-xx-A_16P_TopMnt_Horizontal");
        conn.PinNets["A4"] = vbus; conn.PinNets["A9"] = vbus; conn.PinNets["B4"] = vbus; conn.PinNets["B9"] = vbus;
        conn.PinNets["A1"] = gnd; conn.PinNets["A12"] = gnd; conn.PinNets["B1"] = gnd; conn.PinNets["B12"] = gnd; conn.PinNets["SH"] = gnd;
        // The CC nets are prefixed with the instance label, so two inlets never share a CC net.
        conn.PinNets["A5"] = cc1; conn.PinNets["B5"] = cc2;
        // USB D+/D- strapped across both sides so either plug orientation works.
        conn.PinNets["A6"] = label + "_DP"; conn.PinNets["B6"] = label + "_DP";
        conn.PinNets["A7"] = label + "_DM"; conn.PinNets["B7"] = label + "_DM";
        // Sideband (SBU1/2) accessories are unused on a basic inlet.
        conn.PinNets["A8"] = label + "_SBU1"; conn.PinNets["B8"] = label + "_SBU2";

        // 5.1 kOhm Rd pull-downs to GND, one per CC.
        string rd = BlockNets.FormatOhms(PassiveConstraintSolver.NearestE24(5100.0));
        var rCc1 = new IrPart("R", rd, "Device:R", "Resistor_SMD:R_0805_2012Metric");
        rCc1.PinNets["1"] = cc1; rCc1.PinNets["2"] = gnd;
        var rCc2 = new IrPart("R", rd, "Device:R", "Resistor_SMD:R_0805_2012Metric");
        rCc2.PinNets["1"] = cc2; rCc2.PinNets["2"] = gnd;

        module.Parts.Add(conn);
        module.Parts.Add(rCc1);
        module.Parts.Add(rCc2);

        string iface = label + "_VBUS";
        // VBUS is advertised as a 5 V supply able to deliver 3 A.
        module.Interfaces.Add(new PowerInterface(iface, 5.0, 3.0));
        module.InterfaceNets[iface] = vbus;
        return module;
    }
}
