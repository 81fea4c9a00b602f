namespace TorlaVo.KiCad.Core;

/// <summary>
/// The server's policy decision for one operation on one exact revision. IsAllowed and
/// RequiresDraftReviewRecord are recomputed by the clients from Rules, Findings and Errors before
/// they are trusted.
/// </summary>
public sealed record LibraryUseDecision(
    int SchemaVersion,
    Guid ComponentId,
    Guid RevisionId,
    string ContentKey,
    LibraryPolicyOperation Operation,
    LibraryPolicyVersions Versions,
    bool IsAllowed,
    bool RequiresDraftReviewRecord,
    LibraryLifecycleStatus LifecycleStatus,
    LibraryReviewStatus? ReviewStatus,
    bool ReviewAppliesToExactRevision,
    IReadOnlyList<LibraryEffectivePolicyRuleSnapshot> Rules,
    IReadOnlyList<LibraryPolicyFinding> Findings,
    IReadOnlyList<LibraryPolicyValidationError> Errors);

/// <summary>
/// One rule as it was in force for the decision: its effective mode, the organization's mode,
/// where the effective value came from, and the rule's values as camel-case enum names.
/// </summary>
public sealed record LibraryEffectivePolicyRuleSnapshot(
    LibraryPolicyRule Rule,
    LibraryPolicyMode Mode,
    LibraryPolicyMode OrganizationMode,
    LibraryPolicySource Source,
    IReadOnlyList<string> Values,
    bool HasInactiveOverride);

/// <summary>
/// An error that stopped policy evaluation; Rule is null when the error is not tied to one rule.
/// </summary>
public sealed record LibraryPolicyValidationError(
    LibraryPolicyValidationErrorCode Code,
    LibraryPolicyRule? Rule,
    string Message);

/// <summary>
/// A preparation or copy reply: State is ready, blocked, pending, needsFootprintSelection or
/// failed; JobId names the background job of a pending, needsFootprintSelection or failed reply;
/// Package is present only when ready.
/// </summary>
public sealed record LibraryPreparationResponse(
    int SchemaVersion,
    string State,
    Guid? JobId,
    LibraryUseDecision Decision,
    LibraryPlacementPackage? Package);
