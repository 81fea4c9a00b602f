namespace TorlaVo.AI.Power;

/// <summary>
/// What one datasheet prefetch did: how many distinct uncached parts were fetched, how many were
/// skipped because the cap was reached, and the cap itself.
/// </summary>
public sealed record DatasheetPrefetchResult(int Fetched, int Skipped, int MaxParts);
