using System.Text;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Changes;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Logical;
using TorlaVo.Core.Design.Serialization;
using TorlaVo.Core.Design.Verification;

namespace TorlaVo.Specification;

/// <summary>
/// One immutable specification revision: the design package, its revision root and the exact files
/// it retains. Edits never change a snapshot; they materialize a successor from its exported files.
/// </summary>
public sealed class SpecificationSnapshot
{
    private const string PackagePath = "design-package.json", ManifestPath = "artifact-manifest.json";
    private const string PackageSchemaId = "torlavo.design.package", SchemaVersion = "v1";
    private const string Producer = "specification-workbench";
    private readonly Dictionary<string, byte[]> _files;

    private SpecificationSnapshot(DesignPackage package, Dictionary<string, byte[]> files)
    {
        Package = package;
        _files = files;
    }

    /// <summary>The design package stored as design-package.json.</summary>
    public DesignPackage Package { get; }
    /// <summary>The revision root the package carries.</summary>
    public DesignRevisionRoot Root => Package.RevisionRoot;
    /// <summary>The verified hash of this revision, chained to its predecessors.</summary>
    public DesignRevisionHash RevisionHash => Package.DesignRevisionHash;
    /// <summary>The logical design graph of the revision root.</summary>
    public LogicalDesignGraph Graph => Root.LogicalDesignGraph;

    /// <summary>
    /// Opens a file set by relative path and verifies it: the package and manifest agree, the
    /// revision hash matches the root and its retained lineage, every referenced artifact holds the
    /// bytes its hash names, and retained evidence is bound.
    /// </summary>
    public static SpecificationSnapshot Open(IReadOnlyDictionary<string, byte[]> files)
    {
        ArgumentNullException.ThrowIfNull(files);
        Dictionary<string, byte[]> copy = files.ToDictionary(pair => ArtifactRef.ValidatePortableRelativePath(pair.Key),
            pair => pair.Value?.ToArray() ?? throw new InvalidDataException("A specification file has no content."), StringComparer.Ordinal);
        if (!copy.TryGetValue(PackagePath, out byte[]? packageBytes))
            throw new InvalidDataException("The specification has no design package.");
        DesignPackage package = CanonicalDesignJson.Deserialize<DesignPackage>(new UTF8Encoding(false, true).GetString(packageBytes))
            ?? throw new InvalidDataException("The design package is empty.");
        DesignRevisionRoot root = package.RevisionRoot ?? throw new InvalidDataException("The design package has no revision root.");
        if (package.PackageId != root.PackageId || package.Revision != root.Revision)
            throw new InvalidDataException("The design package describes a different revision.");
        if (!copy.TryGetValue(ManifestPath, out byte[]? manifestBytes) ||
            !manifestBytes.AsSpan().SequenceEqual(CanonicalDesignJson.SerializeToUtf8Bytes(package.ArtifactManifest)))
            throw new InvalidDataException("The artifact manifest differs from the design package.");
        var snapshot = new SpecificationSnapshot(package, copy);
        IReadOnlyList<DesignRevisionRoot> history = snapshot.GetPredecessorHistory();
        // Revision 1 hashes on its own; a successor hashes against its predecessor and the
        // predecessor's own ancestors.
        DesignRevisionHash expected = root.Revision == 1
            ? DesignRevisionHasher.Compute(root)
            : DesignRevisionHasher.ComputeSuccessor(history[^1], root, history.Take(history.Count - 1).ToArray());
        if (expected != package.DesignRevisionHash)
            throw new InvalidDataException("The design package hash does not match its revision and history.");
        foreach (ArtifactRef artifact in root.AuthoritativeInputs.Select(input => input.Artifact)
                     .Concat(package.ArtifactManifest.Entries.Select(entry => entry.Artifact)))
        {
            if (!copy.TryGetValue(artifact.RelativePath, out byte[]? bytes) || ArtifactHash.Compute(bytes) != artifact.ContentHash)
                throw new InvalidDataException($"The retained artifact '{artifact.RelativePath}' is missing or altered.");
        }
        SpecificationEvidence.ValidateRetained(package, copy);
        return snapshot;
    }

