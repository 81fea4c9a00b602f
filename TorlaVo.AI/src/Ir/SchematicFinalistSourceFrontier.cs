/*
 * Represents a frontier of source candidates together with exact counts of total and omitted
 * candidates. The base constructor enforces counting, uniqueness and duplicate-ordering rules. It
 * then normalizes the issue list and computes one stable identity hash over the result. The
 * historical subclass builds a frontier from a plan composition result, wrapping each attempt as a
 * historical source candidate with no intrinsic issues. Its `IsSourceCurrent` rechecks that the
 * composition is still issued and unchanged and that every candidate is current.
 */
using System.Collections.Immutable;
using System.Numerics;
using TorlaVo.AI.Ir.Layout;

namespace TorlaVo.AI.Ir;

internal abstract class SchematicFinalistSourceFrontier
{
	private const string IdentityPrefix = "schematic-finalist-source-frontier-sha256/v1:";

	internal SchematicFinalistAuthorityClass AuthorityClass { get; }
	internal string QualifiedInputRootIdentity { get; }
	internal string SourceRequestIdentity { get; }
	/// <summary>
	/// Counts are `BigInteger` and enter the identity hash as invariant-culture decimal strings.
	/// </summary>
	internal BigInteger TotalCandidateCount { get; }
	internal BigInteger OmittedCandidateCount { get; }
	internal string? FirstOmittedCandidateId { get; }
	internal bool IsTruncated => OmittedCandidateCount > BigInteger.Zero;
	internal ImmutableArray<SchematicFinalistSourceCandidate> Candidates { get; }
	internal ImmutableArray<SchematicFinalistIssue> IntrinsicIssues { get; }
	internal string StableIdentity { get; }
	internal abstract bool IsAuthenticallyIssued { get; }
	internal abstract bool IsSourceCurrent { get; }

	protected SchematicFinalistSourceFrontier(
		SchematicFinalistAuthorityClass authorityClass,
		string qualifiedInputRootIdentity,
		string sourceRequestIdentity,
		BigInteger totalCandidateCount,
		BigInteger omittedCandidateCount,
		string? firstOmittedCandidateId,
		IReadOnlyList<SchematicFinalistSourceCandidate> candidates,
		IReadOnlyList<SchematicFinalistIssue> intrinsicIssues)
	{
		if (!Enum.IsDefined(authorityClass))
			throw new ArgumentOutOfRangeException(nameof(authorityClass));
		ArgumentException.ThrowIfNullOrWhiteSpace(sourceRequestIdentity);
		ArgumentOutOfRangeException.ThrowIfNegative(totalCandidateCount);
		ArgumentOutOfRangeException.ThrowIfNegative(omittedCandidateCount);
		ArgumentNullException.ThrowIfNull(candidates);
		ArgumentNullException.ThrowIfNull(intrinsicIssues);
		if (candidates.Any(candidate => candidate is null) ||
			intrinsicIssues.Any(issue => issue is null))
			throw new ArgumentException(
				"A source frontier cannot contain null candidate or issue rows.");
		var orderedCandidates = candidates.ToArray();
		// Uniqueness is ordinal, so ids differing only by case count as distinct.
		if (orderedCandidates.Select(candidate => candidate.CandidateId)
			.Distinct(StringComparer.Ordinal).Count() != orderedCandidates.Length)
			throw new ArgumentException(
				"Source candidate IDs must be unique.", nameof(candidates));
		// For example, a total of 10 with 3 candidates requires an omitted count of 7.
		// `FirstOmittedCandidateId` must be null exactly when the omitted count is zero.
		if (totalCandidateCount !=
			orderedCandidates.Length + omittedCandidateCount ||
			omittedCandidateCount.IsZero != (firstOmittedCandidateId is null))
			throw new ArgumentException(
				"Source frontier admitted, omitted, and first-omitted evidence " +
				"must be arithmetically exact.");
		var byCandidate = new Dictionary<string, SchematicFinalistSourceCandidate>(
			StringComparer.Ordinal);
		// Candidates are checked in list order, so a duplicate must appear after its
		// representative. The list ["b-dup", "b"] throws even if "b" is retained. `Add` cannot hit
		// a duplicate key because ids were already checked for uniqueness.
		foreach (var candidate in orderedCandidates)
		{
			if (candidate.Disposition ==
				SchematicFinalistSourceCandidateDisposition.SemanticDuplicate &&
				(!byCandidate.TryGetValue(
					candidate.RepresentativeCandidateId,
					out var representative) ||
					representative.Disposition !=
					SchematicFinalistSourceCandidateDisposition.Retained))
				throw new ArgumentException(
					"A semantic duplicate must name an earlier retained " +
					"source-frontier representative.",
					nameof(candidates));
			byCandidate.Add(candidate.CandidateId, candidate);
		}
		AuthorityClass = authorityClass;
		QualifiedInputRootIdentity = qualifiedInputRootIdentity;
		SourceRequestIdentity = sourceRequestIdentity;
		TotalCandidateCount = totalCandidateCount;
		OmittedCandidateCount = omittedCandidateCount;
		FirstOmittedCandidateId = firstOmittedCandidateId;
		Candidates = [.. orderedCandidates];
		// Issues with the same `StableIdentity` collapse to the first one. The rest are sorted by
		// code, then candidate id, then diagnostic, so the input order of issues does not change
		// the frontier identity. Candidates, by contrast, keep their input order.
		IntrinsicIssues = [.. intrinsicIssues
			.DistinctBy(issue => issue.StableIdentity)
			.OrderBy(issue => issue.Code)
			.ThenBy(issue => issue.CandidateId, StringComparer.Ordinal)
			.ThenBy(issue => issue.Diagnostic, StringComparer.Ordinal)];
		// Computed once here from the validated, normalized values. Each candidate contributes
		// only its source identity and representative id.
		StableIdentity = StableIdentityHash.Create(IdentityPrefix, writer =>
		{
			writer.Add((int)AuthorityClass);
			writer.Add(QualifiedInputRootIdentity);
			writer.Add(SourceRequestIdentity);
			writer.Add(TotalCandidateCount.ToString(
				System.Globalization.CultureInfo.InvariantCulture));
			writer.Add(OmittedCandidateCount.ToString(
				System.Globalization.CultureInfo.InvariantCulture));
			writer.Add(FirstOmittedCandidateId);
			writer.Add(Candidates.Length);
			foreach (var candidate in Candidates)
			{
				writer.Add(candidate.SourceCandidateIdentity);
				writer.Add(candidate.RepresentativeCandidateId);
			}
			writer.Add(IntrinsicIssues.Length);
			foreach (var issue in IntrinsicIssues)
				writer.Add(issue.StableIdentity);
		});
	}
}

