namespace TorlaVo.AI.Power.Materialization;

/// <summary>
/// The SMD footprint of a regulator's support passive from its class and value (SI units):
/// larger capacitances and inductances take larger packages, as their parts are built.
/// </summary>
public static class FootprintPicker
{
    public static string ForPassive(string cls, double value) => cls switch
    {
        "R" => "Resistor_SMD:R_0603_1608Metric",
        "L" => value <= 1e-6 ? "Inductor_SMD:L_0805_2012Metric"
             : value <= 4.7e-6 ? "Inductor_SMD:L_1206_3216Metric"
             : "Inductor_SMD:L_1210_3225Metric",
        // Capacitors, and any other class (wired as output decoupling).
        _ => value <= 1e-6 ? "Capacitor_SMD:C_0603_1608Metric"
             : value <= 10e-6 ? "Capacitor_SMD:C_0805_2012Metric"
             : "Capacitor_SMD:C_1206_3216Metric",
    };
}
