using TorlaVo.Simulation;

namespace TorlaVo.AI.Ir.Blocks;

/// <summary>
/// Parametric STM32F103C8T6 minimum system (LQFP-48): a power-decoupling bank
/// on the supply rail, the 8 MHz HSE crystal with its load capacitors, an NRST
/// filter capacitor, the BOOT0 pull-down, and a four-pin SWD header. Pins
/// 1/9/24/36/48 share the supply rail and pins 8/23/35/47 the ground.
/// </summary>
public sealed class Stm32F103McuBlock : ICircuitBlock
{
    private const string McuSymbol = "MCU_ST_STM32F1:STM32F103C8Tx";
    private const string McuFootprint = "Package_QFP:LQFP-48_7x7mm_P0.5mm";

    private const string Cap0805 = "Capacitor_SMD:C_0805_2012Metric";

    public string Id => "stm32f103_mcu";

    public IrModule Build(BlockInputs inputs)
    {
        ArgumentNullException.ThrowIfNull(inputs);

        string label = inputs.InstanceLabel;
        string vdd = BlockNets.PowerNetName(inputs.SupplyVoltageV);
        string gnd = inputs.GroundNet;

        string osci = label + "_OSC_IN";
        string osco = label + "_OSC_OUT";
        string nrst = label + "_NRST";
        string boot0 = label + "_BOOT0";
        string swdio = label + "_SWDIO";
        string swclk = label + "_SWCLK";
        string usbdm = label + "_USBDM";
        string usbdp = label + "_USBDP";

        var module = new IrModule(Id, "STM32F103 MCU")
        {
            Traits = ModuleTrait.RequiresDecoupling | ModuleTrait.RequiresExternalUsage,
        };

        var mcu = new IrPart("U", "STM32F103C8T6", McuSymbol, McuFootprint);
        // Every supply pin must appear here; a pin left out of PinNets is not tied to the rail.
        mcu.PinNets["1"] = vdd; mcu.PinNets["9"] = vdd; mcu.PinNets["24"] = vdd; mcu.PinNets["36"] = vdd; mcu.PinNets["48"] = vdd;
        mcu.PinNets["8"] = gnd; mcu.PinNets["23"] = gnd; mcu.PinNets["35"] = gnd; mcu.PinNets["47"] = gnd;
        mcu.PinNets["7"] = nrst;
        mcu.PinNets["44"] = boot0;
        mcu.PinNets["5"] = osci; mcu.PinNets["6"] = osco;
        mcu.PinNets["34"] = swdio; mcu.PinNets["37"] = swclk;
        // The USB pins get per-instance nets but no parts here; only a host composition can
        // complete them.
        mcu.PinNets["32"] = usbdm; mcu.PinNets["33"] = usbdp;
        module.Parts.Add(mcu);

        // Supply decoupling: four 100 nF, a 4.7 uF bulk, a 1 uF and a 10 nF bypass.
        for (int i = 0; i < 3; i++)
        {
            module.Parts.Add(Decoupler("100nF", vdd, gnd));
        }
        module.Parts.Add(Decoupler("4.7uF", vdd, gnd));
        module.Parts.Add(Decoupler("100nF", vdd, gnd));
        module.Parts.Add(Decoupler("1uF", vdd, gnd));
        module.Parts.Add(Decoupler("10nF", vdd, gnd));

        // 8 MHz HSE crystal + symmetric load caps (textbook oscillator network).
        var xtal = new IrPart("Y", "8MHz", "Device:Crystal", "Crystal:Crystal_SMD_HC49-SD");
        xtal.PinNets["1"] = osci; xtal.PinNets["2"] = osco;
        module.Parts.Add(xtal);
        // The same helper builds the crystal load capacitors: each is just an 0805 capacitor
        // between two nets.
        module.Parts.Add(Decoupler("18pF", osci, gnd));
        module.Parts.Add(Decoupler("18pF", osco, gnd));
        // This capacitor from NRST to ground filters the reset line.
        module.Parts.Add(Decoupler("100nF", nrst, gnd));

        // BOOT0 must resolve to a defined level; a 10 kOhm pull-down boots from flash.
        var boot0Res = new IrPart("R", BlockNets.FormatOhms(PassiveConstraintSolver.NearestE24(10000.0)), "Device:R", "Resistor_SMD:R_0805_2012Metric");
        boot0Res.PinNets["1"] = boot0; boot0Res.PinNets["2"] = gnd;
        module.Parts.Add(boot0Res);

        // SWD debug header: +VDD / SWDIO / SWCLK / GND on a 2.54 mm 1x4.
        var swd = new IrPart("J", "SWD", "Connector_Generic:Conn_01x04", "Connector_PinHeader_2.54mm:PinHeader_1x04_P2.54mm_Vertical");
        // Pin 1 carries the MCU rail so the debug probe can see the target voltage.
        swd.PinNets["Pin_1"] = vdd; swd.PinNets["Pin_2"] = swdio; swd.PinNets["Pin_3"] = swclk; swd.PinNets["Pin_4"] = gnd;
        module.Parts.Add(swd);

        return module;
    }

    /// <summary>
    /// Argument a goes to pin 1 and b to pin 2.
    /// </summary>
    private static IrPart Decoupler(string value, string a, string b) =>
        new("C", value, "Device:C", Cap0805) { PinNets = { ["1"] = a, ["2"] = b } };
}
