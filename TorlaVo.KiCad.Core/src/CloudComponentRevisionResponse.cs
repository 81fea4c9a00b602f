using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TorlaVo.KiCad.Core;

/// <summary>Browser-consumable immutable component/revision detail.</summary>
/// <param name="SchemaVersion">Cloud detail DTO version.</param>
/// <param name="Component">Component identity and lifecycle summary.</param>
/// <param name="Revision">Serving revision summary.</param>
/// <param name="SourceDigest">Source digest associated with the revision.</param>
/// <param name="LicenseId">License id.</param>
/// <param name="LicenseUrl">License URL.</param>
/// <param name="Attribution">Creator/source attribution text.</param>
/// <param name="RequiresAttribution">Whether attribution is required.</param>
/// <param name="IsShareAlike">Whether the license has share-alike terms.</param>
/// <param name="OrganizationReview">Organization-level review summary.</param>
/// <param name="LifecycleStatus">Corpus lifecycle state.</param>
/// <param name="Assets">Exact descriptors for every public asset rendered by the detail page.</param>
public sealed record CloudComponentRevisionResponse(
    [property: JsonPropertyName("schemaVersion")] int SchemaVersion,
    [property: JsonPropertyName("component")] CloudComponentSummary Component,
    [property: JsonPropertyName("revision")] CloudRevisionSummary Revision,
    [property: JsonPropertyName("sourceDigest")] string SourceDigest,
    [property: JsonPropertyName("licenseId")] string LicenseId,
    [property: JsonPropertyName("licenseUrl")] string LicenseUrl,
    [property: JsonPropertyName("attribution")] string Attribution,
    [property: JsonPropertyName("requiresAttribution")] bool RequiresAttribution,
    [property: JsonPropertyName("isShareAlike")] bool IsShareAlike,
    [property: JsonPropertyName("organizationReview")] CloudOrganizationReview OrganizationReview,
    [property: JsonPropertyName("lifecycleStatus")] LibraryLifecycleStatus LifecycleStatus,
    [property: JsonPropertyName("assets")] IReadOnlyList<CloudRevisionAssetDescriptor> Assets);

/// <summary>Organization-level review lifecycle state.</summary>
public sealed record CloudOrganizationReview(
    LibraryReviewStatus Status,
    long Version,
    string? ReviewedByUserId,
    DateTime? ReviewedAtUtc,
    string? ApprovedByUserId,
    DateTime? ApprovedAtUtc,
    string? ReviewedByDisplayName,
    string? ApprovedByDisplayName,
    string? ValidatorVersion,
    string? EngineeringFingerprint,
    bool MatchesCurrentReadiness);
