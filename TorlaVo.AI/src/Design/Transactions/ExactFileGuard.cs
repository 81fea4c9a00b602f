using System.Collections.Immutable;

namespace TorlaVo.AI.Design.Transactions;

/// <summary>
/// One source file a transaction must find unchanged: its project-relative path and the exact
/// bytes it has to hold. The bytes are copied in, so the caller cannot alter them afterwards.
/// </summary>
public sealed class ExactFileGuard
{
    public ExactFileGuard(string relativePath, ReadOnlyMemory<byte> exactBytes)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(relativePath);
        RelativePath = relativePath;
        ExactBytes = [.. exactBytes.Span];
    }

    public string RelativePath { get; }

    public ImmutableArray<byte> ExactBytes { get; }
}
