namespace TorlaVo.Core.Power.Requirements;

/// <summary>
/// A design's power requirements as the user confirms them (<c>power-requirements.json</c>): the
/// input source, the output rails, the loads with where each current figure came from, free-text
/// constraints and the priority ordering.
/// </summary>
public sealed class PowerRequirements
{
    public const string CurrentVersion = "v1";

    public string Version { get; set; } = CurrentVersion;

    public PowerSource? Source { get; set; }

    public List<RailRequirement> Rails { get; set; } = [];

    public List<LoadRequirement> Loads { get; set; } = [];

    public List<string> Constraints { get; set; } = [];

    public PriorityOrdering Priorities { get; set; } = PriorityOrdering.Default;
}

/// <summary>The input source: its kind and operating range in volts (null = unstated).</summary>
public sealed record PowerSource(PowerSourceKind Kind, double? VminV, double? VnomV, double? VmaxV);

/// <summary>An output rail the design needs.</summary>
public sealed class RailRequirement
{
    public string Net { get; set; } = string.Empty;
    public double? VoltageV { get; set; }
    public double? TolerancePercent { get; set; }
    public double? MaxRippleMv { get; set; }
}

/// <summary>A load on a rail; <see cref="Current"/> is null until a real figure is known.</summary>
public sealed class LoadRequirement
{
    public string Reference { get; set; } = string.Empty;
    public string RailNet { get; set; } = string.Empty;
    public CurrentProfile? Current { get; set; }

    /// <summary>True while the load's current is still to be asked for.</summary>
    public bool Missing => Current is null;
}

/// <summary>A load's current in mA, with where the figure came from.</summary>
public sealed record CurrentProfile(double TypicalMa, double PeakMa, CurrentSource Source, string? Note = null);

/// <summary>What the user values most, most important first: each of the five priorities once.</summary>
public sealed class PriorityOrdering
{
    public static PriorityOrdering Default => new() { Order = Enum.GetValues<DesignPriority>() };

    public IReadOnlyList<DesignPriority> Order { get; init; } = [];

    /// <summary>Throws unless every priority appears exactly once.</summary>
    public void Validate()
    {
        var missing = Enum.GetValues<DesignPriority>().Where(p => !Order.Contains(p)).ToList();
        var repeated = Order.GroupBy(p => p).Where(g => g.Count() > 1).Select(g => g.Key).ToList();
        if (missing.Count > 0 || repeated.Count > 0 || Order.Count != Enum.GetValues<DesignPriority>().Length)
        {
            throw new PowerRequirementsException(
                "the priority ordering must name each of Size, Cost, Simplicity, Consumption, Efficiency exactly once" +
                (missing.Count > 0 ? $"; missing {string.Join(", ", missing)}" : string.Empty) +
                (repeated.Count > 0 ? $"; repeated {string.Join(", ", repeated)}" : string.Empty) + ".");
        }
    }
}

/// <summary>Power requirements that cannot be read, written or accepted.</summary>
public sealed class PowerRequirementsException : Exception
{
    public PowerRequirementsException(string message, Exception? inner = null) : base(message, inner) { }
}
