namespace TorlaVo.AI.Specification;

/// <summary>
/// A circuit request whose context stays beyond the 240,000-character request limit, even after
/// its retained facts were reduced; Length is the last attempted context's size when known.
/// </summary>
public sealed class SpecificationCircuitContextLimitException(int? length) : InvalidOperationException(
    $"The circuit request context{(length is null ? "" : $" ({length} characters)")} exceeds the 240000-character limit even with fewer retained reads. Continue in a new research chapter or narrow the request.")
{
    public int? Length { get; } = length;
}
