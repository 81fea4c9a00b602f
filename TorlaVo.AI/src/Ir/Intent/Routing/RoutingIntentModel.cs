namespace TorlaVo.AI.Ir.Intent.Routing;

/// <summary>One net of the design with the class it was deterministically given; a protocol
/// hint (e.g. "USB") when one is known, and for a differential pair which member is positive and
/// its partner's name.</summary>
public sealed record ClassifiedNet(
    string NetName,
    CriticalNetKind Kind,
    string? ProtocolHint = null,
    bool IsPairPositive = false,
    string? PairPartner = null);

/// <summary>One entry of a routing intent: a net class name and the catalog strategy named for it.</summary>
public sealed record RoutingStrategyAssignment(string NetClass, string Strategy);

/// <summary>The routing intent as the model writes it (JSON, PascalCase): at most one strategy
/// per net class. Nothing in it is trusted until it is reconciled.</summary>
public sealed class RoutingIntentPlan
{
    public IReadOnlyList<RoutingStrategyAssignment>? Assignments { get; init; }
}

/// <summary>The legal assignments of a routing intent in their deterministic order, and a note
/// for every entry that was dropped.</summary>
public sealed record ReconciledRoutingIntent(
    IReadOnlyList<RoutingStrategyAssignment> Assignments,
    IReadOnlyList<string> Repairs)
{
    public static ReconciledRoutingIntent Empty { get; } = new([], []);

    public bool IsEmpty => Assignments.Count == 0;
}

/// <summary>What a routing intent author returned: the plan (null when no attempt gave one) and
/// a line per attempt.</summary>
public sealed record RoutingIntentAuthorResult(RoutingIntentPlan? Plan, IReadOnlyList<string> Attempts);

/// <summary>A net the guard wants repaired, and how.</summary>
public sealed record RoutingRepairDelta(string Net, RoutingRepairKind Kind);

/// <summary>The guard's grading of a routed candidate: passed when no reason was found; the
/// repairs it names per net.</summary>
public sealed record RoutingIntentGuardVerdict(
    bool Passed,
    IReadOnlyList<string> Reasons,
    IReadOnlyList<RoutingRepairDelta> Deltas);

/// <summary>How much more copper and how many more vias a candidate may spend than the baseline:
/// routed length up to the ratio times the baseline's, vias up to the larger of the floor and the
/// ratio times the baseline's count.</summary>
public sealed record RoutingIntentGuardOptions(
    double MaxRoutedLengthRatio = 1.25,
    int ViaSlackFloor = 2,
    double ViaSlackRatio = 0.1);
