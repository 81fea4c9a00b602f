/*
 * Prepares the on-disk layout and the change authorization for publishing a qualified schematic
 * package. The layout fixes every path under the workflow's directory and lists the relative paths
 * a publication may touch. The authorization builds one sealed change set holding a single
 * SetDomainArtifactRef operation, which points the design's schematic domain artifact at the
 * manifest snapshot. It adds a registry containing only that operation's executor. The result
 * record bundles the opened transaction, its preview and verification with the authorization and
 * plan.
 */
using TorlaVo.AI.Design.Transactions;
using TorlaVo.AI.Ir;
using TorlaVo.AI.Models.Workflow;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Changes;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.AI.Services.Workflow;

/// <summary>
/// Where a qualified schematic publication writes, all inside the workflow's own directory
/// (<c>.torlavo/design-workflows/&lt;id&gt;/</c>): the workflow file, the sealed package under
/// <c>schematic-package/</c> and the Core domain-artifact snapshot of the package manifest. The
/// allowed paths are relative to that directory with '/' separators.
/// </summary>
internal sealed class SchematicQualifiedArtifactPublicationLayout
{
    /// <summary>
    /// These names are relative to the workflow directory; the constructor builds both the full
    /// paths and the allowed list from them.
    /// </summary>
    internal const string PackageDirectoryName = "schematic-package";
    internal const string ManifestSnapshotName = "schematic-domain-artifact.json";
    internal const string WorkflowFileName = "design-spec.json";

    /// <summary>
    /// For package files "a.kicad_sch" and "sub/b.kicad_sch", the allowed list is
    /// "design-spec.json", "schematic-domain-artifact.json", "schematic-package/a.kicad_sch",
    /// "schematic-package/sub/b.kicad_sch", in ordinal order.
    /// </summary>
    private SchematicQualifiedArtifactPublicationLayout(string workflowDirectoryPath, IReadOnlyList<string> packageRelativePaths)
    {
        WorkflowDirectoryPath = workflowDirectoryPath;
        PackageDirectoryPath = Path.Combine(workflowDirectoryPath, PackageDirectoryName);
        WorkflowPath = Path.Combine(workflowDirectoryPath, WorkflowFileName);
        ManifestSnapshotPath = Path.Combine(workflowDirectoryPath, ManifestSnapshotName);
        AllowedRelativePaths = Array.AsReadOnly(packageRelativePaths
            .Select(path => PackageDirectoryName + "/" + path)
            .Append(ManifestSnapshotName)
            .Append(WorkflowFileName)
            .Order(StringComparer.Ordinal)
            .ToArray());
    }

    internal string WorkflowDirectoryPath { get; }
    internal string PackageDirectoryPath { get; }
    internal string WorkflowPath { get; }
    internal string ManifestSnapshotPath { get; }
    internal IReadOnlyList<string> AllowedRelativePaths { get; }

    /// <summary>The layout of <paramref name="package"/> for <paramref name="workflow"/>; the workflow must name its project.</summary>
    internal static SchematicQualifiedArtifactPublicationLayout Create(DesignWorkflow workflow, SchematicQualifiedArtifactPackage package)
    {
        ArgumentNullException.ThrowIfNull(workflow);
        ArgumentNullException.ThrowIfNull(package);
        // Both the project path and the workflow id are required, because the directory is built
        // from them.
        if (string.IsNullOrWhiteSpace(workflow.ProjectPath) || string.IsNullOrWhiteSpace(workflow.WorkflowId))
            throw new InvalidOperationException("Qualified publication needs a workflow bound to a project.");
        // The path is made absolute so every path derived from the layout is absolute too.
        var directory = Path.GetFullPath(Path.Combine(workflow.ProjectPath, ".torlavo", "design-workflows", workflow.WorkflowId));
        var paths = package.Files.Select(file => file.RelativePath).ToArray();
        // Paths are split on '/' only. Empty, rooted and any path with an empty, "." or ".."
        // segment are rejected, such as "sub/../x" or "a//b".
        if (paths.Any(path => path.Length == 0 || Path.IsPathRooted(path) || path.Split('/').Any(part => part is "" or "." or "..")))
            throw new InvalidDataException("A qualified package file path leaves the package directory.");
        return new SchematicQualifiedArtifactPublicationLayout(directory, paths);
    }

    /// <summary>The full path of a path relative to the workflow directory.</summary>
    internal string AllowedFilePath(string relativePath) => Path.Combine(WorkflowDirectoryPath, relativePath.Replace('/', Path.DirectorySeparatorChar));

    /// <summary>The full path of a package file.</summary>
    internal string PackageFilePath(string relativePath) => Path.Combine(PackageDirectoryPath, relativePath.Replace('/', Path.DirectorySeparatorChar));
}

/// <summary>
/// The change set a qualified schematic publication may commit: one SetDomainArtifactRef that
/// creates the design's schematic domain artifact (when it has none) or replaces the current one,
/// pointing at the manifest snapshot by its content hash, on the current revision.
/// </summary>
internal sealed class SchematicQualifiedArtifactPublicationAuthorization
{
    /// <summary>
    /// This id selects the prior schematic artifact and is written into the new reference.
    /// </summary>
    internal const string SchematicDomainId = "schematic";

    private SchematicQualifiedArtifactPublicationAuthorization(
        DesignChangeSet changeSet, DesignOperationExecutorRegistry executorRegistry, DomainArtifactRef domainArtifact, bool createsDomainArtifact)
    {
        ChangeSet = changeSet;
        ExecutorRegistry = executorRegistry;
        DomainArtifact = domainArtifact;
        CreatesDomainArtifact = createsDomainArtifact;
    }

