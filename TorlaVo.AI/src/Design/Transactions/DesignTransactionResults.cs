using TorlaVo.Core.Design.Changes;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.AI.Design.Transactions;

/// <summary>
/// What one transaction carries through its steps: its id, the sealed change set it applies and
/// the revision hash of the design it was prepared against.
/// </summary>
public sealed class DesignTransactionContext
{
    public DesignTransactionContext(string transactionId, DesignChangeSet changeSet, DesignRevisionHash baseRevisionHash)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(transactionId);
        TransactionId = transactionId;
        ChangeSet = changeSet ?? throw new ArgumentNullException(nameof(changeSet));
        BaseRevisionHash = baseRevisionHash;
    }

    public string TransactionId { get; }

    public DesignChangeSet ChangeSet { get; }

    public DesignRevisionHash BaseRevisionHash { get; }
}

/// <summary>One participant's account of the staged change: a summary line and its detail lines.</summary>
public sealed record DesignTransactionParticipantPreview(
    string ParticipantId,
    string Summary,
    IReadOnlyList<string> Lines);

public sealed record DesignTransactionPreview(
    string TransactionId,
    IReadOnlyList<DesignTransactionParticipantPreview> Participants);

public sealed record DesignTransactionVerificationResult(
    string VerifierId,
    bool IsMandatory,
    DesignTransactionVerificationStatus Status,
    string Summary);

public sealed record DesignTransactionVerification(
    string TransactionId,
    IReadOnlyList<DesignTransactionVerificationResult> Results)
{
    /// <summary>
    /// Acceptance needs every mandatory verifier to pass; a failed or indeterminate mandatory
    /// result blocks it, while non-mandatory results are evidence only.
    /// </summary>
    public bool CanAccept =>
        Results.Any(result => result.IsMandatory) &&
        Results.Where(result => result.IsMandatory).All(result => result.Status == DesignTransactionVerificationStatus.Passed);
}
