using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TorlaVo.KiCad.Core;

/// <summary>
/// One review document with its history and the revision's current readiness.
/// The <see cref="ReportedMatchesCurrentReadiness"/> convenience field is never
/// rewritten by this type.  <see cref="ReviewMatchesCurrentReadiness"/> is the
/// locally computed freshness verdict.
/// </summary>
public sealed record LibraryReviewResponse(
    int SchemaVersion,
    int OrganizationId,
    Guid ComponentId,
    Guid RevisionId,
    string ContentKey,
    long OrganizationPolicyVersion,
    LibraryReviewSnapshot Review,
    IReadOnlyList<LibraryReviewTransitionSnapshot> History,
    LibraryRevisionReadinessEvidence Readiness,
    [property: JsonPropertyName("reviewMatchesCurrentReadiness")]
    bool? ReportedMatchesCurrentReadiness = null)
{
    /// <summary>
    /// Excluded from JSON so only the reported field uses that wire name. True only for an approved
    /// or rejected review whose ready readiness matches this revision, content key (ordinal) and
    /// reviewed validator version and fingerprint; null review or readiness gives false.
    /// </summary>
    [JsonIgnore]
    public bool ReviewMatchesCurrentReadiness =>
        Review is { Status: LibraryReviewStatus.Approved or LibraryReviewStatus.Rejected }
        && Readiness is { IsReady: true } readiness
        && readiness.RevisionId == RevisionId
        && readiness.ContentKey == ContentKey
        && Review.ReviewedValidatorVersion == readiness.ValidatorVersion
        && Review.ReviewedEngineeringFingerprint == readiness.EngineeringFingerprint;
}
