/*
 * Small electrical formulas that return values in ohms and reject inputs that would give a zero,
 * negative or infinite resistance.
 */
using TorlaVo.AI.Ir;

namespace TorlaVo.AI.Ir;

public static class UnitsCalculator
{
    public static Parameter LedSeriesResistor(double vSupplyV, double vForwardV, double iLedA)
    {
        if (iLedA <= 0) throw new ArgumentOutOfRangeException(nameof(iLedA), "LED current must be positive.");
        if (vSupplyV <= vForwardV)
            throw new ArgumentOutOfRangeException(nameof(vSupplyV), "Supply must exceed LED forward voltage.");
        // Ohm's law applied to the voltage headroom: a 5 V supply, 2 V forward drop and 0.01 A
        // give 300 ohm.
        return new Parameter((vSupplyV - vForwardV) / iLedA, "ohm");
    }

    public static Parameter DividerLowSide(double ratio, double totalOhms)
    {
        if (ratio <= 0.0 || ratio >= 1.0) throw new ArgumentOutOfRangeException(nameof(ratio), "Divider ratio must be in (0,1).");
        if (totalOhms <= 0) throw new ArgumentOutOfRangeException(nameof(totalOhms), "Total resistance must be positive.");
        // The low-side resistor takes the ratio's share of the total: 0.25 of 10000 ohm gives 2500
        // ohm.
        return new Parameter(ratio * totalOhms, "ohm");
    }

    public static double VoltageDropV(double currentA, double resistanceOhms) => currentA * resistanceOhms;
}
