/*
 * Binds one domain's document to an artifact reference, together with the schema ID and version it
 * is written in. The constructor rejects an unknown ID, blank text and a null artifact, so every
 * instance carries all of them. extensionData is handed on to the base record.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using TorlaVo.Core.Design.Contracts;

namespace TorlaVo.Core.Design.Artifacts;

/// <summary>Artifact that holds one domain's document (by domain ID) in a declared schema and version.</summary>
public sealed record DomainArtifactRef : ExtensibleDesignRecord
{
    [JsonConstructor]
    public DomainArtifactRef(
        DomainArtifactRefId id,
        string domainId,
        string schemaId,
        string schemaVersion,
        ArtifactRef artifact,
        IReadOnlyDictionary<string, JsonElement>? extensionData = null)
        : base(extensionData)
    {
        if (!id.IsKnown) throw new ArgumentException("Domain artifact ID must be known.", nameof(id));
        Id = id;
        DomainId = ContractPrimitives.RequireText(domainId, nameof(domainId));
        SchemaId = ContractPrimitives.RequireText(schemaId, nameof(schemaId));
        SchemaVersion = ContractPrimitives.RequireText(schemaVersion, nameof(schemaVersion));
        // ArtifactRef's own constructors check its path and hashes, so only null is checked here.
        Artifact = artifact ?? throw new ArgumentNullException(nameof(artifact));
    }

    public DomainArtifactRefId Id { get; }

    public string DomainId { get; }

    public string SchemaId { get; }

    public string SchemaVersion { get; }

    public ArtifactRef Artifact { get; }
}
