/*
 * Holds the result of hierarchy text finalization and derives a content hash over all of it. The
 * constructor stores its arguments and reads three failure counts out of the rule census by rule
 * id. It then feeds every stored value, in a fixed order, into StableIdentityHash.Create under a
 * versioned prefix. WriteBoundedRepair and WriteEvidence serialize the nested optional results.
 * They write presence flags or fixed fallback values, so a missing part and a present part hash
 * differently. All properties are get-only, so StableIdentity stays consistent with the values it
 * was computed from.
 */
using System;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using TorlaVo.AI.Ir.Layout;

namespace TorlaVo.AI.Ir.Hierarchy;

/// <summary>
/// Deterministic aggregate of active-subsheet label repair, field-pair repair, and mandatory
/// whole-scene probes. The identity intentionally pins source/profile/runtime facts that a later
/// post-flat-reconstruction census must not rediscover from mutable files or ambient state.
/// </summary>
internal sealed class SchematicHierarchyTextFinalizationResult
{
    /// <summary>
    /// This prefix goes into the hash along with the fields. Reordering, adding or removing any
    /// field written below changes every identity produced, so the two should change together.
    /// </summary>
    private const string IdentityPrefix = "schematic-hierarchy-text-finalization-sha256/v2:";

    internal SchematicHierarchyTextFinalizationResult(
        SchematicTextDeconflictionOutcome outcome,
        SchematicHierarchyTextFinalizationMode mode,
        SchematicCompilerRuntimeAuthority runtimeAuthority,
        string runtimeIdentity,
        string uuidPolicyIdentity,
        string uuidSourceIdentity,
        string serializerIdentity,
        string textProfileIdentity,
        string finalizerPolicyIdentity,
        string inputHierarchyIdentity,
        string outputHierarchyIdentity,
        ImmutableArray<SchematicHierarchyTextTargetResult> targets,
        SchematicReadabilityCandidateEvidence baselineEvidence,
        SchematicReadabilityCandidateEvidence finalEvidence,
        ImmutableArray<SchematicReadabilityRuleCensus> ruleCensus,
        int occurrenceSheetCount,
        int textOccurrenceCount,
        int fullSceneProbeCount)
    {
        Outcome = outcome;
        Mode = mode;
        RuntimeAuthority = runtimeAuthority;
        RuntimeIdentity = runtimeIdentity;
        UuidPolicyIdentity = uuidPolicyIdentity;
        UuidSourceIdentity = uuidSourceIdentity;
        SerializerIdentity = serializerIdentity;
        TextProfileIdentity = textProfileIdentity;
        FinalizerPolicyIdentity = finalizerPolicyIdentity;
        InputHierarchyIdentity = inputHierarchyIdentity;
        OutputHierarchyIdentity = outputHierarchyIdentity;
        Targets = targets;
        BaselineEvidence = baselineEvidence;
        FinalEvidence = finalEvidence;
        RuleCensus = ruleCensus;
        OccurrenceSheetCount = occurrenceSheetCount;
        TextOccurrenceCount = textOccurrenceCount;
        FullSceneProbeCount = fullSceneProbeCount;
        // FailureCount uses Single, so construction throws InvalidOperationException unless the
        // census holds exactly one entry for each of these three rule ids.
        TextWireFailureCount = FailureCount(ruleCensus, "text_wire_clearance");
        TextTextFailureCount = FailureCount(ruleCensus, "text_text_clearance");
        TextBodyFailureCount = FailureCount(ruleCensus, "text_body_clearance");
        // The write order below is part of the identity. Each array's length is written before its
        // items so element boundaries stay unambiguous. For example, two targets with paths [a, b]
        // and [c] write 2, then 2 a b, then 1 c. That sequence cannot be confused with [a] and [b,
        // c], which would write 1 a, then 2 b c.
        StableIdentity = StableIdentityHash.Create(IdentityPrefix, writer =>
        {
            // Enums are hashed by numeric value, so renaming a member keeps identities stable but
            // renumbering one changes them.
            writer.Add((int)Outcome);
            writer.Add((int)Mode);
            writer.Add((int)RuntimeAuthority);
            writer.Add(RuntimeIdentity);
            writer.Add(UuidPolicyIdentity);
            writer.Add(UuidSourceIdentity);
            writer.Add(SerializerIdentity);
            writer.Add(TextProfileIdentity);
            writer.Add(FinalizerPolicyIdentity);
            writer.Add(InputHierarchyIdentity);
            writer.Add(OutputHierarchyIdentity);
            writer.Add(Targets.Length);
            foreach (var target in Targets)
            {
                // The "D" format with the invariant culture yields the hyphenated 36-character
                // form regardless of the current culture.
                writer.Add(target.SchematicUuid.ToString("D", CultureInfo.InvariantCulture));
                writer.Add(target.OccurrencePaths.Length);
                foreach (var path in target.OccurrencePaths)
                    writer.Add(path);
                writer.Add(target.BeforePayloadSha256);
                writer.Add(target.AfterPayloadSha256);
                writer.Add((int)target.Outcome);
                // Each target's bounded repair may be null; the helper writes a presence flag so
                // both cases hash distinctly.
                WriteBoundedRepair(writer, target.BoundedRepair);
            }

            // Baseline is written before final evidence; swapping the two evidences would yield a
            // different identity.
            WriteEvidence(writer, BaselineEvidence);
            WriteEvidence(writer, FinalEvidence);
            writer.Add(RuleCensus.Length);
            foreach (var rule in RuleCensus)
            {
                writer.Add(rule.RuleId);
                writer.Add((int)rule.Disposition);
                writer.Add((int)rule.Status);
                writer.Add(rule.OccurrenceCount);
                writer.Add(rule.FailureCount);
                writer.Add(rule.ExemptCount);
            }

            // These counts come last, after every variable-length section has been closed by its
            // own length prefix.
            writer.Add(OccurrenceSheetCount);
            writer.Add(TextOccurrenceCount);
            writer.Add(FullSceneProbeCount);
        });
    }

