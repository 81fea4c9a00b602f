namespace TorlaVo.AI.Ir.Synthesis;

/// <summary>
/// Resolves the parts of one requested synthesis block deterministically.
/// </summary>
public interface IDeterministicPartResolver
{
    /// <summary>
    /// For the same request this is expected to return the same parts, given the interface's stated
    /// deterministic contract.
    /// </summary>
    Task<IReadOnlyList<DesignPart>> ResolveAsync(
        SynthesisBlockRequest request,
        CancellationToken ct);
}
