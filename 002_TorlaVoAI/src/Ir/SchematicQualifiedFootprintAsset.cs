namespace TorlaVo.AI.Ir;

/// <summary>One footprint a qualified schematic package retains: its full library id and its exact file bytes.</summary>
public sealed record SchematicQualifiedFootprintAsset(string FullLibId, byte[] ExactBytes);
