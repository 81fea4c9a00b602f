using TorlaVo.Specification;

namespace TorlaVo.AI.Specification;

/// <summary>
/// A point where an investigation can be saved and resumed: the circuit record so far, the reads
/// still owed, the model responses used, and whether the next response must be a focused update.
/// </summary>
public sealed record SpecificationCircuitBoundary(
    SpecificationCircuitRecord Record,
    IReadOnlyList<SpecificationCircuitLookup> PendingReads,
    int ResponsesUsed,
    bool FocusedFunctionUpdate);