/// <summary>
/// Always uses the historical owner-bound authority class and passes an empty intrinsic issue list.
/// </summary>
internal sealed class SchematicFinalistHistoricalSourceFrontier(
	SchematicPlanCompositionResult composition,
	string inputRootIdentity) : SchematicFinalistSourceFrontier(
		SchematicFinalistAuthorityClass.HistoricalOwnerBound,
		inputRootIdentity,
		composition.Request.StableIdentity,
		composition.TotalCartesianCount,
		composition.OmittedCandidateCount,
		composition.FirstOmittedCandidate?.CandidateId,
		composition.Attempts
			.Select(attempt => (SchematicFinalistSourceCandidate)
				new SchematicFinalistHistoricalSourceCandidate(attempt))
			.ToArray(),
		[])
{
	private readonly SchematicPlanCompositionResult _composition = composition;
	/// <summary>
	/// Snapshot of the request identity at construction, compared in `IsSourceCurrent` to detect a
	/// later change.
	/// </summary>
	private readonly string _capturedRequestIdentity = composition.Request.StableIdentity;

	internal override bool IsAuthenticallyIssued =>
		SchematicPlanComposer.WasIssued(_composition);

	internal override bool IsSourceCurrent
	{
		get
		{
			try
			{
				_composition.Request.ThrowIfExecutionInputsChanged();
				// Compares the live composition with the values recorded at construction. For
				// attempts only the count is compared here; each attempt's content is checked by
				// its candidate's own `IsSourceCurrent`.
				return IsAuthenticallyIssued &&
					_composition.Request.StableIdentity.Equals(
						_capturedRequestIdentity, StringComparison.Ordinal) &&
					_composition.TotalCartesianCount == TotalCandidateCount &&
					_composition.OmittedCandidateCount == OmittedCandidateCount &&
					string.Equals(
						_composition.FirstOmittedCandidate?.CandidateId,
						FirstOmittedCandidateId,
						StringComparison.Ordinal) &&
					_composition.Attempts.Count == Candidates.Length &&
					Candidates.All(candidate => candidate.IsSourceCurrent);
			}
			catch (Exception expected) when (
				expected is InvalidOperationException or OperationCanceledException)
			{
				// The listed exceptions, including those from the request check or any candidate,
				// report the frontier as not current; other exceptions propagate.
				return false;
			}
		}
	}
}
