using Serilog;

namespace TorlaVo.AI.Acceptance.Board;

/// <summary>
/// The board ranker uses the render-review judge as a TIE-BREAKER ONLY. The DQA-1 overall keeps
/// full ordering authority outside a small deterministic deadband. A deep structural disadvantage
/// is never judge-repaired — the judge only breaks GENUINE ties.
///
/// <para>When the DQA-1 delta falls inside the deadband AND both candidates carry a promoted
/// judge review, the judges' median overalls decide. The "within-deadband sentinel" — the delta
/// falls inside the deadband yet at least one candidate lacks a promoted judge review — is the
/// defensive fallback: the verdict stays on the DQA delta and the sentinel is logged.</para>
/// </summary>
public static class BoardRenderReviewTieBreaker
{
    /// <summary>Default DQA-1 overall points within which the judge may break the tie.</summary>
    public const double DefaultDeadband = 6.0;

    private static readonly ILogger s_log = Log.ForContext(typeof(BoardRenderReviewTieBreaker));

    /// <param name="a">First candidate's promoted verdict vector (name + DQA-1 overall + judge overall median).</param>
    /// <param name="b">Second candidate's promoted verdict vector.</param>
    /// <param name="deadband">The band inside which the judge may break the tie (default 6 points).</param>
    /// <exception cref="ArgumentNullException"><paramref name="a"/> or <paramref name="b"/> is null.</exception>
    public static BoardTieBreakVerdict Evaluate(BoardTieBreakCandidate a, BoardTieBreakCandidate b, double deadband = DefaultDeadband)
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);

        var deltaPoints = a.DqaOverall - b.DqaOverall;

        // Strictly greater: a delta exactly equal to the deadband still counts as a tie. With the
        // default of 6, deltas of 86 against 80 go to the judge, while 87 against 80 is decided by
        // DQA alone.
        if (Math.Abs(deltaPoints) > deadband)
        {
            var winner = deltaPoints > 0 ? a.Name : b.Name;
            // Outside the band the judge scores are never consulted, even when both are present.
            return new BoardTieBreakVerdict(winner, BoardTieBreakReason.DqaDecisive, deltaPoints);
        }

        if (a.JudgeOverallMedian is { } aJudge && b.JudgeOverallMedian is { } bJudge)
        {
            var judgeDelta = aJudge - bJudge;
            // An exact judge tie, delta of zero, goes to a. The ordering is therefore not
            // symmetric in argument order.
            var judgeWinner = judgeDelta >= 0 ? a.Name : b.Name;
            return new BoardTieBreakVerdict(judgeWinner, BoardTieBreakReason.JudgeTieBreak, deltaPoints, judgeDelta);
        }

        // Only this path logs, because a near-tie that has no judge evidence is expected to be
        // rare.
        s_log.Warning(
            "Board tie-break sentinel: {A} and {B} are within the {Deadband:F1}-point DQA deadband but at least one lacks a promoted judge review — falling back to DQA order.",
            a.Name, b.Name, deadband);
        // With equal DQA overalls as well, a again wins, so argument order decides.
        var fallbackWinner = deltaPoints >= 0 ? a.Name : b.Name;
        return new BoardTieBreakVerdict(fallbackWinner, BoardTieBreakReason.JudgeUnavailableFallback, deltaPoints);
    }
}
