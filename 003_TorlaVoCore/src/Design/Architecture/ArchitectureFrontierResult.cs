/*
 * Immutable records returned by ArchitectureFrontierEvaluator: one evaluation per proposal, and an
 * overall outcome that wraps them. Their constructors are internal and copy the incoming lists
 * into read-only collections. Because of the copy, later changes to the evaluator's lists do not
 * show through.
 */
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Core.Design.Architecture;

/// <summary>
/// Disposition-only construction result for one exact requirement and universe.
/// It does not publish a selected architecture or a successful pipeline status.
/// </summary>
public sealed record ArchitectureAlternativeEvaluation
{
    internal ArchitectureAlternativeEvaluation(
        ArchitectureProposal proposal,
        ArchitectureAlternativeDisposition disposition,
        IReadOnlyList<ArchitectureFrontierIssue> issues)
    {
        Proposal = proposal;
        Disposition = disposition;
        // ToArray takes a snapshot before wrapping it, so the issue list cannot change after
        // construction.
        Issues = new System.Collections.ObjectModel.ReadOnlyCollection<ArchitectureFrontierIssue>(
            issues.ToArray());
    }

    public ArchitectureProposal Proposal { get; }

    public ArchitectureAlternativeDisposition Disposition { get; }

    /// <summary>
    /// The order of issues reflects the order in which the evaluator checks them, and canonical
    /// form keeps that order.
    /// </summary>
    [CanonicalCollection(CanonicalCollectionSemantics.Ordered)]
    public IReadOnlyList<ArchitectureFrontierIssue> Issues { get; }
}

public sealed record ArchitectureFrontierResult
{
    internal ArchitectureFrontierResult(
        ArchitectureFrontierOutcome outcome,
        IReadOnlyList<ArchitectureAlternativeEvaluation> alternatives)
    {
        Outcome = outcome;
        Alternatives = new System.Collections.ObjectModel.ReadOnlyCollection<ArchitectureAlternativeEvaluation>(
            alternatives.ToArray());
    }

    public ArchitectureFrontierOutcome Outcome { get; }

    /// <summary>
    /// Alternatives keep the order of the proposals passed to Evaluate.
    /// </summary>
    [CanonicalCollection(CanonicalCollectionSemantics.Ordered)]
    public IReadOnlyList<ArchitectureAlternativeEvaluation> Alternatives { get; }
}
