/*
 * Derives part-replacement keys and operation ids, and turns raw bytes into authoritative
 * electrical inputs whose identity, input record and file bytes are recorded together.
 */
using System.Linq;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Contracts;

namespace TorlaVo.Specification;

public sealed partial class SpecificationEdit
{
    private sealed partial class PartReplacementBuilder
    {
        private CreationKey Key(string value) => new($"part-replacement/{EditKey}/{value}");
        /// <summary>
        /// The key number is the current operation count, so the same id comes back until an
        /// operation is added.
        /// </summary>
        private DesignOperationId Operation() => DesignOperationId.Derive(Snapshot.Root.PackageId, Key("operation/" + _operations.Count));

        private ArtifactRef Input(byte[] bytes, string kind, string suffix, string role)
        {
            var hash = ArtifactHash.Compute(bytes);
            // The path uses the hash text minus its first seven characters, and any suffix other
            // than ".json" is typed text/plain.
            var artifact = new ArtifactRef("inputs/electrical/" + kind + "-" + hash.ToString()[7..] + suffix, hash, suffix == ".json" ? "application/json" : "text/plain", "specification-workbench");
            // A matching path and hash means the input is already recorded, so registration and
            // file storage are skipped.
            if (_inputs.Any(input => input.Artifact.RelativePath == artifact.RelativePath && input.Artifact.ContentHash == artifact.ContentHash)) return artifact;
            var scope = IdentityCreationScope.ForPackage(Snapshot.Root.PackageId);
            var key = Key("input/" + kind + "/" + hash);
            var id = DesignAuthoritativeInputId.Derive(Snapshot.Root.PackageId, scope, key);
            _registry = _registry.Register(IdentityBinding.CreateDerived(id.Value, scope, key));
            _inputs.Add(new AuthoritativeDesignInput(id, role, "independent-input", artifact));
            _files.Add(artifact.RelativePath, bytes);
            return artifact;
        }
    }
}
