using TorlaVo.Core.DesignQuality;

namespace TorlaVo.AI.Quality;

/// <summary>A datasheet-grounded review: how many parts were checked against their datasheet facts, how many skipped, and what was found.</summary>
public sealed record DatasheetReviewReport(int PartsChecked, int PartsSkipped, IReadOnlyList<QualityViolation> Findings);
