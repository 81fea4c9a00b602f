namespace TorlaVo.Core.Power;

/// <summary>The power budget of a design: one row per converter, in tree order.</summary>
public sealed class PowerBudgetReport
{
    public List<ConverterBudget> Converters { get; } = [];
}

/// <summary>
/// One converter of the budget: its reference, topology, input and output voltage (null when the
/// design does not state them) and the current its output must deliver.
/// </summary>
public sealed record ConverterBudget(
    string Reference,
    ConverterKind Kind,
    double? InputVoltageV,
    double? OutputVoltageV,
    double OutputCurrentA);
