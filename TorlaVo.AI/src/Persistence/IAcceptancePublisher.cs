using TorlaVo.AI.Acceptance;

namespace TorlaVo.AI.Persistence;

/// <summary>
/// Publishes one acceptance verdict together with its render PNG.
/// </summary>
public interface IAcceptancePublisher
{
    /// <summary>Publishes the verdict and the render PNG.</summary>
    Task PublishAsync(AcceptanceVerdict verdict, byte[] renderPng, CancellationToken ct);
}
