/*
 * A fault injector that does nothing at every boundary, with one shared Instance for runs that
 * inject no faults.
 */
namespace TorlaVo.AI.Design.Transactions;

public sealed class NoOpDesignTransactionFaultInjector : IDesignTransactionFaultInjector
{
    public static NoOpDesignTransactionFaultInjector Instance { get; } = new();

    public ValueTask OnBoundaryAsync(
        DesignTransactionFaultPoint point,
        string? componentId,
        CancellationToken cancellationToken)
        => ValueTask.CompletedTask;
}
