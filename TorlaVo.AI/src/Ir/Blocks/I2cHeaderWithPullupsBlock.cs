/*
 * Builds an I2C header module: a four-pin connector carrying ground, supply, SDA and SCL, plus a
 * pull-up from each data line to the supply net. The module is flagged with the RequiresPulls
 * trait.
 */
using TorlaVo.AI.Ir;

namespace TorlaVo.AI.Ir.Blocks;

/// <summary>I2C connector (gnd/power/SDA/SCL) plus 4.7 kΩ pull-ups on both data lines.
/// Declares <see cref="ModuleTrait.RequiresPulls"/>.</summary>
public sealed class I2cHeaderWithPullupsBlock : ICircuitBlock
{
    public string Id => "i2c_header_with_pullups";

    public IrModule Build(BlockInputs inputs)
    {
        string label = inputs.InstanceLabel;
        // Both data nets are always derived from the label, and SignalNet is not consulted by this
        // block.
        string sda = label + "_SDA", scl = label + "_SCL";
        string vcc = BlockNets.PowerNetName(inputs.SupplyVoltageV);
        string gnd = inputs.GroundNet;

        var m = new IrModule(Id, "I2C Header") { Traits = ModuleTrait.RequiresPulls };

        var jack = new IrPart("J", "I2C", "Connector_Generic:Conn_01x04",
                              "Connector_PinHeader_2.54mm:PinHeader_1x04_P2.54mm_Vertical")
        { PinNets = { ["1"] = gnd, ["2"] = vcc, ["3"] = sda, ["4"] = scl } };

        // One value string is computed once and used for both pull-ups, so their values always
        // match.
        string r = BlockNets.FormatOhms(PassiveConstraintSolver.NearestE24(4700));
        var rSda = new IrPart("R", r, "Device:R", "Resistor_SMD:R_0805_2012Metric")
        { PinNets = { ["1"] = vcc, ["2"] = sda } };
        var rScl = new IrPart("R", r, "Device:R", "Resistor_SMD:R_0805_2012Metric")
        { PinNets = { ["1"] = vcc, ["2"] = scl } };

        m.Parts.Add(jack); m.Parts.Add(rSda); m.Parts.Add(rScl);
        string iface = label + "_I2C";
        m.Interfaces.Add(new I2CInterface(iface));
        // Only the SDA net is recorded against the interface name, which is the label plus "_I2C".
        m.InterfaceNets[iface] = sda;
        return m;
    }
}
