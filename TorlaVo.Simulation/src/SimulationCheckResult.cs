/*
 * Builds a plain-text report of a simulation check: one status line saying whether the engine ran,
 * then a severity-tagged title line for each finding, followed by its indented detail.
 */
using System.Text;

namespace TorlaVo.Simulation;

public sealed class SimulationCheckResult
{
    // MARK: Public properties

    public bool EngineRan { get; init; }

    public IReadOnlyList<SimulationFinding> Findings { get; init; } = Array.Empty<SimulationFinding>();

    public IReadOnlyList<SimulationVector> OperatingPoint { get; init; } = Array.Empty<SimulationVector>();

    public string Deck { get; init; } = string.Empty;

    // MARK: Public methods

    public string ToReport()
    {
        var sb = new StringBuilder();
        sb.AppendLine(EngineRan ? "Simulation check completed." : "Simulation check did not run.");

        foreach (var finding in Findings)
        {
            sb.Append('[').Append(finding.Severity).Append("] ").Append(finding.Title);
            sb.AppendLine();
            if (!string.IsNullOrWhiteSpace(finding.Detail))
                sb.Append("    ").AppendLine(finding.Detail.Replace("\n", "\n    ", StringComparison.Ordinal));
        }

        return sb.ToString();
    }
}
