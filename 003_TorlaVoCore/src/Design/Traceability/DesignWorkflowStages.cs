namespace TorlaVo.Core.Design.Traceability;

/// <summary>The frozen vocabulary of design workflow stages, in workflow order.</summary>
public static class DesignWorkflowStages
{
    public static IReadOnlyList<string> All { get; } =
    [
        "requirements", "architecture", "pin-allocation", "components", "assets",
        "schematic", "board-setup", "placement", "routing", "production-release",
    ];

    /// <summary>True for a stage of the vocabulary; the match is ordinal and case-sensitive.</summary>
    public static bool IsKnown(string? stage) => stage is not null && All.Contains(stage, StringComparer.Ordinal);
}
