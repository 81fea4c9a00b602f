/*
 * Validates and holds the identity of one verification request: the transaction, the package
 * revision, the design revision, an optional proposal, the workflow stage and what was inspected.
 * Every check runs in the constructor, so any instance that exists has already passed them. The
 * inspected sequences are copied into arrays and wrapped read-only, so later changes to the
 * caller's collections do not reach the instance.
 */
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Serialization;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Traceability;
using TorlaVo.Core.Design.Verification;

namespace TorlaVo.AI.Design.Verification;

public sealed class DesignVerificationInput
{
    public DesignVerificationInput(string transactionId, PackageId packageId, long packageRevision,
        DesignRevisionHash designRevisionHash, ProposalHash? applicableProposalHash, string stage,
        IEnumerable<ArtifactSetHash>? inspectedArtifactSetHashes = null,
        IEnumerable<ArtifactRef>? inspectedArtifacts = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(transactionId);
        // Both identities must report IsKnown, so a default or unknown package id or revision hash
        // is rejected before any property is set.
        if (!packageId.IsKnown || !designRevisionHash.IsKnown) throw new ArgumentException("Verification input requires known package and revision identities.");
        ArgumentOutOfRangeException.ThrowIfLessThan(packageRevision, 1);
        // A null proposal hash is allowed and means no proposal applies; only a hash that is
        // present but not known is rejected.
        if (applicableProposalHash is { IsKnown: false }) throw new ArgumentException("Applicable proposal hash cannot be unknown.", nameof(applicableProposalHash));
        if (!DesignWorkflowStages.IsKnown(stage)) throw new ArgumentException("Verification stage is not in the frozen workflow vocabulary.", nameof(stage));
        TransactionId = transactionId; PackageId = packageId; PackageRevision = packageRevision;
        DesignRevisionHash = designRevisionHash; ApplicableProposalHash = applicableProposalHash; Stage = stage;
        // Null sequences become empty arrays, so neither inspected collection property is ever
        // null.
        InspectedArtifactSetHashes = Array.AsReadOnly((inspectedArtifactSetHashes ?? []).ToArray());
        InspectedArtifacts = Array.AsReadOnly((inspectedArtifacts ?? []).ToArray());
        // At least one of the two collections must be non-empty; for example, one artifact-set
        // hash with no artifacts passes.
        if (InspectedArtifactSetHashes.Count == 0 && InspectedArtifacts.Count == 0)
            throw new ArgumentException("Verification input requires an inspected artifact set or artifact.");
        // This check runs on the copied array, so the caller's sequence is enumerated only once,
        // by ToArray.
        if (InspectedArtifactSetHashes.Any(hash => !hash.IsKnown))
            throw new ArgumentException("Inspected artifact-set hashes cannot be unknown.", nameof(inspectedArtifactSetHashes));
    }

    public string TransactionId { get; }
    public PackageId PackageId { get; }
    public long PackageRevision { get; }
    public DesignRevisionHash DesignRevisionHash { get; }
    public ProposalHash? ApplicableProposalHash { get; }
    public string Stage { get; }
    public IReadOnlyList<ArtifactSetHash> InspectedArtifactSetHashes { get; }
    public IReadOnlyList<ArtifactRef> InspectedArtifacts { get; }
}
