using System.Security.Cryptography;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Specification;

public sealed partial class SpecificationEdit
{
    /// <summary>The canonical bytes of a change, recorded as the rationale of the edit made from it.</summary>
    private static byte[] Canonical<T>(T change) => CanonicalDesignJson.SerializeToUtf8Bytes(change);

    /// <summary>
    /// The edited text of one field among an object's changed fields; a field left out of the
    /// changes keeps its prior value, and a missing prior value becomes empty text.
    /// </summary>
    private static string Required(IEnumerable<SpecificationMarkdownChange> group, string field, string? prior) =>
        group.FirstOrDefault(change => change.Field == field)?.After ?? prior ?? "";

    /// <summary>Blank or whitespace-only text is treated as absent.</summary>
    private static string? Optional(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;

    /// <summary>
    /// Replaces the retained mechanical definition behind a prior artifact with the canonical bytes
    /// of its new value, stored under a content-addressed path, and returns the new artifact. The
    /// input keeps its identity unless another input depends on it; then the new definition is
    /// appended as its own input with a derived id registered in the registry, and the prior one
    /// stays for its dependants.
    /// </summary>
    private static ArtifactRef Update<T>(
        ArtifactRef prior,
        T value,
        string kind,
        Dictionary<string, byte[]> files,
        List<AuthoritativeDesignInput> inputs,
        ref IdentityRegistry registry)
    {
        byte[] bytes = CanonicalDesignJson.SerializeToUtf8Bytes(value);
        string hash = Convert.ToHexStringLower(SHA256.HashData(bytes));
        ArtifactRef artifact = SpecificationSnapshot.Artifact($"inputs/mechanics/{kind}-{hash}.json", bytes);
        files[artifact.RelativePath] = bytes;
        // Identical content is already retained, so nothing about the inputs changes.
        if (inputs.Any(existing => SpecificationMeasurement.SameSource(existing.Artifact, artifact))) return artifact;
        int index = inputs.FindIndex(item => SpecificationMeasurement.SameSource(item.Artifact, prior));
        if (index < 0) throw new InvalidOperationException("The current board definition is not a retained authoritative input.");
        AuthoritativeDesignInput input = inputs[index];
        if (input.Kind != "physical-definition")
            throw new InvalidOperationException("The current mechanical input has another semantic role; reconcile that input before replacing it.");
        if (inputs.Any(other => other.InputDependencies.Contains(input.Id)))
        {
            IdentityCreationScope scope = IdentityCreationScope.ForPackage(registry.PackageId);
            CreationKey key = new($"mechanics/{kind}/{hash}");
            DesignAuthoritativeInputId id = DesignAuthoritativeInputId.Derive(registry.PackageId, scope, key);
            inputs.Add(new AuthoritativeDesignInput(id, input.Kind, input.DependencyKind, artifact, input.SourceObjectKey,
                input.IdentityMapping, input.InputDependencies, input.AncestorDesignRevisionHash, input.ExtensionData));
            registry = new IdentityRegistry(registry.SchemaId, registry.SchemaVersion, registry.PackageId,
                registry.ActiveBindings.Append(IdentityBinding.CreateDerived(id.Value, scope, key)).ToArray(),
                registry.Tombstones, registry.SupersessionEdges, registry.ExtensionData);
        }
        else inputs[index] = new AuthoritativeDesignInput(input.Id, input.Kind, input.DependencyKind, artifact, input.SourceObjectKey,
            input.IdentityMapping, input.InputDependencies, input.AncestorDesignRevisionHash, input.ExtensionData);
        return artifact;
    }

    /// <summary>The working state a mechanical replacement reads and extends.</summary>
    private struct MechanicalEditBuilder
    {
        internal SpecificationSnapshot snapshot;
        internal string editKey;
        internal List<AuthoritativeDesignInput> inputs;
        internal IdentityRegistry registry;
        internal Dictionary<string, byte[]> files;
    }

    /// <summary>The changed fields of the one document object being edited.</summary>
    private struct MarkdownEditBuilder
    {
        internal IEnumerable<SpecificationMarkdownChange> group;
    }
}
