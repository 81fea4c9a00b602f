using TorlaVo.Core.Geometry;

namespace TorlaVo.KiCad.Engineering;

/// <summary>
/// One placed pin whose electrical type differs between a proposal's saved and proposed sheet,
/// with the symbol and pin geometry of each side where it could be resolved.
/// </summary>
public sealed record ProposalPinElectricalTypeChange(
  Guid ItemId,
  string AfterReference,
  int Unit,
  string PinNumber,
  string AfterPinName,
  string BeforeTypeLabel,
  string AfterTypeLabel,
  Box2L? BeforeSymbolBounds,
  Box2L? AfterSymbolBounds,
  Vector2L? BeforePinPosition,
  Vector2L? AfterPinPosition);

/// <summary>What a proposal changes that the drawings alone do not show, and what could not be compared.</summary>
public sealed record DesignProposalChangeComparison(
  IReadOnlyList<ProposalPinElectricalTypeChange> PinElectricalTypeChanges,
  IReadOnlyList<string> Warnings);
