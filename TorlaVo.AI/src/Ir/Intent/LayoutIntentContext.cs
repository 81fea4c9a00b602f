namespace TorlaVo.AI.Ir.Intent;

/// <summary>
/// The reconciled layout intent the schematic compile follows in the current asynchronous flow,
/// and the process-wide gate that lets <see cref="LayoutIntentPipeline"/> apply a plan at all.
/// The intent is per flow (a compile sees what its caller set, and a compile running beside it
/// does not); the gate is one value for the process, off until a caller turns it on.
/// </summary>
public static class LayoutIntentContext
{
    private static readonly AsyncLocal<ReconciledIntent?> s_current = new();
    private static volatile bool s_enabled;

    /// <summary>Whether a supplied layout-intent plan is applied; off by default.</summary>
    public static bool EnableLayoutIntent
    {
        get => s_enabled;
        set => s_enabled = value;
    }

    /// <summary>The layout intent of this flow, or null when the compile runs without one.</summary>
    public static ReconciledIntent? Current
    {
        get => s_current.Value;
        set => s_current.Value = value;
    }
}

/// <summary>Diagnostics switches of the layout-intent pipeline.</summary>
public static class LayoutIntentDiagnostics
{
    /// <summary>
    /// Where a rejected candidate schematic is copied before the pipeline reverts it, for offline
    /// replay; null (the default) keeps no copy.
    /// </summary>
    public static string? RejectedCandidateDumpDirectory { get; set; }
}
