/*
 * Carries the identity of an authenticated approver and a request for human approval of one
 * revision of a workflow stage. Both objects are immutable once built. The constructors reject
 * blank identifiers and a null findings list, but the authority class, stage and revision are
 * stored without checks.
 */
using TorlaVo.AI.Models.Workflow;
using TorlaVo.Core.Model;

namespace TorlaVo.AI.Design.Approval;

/// <summary>Immutable authenticated authority. It never reads a process environment variable.</summary>
public sealed class HumanAuthorityContext
{
    public HumanAuthorityContext(string approvalProviderId, string authenticatedPrincipalId, string humanDisplayIdentity, HumanApprovalAuthorityClass authorityClass)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(approvalProviderId);
        ArgumentException.ThrowIfNullOrWhiteSpace(authenticatedPrincipalId);
        ArgumentException.ThrowIfNullOrWhiteSpace(humanDisplayIdentity);
        ApprovalProviderId = approvalProviderId;
        AuthenticatedPrincipalId = authenticatedPrincipalId;
        HumanDisplayIdentity = humanDisplayIdentity;
        AuthorityClass = authorityClass;
    }

    public string ApprovalProviderId { get; }
    public string AuthenticatedPrincipalId { get; }
    public string HumanDisplayIdentity { get; }
    public HumanApprovalAuthorityClass AuthorityClass { get; }
}

public sealed class HumanApprovalRequest
{
    public HumanApprovalRequest(string workflowId, WorkflowStage stage, int revision, IReadOnlyList<ReviewFinding> findings)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(workflowId);
        ArgumentNullException.ThrowIfNull(findings);
        WorkflowId = workflowId;
        Stage = stage;
        Revision = revision;
        // The list is kept as passed in, so a caller that mutates it afterwards changes what
        // Findings reports.
        Findings = findings;
    }

    public string WorkflowId { get; }
    public WorkflowStage Stage { get; }
    public int Revision { get; }
    public IReadOnlyList<ReviewFinding> Findings { get; }
}
