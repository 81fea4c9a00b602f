using TorlaVo.AI.Ir.Materialization;
using TorlaVo.Core.Design.Artifacts;

namespace TorlaVo.AI.Ir.Placement;

/// <summary>
/// The ready inputs of one bounded support-cluster supervision: the placement source, the exact
/// source-board artifact, the read-back board materialization and the compiler input built from
/// them.
/// </summary>
internal sealed record QualifiedSupportClusterInputAssembly(
    SupportClusterPlacementSequenceSource Source,
    ArtifactRef SourceBoardArtifact,
    QualifiedBoardMaterializationArtifact Materialization,
    SupportClusterConstraintCompilerInput CompilerInput);
