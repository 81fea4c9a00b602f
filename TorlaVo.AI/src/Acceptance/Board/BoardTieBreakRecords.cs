namespace TorlaVo.AI.Acceptance.Board;

/// <summary>One board candidate of a tie-break: its name, its DQA-1 overall and its promoted judge overall median (null when it has none).</summary>
public sealed record BoardTieBreakCandidate(string Name, double DqaOverall, double? JudgeOverallMedian);

/// <summary>The tie-break outcome: the winning candidate, what decided it, the DQA-1 delta (a − b) and, when the judge decided, the judge delta.</summary>
public sealed record BoardTieBreakVerdict(string Winner, BoardTieBreakReason Reason, double DqaDeltaPoints, double? JudgeDelta = null);
