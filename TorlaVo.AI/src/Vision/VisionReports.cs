using System.Text.Json;
using TorlaVo.Core.DesignQuality;

namespace TorlaVo.AI.Vision;

/// <summary>One problem a vision reviewer cited: the rubric principle, its severity, where, and the suggested fix.</summary>
public sealed record VisionIssue(string PrincipleId, string Severity, string Region, string Suggestion);

/// <summary>
/// A vision model's review of a schematic image: the overall and per-principle scores (0-100) and
/// the issues it cited. A disabled report carries why the review did not run.
/// </summary>
public sealed record SchematicVisionReport(
    double OverallScore,
    IReadOnlyDictionary<string, double> PerPrincipleScores,
    IReadOnlyList<VisionIssue> Issues,
    bool Enabled,
    string? DisabledReason)
{
    public static SchematicVisionReport Disabled(string reason) =>
        new(0, new Dictionary<string, double>(), [], Enabled: false, DisabledReason: reason);
}

/// <summary>The board counterpart of <see cref="SchematicVisionReport"/>, with the same contract.</summary>
public sealed record BoardVisionReport(
    double OverallScore,
    IReadOnlyDictionary<string, double> PerPrincipleScores,
    IReadOnlyList<VisionIssue> Issues,
    bool Enabled,
    string? DisabledReason)
{
    public static BoardVisionReport Disabled(string reason) =>
        new(0, new Dictionary<string, double>(), [], Enabled: false, DisabledReason: reason);
}

/// <summary>A layout principle of a review rubric: its id, title and what the reviewer looks for in the image.</summary>
public sealed record LayoutPrinciple(string Id, string Title, string VisionCue);

/// <summary>The schematic layout rubric the vision review scores against.</summary>
public static class LayoutRubric
{
    public static IReadOnlyList<LayoutPrinciple> Default { get; } =
    [
        new("signal_flow", "Signal flow", "inputs enter on the left and outputs leave on the right; the main path reads left to right"),
        new("power_symbols", "Power and ground symbols", "supply symbols point up and ground symbols point down, none sideways or floating"),
        new("functional_grouping", "Functional grouping", "parts of one function sit together and blocks are visibly separated"),
        new("wiring_clarity", "Wiring clarity", "wires are straight and orthogonal, with no needless bends, crossings or wires running through symbols"),
        new("text_readability", "Text readability", "references, values and labels are upright, legible and do not overlap parts or wires"),
        new("decoupling_placement", "Decoupling placement", "decoupling capacitors are drawn beside the supply pin they serve"),
        new("documentation", "Documentation", "the sheet has a title block and notes where the circuit is not self-explanatory"),
    ];
}

/// <summary>The board layout rubric the vision review scores against.</summary>
public static class BoardLayoutRubric
{
    public static IReadOnlyList<LayoutPrinciple> Default { get; } =
    [
        new("placement_grouping", "Placement grouping", "parts of one function are placed together and connectors sit at the board edge"),
        new("decoupling_proximity", "Decoupling proximity", "decoupling capacitors sit right beside the IC supply pins they serve"),
        new("wiring_routing", "Routing", "tracks are short and direct, with 45-degree bends, no acute angles and no needless vias"),
        new("power_distribution", "Power distribution", "supply and ground connections are wide or poured, with a continuous return path"),
        new("text_silkscreen", "Silkscreen text", "reference designators are readable, upright and not over pads or under parts"),
        new("documentation", "Documentation", "the board carries its name, revision and connector pin labels"),
    ];
}

/// <summary>
/// Appends each enabled vision review, next to the deterministic score of the same design, as one
/// JSON line to a file, so the vision scores can be calibrated against the rule scores later.
/// Image bytes are never written.
/// </summary>
public sealed class VisionFeedbackLog
{
    private readonly string _path;
    private readonly object _gate = new();

    public VisionFeedbackLog(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        _path = path;
    }

    public void Record(SchematicVisionReport report, SchematicQualityScore staticScore, IReadOnlyList<LayoutPrinciple> rubric) =>
        Append("schematic", report.OverallScore, report.PerPrincipleScores, report.Issues, staticScore.Overall, rubric);

    public void Record(BoardVisionReport report, BoardQualityScore staticScore, IReadOnlyList<LayoutPrinciple> rubric) =>
        Append("board", report.OverallScore, report.PerPrincipleScores, report.Issues, staticScore.Overall, rubric);

    private void Append(string kind, double visionOverall, IReadOnlyDictionary<string, double> principles,
        IReadOnlyList<VisionIssue> issues, double staticOverall, IReadOnlyList<LayoutPrinciple> rubric)
    {
        string line = JsonSerializer.Serialize(new
        {
            kind,
            recordedUtc = DateTime.UtcNow,
            rubric = rubric.Select(p => p.Id),
            visionOverall,
            staticOverall,
            principles,
            issues,
        });
        lock (_gate)
        {
            string? directory = Path.GetDirectoryName(Path.GetFullPath(_path));
            if (directory is not null) Directory.CreateDirectory(directory);
            File.AppendAllText(_path, line + Environment.NewLine);
        }
    }
}
