namespace TorlaVo.AI.Benchmark;

/// <summary>
/// One corpus entry's generated design scored beside its reference: the schematic and board
/// overall scores of both, the generated design's ERC and DRC error counts, its files and its
/// footprint, track and via counts.
/// </summary>
public sealed record BenchmarkDesignResult(
    string Id,
    double SchematicOverall,
    double BoardOverall,
    int ErcErrors,
    int DrcErrors,
    double ReferenceSchematicOverall,
    double ReferenceBoardOverall,
    string SchematicPath,
    string BoardPath,
    int FootprintCount,
    int TrackCount,
    int ViaCount);