    internal DesignChangeSet ChangeSet { get; }
    internal DesignOperationExecutorRegistry ExecutorRegistry { get; }
    internal DomainArtifactRef DomainArtifact { get; }
    internal bool CreatesDomainArtifact { get; }

    internal static SchematicQualifiedArtifactPublicationAuthorization Create(
        DesignRevisionRoot baseRoot,
        DesignWorkflow workflow,
        SchematicQualifiedArtifactPackage package,
        SchematicQualifiedArtifactPublicationLayout layout,
        IReadOnlyList<DesignRevisionRoot> currentRootHistory)
    {
        ArgumentNullException.ThrowIfNull(baseRoot);
        ArgumentNullException.ThrowIfNull(workflow);
        ArgumentNullException.ThrowIfNull(package);
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(currentRootHistory);
        var packageId = baseRoot.PackageId;
        var prior = baseRoot.DesignContract.DomainArtifacts
            .Where(artifact => artifact.DomainId.Equals(SchematicDomainId, StringComparison.Ordinal)).ToArray();
        // Replacing assumes a single schematic artifact, so several are refused rather than
        // choosing one.
        if (prior.Length > 1) throw new InvalidOperationException("The design holds more than one schematic domain artifact.");
        var existing = prior.SingleOrDefault();
        var scope = IdentityCreationScope.ForPackage(packageId);
        var key = new CreationKey($"qualified-schematic:{workflow.WorkflowId}");
        // An existing artifact keeps its id, so the publication replaces it. Otherwise an id is
        // derived from the package, its scope and a key built from the workflow id.
        var id = existing?.Id ?? DomainArtifactRefId.Derive(packageId, scope, key);
        // The hash of the raw manifest bytes identifies the snapshot. It also feeds the operation
        // id, the change-set id and the change-set label.
        var contentHash = ArtifactHash.Compute(package.ManifestBytes.AsSpan());
        var manifest = package.Manifest.Body;
        // The artifact points at the snapshot file relative to the workflow directory, typed as
        // JSON.
        var reference = new DomainArtifactRef(
            id, SchematicDomainId, manifest.SchemaId, manifest.SchemaVersion.ToString(System.Globalization.CultureInfo.InvariantCulture),
            new ArtifactRef(SchematicQualifiedArtifactPublicationLayout.ManifestSnapshotName, contentHash, "application/json",
                "torlavo.ai.qualified-schematic-publication"));
        // A creation binding is supplied only when the artifact is new; a replacement passes the
        // old content hash instead.
        var creation = existing is null ? new CreationBinding(id.Value.Kind, scope, key, id.Value) : null;
        // The catalog entry's kind, version, payload schema and executor id are reused for the
        // registry below, so the operation and its executor match.
        var entry = OperationCatalogV1.GetRequired("SetDomainArtifactRef");
        // A new artifact requires its id to be absent. A replacement requires the existing
        // snapshot to still carry its recorded hash, so an artifact changed since baseRoot fails
        // the precondition.
        var operation = new SetDomainArtifactRefOperation(
            DesignOperationId.Derive(packageId, new CreationKey($"qualified-schematic-publication:{contentHash}")),
            entry.OperationKind, entry.OperationVersion, [id.Value], entry.PayloadSchemaId, entry.ExecutorId,
            new SetDomainArtifactRefPayload(reference, creation, existing?.Artifact.ContentHash),
            preconditions: [existing is null
                ? new DesignPrecondition("object-absent", ObjectId: id.Value)
                : new DesignPrecondition("artifact-hash-equals", TargetPath: existing.Artifact.RelativePath, ExpectedHash: existing.Artifact.ContentHash)]);
        // The base hash covers the root and its history. Combining it with the content hash gives
        // the same manifest a new change-set id on a new revision.
        var baseHash = DesignTransactionCoordinator.ComputeCurrentRevisionHash(baseRoot, currentRootHistory);
        var changeSet = new DesignChangeSet(
                "torlavo.design.change-set", "v1",
                DesignChangeSetId.Derive(packageId, new CreationKey($"qualified-schematic-publication:{baseHash}:{contentHash}")),
                baseHash, [operation],
                new DesignImpactSet([id.Value], ["schematic"], [id]),
                Array.Empty<DesignPrecondition>(),
                $"qualified-schematic-publication:{workflow.WorkflowId}:{contentHash}")
            .Seal();
        // The registry holds only the one executor this operation needs.
        var registry = new DesignOperationExecutorRegistry(
        [
            new DesignOperationExecutorRegistration(entry.OperationKind, entry.OperationVersion, entry.PayloadSchemaId, entry.ExecutorId),
        ]);
        // Creation is flagged exactly when no prior schematic artifact existed.
        return new SchematicQualifiedArtifactPublicationAuthorization(changeSet, registry, reference, existing is null);
    }
}

/// <summary>A prepared qualified schematic publication: the open transaction, its preview and verification, what authorized it and the plan it runs.</summary>
internal sealed record SchematicQualifiedArtifactPublicationResult(
    DesignTransaction Transaction,
    DesignTransactionPreview Preview,
    DesignTransactionVerification Verification,
    SchematicQualifiedArtifactPublicationAuthorization Authorization,
    SchematicQualifiedArtifactPublicationPlan Plan);
