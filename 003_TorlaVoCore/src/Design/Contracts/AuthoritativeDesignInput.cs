using System.Text.Json;
using System.Text.Json.Serialization;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Core.Design.Contracts;

/// <summary>
/// An artifact the design revision rests on: what kind of input it is (for example
/// "imported-design" or "approved-physical-plan"), how it depends on earlier work
/// ("independent-input" or "ancestor-revision" with that revision's hash), and its artifact.
/// </summary>
public sealed record AuthoritativeDesignInput : ExtensibleDesignRecord
{
    [JsonConstructor]
    public AuthoritativeDesignInput(
        DesignAuthoritativeInputId id,
        string kind,
        string dependencyKind,
        ArtifactRef artifact,
        string? sourceObjectKey = null,
        ArtifactRef? identityMapping = null,
        IReadOnlyList<DesignAuthoritativeInputId>? inputDependencies = null,
        DesignRevisionHash? ancestorDesignRevisionHash = null,
        IReadOnlyDictionary<string, JsonElement>? extensionData = null)
        : base(extensionData)
    {
        if (!id.IsKnown) throw new ArgumentException("Input ID must be known.", nameof(id));
        Id = id;
        Kind = ContractPrimitives.RequireText(kind, nameof(kind));
        DependencyKind = ContractPrimitives.RequireText(dependencyKind, nameof(dependencyKind));
        // An ancestor-revision input names the revision it came from; no other input does.
        if ((DependencyKind == "ancestor-revision") != ancestorDesignRevisionHash is { IsKnown: true })
            throw new ArgumentException("An ancestor-revision input needs the ancestor's hash, and only it.", nameof(ancestorDesignRevisionHash));
        Artifact = artifact ?? throw new ArgumentNullException(nameof(artifact));
        SourceObjectKey = ContractPrimitives.OptionalText(sourceObjectKey, nameof(sourceObjectKey));
        IdentityMapping = identityMapping;
        InputDependencies = ContractPrimitives.Freeze(inputDependencies);
        AncestorDesignRevisionHash = ancestorDesignRevisionHash;
    }

    /// <summary>The same input with the ancestor hash and extension data before the input dependencies.</summary>
    public AuthoritativeDesignInput(
        DesignAuthoritativeInputId id,
        string kind,
        string dependencyKind,
        ArtifactRef artifact,
        string? sourceObjectKey,
        ArtifactRef? identityMapping,
        DesignRevisionHash? ancestorDesignRevisionHash,
        IReadOnlyDictionary<string, JsonElement>? extensionData,
        IReadOnlyList<DesignAuthoritativeInputId>? inputDependencies)
        : this(id, kind, dependencyKind, artifact, sourceObjectKey, identityMapping, inputDependencies,
            ancestorDesignRevisionHash, extensionData)
    {
    }

    public DesignAuthoritativeInputId Id { get; init; }

    public string Kind { get; init; }

    public string DependencyKind { get; }

    public ArtifactRef Artifact { get; }

    public string? SourceObjectKey { get; }

    public ArtifactRef? IdentityMapping { get; }

    [CanonicalCollection(CanonicalCollectionSemantics.Set)]
    public IReadOnlyList<DesignAuthoritativeInputId> InputDependencies { get; init; }

    public DesignRevisionHash? AncestorDesignRevisionHash { get; }
}
