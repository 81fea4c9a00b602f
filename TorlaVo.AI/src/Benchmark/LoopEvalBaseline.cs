namespace TorlaVo.AI.Benchmark;

/// <summary>
/// The committed loop-eval baseline a gated run is compared against: the kept rate, mean lift and
/// parse-failure rate of the run that set it, with that run's id and date.
/// </summary>
public sealed record LoopEvalBaseline(double KeptRate, double MeanLift, double ParseFailureRate, string RunId, string Date);
