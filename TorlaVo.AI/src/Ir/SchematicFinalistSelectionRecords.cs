/*
 * Evidence records for choosing one schematic finalist, each with a SHA-256 stable identity built
 * by StableIdentityHash.Create from a versioned prefix and its fields written in a fixed order.
 * Identities nest: a frontier's identity covers its source, its authority, each census row and
 * each issue, and a census row covers its candidate evidence, which covers gate results, artifact
 * and ranking. SchematicFinalistFrontierEvidence.Create binds supplied candidate evidence to the
 * source frontier's candidates against one authority. Its private Decide gives each retained
 * candidate a disposition, and both record every problem as a SchematicFinalistIssue that blocks a
 * decision.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Text;
using TorlaVo.AI.Ir.Layout;
using TorlaVo.Core.Design.Artifacts;

namespace TorlaVo.AI.Ir;

/// <summary>One issue of a finalist frontier: its code, the candidate it concerns (or null) and the diagnostic.</summary>
internal sealed record SchematicFinalistIssue(SchematicFinalistIssueCode Code, string? CandidateId, string Diagnostic)
{
    /// <summary>
    /// Enum fields are hashed as their integer values, so renumbering SchematicFinalistIssueCode
    /// changes every issue identity; the frontier constructor uses this identity to drop duplicate
    /// issues.
    /// </summary>
    internal string StableIdentity => StableIdentityHash.Create("schematic-finalist-issue-sha256/v1:", writer =>
    {
        writer.Add((int)Code);
        writer.Add(CandidateId);
        writer.Add(Diagnostic);
    });
}

/// <summary>A hard gate and the identity of the checker that decides it.</summary>
internal sealed record SchematicFinalistHardGatePolicy(SchematicFinalistHardGate Gate, string CheckerIdentity);

/// <summary>
/// One hard gate's verdict for one candidate: the gate, its status, the checker, the subject it
/// examined, the evidence it recorded (null when none) and the diagnostic (null on a pass).
/// </summary>
internal sealed record SchematicFinalistHardGateResult(
    SchematicFinalistHardGate Gate,
    SchematicFinalistHardGateStatus Status,
    string CheckerIdentity,
    string SubjectIdentity,
    string? EvidenceIdentity,
    string? Diagnostic)
{
    /// <summary>
    /// Gate and status go in as integers, then the four strings in declaration order; a pass with a
    /// null diagnostic and a reject with one produce different identities.
    /// </summary>
    internal string StableIdentity => StableIdentityHash.Create("schematic-finalist-hard-gate-sha256/v1:", writer =>
    {
        writer.Add((int)Gate);
        writer.Add((int)Status);
        writer.Add(CheckerIdentity);
        writer.Add(SubjectIdentity);
        writer.Add(EvidenceIdentity);
        writer.Add(Diagnostic);
    });
}

/// <summary>
/// The authority every finalist of one frontier must be evaluated under: the input root, the
/// runtime, parser and serializer, the readability and evaluator policies, the hard-gate
/// checkers, the occurrence scheme and paths, and the ranking metrics. A binding left blank is
/// listed in MissingBindings and makes the authority incomplete.
/// </summary>
internal sealed record SchematicFinalistAuthority(
    SchematicFinalistAuthorityClass AuthorityClass,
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
    string? WireEconomyMetricIdentity)
{
    /// <summary>
    /// Each record type hashes under its own prefix, so two record kinds with equal field values
    /// still get different identities.
    /// </summary>
    private const string IdentityPrefix = "schematic-finalist-authority-sha256/v1:";

    /// <summary>
    /// The candidate id of an attempt index: zero-padded so ordinal order is index order.
    /// </summary>
    internal static string CandidateId(uint index) =>
        "candidate-" + index.ToString("D10", CultureInfo.InvariantCulture);

    /// <summary>
    /// Rebuilt on every read; names appear in the order checked, so an authority lacking only a
    /// runtime and occurrence paths yields [RuntimeIdentity, OccurrencePaths].
    /// </summary>
    internal ImmutableArray<string> MissingBindings
    {
        get
        {
            var missing = new List<string>();
            // Null, empty and whitespace-only values all count as missing.
            void Need(string? value, string name)
            {
                if (string.IsNullOrWhiteSpace(value)) missing.Add(name);
            }

            Need(QualifiedInputRootIdentity, nameof(QualifiedInputRootIdentity));
            Need(RuntimeIdentity, nameof(RuntimeIdentity));
            Need(ParserIdentity, nameof(ParserIdentity));
            Need(SerializerIdentity, nameof(SerializerIdentity));
            Need(ProtectedReadabilityPolicyIdentity, nameof(ProtectedReadabilityPolicyIdentity));
            Need(ProductionTextWireMetricIdentity, nameof(ProductionTextWireMetricIdentity));
            Need(ProductionTextWirePolicyIdentity, nameof(ProductionTextWirePolicyIdentity));
            Need(ProductionEvaluatorIdentity, nameof(ProductionEvaluatorIdentity));
            // Complete only when the distinct gates named equal the number of
            // SchematicFinalistHardGate values; with three gates, policies for only two of them,
            // or none, add HardGatePolicies to the list.
            if (HardGatePolicies.IsDefaultOrEmpty ||
                HardGatePolicies.Select(policy => policy.Gate).Distinct().Count() != Enum.GetValues<SchematicFinalistHardGate>().Length)
                missing.Add(nameof(HardGatePolicies));
            Need(OccurrencePathSchemeIdentity, nameof(OccurrencePathSchemeIdentity));
            Need(RootOccurrencePath, nameof(RootOccurrencePath));
            // A default or empty path list is missing even when RootOccurrencePath is set; that
            // root is checked on its own.
            if (OccurrencePaths.IsDefaultOrEmpty) missing.Add(nameof(OccurrencePaths));
            Need(RankingPolicyIdentity, nameof(RankingPolicyIdentity));
            Need(HumanLikeMetricIdentity, nameof(HumanLikeMetricIdentity));
            Need(AggregateDqaMetricIdentity, nameof(AggregateDqaMetricIdentity));
            Need(PaperAreaMetricIdentity, nameof(PaperAreaMetricIdentity));
            Need(OccupiedAreaMetricIdentity, nameof(OccupiedAreaMetricIdentity));
            Need(WireEconomyMetricIdentity, nameof(WireEconomyMetricIdentity));
            return [.. missing];
        }
    }

    /// <summary>
    /// Recomputes MissingBindings each time; AuthorityClass is not a binding, so a complete
    /// authority can still be non-Production.
    /// </summary>
    internal bool IsComplete => MissingBindings.IsEmpty;

    /// <summary>
    /// Unlike MissingBindings, the identity also covers AuthorityClass and hashes blank values as
    /// they are.
    /// </summary>
    internal string StableIdentity => StableIdentityHash.Create(IdentityPrefix, writer =>
    {
        writer.Add((int)AuthorityClass);
        writer.Add(QualifiedInputRootIdentity);
        writer.Add(RuntimeIdentity);
        writer.Add(ParserIdentity);
        writer.Add(SerializerIdentity);
        writer.Add(ProtectedReadabilityPolicyIdentity);
        writer.Add(ProductionTextWireMetricIdentity);
        writer.Add(ProductionTextWirePolicyIdentity);
        writer.Add(ProductionEvaluatorIdentity);
        // A default ImmutableArray has no backing array and reading its Length would throw, so it
        // is hashed as an empty list.
        var policies = HardGatePolicies.IsDefault ? [] : HardGatePolicies;
        // The count goes in before the entries so list boundaries stay fixed; without it, moving a
        // trailing policy string into the next field could give the same stream.
        writer.Add(policies.Length);
        foreach (var policy in policies)
        {
            writer.Add((int)policy.Gate);
            writer.Add(policy.CheckerIdentity);
        }
        writer.Add(OccurrencePathSchemeIdentity);
        writer.Add(RootOccurrencePath);
        var paths = OccurrencePaths.IsDefault ? [] : OccurrencePaths;
        writer.Add(paths.Length);
        // Paths are hashed in their given order, so the same paths reordered give another
        // authority identity.
        foreach (var path in paths) writer.Add(path);
        writer.Add(RankingPolicyIdentity);
        writer.Add(HumanLikeMetricIdentity);
        writer.Add(AggregateDqaMetricIdentity);
        writer.Add(PaperAreaMetricIdentity);
        writer.Add(OccupiedAreaMetricIdentity);
        writer.Add(WireEconomyMetricIdentity);
    });
}

/// <summary>
/// What one candidate's exact artifact was bound to when it was evaluated: the input root,
/// request, plan signature, context, assets and runtime identities, the policies it was judged
/// by, the root bytes' hashes (exact, read back and canonical), the screen inventory, the
/// occurrence aliases, and whether every input was still current.
/// </summary>
internal sealed record SchematicFinalistSelectionSnapshotArtifact(
    string? QualifiedInputRootIdentity,
    string? AttemptRequestIdentity,
    string? PlanSemanticSignature,
    string? PostprocessContextIdentity,
    string? AssetSnapshotIdentity,
    string? RuntimeIdentity,
    SchematicFinalistRuntimeDeterminism RuntimeDeterminism,
    string? ParserIdentity,
    string? SerializerIdentity,
    string? ProtectedReadabilityPolicyIdentity,
    string? ProductionTextWireMetricIdentity,
    string? ProductionTextWirePolicyIdentity,
    string? ProductionEvaluatorIdentity,
    string? RootExactBytesSha256,
    string? RootReadBackExactBytesSha256,
    string? RootCanonicalReadBackSha256,
    bool HasScreenInventory,
    string? RootScreenIdentity,
    ImmutableArray<SchematicFinalistSnapshotScreen> Screens,
    bool HasOccurrenceMaterialization,
    ImmutableArray<SchematicFinalistOccurrenceAlias> OccurrenceAliases,
    bool InputsWereCurrent)
{
    /// <summary>
    /// Each screen goes in as its own stable identity, while each alias is written inline as path
    /// then screen identity.
    /// </summary>
    internal string SourceStableIdentity => StableIdentityHash.Create("schematic-finalist-artifact-sha256/v1:", writer =>
    {
        writer.Add(QualifiedInputRootIdentity);
        writer.Add(AttemptRequestIdentity);
        writer.Add(PlanSemanticSignature);
        writer.Add(PostprocessContextIdentity);
        writer.Add(AssetSnapshotIdentity);
        writer.Add(RuntimeIdentity);
        writer.Add((int)RuntimeDeterminism);
        writer.Add(ParserIdentity);
        writer.Add(SerializerIdentity);
        writer.Add(ProtectedReadabilityPolicyIdentity);
        writer.Add(ProductionTextWireMetricIdentity);
        writer.Add(ProductionTextWirePolicyIdentity);
        writer.Add(ProductionEvaluatorIdentity);
        writer.Add(RootExactBytesSha256);
        writer.Add(RootReadBackExactBytesSha256);
        writer.Add(RootCanonicalReadBackSha256);
        writer.Add(HasScreenInventory);
        writer.Add(RootScreenIdentity);
        // A default screen or alias array hashes like an empty one; the Has flags are hashed
        // separately, so an inventory that is present but empty differs from an absent one.
        var screens = Screens.IsDefault ? [] : Screens;
        writer.Add(screens.Length);
        foreach (var screen in screens) writer.Add(screen.StableIdentity);
        writer.Add(HasOccurrenceMaterialization);
        var aliases = OccurrenceAliases.IsDefault ? [] : OccurrenceAliases;
        writer.Add(aliases.Length);
        foreach (var alias in aliases)
        {
            writer.Add(alias.OccurrencePath);
            writer.Add(alias.MaterializedScreenIdentity);
        }
        writer.Add(InputsWereCurrent);
    });
}

/// <summary>One physical screen of an evaluated artifact: its identity and exact bytes' SHA-256.</summary>
internal sealed record SchematicFinalistSnapshotScreen(string ScreenIdentity, string ExactBytesSha256)
{
    /// <summary>
    /// The screen's identity pairs its screen id with the SHA-256 of its exact bytes, in that
    /// order.
    /// </summary>
    internal string StableIdentity => StableIdentityHash.Create("schematic-finalist-screen-sha256/v1:", writer =>
    {
        writer.Add(ScreenIdentity);
        writer.Add(ExactBytesSha256);
    });
}

/// <summary>
/// One candidate's evaluation evidence: the candidate, the source identity it was evaluated from,
/// the authority it was judged under, every hard gate's verdict, its artifact binding and its
/// ranking (null when the ranking could not be measured).
/// </summary>
internal sealed record SchematicFinalistCandidateEvidence(
    string CandidateId,
    string SourceCandidateIdentity,
    string AuthorityIdentity,
    ImmutableArray<SchematicFinalistHardGateResult> HardGates,
    SchematicFinalistSelectionSnapshotArtifact Artifact,
    SchematicFinalistRankingEvidence? Ranking)
{
    /// <summary>The gates with no verdict in this evidence.</summary>
    internal ImmutableArray<SchematicFinalistHardGate> MissingHardGates =>
        [.. Enum.GetValues<SchematicFinalistHardGate>().Where(gate => HardGates.All(row => row.Gate != gate))];

    /// <summary>
    /// Gate results are hashed in the given order, not sorted, so the same verdicts listed
    /// differently give another evidence identity; a missing ranking is hashed as null.
    /// </summary>
    internal string StableIdentity => StableIdentityHash.Create("schematic-finalist-candidate-evidence-sha256/v1:", writer =>
    {
        writer.Add(CandidateId);
        writer.Add(SourceCandidateIdentity);
        writer.Add(AuthorityIdentity);
        writer.Add(HardGates.Length);
        foreach (var row in HardGates) writer.Add(row.StableIdentity);
        writer.Add(Artifact.SourceStableIdentity);
        writer.Add(Ranking?.StableIdentity);
    });
}

/// <summary>
/// One source candidate's row in the frontier census: its ids, its source disposition, the
/// disposition its evidence gave it and that evidence (null when none was supplied).
/// </summary>
internal sealed record SchematicFinalistCandidateCensusEntry(
    string CandidateId,
    string RepresentativeCandidateId,
    SchematicFinalistSourceCandidateDisposition SourceDisposition,
    string SourceCandidateIdentity,
    SchematicFinalistCandidateDisposition Disposition,
    SchematicFinalistCandidateEvidence? Evidence)
{
    /// <summary>
    /// A row without evidence still hashes its ids, both dispositions as integers, and a null
    /// evidence identity.
    /// </summary>
    internal string StableIdentity => StableIdentityHash.Create("schematic-finalist-census-entry-sha256/v1:", writer =>
    {
        writer.Add(CandidateId);
        writer.Add(RepresentativeCandidateId);
        writer.Add((int)SourceDisposition);
        writer.Add(SourceCandidateIdentity);
        writer.Add((int)Disposition);
        writer.Add(Evidence?.StableIdentity);
    });
}

/// <summary>
/// The evidence of one whole frontier: its source, the common authority, one census row per
/// source candidate and the issues that keep a decision from being made.
/// </summary>
internal sealed class SchematicFinalistFrontierEvidence
{
    /// <summary>
    /// Private: instances come only from Create and WithSourceChangedIssue, both of which pass
    /// through this normalisation.
    /// </summary>
    private SchematicFinalistFrontierEvidence(
        SchematicFinalistSourceFrontier source,
        SchematicFinalistAuthority authority,
        ImmutableArray<string> suppliedEvidenceIdentities,
        ImmutableArray<SchematicFinalistCandidateCensusEntry> candidates,
        ImmutableArray<SchematicFinalistIssue> issues)
    {
        Source = source;
        Authority = authority;
        SuppliedEvidenceIdentities = suppliedEvidenceIdentities;
        Candidates = candidates;
        // Issues are deduplicated by stable identity, first kept, then sorted by code's numeric
        // order, candidate id and diagnostic; StringComparer.Ordinal puts null candidate ids
        // before any id. The order issues were raised in therefore never changes the result.
        Issues = [.. issues.DistinctBy(issue => issue.StableIdentity)
            .OrderBy(issue => issue.Code)
            .ThenBy(issue => issue.CandidateId, StringComparer.Ordinal)
            .ThenBy(issue => issue.Diagnostic, StringComparer.Ordinal)];
        // Computed once here from the normalised issue list; Create has already sorted the
        // supplied evidence identities.
        StableIdentity = StableIdentityHash.Create("schematic-finalist-frontier-evidence-sha256/v1:", writer =>
        {
            writer.Add(Source.StableIdentity);
            writer.Add(Authority.StableIdentity);
            writer.Add(SuppliedEvidenceIdentities.Length);
            foreach (var identity in SuppliedEvidenceIdentities) writer.Add(identity);
            writer.Add(Candidates.Length);
            foreach (var candidate in Candidates) writer.Add(candidate.StableIdentity);
            writer.Add(Issues.Length);
            foreach (var issue in Issues) writer.Add(issue.StableIdentity);
        });
    }

    internal SchematicFinalistSourceFrontier Source { get; }

    internal SchematicFinalistAuthority Authority { get; }

    internal ImmutableArray<string> SuppliedEvidenceIdentities { get; }

    internal ImmutableArray<SchematicFinalistCandidateCensusEntry> Candidates { get; }

    internal ImmutableArray<SchematicFinalistIssue> Issues { get; }

    /// <summary>
    /// Read straight from the source frontier; Create turns a truncated source into a
    /// FrontierTruncated issue.
    /// </summary>
    internal bool IsTruncated => Source.IsTruncated;

    internal bool IsSourceCurrent => Source.IsSourceCurrent;

    internal string StableIdentity { get; }

    /// <summary>The same evidence with a source-changed issue added.</summary>
    internal SchematicFinalistFrontierEvidence WithSourceChangedIssue() => new(
        Source,
        Authority,
        SuppliedEvidenceIdentities,
        Candidates,
        Issues.Add(new SchematicFinalistIssue(
            SchematicFinalistIssueCode.SourceChanged,
            null,
            "The finalist source changed after its evidence was captured.")));

    /// <summary>
    /// Binds each supplied evidence row to its source candidate and decides each candidate:
    /// Qualified only with every hard gate passed and a ranking measured under the authority's
    /// metrics; Rejected with a rejecting gate; Indeterminate otherwise. Retained candidates with
    /// no evidence, evidence for unknown or non-retained candidates, duplicates and evidence
    /// judged under another authority are all recorded as issues.
    /// </summary>
    internal static SchematicFinalistFrontierEvidence Create(
        SchematicFinalistSourceFrontier source,
        SchematicFinalistAuthority authority,
        IReadOnlyList<SchematicFinalistCandidateEvidence> evidence)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(authority);
        ArgumentNullException.ThrowIfNull(evidence);
        // Starts from a copy of the source's intrinsic issues, so the source's own problems carry
        // into this evidence.
        var issues = new List<SchematicFinalistIssue>(source.IntrinsicIssues);
        // The issue names the first omitted candidate, when the source records one, as its
        // candidate id.
        if (source.IsTruncated)
            issues.Add(new SchematicFinalistIssue(SchematicFinalistIssueCode.FrontierTruncated, source.FirstOmittedCandidateId,
                "The source frontier omitted candidates, so no winner can be proven."));
        // Both the authority and the source must be Production; either one otherwise raises the
        // same single issue.
        if (authority.AuthorityClass != SchematicFinalistAuthorityClass.Production || source.AuthorityClass != SchematicFinalistAuthorityClass.Production)
            issues.Add(new SchematicFinalistIssue(SchematicFinalistIssueCode.SourceAuthorityNotProduction, null,
                "Only a Production source and authority can decide a finalist."));
        // The diagnostic lists the missing names, e.g. "The finalist authority is missing:
        // RuntimeIdentity, OccurrencePaths".
        if (!authority.IsComplete)
            issues.Add(new SchematicFinalistIssue(SchematicFinalistIssueCode.AuthorityBindingMissing, null,
                "The finalist authority is missing: " + string.Join(", ", authority.MissingBindings)));
        // Ordinal comparison; two null roots compare equal here, but a null root is already
        // reported as a missing binding.
        if (!string.Equals(authority.QualifiedInputRootIdentity, source.QualifiedInputRootIdentity, StringComparison.Ordinal))
            issues.Add(new SchematicFinalistIssue(SchematicFinalistIssueCode.SourceEvidenceMismatch, null,
                "The authority names another qualified input root than the source frontier."));

        // Holds only rows that passed every binding check; the first accepted row for a candidate
        // id is the one Decide sees.
        var byCandidate = new Dictionary<string, SchematicFinalistCandidateEvidence>(StringComparer.Ordinal);
        // Checks run in order and only the first failure is recorded for a row: unknown candidate,
        // non-retained candidate, other source identity, other authority, then duplicate.
        foreach (var row in evidence)
        {
            // Linear search by ordinal candidate id; with repeated ids in the source, the first
            // match is used.
            var sourceCandidate = source.Candidates.FirstOrDefault(candidate =>
                candidate.CandidateId.Equals(row.CandidateId, StringComparison.Ordinal));
            if (sourceCandidate is null)
                issues.Add(new SchematicFinalistIssue(SchematicFinalistIssueCode.ForeignEvidence, row.CandidateId,
                    "Evidence names no candidate of this source frontier."));
            else if (sourceCandidate.Disposition != SchematicFinalistSourceCandidateDisposition.Retained)
                issues.Add(new SchematicFinalistIssue(SchematicFinalistIssueCode.UnexpectedEvidence, row.CandidateId,
                    "Evidence was supplied for a candidate the source did not retain."));
            else if (!row.SourceCandidateIdentity.Equals(sourceCandidate.SourceCandidateIdentity, StringComparison.Ordinal))
                issues.Add(new SchematicFinalistIssue(SchematicFinalistIssueCode.CandidateBindingMismatch, row.CandidateId,
                    "Evidence was captured from another source candidate identity."));
            else if (!row.AuthorityIdentity.Equals(authority.StableIdentity, StringComparison.Ordinal))
                issues.Add(new SchematicFinalistIssue(SchematicFinalistIssueCode.ForeignEvidence, row.CandidateId,
                    "Evidence was judged under another authority."));
            else if (!byCandidate.TryAdd(row.CandidateId, row))
                issues.Add(new SchematicFinalistIssue(SchematicFinalistIssueCode.DuplicateEvidence, row.CandidateId,
                    "Two evidence rows name one candidate."));
        }

        // One census row per source candidate, in source order, whatever evidence was supplied.
        var census = new List<SchematicFinalistCandidateCensusEntry>(source.Candidates.Length);
        foreach (var candidate in source.Candidates)
        {
            // Non-retained candidates are Rejected with no evidence attached, even when a row was
            // supplied for them and reported as unexpected.
            if (candidate.Disposition != SchematicFinalistSourceCandidateDisposition.Retained)
            {
                census.Add(new SchematicFinalistCandidateCensusEntry(candidate.CandidateId, candidate.RepresentativeCandidateId,
                    candidate.Disposition, candidate.SourceCandidateIdentity, SchematicFinalistCandidateDisposition.Rejected, null));
                continue;
            }

            // A retained candidate without an accepted row is Indeterminate; a row dropped by a
            // binding check also lands here, adding a MissingEvidence issue beside its binding
            // issue.
            if (!byCandidate.TryGetValue(candidate.CandidateId, out var row))
            {
                issues.Add(new SchematicFinalistIssue(SchematicFinalistIssueCode.MissingEvidence, candidate.CandidateId,
                    "A retained candidate has no evidence."));
                census.Add(new SchematicFinalistCandidateCensusEntry(candidate.CandidateId, candidate.RepresentativeCandidateId,
                    candidate.Disposition, candidate.SourceCandidateIdentity, SchematicFinalistCandidateDisposition.Indeterminate, null));
                continue;
            }

            // Decide may append issues to the shared list while it returns this candidate's
            // disposition.
            census.Add(new SchematicFinalistCandidateCensusEntry(candidate.CandidateId, candidate.RepresentativeCandidateId,
                candidate.Disposition, candidate.SourceCandidateIdentity, Decide(row, authority, issues), row));
        }

        // Supplied identities cover only accepted rows, sorted ordinally, so the order rows were
        // supplied in does not change the identity.
        return new SchematicFinalistFrontierEvidence(
            source,
            authority,
            [.. byCandidate.Values.Select(row => row.StableIdentity).Order(StringComparer.Ordinal)],
            [.. census],
            [.. issues]);
    }

    private static SchematicFinalistCandidateDisposition Decide(
        SchematicFinalistCandidateEvidence row,
        SchematicFinalistAuthority authority,
        List<SchematicFinalistIssue> issues)
    {
        // Maps each gate to the checker the authority names; a default policy array gives an empty
        // map, so no verdict can match a checker.
        var checkers = authority.HardGatePolicies.IsDefault
            ? new Dictionary<SchematicFinalistHardGate, string>()
            : authority.HardGatePolicies.ToDictionary(policy => policy.Gate, policy => policy.CheckerIdentity);
        // A Reject counts only when it came from the authority's checker for that gate, and it is
        // checked before completeness, so one such rejection rejects a candidate even with other
        // gates missing.
        if (row.HardGates.Any(gate => gate.Status == SchematicFinalistHardGateStatus.Reject &&
                                      checkers.TryGetValue(gate.Gate, out var checker) &&
                                      checker.Equals(gate.CheckerIdentity, StringComparison.Ordinal)))
            return SchematicFinalistCandidateDisposition.Rejected;

        // Incomplete when any gate lacks a verdict, a gate has two verdicts, or a verdict comes
        // from a checker other than the authority's; a Reject from a foreign checker ends up here
        // as Indeterminate, not Rejected.
        if (!row.MissingHardGates.IsEmpty ||
            row.HardGates.Select(gate => gate.Gate).Distinct().Count() != row.HardGates.Length ||
            row.HardGates.Any(gate => !checkers.TryGetValue(gate.Gate, out var checker) ||
                                      !checker.Equals(gate.CheckerIdentity, StringComparison.Ordinal)))
        {
            issues.Add(new SchematicFinalistIssue(SchematicFinalistIssueCode.HardEvidenceIncomplete, row.CandidateId,
                "The candidate's hard-gate evidence is not one verdict per gate from the authority's checkers."));
            return SchematicFinalistCandidateDisposition.Indeterminate;
        }

        // With one authoritative verdict per gate and none rejecting, a single Indeterminate
        // verdict keeps the candidate undecided.
        if (row.HardGates.Any(gate => gate.Status == SchematicFinalistHardGateStatus.Indeterminate))
        {
            issues.Add(new SchematicFinalistIssue(SchematicFinalistIssueCode.HardEvidenceIndeterminate, row.CandidateId,
                "A hard gate could not decide the candidate."));
            return SchematicFinalistCandidateDisposition.Indeterminate;
        }

        // Any runtime determinism value other than Deterministic leaves the candidate
        // Indeterminate.
        if (row.Artifact.RuntimeDeterminism != SchematicFinalistRuntimeDeterminism.Deterministic)
        {
            issues.Add(new SchematicFinalistIssue(SchematicFinalistIssueCode.RuntimeNotDeterministic, row.CandidateId,
                "The candidate's artifact was not produced by a deterministic runtime."));
            return SchematicFinalistCandidateDisposition.Indeterminate;
        }

        // Needs both the materialization flag and at least one occurrence alias; a default alias
        // array counts as none.
        if (!row.Artifact.HasOccurrenceMaterialization || row.Artifact.OccurrenceAliases.IsDefaultOrEmpty)
        {
            issues.Add(new SchematicFinalistIssue(SchematicFinalistIssueCode.OccurrenceMaterializationMissing, row.CandidateId,
                "The candidate's artifact has no occurrence materialization."));
            return SchematicFinalistCandidateDisposition.Indeterminate;
        }

        // Passing every gate is not enough: without ranking evidence the candidate cannot be
        // compared.
        if (row.Ranking is null)
        {
            issues.Add(new SchematicFinalistIssue(SchematicFinalistIssueCode.RankingEvidenceMissing, row.CandidateId,
                "The qualified candidate has no ranking evidence."));
            return SchematicFinalistCandidateDisposition.Indeterminate;
        }

        // Only the five metric identities are compared, ordinally, against the authority; the
        // ranking's measured numbers are not checked here.
        if (!string.Equals(row.Ranking.HumanLikeMetricIdentity, authority.HumanLikeMetricIdentity, StringComparison.Ordinal) ||
            !string.Equals(row.Ranking.AggregateDqaMetricIdentity, authority.AggregateDqaMetricIdentity, StringComparison.Ordinal) ||
            !string.Equals(row.Ranking.PaperAreaMetricIdentity, authority.PaperAreaMetricIdentity, StringComparison.Ordinal) ||
            !string.Equals(row.Ranking.OccupiedAreaMetricIdentity, authority.OccupiedAreaMetricIdentity, StringComparison.Ordinal) ||
            !string.Equals(row.Ranking.WireEconomyMetricIdentity, authority.WireEconomyMetricIdentity, StringComparison.Ordinal))
        {
            issues.Add(new SchematicFinalistIssue(SchematicFinalistIssueCode.RankingMetricMismatch, row.CandidateId,
                "The candidate was ranked under other metrics than the authority names."));
            return SchematicFinalistCandidateDisposition.Indeterminate;
        }

        // Reached only when every earlier check passed; this is the only path to Qualified.
        return SchematicFinalistCandidateDisposition.Qualified;
    }
}

/// <summary>The selector's decision: its disposition, the frontier evidence it was made on and the winner (null unless Selected).</summary>
internal sealed record SchematicFinalistSelectionResult(
    SchematicFinalistSelectionDisposition Disposition,
    SchematicFinalistFrontierEvidence Frontier,
    SchematicFinalistCandidateCensusEntry? SelectedCandidate)
{
    /// <summary>
    /// Disposition as an integer, the frontier's identity, then the winner's census identity, or
    /// null when none was selected.
    /// </summary>
    internal string StableIdentity => StableIdentityHash.Create("schematic-finalist-selection-sha256/v1:", writer =>
    {
        writer.Add((int)Disposition);
        writer.Add(Frontier.StableIdentity);
        writer.Add(SelectedCandidate?.StableIdentity);
    });
}
