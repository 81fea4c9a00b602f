/*
 * Builds sealed verification reports from a checker's draft findings for one stage policy. Create
 * chooses the report revision, derives stable report and finding ids from hashed keys, and removes
 * waivability from findings about the checker roster itself. Indeterminate routes through Create
 * to record a required checker that could not run, with one hard error finding.
 */
using System.Collections.Generic;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Serialization;
using TorlaVo.Core.Design.Verification;
using System.Text.Json;

namespace TorlaVo.AI.Design.Verification;

/// Creates canonical reports through the same immutable constructor used by persistence.
internal static class VerificationReportFactory
{
    /// <summary>
    /// Findings about the verification roster itself (the codes of MandatoryStageVerificationPolicies),
    /// which no waiver may excuse.
    /// </summary>
    private static readonly HashSet<string> NonWaivableFindingCodes = new(StringComparer.Ordinal)
    {
        "mandatory-stage-checker-missing",
        "mandatory-stage-checker-unexpected",
        "mandatory-stage-checker-version-mismatch",
        "mandatory-stage-policy-identity-mismatch",
    };

    /// <summary>
    /// The last three parameters are optional; only protectedRuleCensus affects the revision, while
    /// the evidence lists pass straight through to the report.
    /// </summary>
    internal static VerificationReport Create(
        DesignVerificationInput input,
        VerificationPolicyDefinition policy,
        string checkerId,
        string checkerVersion,
        string toolId,
        string toolVersion,
        string status,
        IReadOnlyList<VerificationFindingDraft> findings,
        IReadOnlyList<VerificationMeasurement> measurements,
        string reproduction,
        SchematicProtectedRuleExecutionCensus? protectedRuleCensus = null,
        IReadOnlyList<EvidenceRecordHash>? evidenceRecordHashes = null,
        IReadOnlyList<ArtifactRef>? evidenceAttachments = null)
    {
        // The census has priority: a report with a census is "v3" even if it has suppressions,
        // suppressions alone give "v2", and neither gives "v1".
        var revision = protectedRuleCensus is not null
            ? "v3"
            : findings.Any(finding => finding.RuleSuppression != null)
                ? "v2"
                : "v1";
        // Only "v3" changes the key scheme, so a "v2" report keeps the same "v1" ids it would have
        // had without suppressions.
        var identityVersion = string.Equals(revision, "v3", StringComparison.Ordinal) ? "v3" : "v1";
        // Each finding id hashes the transaction, checker, list index, code and message, so
        // identical drafts still get distinct ids, and reordering the drafts changes them. A
        // finding stays waivable only if its draft allows it and its code is not one of the roster
        // codes.
        var verificationFindings = findings.Select((finding, index) => new VerificationFinding(
            VerificationFindingId.Derive(input.PackageId, StableKey(identityVersion, $"finding:{input.TransactionId}:{checkerId}:{index}:{finding.FindingCode}:{finding.Message}")),
            finding.FindingCode,
            finding.FindingClass,
            finding.Severity,
            finding.Waivable && !NonWaivableFindingCodes.Contains(finding.FindingCode),
            finding.Message,
            finding.AffectedDesignIds,
            finding.MeasurementIds,
            finding.EvidenceArtifacts,
            null,
            finding.RuleSuppression)).ToArray();
        // The report id hashes transaction, stage, checker id and version, so rerunning the same
        // checker in the same transaction gives the same id. Seal is called last, on the fully
        // built report.
        return new VerificationReport(
            "torlavo.design.verification-report",
            revision,
            VerificationReportId.Derive(input.PackageId, StableKey(identityVersion, $"report:{input.TransactionId}:{input.Stage}:{checkerId}:{checkerVersion}")),
            input.PackageId,
            input.PackageRevision,
            input.DesignRevisionHash,
            input.ApplicableProposalHash,
            input.Stage,
            input.InspectedArtifactSetHashes,
            input.InspectedArtifacts,
            checkerId,
            checkerVersion,
            policy.PolicyId,
            policy.PolicyVersion,
            toolId,
            toolVersion,
            status,
            verificationFindings,
            measurements,
            evidenceRecordHashes,
            evidenceAttachments,
            new VerificationReproduction(null, reproduction),
            protectedRuleCensus: protectedRuleCensus).Seal();
    }

    /// Creates an explicit terminal report when a required checker cannot run.
    /// <returns>The resulting domain object.</returns>
    internal static VerificationReport Indeterminate(DesignVerificationInput input, VerificationPolicyDefinition policy, string checkerId, string checkerVersion, string findingCode, string message) =>
        Create(input, policy, checkerId, checkerVersion, "torlavo.composite-verifier", "v1", "indeterminate",
            [new VerificationFindingDraft(findingCode, "hard", "error", false, message)],
            Array.Empty<VerificationMeasurement>(), "Resolve the checker registration or failure and rerun the complete stage policy.");

    /// <summary>
    /// Prefixing the identity version keeps "v1" and "v3" keys apart even for the same text. The
    /// text is hashed as UTF-8 bytes.
    /// </summary>
    private static CreationKey StableKey(string identityVersion, string value) =>
        new($"verification:{identityVersion}:{ArtifactHash.Compute(System.Text.Encoding.UTF8.GetBytes(value))}");
}
