/*
 * Routing intent vocabulary: kinds of critical net, an author that turns classified nets and
 * optional guard findings into routing intent, and kinds of routing repair.
 */
namespace TorlaVo.AI.Ir.Intent.Routing;

public enum CriticalNetKind
{
    PowerRail,
    Ground,
    DifferentialPair,
    HighSpeed,
    Crystal,
    Signal,
}

public interface IRoutingIntentAuthor
{
    Task<RoutingIntentAuthorResult> AuthorAsync(
        IReadOnlyList<ClassifiedNet> classified,
        IReadOnlyList<string>? guardFindings = null,
        CancellationToken ct = default);
}

public enum RoutingRepairKind
{
    Reroute,
    ChangeStrategy,
    Widen,
}
