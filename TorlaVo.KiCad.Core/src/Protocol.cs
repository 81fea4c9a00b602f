using System.Text.Encodings.Web;
using System.Text.Json;
using Google.Protobuf;
using TorlaVo.KiCad.Core.Sidecar.V1.Library;

namespace TorlaVo.KiCad.Core;

/// <summary>
/// The reconciliation state and failure code reported for one reconciliation scope.
/// </summary>
/// <param name="Scope">The reconciliation scope that returned this result.</param>
/// <param name="State">The reconciliation state observed for that scope.</param>
/// <param name="FailureCode">The stable failure code emitted with that state.</param>
public sealed record LibraryReviewReconciliationScopeStatus(
    string Scope,
    LibraryReviewReconciliationState State,
    string FailureCode);

/// <summary>
/// Library-wide review reconciliation status, reported per scope.
/// </summary>
/// <param name="SchemaVersion">The schema version for this status contract.</param>
/// <param name="OrganizationId">The organization identifier in which the request, response, mutation, or projected state is scoped.</param>
/// <param name="ProjectId">The project identifier in which the request, response, mutation, or projected state is scoped.</param>
/// <param name="Scopes">The scoped values included in or associated with this contract.</param>
public sealed record LibraryReviewReconciliationStatusResponse(
    int SchemaVersion,
    int? OrganizationId,
    Guid? ProjectId,
    IReadOnlyList<LibraryReviewReconciliationScopeStatus> Scopes);
