/*
 * Models the candidates a finalist stage draws from a source. The abstract base validates identity
 * and disposition invariants and exposes a stable source identity hash. The historical subclass
 * builds each candidate from a composition attempt and captures some of the attempt's values at
 * construction. Its `IsSourceCurrent` later re-reads the attempt and compares it against those
 * captures and a recomputed hash, so any change after capture makes the candidate stale.
 * `HasSameBindingAs` first compares runtime types and only then defers to the subclass's own
 * notion of binding.
 */
using TorlaVo.AI.Ir.Layout;

namespace TorlaVo.AI.Ir;

internal abstract class SchematicFinalistSourceCandidate
{
	internal string CandidateId { get; }
	internal string RepresentativeCandidateId { get; }
	internal SchematicFinalistSourceCandidateDisposition Disposition { get; }
	internal string RequestIdentity { get; }
	internal string PlanSemanticSignature { get; }
	internal SchematicPostprocessContextSnapshot PostprocessContext { get; }
	/// <summary>
	/// Derived on every read from the postprocess context's assets rather than stored, so it
	/// reflects that object as it is now.
	/// </summary>
	internal string AssetSnapshotIdentity => PostprocessContext.Assets.StableIdentity;
	internal string SourceCandidateIdentity { get; }
	internal abstract bool IsSourceCurrent { get; }

	protected SchematicFinalistSourceCandidate(
		string candidateId,
		string representativeCandidateId,
		SchematicFinalistSourceCandidateDisposition disposition,
		string requestIdentity,
		string planSemanticSignature,
		SchematicPostprocessContextSnapshot postprocessContext,
		string sourceCandidateIdentity)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(candidateId);
		ArgumentException.ThrowIfNullOrWhiteSpace(representativeCandidateId);
		// `Enum.IsDefined` rejects numeric values cast into the enum that match no named member.
		if (!Enum.IsDefined(disposition))
			throw new ArgumentOutOfRangeException(nameof(disposition));
		ArgumentException.ThrowIfNullOrWhiteSpace(requestIdentity);
		ArgumentNullException.ThrowIfNull(postprocessContext);
		ArgumentException.ThrowIfNullOrWhiteSpace(sourceCandidateIdentity);
		// The equality makes the two ids differ exactly when the disposition is
		// `SemanticDuplicate`. For example, `Retained` with candidate "a" and representative "b"
		// throws, and so does `SemanticDuplicate` with both ids "a".
		if ((disposition == SchematicFinalistSourceCandidateDisposition.SemanticDuplicate) ==
			candidateId.Equals(representativeCandidateId, StringComparison.Ordinal))
			throw new ArgumentException(
				"Only a semantic duplicate may name a different representative candidate.",
				nameof(representativeCandidateId));
		CandidateId = candidateId; RepresentativeCandidateId = representativeCandidateId;
		Disposition = disposition; RequestIdentity = requestIdentity;
		PlanSemanticSignature = planSemanticSignature;
		PostprocessContext = postprocessContext;
		SourceCandidateIdentity = sourceCandidateIdentity;
	}

	internal bool HasSameBindingAs(SchematicFinalistSourceCandidate other)
	{
		ArgumentNullException.ThrowIfNull(other);
		// Checking the runtime type first lets each subclass cast `other` to its own type inside
		// `HasSameConcreteBindingAs`.
		return GetType() == other.GetType() && HasSameConcreteBindingAs(other);
	}

	/// <summary>
	/// Only called after `HasSameBindingAs` has confirmed both objects share a runtime type.
	/// </summary>
	protected abstract bool HasSameConcreteBindingAs(SchematicFinalistSourceCandidate other);
}

