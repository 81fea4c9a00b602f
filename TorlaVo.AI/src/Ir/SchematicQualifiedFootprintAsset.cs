using System.Collections.Immutable;

namespace TorlaVo.AI.Ir;

/// <summary>One footprint a qualified schematic package retains: its full library id and its exact file bytes (copied at capture).</summary>
public sealed class SchematicQualifiedFootprintAsset(string FullLibId, byte[] ExactBytes)
{
    public string FullLibId { get; } = FullLibId;

    public ImmutableArray<byte> ExactBytes { get; } = [.. ExactBytes];
}
