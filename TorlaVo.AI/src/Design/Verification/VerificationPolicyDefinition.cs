/*
 * Validates and holds the verification policy for each workflow stage, plus a catalog that looks
 * those policies up. Each definition checks its arguments on construction and keeps a read-only
 * copy of its checker list. The catalog keeps its own copy and rejects two policies with the same
 * id, version and stage. Lookups either return exactly one match or throw.
 */
using System.Collections.ObjectModel;
using TorlaVo.Core.Design.Traceability;

namespace TorlaVo.AI.Design.Verification;

/// Immutable stage policy and inert required-checker registry.
public sealed class VerificationPolicyDefinition
{
    public VerificationPolicyDefinition(string policyId, string policyVersion, string stage, IEnumerable<VerificationCheckerRequirement> checkers)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(policyId);
        ArgumentException.ThrowIfNullOrWhiteSpace(policyVersion);
        ArgumentException.ThrowIfNullOrWhiteSpace(stage);
        ArgumentNullException.ThrowIfNull(checkers);
        // The stage must be a known workflow stage; any other string throws.
        if (!DesignWorkflowStages.IsKnown(stage)) throw new ArgumentException("Verification policy stage is not in the frozen workflow vocabulary.", nameof(stage));
        PolicyId = policyId; PolicyVersion = policyVersion; Stage = stage;
        // The checkers are copied into an array once, so the checks below and later readers all
        // see the same snapshot, whatever the caller's sequence does afterwards.
        Checkers = Array.AsReadOnly(checkers.ToArray());
        // Each policy needs at least one checker with IsMandatory set; a list of only optional
        // checkers is rejected.
        if (Checkers.Count == 0 || !Checkers.Any(checker => checker.IsMandatory)) throw new ArgumentException("A verification policy requires at least one mandatory checker.", nameof(checkers));
        // Duplicates are keyed by the pair of id and version, compared exactly: checker "drc" at
        // "v1" and "drc" at "v2" are allowed together, but two "drc"/"v1" entries are not.
        if (Checkers.GroupBy(checker => new { checker.CheckerId, checker.CheckerVersion }).Any(group => group.Skip(1).Any())) throw new ArgumentException("A verification policy cannot contain duplicate checker identities.", nameof(checkers));
    }

    public string PolicyId { get; }
    public string PolicyVersion { get; }
    public string Stage { get; }
    public ReadOnlyCollection<VerificationCheckerRequirement> Checkers { get; }
}

/// Immutable collection of complete stage policies.
public sealed class VerificationPolicyCatalog
{
    private readonly ReadOnlyCollection<VerificationPolicyDefinition> _policies;
    public VerificationPolicyCatalog(IEnumerable<VerificationPolicyDefinition> policies)
    {
        ArgumentNullException.ThrowIfNull(policies);
        _policies = Array.AsReadOnly(policies.ToArray());
        // Uniqueness covers the whole id, version and stage triple, so two policies for the same
        // stage with different ids are accepted here, yet GetRequiredForStage will later throw for
        // that stage.
        if (_policies.GroupBy(policy => new { policy.PolicyId, policy.PolicyVersion, policy.Stage }).Any(group => group.Skip(1).Any())) throw new ArgumentException("Verification policy identities must be unique.", nameof(policies));
    }

    public IReadOnlyList<VerificationPolicyDefinition> Policies => _policies;
    public VerificationPolicyDefinition GetRequired(string policyId, string policyVersion, string stage)
    {
        var matches = _policies.Where(policy => string.Equals(policy.PolicyId, policyId, StringComparison.Ordinal) && string.Equals(policy.PolicyVersion, policyVersion, StringComparison.Ordinal) && string.Equals(policy.Stage, stage, StringComparison.Ordinal)).ToArray();
        // Construction rules out more than one exact match, so in practice only an unregistered
        // identity reaches this throw.
        if (matches.Length != 1) throw new InvalidOperationException("Verification policy did not resolve to exactly one registration.");
        return matches[0];
    }

    /// Resolves the unique policy for a frozen lifecycle stage.
    public VerificationPolicyDefinition GetRequiredForStage(string stage)
    {
        // An unknown stage throws ArgumentException, while a known stage with zero or several
        // policies throws InvalidOperationException below.
        if (!DesignWorkflowStages.IsKnown(stage)) throw new ArgumentException("Verification stage is not in the frozen workflow vocabulary.", nameof(stage));
        var matches = _policies.Where(policy => string.Equals(policy.Stage, stage, StringComparison.Ordinal)).ToArray();
        if (matches.Length != 1) throw new InvalidOperationException("Verification stage did not resolve to exactly one policy.");
        return matches[0];
    }
}
