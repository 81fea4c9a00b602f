using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.Drc;

namespace TorlaVo.AI.Acceptance.Board;

/// <summary>
/// Deterministic board gate. The board must pass three checks: zero DRC errors, an advisory quality
/// overall at or above the floor, and zero unconnected items. All three are evaluated against the one
/// admission board in a stated order. Every failure is accumulated, so no reason is dropped for the
/// others.
/// </summary>
public sealed class BoardDeterministicGate : IAcceptanceGate<BoardAcceptanceSubject>
{
    private readonly double _qualityFloor;

    /// <summary>
    /// Initialises a new instance of the <see cref="BoardDeterministicGate"/> class.
    /// </summary>
    /// <param name="qualityFloor">The board-quality overall floor; defaults to 75.</param>
    public BoardDeterministicGate(double qualityFloor = 75.0) => _qualityFloor = qualityFloor;

    /// <inheritdoc />
    public string GateId => "board-deterministic";

    /// <inheritdoc />
    public string GateVersion => "v1";

    /// <inheritdoc />
    public GateCostTier Cost => GateCostTier.Deterministic;

    /// <inheritdoc />
    public Task<GateResult> EvaluateAsync(BoardAcceptanceSubject subject, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(subject);

        // All three measurements run on the same subject board before any verdict, so every
        // failing reason can be reported together.
        var drc = DrcEngine.CreateDefault().Run(subject.Board, subject.DrcSettings);
        var quality = BoardQualityEngine.CreateDefault().Run(subject.Board, subject.QualitySettings);
        // Uses the shared census, so this gate's count always matches what the census reports for
        // the saved board.
        var unconnectedCount = MeasureUnconnected(subject.Board);

        // Every component is always evaluated: a failure in one never short-circuits the others, so a
        // caller gets every reason.
        var passed = drc.ErrorCount == 0 && quality.Overall >= _qualityFloor && unconnectedCount == 0;

        var reasons = new List<string>();
        if (drc.ErrorCount > 0)
        {
            reasons.Add($"DRC: {drc.ErrorCount} error(s)");
        }

        // Comparison mirrors the pass rule: a score exactly at the floor passes and adds no
        // reason.
        if (quality.Overall < _qualityFloor)
        {
            reasons.Add($"board quality: {quality.Overall:F1} below floor {_qualityFloor:F1}");
        }

        if (unconnectedCount > 0)
        {
            reasons.Add($"connectivity: {unconnectedCount} unconnected");
        }

        // The quality score and the floor go back with the verdict, so a caller can show how far a
        // board fell short even when it failed only on DRC or connectivity.
        return Task.FromResult(new GateResult(GateId, GateVersion, passed,
            quality.Overall,
            _qualityFloor,
            reasons,
            GateExecution.Ran,
            null));
    }

    /// <summary>
    /// Measures the saved board's unconnected-item count with <see cref="BoardConnectivityCensus"/>.
    /// </summary>
    /// <param name="board">The board to measure; it is never mutated.</param>
    /// <returns>The number of unconnected copper clusters reported by the canonical census.</returns>
    internal static int MeasureUnconnected(TorlaVo.Core.Model.Board board)
        => BoardConnectivityCensus.Measure(board).UnconnectedCount;
}
