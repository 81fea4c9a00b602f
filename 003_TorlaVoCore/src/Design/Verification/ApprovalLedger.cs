using System.Text.Json;
using System.Text.Json.Serialization;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Core.Design.Verification;

/// <summary>One approval: who approved which gate decision or proposal, with what decision and when.</summary>
public sealed record Approval(
    string ApproverId,
    string SubjectKind,
    string SubjectId,
    string Decision,
    string? Comment,
    CanonicalInstant ApprovedAt);

/// <summary>Append-only record of the human approvals given on a package revision.</summary>
public sealed record ApprovalLedger : ExtensibleDesignRecord
{
    [JsonConstructor]
    public ApprovalLedger(
        string schemaId,
        string schemaVersion,
        PackageId packageId,
        IReadOnlyList<Approval>? approvals = null,
        IReadOnlyDictionary<string, JsonElement>? extensionData = null)
        : base(extensionData)
    {
        if (!packageId.IsKnown) throw new ArgumentException("Package ID must be known.", nameof(packageId));
        SchemaId = ContractPrimitives.RequireText(schemaId, nameof(schemaId));
        SchemaVersion = ContractPrimitives.RequireText(schemaVersion, nameof(schemaVersion));
        PackageId = packageId;
        Approvals = ContractPrimitives.Freeze(approvals);
    }

    public string SchemaId { get; }
    public string SchemaVersion { get; }
    public PackageId PackageId { get; }

    [CanonicalCollection(CanonicalCollectionSemantics.Ordered)]
    public IReadOnlyList<Approval> Approvals { get; }
}

/// <summary>How far an artifact has been qualified, from AI draft to release.</summary>
public enum ArtifactQualificationLevel
{
    DraftAiGenerated,
    HumanReviewed,
    Verified,
    Released
}
