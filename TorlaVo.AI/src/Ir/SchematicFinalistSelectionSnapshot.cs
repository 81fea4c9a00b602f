/*
 * Turns a finished finalist selection into a detached, sealed snapshot that can be checked later
 * without the live frontier or selector objects. CreateForProduction validates the selection and
 * runs the private constructor. The constructor copies the authority through the snapshot
 * authority record and each census entry through the snapshot candidate record, translating live
 * enums into snapshot enums. It then derives the winner, the selection key and the production flag
 * from the copies. The stable identity and the seal are computed last, from those copied fields.
 * HasValidSeal, SelectionIsInternallyConsistent and CanAuthorizeProduction later recheck the
 * snapshot against its own fields alone.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Text;
using TorlaVo.AI.Ir.Layout;
using TorlaVo.Core.Design.Artifacts;

namespace TorlaVo.AI.Ir;

/// <summary>The detached authority class a selection snapshot records.</summary>
internal enum SchematicFinalistProductionAuthorityClass
{
    Production,
    Test,
    HistoricalOwnerBound,
}

/// <summary>
/// The authority of a selection, detached from the live objects: every binding of the
/// finalist authority, its occurrence paths in ordinal order, the bindings it missed, and the
/// identity of the authority it was copied from.
/// </summary>
internal sealed record SchematicFinalistSelectionSnapshotAuthority(
    SchematicFinalistProductionAuthorityClass AuthorityClass,
    string? QualifiedInputRootIdentity,
    string? RuntimeIdentity,
    string? ParserIdentity,
    string? SerializerIdentity,
    string? ProtectedReadabilityPolicyIdentity,
    string? ProductionTextWireMetricIdentity,
    string? ProductionTextWirePolicyIdentity,
    string? ProductionEvaluatorIdentity,
    ImmutableArray<SchematicFinalistHardGatePolicy> HardGatePolicies,
    string? OccurrencePathSchemeIdentity,
    string? RootOccurrencePath,
    ImmutableArray<string> OccurrencePaths,
    string? RankingPolicyIdentity,
    string? HumanLikeMetricIdentity,
    string? AggregateDqaMetricIdentity,
    string? PaperAreaMetricIdentity,
    string? OccupiedAreaMetricIdentity,
    string? WireEconomyMetricIdentity,
    ImmutableArray<string> MissingBindings,
    string SourceStableIdentity)
{
    /// <summary>
    /// Production and HistoricalOwnerBound keep their class, and any other authority class is
    /// recorded as Test. A default HardGatePolicies array becomes an empty one. A default
    /// OccurrencePaths array also becomes empty, and the paths are sorted ordinally so the copy
    /// does not depend on source order: ["b", "a"] is stored as ["a", "b"]. MissingBindings and
    /// StableIdentity are copied as they are, and the latter becomes SourceStableIdentity.
    /// </summary>
    internal static SchematicFinalistSelectionSnapshotAuthority From(SchematicFinalistAuthority authority) => new(
        authority.AuthorityClass switch
        {
            SchematicFinalistAuthorityClass.Production => SchematicFinalistProductionAuthorityClass.Production,
            SchematicFinalistAuthorityClass.HistoricalOwnerBound => SchematicFinalistProductionAuthorityClass.HistoricalOwnerBound,
            _ => SchematicFinalistProductionAuthorityClass.Test,
        },
        authority.QualifiedInputRootIdentity,
        authority.RuntimeIdentity,
        authority.ParserIdentity,
        authority.SerializerIdentity,
        authority.ProtectedReadabilityPolicyIdentity,
        authority.ProductionTextWireMetricIdentity,
        authority.ProductionTextWirePolicyIdentity,
        authority.ProductionEvaluatorIdentity,
        authority.HardGatePolicies.IsDefault ? [] : authority.HardGatePolicies,
        authority.OccurrencePathSchemeIdentity,
        authority.RootOccurrencePath,
        [.. (authority.OccurrencePaths.IsDefault ? [] : authority.OccurrencePaths).Order(StringComparer.Ordinal)],
        authority.RankingPolicyIdentity,
        authority.HumanLikeMetricIdentity,
        authority.AggregateDqaMetricIdentity,
        authority.PaperAreaMetricIdentity,
        authority.OccupiedAreaMetricIdentity,
        authority.WireEconomyMetricIdentity,
        authority.MissingBindings,
        authority.StableIdentity);
}

/// <summary>
/// One census row of a selection snapshot: ids, source disposition (as a rank disposition),
/// decision (Selected when the candidate qualified for selection), evidence identity, artifact
/// binding, every hard gate row, the gates with no row, the ranking and the census row identity.
/// </summary>
internal sealed record SchematicFinalistSelectionSnapshotCandidate(
    string CandidateId,
    string RepresentativeCandidateId,
    SchematicQualifiedSnapshotRankDisposition SourceDisposition,
    string SourceCandidateIdentity,
    SchematicQualifiedSelectionSnapshotCandidateDisposition Disposition,
    string? EvidenceIdentity,
    SchematicFinalistSelectionSnapshotArtifact? Artifact,
    ImmutableArray<SchematicQualifiedSnapshotHardGate> HardGates,
    ImmutableArray<SchematicFinalistHardGate> MissingHardGates,
    SchematicFinalistRankingEvidence? Ranking,
    string SourceStableIdentity)
{
    /// <summary>
    /// Retained becomes Eligible, PlannerRejected and HardPlanRejected keep their meaning, and any
    /// other source disposition is recorded as SemanticDuplicate. Qualified becomes Selected,
    /// Rejected stays Rejected, and anything else is Indeterminate. Each hard gate row is rebuilt
    /// with Pass mapped to Exact, Reject to Rejected and any other status to Indeterminate. When
    /// the entry has no evidence, it gets no gate rows, no evidence identity, artifact or ranking,
    /// and every value of SchematicFinalistHardGate is listed as missing.
    /// </summary>
    internal static SchematicFinalistSelectionSnapshotCandidate From(SchematicFinalistCandidateCensusEntry entry) => new(
        entry.CandidateId,
        entry.RepresentativeCandidateId,
        entry.SourceDisposition switch
        {
            SchematicFinalistSourceCandidateDisposition.Retained => SchematicQualifiedSnapshotRankDisposition.Eligible,
            SchematicFinalistSourceCandidateDisposition.PlannerRejected => SchematicQualifiedSnapshotRankDisposition.PlannerRejected,
            SchematicFinalistSourceCandidateDisposition.HardPlanRejected => SchematicQualifiedSnapshotRankDisposition.HardPlanRejected,
            _ => SchematicQualifiedSnapshotRankDisposition.SemanticDuplicate,
        },
        entry.SourceCandidateIdentity,
        entry.Disposition switch
        {
            SchematicFinalistCandidateDisposition.Qualified => SchematicQualifiedSelectionSnapshotCandidateDisposition.Selected,
            SchematicFinalistCandidateDisposition.Rejected => SchematicQualifiedSelectionSnapshotCandidateDisposition.Rejected,
            _ => SchematicQualifiedSelectionSnapshotCandidateDisposition.Indeterminate,
        },
        entry.Evidence?.StableIdentity,
        entry.Evidence?.Artifact,
        entry.Evidence is null
            ? []
            : [.. entry.Evidence.HardGates.Select(row => new SchematicQualifiedSnapshotHardGate(
                row.Gate,
                row.Status switch
                {
                    SchematicFinalistHardGateStatus.Pass => SchematicQualifiedSnapshotHardGateStatus.Exact,
                    SchematicFinalistHardGateStatus.Reject => SchematicQualifiedSnapshotHardGateStatus.Rejected,
                    _ => SchematicQualifiedSnapshotHardGateStatus.Indeterminate,
                },
                row.CheckerIdentity,
                row.SubjectIdentity,
                row.EvidenceIdentity,
                row.Diagnostic,
                row.StableIdentity))],
        entry.Evidence is null ? [.. Enum.GetValues<SchematicFinalistHardGate>()] : entry.Evidence.MissingHardGates,
        entry.Evidence?.Ranking,
        entry.StableIdentity);
}

/// <summary>
/// A detached, sealed copy of one selection: whether it authorizes production, the frontier's
/// counts, authority and census, its issues, the winner and its selection key. The seal is a
/// hash of every field, and the winner can be recomputed from the census rows alone.
/// </summary>
internal sealed class SchematicFinalistSelectionSnapshot
{
    /// <summary>
    /// The fields are filled in dependency order. Authority must be copied before
    /// ProductionAuthorized reads its class and missing bindings. ProductionAuthorized must exist
    /// before Disposition is chosen. Every hashed field must be set before ComputeIdentity runs,
    /// and StableIdentity must exist before ComputeSeal hashes it.
    /// </summary>
    private SchematicFinalistSelectionSnapshot(SchematicFinalistSelectionResult selection)
    {
        var frontier = selection.Frontier;
        Authority = SchematicFinalistSelectionSnapshotAuthority.From(frontier.Authority);
        SourceWasCurrentAtCapture = frontier.IsSourceCurrent;
        SelectorPolicyIdentity = SchematicFinalistSelector.PolicyIdentity;
        SourceRequestIdentity = frontier.Source.SourceRequestIdentity;
        // Both counts are kept as invariant-culture decimal strings, so the hashed text does not
        // depend on the current culture. CanAuthorizeProduction can then test the omitted count
        // against the literal "0".
        TotalCandidateCountDecimal = frontier.Source.TotalCandidateCount.ToString(CultureInfo.InvariantCulture);
        OmittedCandidateCountDecimal = frontier.Source.OmittedCandidateCount.ToString(CultureInfo.InvariantCulture);
        FirstOmittedCandidateId = frontier.Source.FirstOmittedCandidateId;
        SuppliedEvidenceIdentities = frontier.SuppliedEvidenceIdentities;
        Candidates = [.. frontier.Candidates.Select(SchematicFinalistSelectionSnapshotCandidate.From)];
        Issues = frontier.Issues;
        // A winner is recorded only when the disposition is Selected. Any other disposition leaves
        // the winner ids and the selection key null, even if the result carries a candidate.
        // CreateForProduction has already rejected a mismatch between the disposition and the
        // candidate.
        var selected = selection.Disposition == SchematicFinalistSelectionDisposition.Selected ? selection.SelectedCandidate : null;
        SelectedCandidateId = selected?.CandidateId;
        SelectedRepresentativeCandidateId = selected?.RepresentativeCandidateId;
        // The key copies the winner's five ranking measures and ends with its candidate id. It is
        // null when there is no winner or when the winner's evidence has no ranking.
        SelectionKey = selected?.Evidence?.Ranking is { } ranking
            ? new SchematicQualifiedSnapshotSelectionKey(
                ranking.HumanLikePenalty,
                ranking.AggregateDqaMilli,
                ranking.PaperAreaSquareIu,
                ranking.OccupiedAreaSquareIu,
                ranking.WireLengthIu,
                selected.CandidateId)
            : null;
        // Production authority needs every condition to hold at capture: a winner, a Production
        // authority class, no missing bindings, no issues, a source that was current, and no
        // reason in the frontier that forces an indeterminate outcome. Any single failure leaves
        // the flag false.
        ProductionAuthorized =
            selected is not null &&
            Authority.AuthorityClass == SchematicFinalistProductionAuthorityClass.Production &&
            Authority.MissingBindings.IsEmpty &&
            Issues.IsEmpty &&
            SourceWasCurrentAtCapture &&
            !SchematicFinalistSelector.MustBeIndeterminate(frontier);
        // An authorized capture is always ProductionAuthorized. Otherwise, a Selected result that
        // failed a production condition becomes NotProductionAuthorized, NoQualifiedCandidate is
        // kept, and every other disposition is Indeterminate.
        Disposition = ProductionAuthorized
            ? SchematicQualifiedSelectionSnapshotDisposition.ProductionAuthorized
            : selection.Disposition switch
            {
                SchematicFinalistSelectionDisposition.Selected => SchematicQualifiedSelectionSnapshotDisposition.NotProductionAuthorized,
                SchematicFinalistSelectionDisposition.NoQualifiedCandidate => SchematicQualifiedSelectionSnapshotDisposition.NoQualifiedCandidate,
                _ => SchematicQualifiedSelectionSnapshotDisposition.Indeterminate,
            };
        SourceFrontierStableIdentity = frontier.Source.StableIdentity;
        SourceResultStableIdentity = selection.StableIdentity;
        // The identity covers every other field, and the seal covers the identity together with
        // the result identity. Reordering these two lines, or setting a field after them, would
        // make HasValidSeal report false.
        StableIdentity = ComputeIdentity();
        SnapshotHash = ComputeSeal();
    }

    internal bool ProductionAuthorized { get; }
    internal bool SourceWasCurrentAtCapture { get; }
    internal string SelectorPolicyIdentity { get; }
    internal string SourceRequestIdentity { get; }
    internal SchematicFinalistSelectionSnapshotAuthority Authority { get; }
    internal string TotalCandidateCountDecimal { get; }
    internal string OmittedCandidateCountDecimal { get; }
    internal string? FirstOmittedCandidateId { get; }
    internal ImmutableArray<string> SuppliedEvidenceIdentities { get; }
    internal ImmutableArray<SchematicFinalistSelectionSnapshotCandidate> Candidates { get; }
    internal ImmutableArray<SchematicFinalistIssue> Issues { get; }
    internal SchematicQualifiedSelectionSnapshotDisposition Disposition { get; }
    internal string? SelectedCandidateId { get; }
    internal string? SelectedRepresentativeCandidateId { get; }
    internal SchematicQualifiedSnapshotSelectionKey? SelectionKey { get; }
    internal string SourceFrontierStableIdentity { get; }
    internal string SourceResultStableIdentity { get; }
    internal string StableIdentity { get; }
    internal ArtifactHash SnapshotHash { get; }

    /// <summary>True while the snapshot's fields still reproduce its seal.</summary>
    internal bool HasValidSeal =>
        StableIdentity.Equals(ComputeIdentity(), StringComparison.Ordinal) && SnapshotHash == ComputeSeal();

    /// <summary>
    /// The winner recomputed from the census rows (selectable, eligible, ranked; lowest penalty,
    /// highest DQA, smallest paper, occupied area and wire, then ordinal id) is the recorded one,
    /// with the recorded selection key.
    /// </summary>
    internal bool SelectionIsInternallyConsistent
    {
        get
        {
            // A candidate can win only if it is Selected, Eligible and ranked. Ties are broken by
            // each later key in turn. For example, with A at penalty 2 and DQA 800 and B at
            // penalty 2 and DQA 900, B wins on the higher DQA. If every measure is equal, the
            // ordinally smaller id wins.
            var winner = Candidates
                .Where(candidate => candidate.Disposition == SchematicQualifiedSelectionSnapshotCandidateDisposition.Selected &&
                                    candidate.SourceDisposition == SchematicQualifiedSnapshotRankDisposition.Eligible &&
                                    candidate.Ranking is not null)
                .OrderBy(candidate => candidate.Ranking!.HumanLikePenalty)
                .ThenByDescending(candidate => candidate.Ranking!.AggregateDqaMilli)
                .ThenBy(candidate => candidate.Ranking!.PaperAreaSquareIu)
                .ThenBy(candidate => candidate.Ranking!.OccupiedAreaSquareIu)
                .ThenBy(candidate => candidate.Ranking!.WireLengthIu)
                .ThenBy(candidate => candidate.CandidateId, StringComparer.Ordinal)
                .FirstOrDefault();
            // When no candidate qualifies, the snapshot is consistent only if it records neither a
            // winner id nor a key.
            if (winner is null)
                return SelectedCandidateId is null && SelectionKey is null;
            // The recomputed winner must match the recorded candidate id, the recorded
            // representative id and the full recorded key, including the id that ends the key.
            return string.Equals(winner.CandidateId, SelectedCandidateId, StringComparison.Ordinal) &&
                   string.Equals(winner.RepresentativeCandidateId, SelectedRepresentativeCandidateId, StringComparison.Ordinal) &&
                   SelectionKey == new SchematicQualifiedSnapshotSelectionKey(
                       winner.Ranking!.HumanLikePenalty,
                       winner.Ranking.AggregateDqaMilli,
                       winner.Ranking.PaperAreaSquareIu,
                       winner.Ranking.OccupiedAreaSquareIu,
                       winner.Ranking.WireLengthIu,
                       winner.CandidateId);
        }
    }

    /// <summary>
    /// The stored flag is not trusted on its own. The disposition, currency, issues, bindings and a
    /// zero omitted count are checked again. The seal must still match the fields, and the winner
    /// must still be reproducible. Because the omitted count must equal "0", a snapshot whose
    /// census skipped even one candidate cannot authorize production.
    /// </summary>
    internal bool CanAuthorizeProduction =>
        ProductionAuthorized &&
        Disposition == SchematicQualifiedSelectionSnapshotDisposition.ProductionAuthorized &&
        SourceWasCurrentAtCapture &&
        Issues.IsEmpty &&
        Authority.MissingBindings.IsEmpty &&
        OmittedCandidateCountDecimal == "0" &&
        HasValidSeal &&
        SelectionIsInternallyConsistent;

    /// <summary>Throws ArgumentException unless the selection was made over a Production source and authority.</summary>
    internal static SchematicFinalistSelectionSnapshot CreateForProduction(SchematicFinalistSelectionResult selection)
    {
        // The selection's frontier must be Production twice over: in its source's class and in its
        // authority's class. A Test or HistoricalOwnerBound selection is refused here rather than
        // captured.
        ArgumentNullException.ThrowIfNull(selection);
        if (selection.Frontier.Source.AuthorityClass != SchematicFinalistAuthorityClass.Production ||
            selection.Frontier.Authority.AuthorityClass != SchematicFinalistAuthorityClass.Production)
            throw new ArgumentException("Only a Production selection can be captured for production.", nameof(selection));
        // The disposition and the candidate must agree. A Selected result without a candidate is
        // refused, and so is a candidate with any other disposition.
        if ((selection.Disposition == SchematicFinalistSelectionDisposition.Selected) != (selection.SelectedCandidate is not null))
            throw new ArgumentException("A selection names a winner exactly when it is Selected.", nameof(selection));
        return new SchematicFinalistSelectionSnapshot(selection);
    }

    /// <summary>
    /// Each array is written after its length, so the boundaries between list items stay
    /// unambiguous inside the hash. Enums are written as their integer values, so renumbering an
    /// enum member changes the identity. Candidates, gate rows and issues are represented by their
    /// stable identities rather than by all their fields.
    /// </summary>
    private string ComputeIdentity() => StableIdentityHash.Create("schematic-finalist-selection-snapshot-sha256/v1:", writer =>
    {
        writer.Add(ProductionAuthorized);
        writer.Add(SourceWasCurrentAtCapture);
        writer.Add(SelectorPolicyIdentity);
        writer.Add(SourceRequestIdentity);
        writer.Add(Authority.SourceStableIdentity);
        // The missing bindings are written one by one, in their stored order. The same bindings
        // listed in a different order therefore give a different identity.
        writer.Add(Authority.MissingBindings.Length);
        foreach (var missing in Authority.MissingBindings) writer.Add(missing);
        writer.Add(TotalCandidateCountDecimal);
        writer.Add(OmittedCandidateCountDecimal);
        writer.Add(FirstOmittedCandidateId);
        writer.Add(SuppliedEvidenceIdentities.Length);
        foreach (var identity in SuppliedEvidenceIdentities) writer.Add(identity);
        writer.Add(Candidates.Length);
        foreach (var candidate in Candidates)
        {
            writer.Add(candidate.SourceStableIdentity);
            // The candidate's two dispositions are hashed as snapshot-enum integers, that is,
            // after the translation done in the candidate record's From.
            writer.Add((int)candidate.SourceDisposition);
            writer.Add((int)candidate.Disposition);
            writer.Add(candidate.EvidenceIdentity);
            writer.Add(candidate.Artifact?.SourceStableIdentity);
            writer.Add(candidate.HardGates.Length);
            foreach (var gate in candidate.HardGates)
            {
                writer.Add(gate.StableIdentity);
                writer.Add((int)gate.Status);
            }
            writer.Add(candidate.MissingHardGates.Length);
            // Missing gates have no row identity to hash, so each is written as its enum integer.
            foreach (var gate in candidate.MissingHardGates) writer.Add((int)gate);
            writer.Add(candidate.Ranking?.StableIdentity);
        }
        writer.Add(Issues.Length);
        foreach (var issue in Issues) writer.Add(issue.StableIdentity);
        writer.Add((int)Disposition);
        writer.Add(SelectedCandidateId);
        writer.Add(SelectedRepresentativeCandidateId);
        // When there is no selection key, -1 is written for each numeric field and a null is
        // written for the key's candidate id.
        writer.Add(SelectionKey?.HumanLikePenalty ?? -1);
        writer.Add(SelectionKey?.AggregateDqaMilli ?? -1);
        writer.Add(SelectionKey?.PaperAreaSquareIu ?? -1);
        writer.Add(SelectionKey?.OccupiedAreaSquareIu ?? -1);
        writer.Add(SelectionKey?.WireLengthIu ?? -1);
        writer.Add(SelectionKey?.CandidateId);
        writer.Add(SourceFrontierStableIdentity);
        writer.Add(SourceResultStableIdentity);
    });

    /// <summary>
    /// The seal hashes the UTF-8 bytes of the stable identity, a newline and the source result
    /// identity. A changed field changes the identity and therefore the seal.
    /// </summary>
    private ArtifactHash ComputeSeal() =>
        ArtifactHash.Compute(Encoding.UTF8.GetBytes(StableIdentity + "\n" + SourceResultStableIdentity));
}
