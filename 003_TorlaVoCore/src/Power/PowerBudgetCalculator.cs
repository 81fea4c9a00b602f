namespace TorlaVo.Core.Power;

/// <summary>
/// Sums a power tree into a budget: each converter must deliver the known currents of the loads
/// on its output rail plus the input current of every converter fed from that rail (a linear
/// regulator draws its output current, a switcher its output power over its input voltage).
/// Loads with no known current count as zero.
/// </summary>
public static class PowerBudgetCalculator
{
    public static PowerBudgetReport Analyze(PowerTree tree)
    {
        ArgumentNullException.ThrowIfNull(tree);
        var report = new PowerBudgetReport();
        foreach (var converter in tree.Converters)
        {
            report.Converters.Add(new ConverterBudget(
                converter.Reference ?? converter.OutNet,
                converter.Kind,
                PowerTreeBuilder.RailVoltage(converter.InNet),
                PowerTreeBuilder.RailVoltage(converter.OutNet),
                RailCurrent(tree, converter.OutNet, [])));
        }

        return report;
    }

    private static double RailCurrent(PowerTree tree, string net, HashSet<string> visiting)
    {
        if (!visiting.Add(net))
        {
            return 0;
        }

        double amps = tree.Loads.Where(l => l.RailNet == net).Sum(l => l.CurrentA ?? 0);
        foreach (var downstream in tree.Converters.Where(c => c.InNet == net))
        {
            double outAmps = RailCurrent(tree, downstream.OutNet, visiting);
            double? vin = PowerTreeBuilder.RailVoltage(downstream.InNet), vout = PowerTreeBuilder.RailVoltage(downstream.OutNet);
            amps += downstream.Kind != ConverterKind.Ldo && vin is > 0 && vout is { } o ? outAmps * o / vin.Value : outAmps;
        }

        visiting.Remove(net);
        return amps;
    }
}
