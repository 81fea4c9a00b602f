/*
 * Enumerates three reasons recorded for how a board tie-break resolved.
 */
namespace TorlaVo.AI.Acceptance.Board;

public enum BoardTieBreakReason
{
    DqaDecisive,
    JudgeTieBreak,
    JudgeUnavailableFallback
}
