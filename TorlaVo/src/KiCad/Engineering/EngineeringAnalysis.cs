namespace TorlaVo.KiCad.Engineering;

/// <summary>
/// One finding of a design check. Severity is "Error", "Warning" or "Info"; Confidence is
/// "Deterministic" for rule results and "Heuristic" for advisory ones. The position is in mm.
/// </summary>
public sealed record EngineeringFinding(
  string Source,
  string RuleId,
  string Severity,
  string Description,
  string Confidence,
  bool IsExcluded,
  double XMillimeters,
  double YMillimeters,
  IReadOnlyList<Guid> ItemIds);

/// <summary>
/// The checks run over one saved document (identified by its content hash): the ordered findings,
/// their error and warning counts, a quality score and a note on what the checks did not cover.
/// </summary>
public sealed record EngineeringAnalysis(
  string ContentHash,
  double QualityScore,
  string ScopeNote,
  IReadOnlyList<EngineeringFinding> Findings)
{
  public int ErrorCount => Findings.Count(finding => !finding.IsExcluded && finding.Severity == "Error");
  public int WarningCount => Findings.Count(finding => !finding.IsExcluded && finding.Severity == "Warning");
}
