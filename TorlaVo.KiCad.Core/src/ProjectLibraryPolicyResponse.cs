using System;

namespace TorlaVo.KiCad.Core;

/// <summary>Effective library policy for a project.</summary>
public sealed record ProjectLibraryPolicyResponse(
    int SchemaVersion,
    int? OrganizationId,
    Guid ProjectId,
    OrganizationLibraryPolicyDocument OrganizationPolicy,
    ProjectLibraryPolicyDocument Overrides);