/// <summary>
/// The representative is the attempt's `DuplicateOfAttemptIndex` when set and otherwise the attempt
/// itself, which satisfies the base rule for non-duplicates. The checked casts throw
/// `OverflowException` for a negative index instead of wrapping it to a large `uint`.
/// </summary>
internal sealed class SchematicFinalistHistoricalSourceCandidate(
	SchematicPlanCompositionAttempt attempt)
	: SchematicFinalistSourceCandidate(
		SchematicFinalistAuthority.CandidateId(checked((uint)attempt.AttemptIndex)),
		SchematicFinalistAuthority.CandidateId(checked((uint)(attempt.DuplicateOfAttemptIndex ?? attempt.AttemptIndex))),
		Map(attempt.Disposition),
		attempt.AttemptRequest.StableIdentity,
		attempt.PlanSemanticSignature,
		attempt.AttemptRequest.PostprocessContext,
		CaptureSourceAttemptIdentity(attempt))
{
	private const string SourceIdentityPrefix =
		"schematic-finalist-source-attempt-sha256/v2:";

	internal SchematicPlanCompositionAttempt Attempt { get; } = attempt;
	/// <summary>
	/// `checked` covers the cast inside the argument, so this yields the same id the base
	/// constructor received. It serves as a snapshot to compare with the attempt's candidate id
	/// later.
	/// </summary>
	private readonly string _capturedCandidateId = checked(SchematicFinalistAuthority.CandidateId((uint)attempt.AttemptIndex));
	private readonly string _capturedRequestIdentity = attempt.AttemptRequest.StableIdentity;
	private readonly string? _capturedPlanSemanticSignature = attempt.PlanSemanticSignature;
	internal override bool IsSourceCurrent
	{
		get
		{
			try
			{
				// Any `InvalidOperationException` or `OperationCanceledException` raised here or
				// below becomes a `false` result. Other exception types still propagate.
				Attempt.AttemptRequest.ThrowIfExecutionInputsChanged();
				// Besides the captured fields, the whole attempt is re-hashed and compared with
				// the stored `SourceCandidateIdentity`. Any change to a value that feeds that hash
				// therefore makes the candidate not current.
				return Attempt.IsPlanSignatureCurrent &&
					Attempt.Candidate.CandidateId.Equals(
						_capturedCandidateId, StringComparison.Ordinal) &&
					Attempt.AttemptRequest.StableIdentity.Equals(
						_capturedRequestIdentity, StringComparison.Ordinal) &&
					string.Equals(
						Attempt.PlanSemanticSignature,
						_capturedPlanSemanticSignature,
						StringComparison.Ordinal) &&
					SourceCandidateIdentity.Equals(
						CaptureSourceAttemptIdentity(Attempt),
						StringComparison.Ordinal);
			}
			catch (Exception expected) when (
				expected is InvalidOperationException or OperationCanceledException)
			{
				return false;
			}
		}
	}

	/// <summary>
	/// Binding is reference identity of the attempt, so two candidates built from distinct attempt
	/// objects with equal contents are not the same binding.
	/// </summary>
	protected override bool HasSameConcreteBindingAs(
		SchematicFinalistSourceCandidate other) =>
		ReferenceEquals(
			Attempt,
			((SchematicFinalistHistoricalSourceCandidate)other).Attempt);

	/// <summary>
	/// One-to-one mapping by member name; any other value throws, so an unmapped attempt
	/// disposition fails construction.
	/// </summary>
	private static SchematicFinalistSourceCandidateDisposition Map(
		SchematicPlanCompositionAttemptDisposition disposition) => disposition switch
	{
		SchematicPlanCompositionAttemptDisposition.Retained =>
			SchematicFinalistSourceCandidateDisposition.Retained,
		SchematicPlanCompositionAttemptDisposition.PlannerRejected =>
			SchematicFinalistSourceCandidateDisposition.PlannerRejected,
		SchematicPlanCompositionAttemptDisposition.HardPlanRejected =>
			SchematicFinalistSourceCandidateDisposition.HardPlanRejected,
		SchematicPlanCompositionAttemptDisposition.SemanticDuplicate =>
			SchematicFinalistSourceCandidateDisposition.SemanticDuplicate,
		_ => throw new ArgumentOutOfRangeException(nameof(disposition)),
	};

	/// <summary>
	/// Writes every field of the attempt in a fixed order. Missing optional parts are written as
	/// null, and absent indices or rejections as -1. Each sequence is preceded by its count so
	/// element boundaries cannot shift between sequences.
	/// </summary>
	private static string CaptureSourceAttemptIdentity(
		SchematicPlanCompositionAttempt attempt) =>
		StableIdentityHash.Create(SourceIdentityPrefix, writer =>
		{
			writer.Add(attempt.AttemptIndex);
			writer.Add(attempt.AttemptRequest.StableIdentity);
			writer.Add(attempt.Candidate.CandidateId);
			writer.Add(attempt.Candidate.Choices.StableIdentity);
			writer.Add(attempt.BuildResult.RequestedChoices.StableIdentity);
			writer.Add(attempt.BuildResult.AppliedChoices?.StableIdentity);
			writer.Add(attempt.BuildResult.BuildBinding?.RequestIdentity);
			writer.Add(attempt.BuildResult.BuildBinding?.SeedIdentity);
			writer.Add(attempt.BuildResult.BuildBinding?.BuildInvocationPolicyIdentity);
			writer.Add(attempt.BuildResult.Plan is null
				? null
				: SchematicLayoutPlanSemanticSignature.Create(attempt.BuildResult.Plan));
			writer.Add(attempt.BuildPlanSemanticSignature);
			writer.Add(attempt.PlanSemanticSignature);
			writer.Add(attempt.PostprocessContextSignature);
			writer.Add((int)attempt.Disposition);
			writer.Add(attempt.DuplicateOfAttemptIndex ?? -1);
			writer.Add(attempt.Evaluation?.EvaluationPolicy.StableIdentity);
			// Findings are sorted ordinally so their original order does not affect the hash. A
			// null evaluation yields an empty array and a written count of 0.
			var findings = attempt.Evaluation?.LayoutIntegrityFindings
				.Order(StringComparer.Ordinal).ToArray() ?? [];
			writer.Add(findings.Length);
			foreach (var finding in findings) writer.Add(finding);
			writer.Add(attempt.BuildResult.OccurrenceCensus.Count);
			// Census rows and their observations are hashed in enumeration order, so reordering
			// them changes the identity.
			foreach (var row in attempt.BuildResult.OccurrenceCensus)
			{
				writer.Add(row.Occurrence.BlockInstanceId);
				writer.Add(row.Occurrence.OccurrenceId);
				writer.Add(row.ForcedCandidateId);
				writer.Add(row.AppliedCandidateId);
				writer.Add((int)row.Disposition);
				writer.Add(row.Observations.Count);
				foreach (var observation in row.Observations)
				{
					writer.Add((int)observation.Phase);
					writer.Add(observation.Domain.StableIdentity);
					writer.Add(observation.ResolvedCandidateId);
					writer.Add(observation.Rejection is { } rejection
						? (int)rejection
						: -1);
				}
			}
		});
}
