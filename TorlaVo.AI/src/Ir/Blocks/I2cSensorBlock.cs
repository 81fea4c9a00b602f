using TorlaVo.Simulation;

namespace TorlaVo.AI.Ir.Blocks;

/// <summary>
/// Parametric I2C sensor breakout (SHT4x humidity/temperature): the sensor
/// chip with its VDD decoupling capacitor, plus SDA and SCL pull-up resistors
/// snapped to E24. The module is flagged as requiring pull-ups and decoupling.
/// </summary>
public sealed class I2cSensorBlock : ICircuitBlock
{
    public string Id => "i2c_sensor";

    public IrModule Build(BlockInputs inputs)
    {
        // Throws before any net name is built, so a null input never produces a half-filled
        // module.
        ArgumentNullException.ThrowIfNull(inputs);

        string label = inputs.InstanceLabel;
        // The VDD net name follows the requested supply voltage, so the sensor, the decoupler and
        // both pull-ups share whichever rail the host chose.
        string vdd = BlockNets.PowerNetName(inputs.SupplyVoltageV);
        string gnd = inputs.GroundNet;
        string sda = label + "_SDA";
        string scl = label + "_SCL";

        var module = new IrModule(Id, "I2C Sensor")
        {
            Traits = ModuleTrait.RequiresPulls | ModuleTrait.RequiresDecoupling,
        };

        var sensor = new IrPart("U", "SHT4x", "Sensor_Humidity:SHT4x", "Sensor_Humidity:Sensirion_DFN-4_1.5x1.5mm_P0.8mm_SHT4x_NoCentralPad");
        sensor.PinNets["SDA"] = sda; sensor.PinNets["SCL"] = scl; sensor.PinNets["VDD"] = vdd; sensor.PinNets["VSS"] = gnd;

        var cap = new IrPart("C", "100nF", "Device:C", "Capacitor_SMD:C_0805_2012Metric");
        cap.PinNets["1"] = vdd; cap.PinNets["2"] = gnd;

        // 4k7 pull-ups: well inside the I2C spec for 10 kbit/s .. 400 kbit/s.
        string pullup = BlockNets.FormatOhms(PassiveConstraintSolver.NearestE24(4700));
        var rSda = new IrPart("R", pullup, "Device:R", "Resistor_SMD:R_0805_2012Metric");
        rSda.PinNets["1"] = vdd; rSda.PinNets["2"] = sda;
        var rScl = new IrPart("R", pullup, "Device:R", "Resistor_SMD:R_0805_2012Metric");
        rScl.PinNets["1"] = vdd; rScl.PinNets["2"] = scl;

        module.Parts.Add(sensor);
        module.Parts.Add(cap);
        module.Parts.Add(rSda);
        module.Parts.Add(rScl);

        // The interface is keyed by the instance label and recorded against the SDA net; SCL
        // reaches a host only through its own net name.
        string iface = label + "_I2C";
        module.Interfaces.Add(new I2CInterface(iface));
        module.InterfaceNets[iface] = sda;
        return module;
    }
}
