using TorlaVo.Core.Model.DesignIntent;

namespace TorlaVo.Core.Routing.Strategy;

/// <summary>
/// What one autoroute pass is asked to do: the nets forced hard (routed first, with detours
/// searched), per-net track widths, the pass's own time budget and the session deadline after
/// which no further connection is started.
/// </summary>
public sealed class AutorouteSettings
{
    /// <summary>The budget a pass gets when <see cref="TimeBudgetSeconds"/> is unset.</summary>
    public const int DefaultTimeBudgetSeconds = 120;

    /// <summary>Net names routed before every other net, in this order, with detours searched.</summary>
    public IReadOnlyList<string> HardNetNames { get; set; } = [];

    /// <summary>Track width (nm) per net code, replacing the net class and board default.</summary>
    public Dictionary<int, long> WidthOverridesNm { get; } = [];

    /// <summary>Seconds the pass may spend starting connections; unset means <see cref="DefaultTimeBudgetSeconds"/>.</summary>
    public int? TimeBudgetSeconds { get; set; }

    /// <summary>After this moment no connection is started; the ones left are reported as skipped.</summary>
    public DateTime? SessionDeadlineUtc { get; set; }

    /// <summary>
    /// The production settings: no hard nets, no width overrides, the default budget. The design
    /// intent declares no routing item of its own; its per-net items reach the settings through
    /// the compiled routing strategy, and the plan validates them against the board.
    /// </summary>
    public static AutorouteSettings CreateValidatedProduction(DesignIntent? designIntent) => new();
}
