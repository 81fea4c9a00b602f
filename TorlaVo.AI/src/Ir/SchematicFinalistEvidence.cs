/*
 * Validates identity strings and picks one winning schematic candidate from a frontier of
 * evidence. Select first records a stale source as an issue on the frontier. It returns
 * Indeterminate when the frontier is not fully settled; otherwise it ranks the retained qualified
 * candidates by a fixed key order. It checks staleness again after ranking, so staleness seen then
 * also yields Indeterminate. FirstDifferingKey both orders candidates and reports which key
 * decided between them.
 */
using System.Collections.Immutable;
using TorlaVo.Specification;

namespace TorlaVo.AI.Ir;

internal static class SchematicFinalistIdentity
{
    /// <summary>
    /// Needs exactly 64 characters of lowercase hex, so a digest with any uppercase letter, or one
    /// of length 63, is rejected.
    /// </summary>
    internal static bool IsLowerHexSha256(string? value) =>
        value is { Length: 64 } && value.All(static character =>
            character is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// A root path has one segment: no slash may follow the leading one, so "/&lt;guid&gt;" passes
    /// and "/&lt;guid&gt;/&lt;guid&gt;" fails.
    /// </summary>
    internal static bool IsCanonicalRootOccurrencePath(string? value) =>
        IsCanonicalOccurrencePath(value) && value!.IndexOf('/', 1) < 0;

    internal static bool IsCanonicalOccurrencePath(string? value)
    {
        // Rejects null or blank input, a missing leading slash and a trailing slash before
        // splitting.
        if (string.IsNullOrWhiteSpace(value) || value[0] != '/' || value[^1] == '/')
        {
            return false;
        }

        // The leading slash yields an empty first segment. A doubled slash yields an empty inner
        // segment, which fails the GUID parse.
        var segments = value.Split('/');
        return segments.Length >= 2 &&
               segments[0].Length == 0 &&
               segments.Skip(1).All(static segment =>
                   Guid.TryParseExact(segment, "D", out var guid) &&
                   guid != Guid.Empty &&
                   segment.Equals(guid.ToString("D"), StringComparison.Ordinal));
    }

}

internal static class SchematicFinalistSelector
{
    internal const string PolicyIdentity = "schematic-finalist-selector/hard-first-human-like-v1";

    internal static SchematicFinalistSelectionResult Select(
        SchematicFinalistFrontierEvidence frontier)
    {
        ArgumentNullException.ThrowIfNull(frontier);
        // Folds a stale source into the issue list before the first check, so the frontier
        // returned with an Indeterminate result carries the reason.
        frontier = CaptureSourceStaleness(frontier);
        if (MustBeIndeterminate(frontier))
        {
            return new SchematicFinalistSelectionResult(
                SchematicFinalistSelectionDisposition.Indeterminate,
                frontier,
                null);
        }

        var selectable = FindWinner(frontier);
        frontier = CaptureSourceStaleness(frontier);
        if (MustBeIndeterminate(frontier))
        {
            return new SchematicFinalistSelectionResult(
                SchematicFinalistSelectionDisposition.Indeterminate,
                frontier,
                null);
        }

        return selectable is null
            ? new SchematicFinalistSelectionResult(
                SchematicFinalistSelectionDisposition.NoQualifiedCandidate,
                frontier,
                null)
            : new SchematicFinalistSelectionResult(
                SchematicFinalistSelectionDisposition.Selected,
                frontier,
                selectable);
    }

    /// <summary>
    /// Any one of these conditions forces Indeterminate. A single Indeterminate candidate blocks a
    /// winner for the whole frontier.
    /// </summary>
    internal static bool MustBeIndeterminate(SchematicFinalistFrontierEvidence frontier) =>
        frontier.IsTruncated ||
        !frontier.Authority.IsComplete ||
        !frontier.Issues.IsEmpty ||
        !frontier.IsSourceCurrent ||
        frontier.Candidates.Any(static candidate =>
            candidate.Disposition == SchematicFinalistCandidateDisposition.Indeterminate);

