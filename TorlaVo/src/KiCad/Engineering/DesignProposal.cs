namespace TorlaVo.KiCad.Engineering;

/// <summary>What a proposal changes: its operation, the component reference and the edited item, if one.</summary>
public sealed record DesignOperation(DesignOperationKind Kind, string Reference, Guid? TargetId = null);

/// <summary>
/// A prepared, unsaved change to one saved document: the snapshot it was made from, the proposed
/// result, and the checks run over both, so the engineer can compare before applying.
/// </summary>
public sealed record DesignProposal(
  string Path,
  string Description,
  DesignOperation Operation,
  DesignSnapshot Before,
  DesignSnapshot After,
  EngineeringAnalysis BeforeAnalysis,
  EngineeringAnalysis AfterAnalysis)
{
  /// <summary>
  /// Saved documents the proposal was derived from besides its own (a footprint link reads the
  /// schematic); a change to any of them makes the proposal stale.
  /// </summary>
  public IReadOnlyList<DesignSnapshot> Dependencies { get; init; } = [];

  /// <summary>Bytes held in memory for this proposal (both captured documents).</summary>
  public long CapturedByteCount => Before.ContentByteCount + After.ContentByteCount;
}
