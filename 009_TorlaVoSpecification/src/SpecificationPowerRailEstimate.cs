namespace TorlaVo.Specification;

/// <summary>
/// Source, conversion and output figures of one power rail in one mode. A linear regulator draws
/// its output current plus ground current at the input voltage; a switching converter draws its
/// output power divided by its efficiency. In startup mode, charging the output capacitance over
/// the full linear ramp (C·V/t) adds to the entered startup load. Unknown inputs give unknown results.
/// </summary>
public sealed record SpecificationPowerRailEstimate(
    decimal? OutputCurrentMa,
    decimal? OutputPowerMw,
    decimal? SourceCurrentMa,
    decimal? SourcePowerMw,
    decimal? LossMw,
    decimal? SourceMarginMa,
    decimal? OutputMarginMa,
    decimal? CapacitorCurrentMa,
    string? TopologyIssue)
{
    public static SpecificationPowerRailEstimate Calculate(SpecificationPowerRail rail, string mode)
    {
        ArgumentNullException.ThrowIfNull(rail);
        if (!SpecificationPowerRail.Modes.Contains(mode)) throw new ArgumentException("Choose active, sleep or startup mode.", nameof(mode));
        if (!SpecificationPowerRail.Topologies.Contains(rail.Topology)) throw new ArgumentException("Choose a listed rail topology.");
        foreach (decimal? value in new[] { rail.InputVoltageV, rail.OutputVoltageV, rail.GroundCurrentMa, rail.SourceLimitMa,
                     rail.OutputLimitMa, rail.ActiveCurrentMa, rail.SleepCurrentMa, rail.StartupCurrentMa, rail.CapacitanceUf, rail.RiseTimeMs })
            if (value < 0) throw new ArgumentException("Rail voltages, currents, limits, capacitance and ramp time cannot be negative.");
        if (rail.EfficiencyPercent is <= 0 or > 100) throw new ArgumentException("Efficiency must be above 0 and at most 100 percent.");
        if (rail.RiseTimeMs == 0) throw new ArgumentException("Enter a ramp time above zero.");
        decimal? capacitor = mode == "Startup" ? rail.CapacitanceUf * rail.OutputVoltageV / rail.RiseTimeMs : null;
        decimal? output = mode switch
        {
            "Active" => rail.ActiveCurrentMa,
            "Sleep" => rail.SleepCurrentMa,
            _ => rail.StartupCurrentMa + capacitor,
        };
        decimal? outputPower = output * rail.OutputVoltageV;
        decimal? sourceCurrent = null, sourcePower = null;
        string? issue = null;
        switch (rail.Topology)
        {
            case "Linear regulator":
                if (rail.InputVoltageV < rail.OutputVoltageV) issue = "A linear regulator cannot supply an output above its input voltage.";
                sourceCurrent = output + rail.GroundCurrentMa;
                sourcePower = sourceCurrent * rail.InputVoltageV;
                break;
            case "Switching converter":
                sourcePower = outputPower / (rail.EfficiencyPercent / 100);
                sourceCurrent = rail.InputVoltageV is > 0 ? sourcePower / rail.InputVoltageV : null;
                break;
            default:
                issue = "Choose a linear regulator or switching converter to estimate the source side.";
                break;
        }
        return new(output, outputPower, sourceCurrent, sourcePower, sourcePower - outputPower,
            rail.SourceLimitMa - sourceCurrent, rail.OutputLimitMa - output, capacitor, issue);
    }
}