    internal static SchematicFinalistCandidateCensusEntry? FindWinner(
        SchematicFinalistFrontierEvidence frontier)
    {
        // Only candidates that are both Qualified and Retained compete. An empty set returns null,
        // which Select reports as NoQualifiedCandidate.
        var qualified = frontier.Candidates
            .Where(static candidate =>
                candidate.Disposition == SchematicFinalistCandidateDisposition.Qualified &&
                candidate.SourceDisposition == SchematicFinalistSourceCandidateDisposition.Retained)
            .ToArray();
        if (qualified.Length == 0)
        {
            return null;
        }

        // An ascending sort puts the best candidate first. Candidates that tie on every key,
        // including id, compare as 0.
        Array.Sort(qualified, CompareQualified);
        return qualified[0];
    }

    private static SchematicFinalistFrontierEvidence CaptureSourceStaleness(
        SchematicFinalistFrontierEvidence frontier) =>
        frontier.IsSourceCurrent
            ? frontier
            : frontier.WithSourceChangedIssue();

    private static int CompareQualified(
        SchematicFinalistCandidateCensusEntry left,
        SchematicFinalistCandidateCensusEntry right) =>
        CompareRanking(left.Evidence.Ranking, left.CandidateId, right.Evidence.Ranking, right.CandidateId);

    /// <summary>
    /// Reduces the first differing key to its sign; returns 0 only when every key and the id are
    /// equal.
    /// </summary>
    internal static int CompareRanking(
        SchematicFinalistRankingEvidence left,
        string leftCandidateId,
        SchematicFinalistRankingEvidence right,
        string rightCandidateId) =>
        FirstDifferingKey(left, leftCandidateId, right, rightCandidateId) is { } difference
            ? difference.Sign
            : 0;

    internal static SchematicRankingKeyDifference? FirstDifferingKey(
        SchematicFinalistRankingEvidence left,
        string leftCandidateId,
        SchematicFinalistRankingEvidence right,
        string rightCandidateId)
    {
        ArgumentNullException.ThrowIfNull(left);
        ArgumentNullException.ThrowIfNull(right);

        // Key order: lower penalty, higher DQA, smaller paper area, smaller occupied area, shorter
        // wire, then id.
        var sign = left.HumanLikePenalty.CompareTo(right.HumanLikePenalty);
        if (sign != 0)
        {
            return Difference(SchematicRankingKey.HumanLikePenalty, left.HumanLikePenalty, right.HumanLikePenalty, sign);
        }

        // The operands are reversed so that higher DQA ranks first. For example, left 900 and
        // right 850 give 850.CompareTo(900) = -1, so left wins.
        sign = right.AggregateDqaMilli.CompareTo(left.AggregateDqaMilli);
        if (sign != 0)
        {
            return Difference(SchematicRankingKey.AggregateDqaMilli, left.AggregateDqaMilli, right.AggregateDqaMilli, sign);
        }

        sign = left.PaperAreaSquareIu.CompareTo(right.PaperAreaSquareIu);
        if (sign != 0)
        {
            return Difference(SchematicRankingKey.PaperAreaSquareIu, left.PaperAreaSquareIu, right.PaperAreaSquareIu, sign);
        }

        sign = left.OccupiedAreaSquareIu.CompareTo(right.OccupiedAreaSquareIu);
        if (sign != 0)
        {
            return Difference(SchematicRankingKey.OccupiedAreaSquareIu, left.OccupiedAreaSquareIu, right.OccupiedAreaSquareIu, sign);
        }

        sign = left.WireLengthIu.CompareTo(right.WireLengthIu);
        if (sign != 0)
        {
            return Difference(SchematicRankingKey.WireLengthIu, left.WireLengthIu, right.WireLengthIu, sign);
        }

        // Ordinal comparison keeps the final tie-break independent of culture.
        sign = StringComparer.Ordinal.Compare(leftCandidateId, rightCandidateId);
        return sign == 0
            ? null
            : new SchematicRankingKeyDifference(
                SchematicRankingKey.CandidateId,
                leftCandidateId,
                rightCandidateId,
                sign);
    }

    /// <summary>
    /// Formats the values with the invariant culture so the reported key values read the same on
    /// every machine.
    /// </summary>
    private static SchematicRankingKeyDifference Difference(
        SchematicRankingKey key,
        long left,
        long right,
        int sign) => new(
        key,
        left.ToString(System.Globalization.CultureInfo.InvariantCulture),
        right.ToString(System.Globalization.CultureInfo.InvariantCulture),
        sign);
}
