/*
 * Turns a qualified production input root and a pin geometry into either an issued source frontier
 * of planned layout candidates or an indeterminate result that carries one issue. Issue checks for
 * cancellation and checks that the source is current. It then captures a geometry profile digest,
 * which must match the identity recorded on the root. Next it runs the production planner adapter
 * once per seed, in seed order, and classifies each result as planner-rejected,
 * hard-plan-rejected, a semantic duplicate of an earlier retained candidate, or retained. After
 * the loop it re-checks currency and the digest before Assemble rejects repeated candidate ids and
 * registers the frontier so WasIssued can recognise it.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using TorlaVo.AI.Ir.Layout;

namespace TorlaVo.AI.Ir;

/// <summary>
/// The sole owner of real-planner frontier issuance in this wave. It accepts only the exact sealed
/// qualified-input root and returns either an indeterminate outcome or an opaque issuer-sealed source
/// frontier; it never prepares, simulates, decides, or publishes.
/// </summary>
internal static class SchematicProductionFinalistFrontierIssuer
{
    /// <summary>
    /// This string is the first value hashed into the source request identity, so changing it
    /// changes every source and candidate request identity.
    /// </summary>
    internal const string PolicyIdentity = "schematic-production-finalist-frontier-issuer/v1";
    /// <summary>
    /// Accountability only (never a membership dictionary): callers cannot forge issuer provenance.
    /// </summary>
    private static readonly ConditionalWeakTable<SchematicProductionFinalistSourceFrontier, object> Issued = new();
    internal static SchematicProductionFinalistFrontierIssuanceResult Issue(SchematicProductionInputRoot input, IPinGeometry geometry, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(geometry);
        // Cancellation is polled rather than thrown: it is checked here and before each seed, and
        // ends the call with an indeterminate result instead of an OperationCanceledException.
        if (cancellationToken.IsCancellationRequested)
        {
            return Indeterminate(SchematicProductionFinalistFrontierIssueCode.CancellationRequested, candidateId: null,
                "Production frontier issuance was cancelled before planning began.");
        }
        if (!input.IsSourceCurrent)
        {
            return Indeterminate(SchematicProductionFinalistFrontierIssueCode.InputChanged, candidateId: null,
                "The qualified production input changed before frontier issuance.");
        }
        string geometryProfileIdentity;
        try
        {
            // Only ArgumentException, InvalidDataException and InvalidOperationException are
            // mapped to GeometryProfileMismatch; any other exception propagates to the caller.
            geometryProfileIdentity = SchematicEffectiveGeometryProfileDigest.Create(input.Design.CreateCanonicalDesign(), geometry);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidDataException or InvalidOperationException)
        {
            return Indeterminate(SchematicProductionFinalistFrontierIssueCode.GeometryProfileMismatch, candidateId: null,
                "The production geometry profile could not be captured (" + exception.GetType().Name + ").");
        }
        if (!geometryProfileIdentity.Equals(input.Context.Assets.EffectiveGeometryProfileIdentity, StringComparison.Ordinal))
        {
            return Indeterminate(SchematicProductionFinalistFrontierIssueCode.GeometryProfileMismatch, candidateId: null,
                "The production planner geometry does not match the qualified input root.");
        }
        // Computed once and folded into every candidate request identity, so each candidate
        // identity also changes whenever the root, geometry profile, adapter capability or
        // planning identity changes.
        var sourceRequestIdentity = CreateSourceRequestIdentity(input, geometryProfileIdentity);
        // Every seed that finishes planning adds exactly one candidate, so the seed count is the
        // final size unless an early return discards the list.
        var candidates = new List<SchematicProductionFinalistSourceCandidate>(input.Planning.Seeds.Length);
        // Keyed by the pair of plan semantic signature and postprocess context identity, this maps
        // to the id of the first retained candidate with that pair; equal signatures under
        // different contexts are both retained.
        var duplicates = new Dictionary<(string Semantic, string Context), string>();
        foreach (var seed in input.Planning.Seeds)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return Indeterminate(SchematicProductionFinalistFrontierIssueCode.CancellationRequested, seed.CandidateId,
                    "Production frontier issuance was cancelled before every candidate was planned.");
            }
            // A fresh compatibility request is made for each seed, and its StableIdentity goes
            // into that candidate's request identity.
            var plannerRequest = SchematicProductionPlannerRequest.CreateCompatibility();
            SchematicPlanBuildResult built;
            ImmutableArray<string> diagnostics;
            try
            {
                // A new canonical design is built for each seed; a seed without a planning intent
                // passes null to the adapter.
                built = ConnectorAnchoredLayoutPlannerProductionAdapter.Execute(plannerRequest, input.Design.CreateCanonicalDesign(), geometry, seed.PlanningIntent?.Value);
                // Diagnostics are deduplicated and sorted ordinally, so the same set of findings
                // yields the same array whatever order Check returns them in.
                diagnostics = built.Plan is null
                    ? ImmutableArray<string>.Empty
                    : LayoutPlanIntegrity.Check(built.Plan, geometry).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToImmutableArray();
            }
            catch (Exception exception) when (exception is ArgumentException or InvalidDataException or InvalidOperationException or KeyNotFoundException)
            {
                return Indeterminate(SchematicProductionFinalistFrontierIssueCode.PlannerExecutionFailed, seed.CandidateId,
                    "The production planner could not issue a complete typed result (" + exception.GetType().Name + ").");
            }
            // Semantic identity is intentionally independent of CandidateId and therefore of the whole
            // candidate-request identity. The request identity remains the exact execution input.
            var candidateRequestIdentity = CreateCandidateRequestIdentity(sourceRequestIdentity, seed, plannerRequest);
            SchematicFinalistSourceCandidateDisposition disposition;
            // The candidate's own id is kept here unless the semantic-duplicate branch replaces it
            // with the id of the earlier retained candidate.
            string duplicateOfCandidateId = seed.CandidateId;
            // Order matters: a failed build is PlannerRejected before any diagnostics are looked
            // at, and a plan with diagnostics never reaches duplicate detection. Example: for
            // seeds A, B and C, where B fails and C plans the same signature and context as A, A
            // is retained, B is PlannerRejected, and C becomes SemanticDuplicate with "A" as its
            // duplicate-of id.
            if (!built.Succeeded)
            {
                disposition = SchematicFinalistSourceCandidateDisposition.PlannerRejected;
            }
            else if (!diagnostics.IsEmpty)
            {
                disposition = SchematicFinalistSourceCandidateDisposition.HardPlanRejected;
            }
            else if (duplicates.TryGetValue((SchematicLayoutPlanSemanticSignature.Create(built.RequirePlan()), seed.PostprocessContext.StableIdentity), out var duplicateOf))
            {
                disposition = SchematicFinalistSourceCandidateDisposition.SemanticDuplicate;
                duplicateOfCandidateId = duplicateOf;
            }
            else
            {
                disposition = SchematicFinalistSourceCandidateDisposition.Retained;
                duplicates.Add((SchematicLayoutPlanSemanticSignature.Create(built.RequirePlan()), seed.PostprocessContext.StableIdentity), seed.CandidateId);
            }
            // Rejected and duplicate candidates are recorded too, each with the disposition chosen
            // above.
            candidates.Add(SchematicProductionFinalistSourceCandidate.Create(input, seed, geometry, geometryProfileIdentity, candidateRequestIdentity, built, disposition, duplicateOfCandidateId, diagnostics));
        }
        bool sourceCurrent;
        try
        {
            // Planning may have taken long enough for the root or geometry to change. If the root
            // is no longer current, or the recomputed digest differs from the one captured at the
            // start, all planned candidates are discarded. A digest failure here counts as
            // InputChanged rather than a mismatch.
            sourceCurrent = input.IsSourceCurrent && geometryProfileIdentity.Equals(
                SchematicEffectiveGeometryProfileDigest.Create(input.Design.CreateCanonicalDesign(), geometry), StringComparison.Ordinal);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidDataException or InvalidOperationException) { sourceCurrent = false; }
        if (!sourceCurrent)
        {
            return Indeterminate(SchematicProductionFinalistFrontierIssueCode.InputChanged, candidateId: null,
                "Production input or geometry changed while the frontier was being issued.");
        }
        return Assemble(input, geometry, geometryProfileIdentity, sourceRequestIdentity, candidates);
    }

    /// <summary>Single issuer-owned assembly point.</summary>
    internal static SchematicProductionFinalistFrontierIssuanceResult Assemble(
        SchematicProductionInputRoot input,
        IPinGeometry geometry,
        string geometryProfileIdentity,
        string sourceRequestIdentity,
        IReadOnlyList<SchematicProductionFinalistSourceCandidate> candidates)
    {
        // Only the candidate list is null-checked here; the other arguments go to the frontier
        // constructor as given.
        ArgumentNullException.ThrowIfNull(candidates);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // HashSet.Add returns false on the second occurrence of an id, so for ids A, B, A this
        // yields "A"; an empty list yields null.
        var firstDuplicate = candidates.Select(candidate => candidate.CandidateId).FirstOrDefault(candidateId => !seen.Add(candidateId));
        if (firstDuplicate is not null)
        {
            return Indeterminate(SchematicProductionFinalistFrontierIssueCode.PlannerExecutionFailed, firstDuplicate,
                "Two source candidates were issued with the same candidate id.");
        }
        var frontier = new SchematicProductionFinalistSourceFrontier(input, geometry, geometryProfileIdentity, sourceRequestIdentity, candidates);
        // Registration happens only after construction and the id check, so only frontiers built
        // at this point are recognised later.
        Issued.Add(frontier, new object());
        return SchematicProductionFinalistFrontierIssuanceResult.Ready(frontier);
    }


    /// <summary>
    /// The lookup is by reference: an equal frontier built elsewhere is not found, and null returns
    /// false.
    /// </summary>
    internal static bool WasIssued(SchematicProductionFinalistSourceFrontier frontier)
        => frontier is not null && Issued.TryGetValue(frontier, out _);
    internal static string CreateSourceRequestIdentity(SchematicProductionInputRoot input, string geometryProfileIdentity)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentException.ThrowIfNullOrWhiteSpace(geometryProfileIdentity);
        // Fields are hashed in a fixed order, so reordering these calls changes every identity; a
        // null, empty or whitespace geometry identity is rejected above.
        return StableIdentityHash.Create("schematic-production-finalist-source-request-sha256/v1:", writer =>
        {
            writer.Add(PolicyIdentity);
            writer.Add(input.StableIdentity);
            writer.Add(geometryProfileIdentity);
            // Planner execution identity explicitly binds the adapter capability and full execution
            // request envelope: an adapter-policy or request-envelope change yields every candidate
            // request identity new.
            writer.Add(ConnectorAnchoredLayoutPlannerProductionAdapter.CompatibilityCapability.StableIdentity);
            writer.Add(input.Planning.StableIdentity);
        });
    }

    private static string CreateCandidateRequestIdentity(string sourceRequestIdentity, SchematicProductionIntentSeed seed, SchematicProductionPlannerRequest plannerRequest)
        => StableIdentityHash.Create("schematic-production-finalist-candidate-request-sha256/v1:", writer =>
        {
            writer.Add(sourceRequestIdentity);
            writer.Add(seed.StableIdentity);
            writer.Add(plannerRequest.StableIdentity);
        });

    /// <summary>
    /// Every failure path in this class passes through here, so an indeterminate result from Issue
    /// or Assemble always holds exactly one issue.
    /// </summary>
    private static SchematicProductionFinalistFrontierIssuanceResult Indeterminate(
        SchematicProductionFinalistFrontierIssueCode code,
        string? candidateId,
        string diagnostic)
        => SchematicProductionFinalistFrontierIssuanceResult.Indeterminate([
            new SchematicProductionFinalistFrontierIssue(code, candidateId, diagnostic)
        ]);
}