    internal SchematicTextDeconflictionOutcome Outcome { get; }
    internal SchematicHierarchyTextFinalizationMode Mode { get; }
    internal SchematicCompilerRuntimeAuthority RuntimeAuthority { get; }
    internal string RuntimeIdentity { get; }
    internal string UuidPolicyIdentity { get; }
    internal string UuidSourceIdentity { get; }
    internal string SerializerIdentity { get; }
    internal string TextProfileIdentity { get; }
    internal string FinalizerPolicyIdentity { get; }
    internal string InputHierarchyIdentity { get; }
    internal string OutputHierarchyIdentity { get; }
    internal ImmutableArray<SchematicHierarchyTextTargetResult> Targets { get; }
    internal SchematicReadabilityCandidateEvidence BaselineEvidence { get; }
    internal SchematicReadabilityCandidateEvidence FinalEvidence { get; }
    internal ImmutableArray<SchematicReadabilityRuleCensus> RuleCensus { get; }
    internal int OccurrenceSheetCount { get; }
    internal int TextOccurrenceCount { get; }
    internal int FullSceneProbeCount { get; }
    internal int TextWireFailureCount { get; }
    internal int TextTextFailureCount { get; }
    internal int TextBodyFailureCount { get; }
    internal string StableIdentity { get; }

    /// <summary>
    /// Matching is ordinal, so case or culture differences in a rule id cause no match, and Single
    /// then throws.
    /// </summary>
    private static int FailureCount(
        ImmutableArray<SchematicReadabilityRuleCensus> census,
        string ruleId) => census.Single(rule => string.Equals(
            rule.RuleId,
            ruleId,
            StringComparison.Ordinal)).FailureCount;

    private static void WriteBoundedRepair(
        StableIdentityWriter writer,
        SchematicTextDeconflictionResult? result)
    {
        // The presence flag comes first. A null result writes only false, which keeps it distinct
        // from a present result whose arrays are empty.
        writer.Add(result is not null);
        if (result is null) return;
        writer.Add((int)result.Outcome);
        WriteEvidence(writer, result.BaselineEvidence);
        WriteEvidence(writer, result.FinalEvidence);
        writer.Add(result.Repairs.Length);
        foreach (var repair in result.Repairs)
        {
            writer.Add(repair.Subject.Canonical);
            writer.Add(repair.CandidateKind);
            writer.Add(repair.CandidateCanonical);
            // The optional clearance is encoded as a flag followed by the value only when present.
            // This keeps a missing clearance distinct from any numeric clearance.
            writer.Add(repair.RawMinimumSignedClearanceIu.HasValue);
            if (repair.RawMinimumSignedClearanceIu.HasValue)
                writer.Add(repair.RawMinimumSignedClearanceIu.Value);
            writer.Add(repair.EvaluatedCandidateCount);
        }

        // Field-pair repairs get their own length prefix, so moving an item between the two repair
        // lists changes the identity.
        writer.Add(result.FieldPairRepairs.Length);
        foreach (var repair in result.FieldPairRepairs)
        {
            writer.Add(repair.Owner.Canonical);
            writer.Add(repair.CandidateKind);
            writer.Add(repair.CandidateCanonical);
            writer.Add(repair.RepairedHardOverlap);
            writer.Add(repair.EvaluatedCandidateCount);
        }

        // Both aggregate counters are written after the lists, so they are hashed even when both
        // lists are empty.
        writer.Add(result.EvaluatedCandidateCount);
        writer.Add(result.FullSceneProbeCount);
    }

    private static void WriteEvidence(
        StableIdentityWriter writer,
        SchematicReadabilityCandidateEvidence? evidence)
    {
        // For null evidence, each hash string is written as null through the conditional access.
        writer.Add(evidence?.PolicyIdentitySha256);
        writer.Add(evidence?.SceneSha256);
        writer.Add(evidence?.MetricReportSha256);
        writer.Add(evidence?.EvaluationSha256);
        // When evidence is null, -1 is written in place of the disposition.
        writer.Add(evidence is null ? -1 : (int)evidence.Disposition);
        // A null evidence and an uncalibrated evidence both write false here.
        writer.Add(evidence?.PositiveMarginCalibrated ?? false);
    }
}
