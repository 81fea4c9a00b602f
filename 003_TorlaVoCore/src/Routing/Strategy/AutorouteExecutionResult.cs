using TorlaVo.Core.Routing.Intent;

namespace TorlaVo.Core.Routing.Strategy;

/// <summary>
/// What an autoroute pass did: connections routed over all its rounds, connections its last round
/// failed (with one "net: reason" line per failed net), connections never started because the
/// session deadline passed, and what became of each routing-intent item of its plan.
/// </summary>
public sealed record AutorouteExecutionResult(
    int RoutedCount,
    int FailedCount,
    IReadOnlyList<string> Failures,
    int DeadlineSkippedCount,
    bool SessionDeadlineExpired,
    IReadOnlyList<IntentItemDisposition> IntentDispositions);

/// <summary>Progress of a pass: connections done of those its current round holds, and the net last worked on.</summary>
public sealed record AutorouteProgress(int Completed, int Total, string NetName);
