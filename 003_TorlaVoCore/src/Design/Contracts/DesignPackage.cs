/*
 * Holds one stored package revision and checks its consistency when constructed: the revision root
 * must be present and must match the package's id, revision and parent lineage, the revision hash
 * must be known, and the manifest and evidence ledger must carry that same hash. Optional
 * collections are frozen, and the set-like ones carry CanonicalCollection attributes naming how
 * their members are keyed.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Changes;
using TorlaVo.Core.Design.Serialization;
using TorlaVo.Core.Design.Verification;

namespace TorlaVo.Core.Design.Contracts;

/// <summary>
/// One package revision as stored: the revision root and its hash and lineage, the file
/// manifest, artifact sets, evidence and approval ledgers, proposals, supporting artifacts,
/// artifact qualifications and legacy hash provenance.
/// </summary>
public sealed record DesignPackage : ExtensibleDesignRecord
{
    public const string V1SchemaId = "torlavo.design.package";

    /// <summary>
    /// System.Text.Json binds these parameters to the properties of the same names, so every read
    /// from JSON goes through the checks below.
    /// </summary>
    [JsonConstructor]
    public DesignPackage(
        string schemaId,
        string schemaVersion,
        PackageId packageId,
        long revision,
        long? parentRevision,
        DesignRevisionHash? parentDesignRevisionHash,
        DesignRevisionHash designRevisionHash,
        DesignRevisionRoot revisionRoot,
        ArtifactManifest artifactManifest,
        IReadOnlyList<ArtifactSet>? artifactSets,
        EvidenceLedger evidenceLedger,
        ApprovalLedger approvalLedger,
        IReadOnlyList<DesignProposal>? proposals,
        IReadOnlyList<ArtifactRef>? supportingArtifacts,
        IReadOnlyList<ArtifactQualification>? artifactQualifications,
        IReadOnlyList<LegacyPackageHashProvenance>? legacyHashProvenance,
        IReadOnlyDictionary<string, JsonElement>? extensionData = null)
        : base(extensionData)
    {
        SchemaId = ContractPrimitives.RequireText(schemaId, nameof(schemaId));
        SchemaVersion = ContractPrimitives.RequireText(schemaVersion, nameof(schemaVersion));
        // Checked before the comparisons below, which read the root's members.
        RevisionRoot = revisionRoot ?? throw new ArgumentNullException(nameof(revisionRoot));
        // The package restates the root's identity and lineage, so the two must agree.
        if (packageId != revisionRoot.PackageId || revision != revisionRoot.Revision ||
            parentRevision != revisionRoot.ParentRevision || parentDesignRevisionHash != revisionRoot.ParentDesignRevisionHash)
            throw new ArgumentException("The package disagrees with its revision root.", nameof(revisionRoot));
        // Only the package's own hash must be known; a null parent hash is allowed and must equal
        // the root's parent hash.
        if (!designRevisionHash.IsKnown) throw new ArgumentException("The revision hash must be known.", nameof(designRevisionHash));
        // The manifest and both ledgers are null-checked before the hash comparison reads their
        // properties; the approval ledger's contents are not compared with the revision hash here.
        ArtifactManifest = artifactManifest ?? throw new ArgumentNullException(nameof(artifactManifest));
        EvidenceLedger = evidenceLedger ?? throw new ArgumentNullException(nameof(evidenceLedger));
        ApprovalLedger = approvalLedger ?? throw new ArgumentNullException(nameof(approvalLedger));
        if (ArtifactManifest.DesignRevisionHash != designRevisionHash || EvidenceLedger.DesignRevisionHash != designRevisionHash)
            throw new ArgumentException("The manifest and evidence ledger must bind the package's revision hash.", nameof(designRevisionHash));
        // Fields are assigned only after every check has passed.
        PackageId = packageId;
        Revision = revision;
        ParentRevision = parentRevision;
        ParentDesignRevisionHash = parentDesignRevisionHash;
        DesignRevisionHash = designRevisionHash;
        // The optional lists may be null here; ContractPrimitives.Freeze decides what is stored in
        // that case.
        ArtifactSets = ContractPrimitives.Freeze(artifactSets);
        Proposals = ContractPrimitives.Freeze(proposals);
        SupportingArtifacts = ContractPrimitives.Freeze(supportingArtifacts);
        ArtifactQualifications = ContractPrimitives.Freeze(artifactQualifications);
        LegacyHashProvenance = ContractPrimitives.Freeze(legacyHashProvenance);
    }

    public string SchemaId { get; }
    public string SchemaVersion { get; }
    public PackageId PackageId { get; }
    public long Revision { get; }
    public long? ParentRevision { get; }
    public DesignRevisionHash? ParentDesignRevisionHash { get; }
    public DesignRevisionHash DesignRevisionHash { get; }
    public DesignRevisionRoot RevisionRoot { get; }
    public ArtifactManifest ArtifactManifest { get; }

    /// <summary>
    /// Marks ArtifactSets as a set whose members are keyed by setId; Proposals and
    /// SupportingArtifacts below name their own keys.
    /// </summary>
    [CanonicalCollection(CanonicalCollectionSemantics.Set, "setId")]
    public IReadOnlyList<ArtifactSet> ArtifactSets { get; }

    public EvidenceLedger EvidenceLedger { get; }
    public ApprovalLedger ApprovalLedger { get; }

    [CanonicalCollection(CanonicalCollectionSemantics.Set, "proposalId")]
    public IReadOnlyList<DesignProposal> Proposals { get; }

    [CanonicalCollection(CanonicalCollectionSemantics.Set, "relativePath")]
    public IReadOnlyList<ArtifactRef> SupportingArtifacts { get; }

    /// <summary>
    /// Set semantics with no key member, as for LegacyHashProvenance below.
    /// </summary>
    [CanonicalCollection(CanonicalCollectionSemantics.Set)]
    public IReadOnlyList<ArtifactQualification> ArtifactQualifications { get; }

    [CanonicalCollection(CanonicalCollectionSemantics.Set)]
    public IReadOnlyList<LegacyPackageHashProvenance> LegacyHashProvenance { get; }
}
