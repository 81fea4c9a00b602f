using TorlaVo.AI.Ir.Blocks.Declarative;
using TorlaVo.AI.Models.Workflow;
using TorlaVo.AI.Services.Workflow;
using TorlaVo.Core.Library;

namespace TorlaVo.AI.Ir.Repairs;

/// <summary>
/// What realization-level delta appliers may read besides the design: the block catalog blocks
/// are inserted from, the workflow's pin allocation, and the scanned libraries (set only when a
/// rail-block insert needs them).
/// </summary>
public sealed record DeltaApplyContext(
    BlockCatalog? Catalog,
    PinAllocationResult? PinAllocation,
    LibraryService? Library);
