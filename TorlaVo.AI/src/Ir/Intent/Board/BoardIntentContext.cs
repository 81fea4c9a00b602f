namespace TorlaVo.AI.Ir.Intent.Board;

/// <summary>
/// The reconciled board intent that placement reads for the current asynchronous flow, and the
/// gate that lets placement use it. Each flow sees only what it (or its caller) set: an intent set
/// for one generation does not leak into another running beside it.
/// </summary>
public static class BoardIntentContext
{
    private static readonly AsyncLocal<ReconciledBoardIntent?> s_current = new();
    private static readonly AsyncLocal<bool?> s_enabled = new();

    /// <summary>Whether placement follows <see cref="Current"/>; on unless the flow turned it off.</summary>
    public static bool EnableBoardIntent
    {
        get => s_enabled.Value ?? true;
        set => s_enabled.Value = value;
    }

    /// <summary>The board intent of this flow, or null when none was set.</summary>
    public static ReconciledBoardIntent? Current
    {
        get => s_current.Value;
        set => s_current.Value = value;
    }
}