    /// <summary>
    /// Writes a draft package for a revision root whose hash the caller computed, beside the given
    /// files, and opens the result. The predecessor's evidence belongs to its own revision: the
    /// draft starts with an empty ledger, and its manifest lists the root's authoritative inputs.
    /// </summary>
    public static SpecificationSnapshot MaterializeDraft(
        DesignRevisionRoot root, DesignRevisionHash revisionHash, IReadOnlyDictionary<string, byte[]> files)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(files);
        Dictionary<string, byte[]> next = files.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        ArtifactManifestEntry[] entries = root.AuthoritativeInputs
            .Select(input => new ArtifactManifestEntry(input.Kind, "authoritative-input", input.Artifact))
            .DistinctBy(entry => entry.Artifact.RelativePath, StringComparer.Ordinal)
            .ToArray();
        var manifest = new ArtifactManifest("torlavo.design.artifact-manifest", SchemaVersion,
            Derive(root.PackageId, "artifact-manifest"), root.PackageId, root.Revision, revisionHash, entries);
        var ledger = new EvidenceLedger("torlavo.design.evidence-ledger", SchemaVersion,
            Derive(root.PackageId, "evidence-ledger"), root.PackageId, root.Revision, revisionHash,
            Array.Empty<EvidenceRecord>(), Array.Empty<VerificationReport>(), Array.Empty<GateDecision>(), null, null);
        var package = new DesignPackage(PackageSchemaId, SchemaVersion, root.PackageId, root.Revision,
            root.ParentRevision, root.ParentDesignRevisionHash, revisionHash, root, manifest,
            Array.Empty<ArtifactSet>(), ledger, new ApprovalLedger("torlavo.design.approval-ledger", SchemaVersion, root.PackageId),
            Array.Empty<DesignProposal>(), Array.Empty<ArtifactRef>(), Array.Empty<ArtifactQualification>(),
            Array.Empty<LegacyPackageHashProvenance>());
        next[PackagePath] = CanonicalDesignJson.SerializeToUtf8Bytes(package);
        next[ManifestPath] = CanonicalDesignJson.SerializeToUtf8Bytes(manifest);
        return Open(next);
    }

    /// <summary>A reference to a JSON artifact written by the specification workbench, hashed over its exact bytes.</summary>
    public static ArtifactRef Artifact(string path, byte[] bytes) =>
        new(path, ArtifactHash.Compute(bytes), "application/json", Producer, "v1");

    /// <summary>A copy of every retained file by relative path; changing it does not change the snapshot.</summary>
    public IReadOnlyDictionary<string, byte[]> ExportFiles() =>
        _files.ToDictionary(pair => pair.Key, pair => pair.Value.ToArray(), StringComparer.Ordinal);

    /// <summary>The roots of revisions 1 to the one before this, read from history/revision-N.json, oldest first.</summary>
    public IReadOnlyList<DesignRevisionRoot> GetPredecessorHistory()
    {
        var history = new List<DesignRevisionRoot>();
        for (long revision = 1; revision < Root.Revision; revision++)
        {
            if (!_files.TryGetValue($"history/revision-{revision}.json", out byte[]? bytes))
                throw new InvalidDataException("The specification is missing part of its revision history.");
            DesignRevisionRoot root = CanonicalDesignJson.Deserialize<DesignRevisionRoot>(new UTF8Encoding(false, true).GetString(bytes));
            if (root.PackageId != Root.PackageId || root.Revision != revision)
                throw new InvalidDataException("The retained revision history belongs to another revision.");
            history.Add(root);
        }
        return history.AsReadOnly();
    }

    /// <summary>Refuses edits of a revision that carries qualified artifacts; those are changed only through a new draft.</summary>
    public void RequireUnqualifiedDraft()
    {
        if (Package.ArtifactSets.Count != 0 || Package.ArtifactQualifications.Count != 0)
            throw new InvalidOperationException("This specification revision carries qualified artifacts. Start a new draft before editing.");
    }

    /// <summary>True when both snapshots retain exactly the same paths with the same bytes.</summary>
    public bool HasSameContent(SpecificationSnapshot other)
    {
        ArgumentNullException.ThrowIfNull(other);
        return _files.Count == other._files.Count && _files.All(pair =>
            other._files.TryGetValue(pair.Key, out byte[]? bytes) && bytes.AsSpan().SequenceEqual(pair.Value));
    }

    private static StableDesignId Derive(PackageId packageId, string kind) =>
        StableIdDerivation.Derive(packageId, kind, IdentityScope.ForPackage(packageId), new CreationKey(kind));
}
