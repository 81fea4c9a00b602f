using System.Text.Json;
using System.Text.Json.Serialization;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Serialization;
using TorlaVo.Core.Design.Verification;

namespace TorlaVo.Core.Design.Artifacts;

/// <summary>
/// One file of a package: its role, kind and artifact, and for derived files the objects it is
/// about, the object that produced it and that object's hash.
/// </summary>
public sealed record ArtifactManifestEntry(
    string Role,
    string Kind,
    ArtifactRef Artifact,
    IReadOnlyList<StableDesignId>? SubjectIds = null,
    StableDesignId? SourceObjectId = null,
    ArtifactHash? SourceHash = null)
{
    [CanonicalCollection(CanonicalCollectionSemantics.Set)]
    public IReadOnlyList<StableDesignId> SubjectIds { get; init; } = ContractPrimitives.Freeze(SubjectIds);
}

/// <summary>Every file of one package revision, at most one entry per path.</summary>
public sealed record ArtifactManifest : ExtensibleDesignRecord
{
    [JsonConstructor]
    public ArtifactManifest(
        string schemaId,
        string schemaVersion,
        StableDesignId id,
        PackageId packageId,
        long packageRevision,
        DesignRevisionHash designRevisionHash,
        IReadOnlyList<ArtifactManifestEntry>? entries,
        IReadOnlyDictionary<string, JsonElement>? extensionData = null)
        : base(extensionData)
    {
        if (!packageId.IsKnown || !designRevisionHash.IsKnown) throw new ArgumentException("A manifest binds a known package revision.", nameof(packageId));
        SchemaId = ContractPrimitives.RequireText(schemaId, nameof(schemaId));
        SchemaVersion = ContractPrimitives.RequireText(schemaVersion, nameof(schemaVersion));
        Id = id;
        PackageId = packageId;
        PackageRevision = packageRevision;
        DesignRevisionHash = designRevisionHash;
        Entries = ContractPrimitives.Freeze(entries);
        if (Entries.Select(entry => entry.Artifact.RelativePath).Distinct(StringComparer.Ordinal).Count() != Entries.Count)
            throw new ArgumentException("A manifest lists each path once.", nameof(entries));
    }

    public string SchemaId { get; }
    public string SchemaVersion { get; }
    public StableDesignId Id { get; }
    public PackageId PackageId { get; }
    public long PackageRevision { get; }
    public DesignRevisionHash DesignRevisionHash { get; }

    [CanonicalCollection(CanonicalCollectionSemantics.Set)]
    public IReadOnlyList<ArtifactManifestEntry> Entries { get; }
}

/// <summary>A named set of artifacts inspected or released together; its hash covers the set in any order.</summary>
public sealed record ArtifactSet(string SetId, string Kind, IReadOnlyList<ArtifactRef> Artifacts)
{
    [CanonicalCollection(CanonicalCollectionSemantics.Set)]
    public IReadOnlyList<ArtifactRef> Artifacts { get; init; } = ContractPrimitives.Freeze(Artifacts);

    [JsonIgnore]
    public ArtifactSetHash Hash => new(CanonicalDesignJson.ComputeHash(this));
}

/// <summary>Qualification level reached by one artifact, with the report that supports it.</summary>
public sealed record ArtifactQualification(ArtifactRef Artifact, ArtifactQualificationLevel Level, VerificationReportId? ReportId = null);

/// <summary>Hash a package had under a legacy hashing scheme, kept to trace it to its current hash.</summary>
public sealed record LegacyPackageHashProvenance(string Algorithm, string LegacyHash, DesignRevisionHash CurrentHash);
