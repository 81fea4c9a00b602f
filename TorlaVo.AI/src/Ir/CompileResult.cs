namespace TorlaVo.AI.Ir;

/// <summary>
/// Summarizes one schematic generation run. Warnings can be added after construction, while the
/// counts are fixed at initialization.
/// </summary>
public sealed class CompileResult
{
    public required string SchematicPath { get; init; }
    public required Guid RootSheetUuid { get; init; }
    public List<string> Warnings { get; } = [];
    /// <summary>Symbols the planner positioned.</summary>
    public int SymbolsPlaced { get; init; }
    /// <summary>Nets the planner realized (trunk wires + local labels).</summary>
    public int NetsRealized { get; init; }
    /// <summary>
    /// The symbol count found by reading the written file back, which can be set alongside
    /// SymbolsPlaced.
    /// </summary>
    public int ReparsedSymbolCount { get; init; }
    public string? EngineStrategy { get; init; }
}
