namespace TorlaVo.Core.Power.Selection;

/// <summary>The regulator chosen (or not) for each converter of a budget, in budget order.</summary>
public sealed class RegulatorSelectionReport
{
    public List<RegulatorSolution> Solutions { get; } = [];
}

/// <summary>
/// One converter's outcome: the part and its sized support passives when one was found, else the
/// reasons no candidate qualified.
/// </summary>
public sealed class RegulatorSolution
{
    public string Reference { get; init; } = "";
    public bool Found { get; init; }
    public RegulatorCandidate? Part { get; init; }
    public IReadOnlyList<SupportComponent> Support { get; init; } = [];
    public IReadOnlyList<string> Assumptions { get; init; } = [];
    public IReadOnlyList<string> Reasons { get; init; } = [];
}

/// <summary>
/// A support passive a regulator needs: its class ("C", "L" or "R"), its role (e.g. "input
/// capacitor", "feedback R1 (top)"), its value in SI units and the value as written on the part.
/// </summary>
public sealed record SupportComponent(string Class, string Role, double Value, string Display);
