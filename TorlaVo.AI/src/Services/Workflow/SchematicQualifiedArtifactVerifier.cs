/*
 * Gates the schematic-generation stage on one recorded qualified package manifest. Verify checks
 * the stage's generation mode and persisted qualification identity, then resolves the manifest
 * inside the project. It loads every file under the manifest's directory into a map keyed by
 * relative path and hands that map, with the identity, to the package reader. Every failure after
 * the argument check becomes an Error finding. RequireCurrent runs Verify, throws if there are
 * findings, then reads the package again to return its model. Two small adapters forward
 * transaction readback verification and precondition validation to a publication plan.
 */
using TorlaVo.AI.Design.Transactions;
using TorlaVo.AI.Ir;
using TorlaVo.AI.Models.Workflow;
using TorlaVo.Core.Design.Artifacts;

namespace TorlaVo.AI.Services.Workflow;

/// <summary>
/// Mandatory transaction verifier; its whole check is delegated to the plan's
/// VerifyTransactionAsync.
/// </summary>
internal sealed class SchematicQualifiedArtifactTransactionVerifier(
    SchematicQualifiedArtifactPublicationPlan plan) : IDesignTransactionVerifier
{
    internal const string VerifierId = "qualified-schematic-publication-readback/v1";

    internal SchematicQualifiedArtifactPublicationPlan Plan { get; } =
        plan ?? throw new ArgumentNullException(nameof(plan));

    public string Id => VerifierId;
    public bool IsMandatory => true;

    public ValueTask<DesignTransactionVerificationResult> VerifyAsync(
        DesignTransactionContext context,
        CancellationToken cancellationToken)
        => Plan.VerifyTransactionAsync(context, cancellationToken);
}

/// <summary>
/// Forwards precondition validation unchanged to the plan.
/// </summary>
internal sealed class SchematicQualifiedArtifactPublicationPreconditionEvaluator(
    SchematicQualifiedArtifactPublicationPlan plan) : IDesignTransactionPreconditionEvaluator
{
    internal SchematicQualifiedArtifactPublicationPlan Plan { get; } =
        plan ?? throw new ArgumentNullException(nameof(plan));

    public ValueTask ValidateAsync(
        DesignTransactionContext context,
        CancellationToken cancellationToken)
        => Plan.ValidatePreconditionsAsync(context, cancellationToken);
}

/// <summary>
/// Binds the schematic gate to the self-authenticating physical package instead of to a generic file list.
/// </summary>
public sealed class SchematicQualifiedArtifactVerifier : IStageVerifier
{
    public WorkflowStage Stage => WorkflowStage.SchematicGeneration;

    public IReadOnlyList<ReviewFinding> Verify(DesignWorkflow workflow)
    {
        ArgumentNullException.ThrowIfNull(workflow);

        // Only ConnectorAnchored passes; a null mode map, an absent entry or any other mode all
        // yield the same single error.
        if (workflow.StageGenerationModes is null
            || !workflow.StageGenerationModes.TryGetValue(Stage, out GenerationMode mode)
            || mode != GenerationMode.ConnectorAnchored)
        {
            return [Error("The schematic is explicitly unqualified: legacy, missing, or unknown generation mode cannot satisfy the production schematic package gate.")];
        }

        // The identity read here is the value the package reader checks the package against, so a
        // blank one stops the gate before any file is touched.
        if (workflow.StageQualificationIdentities is null
            || !workflow.StageQualificationIdentities.TryGetValue(Stage, out string? requiredIdentity)
            || string.IsNullOrWhiteSpace(requiredIdentity))
        {
            return [Error("The schematic is unqualified because its persisted logical-input identity is missing. Regenerate and publish a current qualified schematic package.")];
        }

        if (workflow.Artifacts is null || !workflow.Artifacts.TryGetValue(Stage, out List<string>? artifacts) || artifacts is null)
        {
            return [MissingManifest()];
        }

        // This filter is case-insensitive, but ResolveManifestPath demands the exact lower-case
        // name, so "Qualified-Schematic-Manifest.json" is found here, then throws below and is
        // reported as unreadable.
        string[] manifests = [.. artifacts.Where(IsManifestArtifactName)];
        if (manifests.Length == 0)
        {
            return [MissingManifest()];
        }
        if (manifests.Length != 1)
        {
            return
            [
                Error(
                    "The schematic package manifest is ambiguous: " + manifests.Length +
                    " manifest artifacts are recorded; exactly one is required."),
            ];
        }

        // Path resolution, disk reads and parsing all sit inside this try, so IO and validation
        // exceptions come back as a finding instead of escaping Verify.
        try
        {
            string manifestPath = ResolveManifestPath(workflow, manifests[0]);
            Dictionary<string, ReadOnlyMemory<byte>> allPackageFiles = ReadPackageClosure(manifestPath);
            SchematicQualifiedArtifactReadResult result = SchematicQualifiedArtifactPackageReader.Read(
                allPackageFiles,
                requiredIdentity);
            // An empty list means the gate passed; each issue otherwise becomes one finding such
            // as "Qualified schematic package rejected (CODE at 'sheets/a.json'): diagnostic",
            // with the path part left out when RelativePath is null.
            return result.IsComplete
                ? []
                : [.. result.Issues.Select(issue => Error(
                    $"Qualified schematic package rejected ({issue.Code}" +
                    (issue.RelativePath is null ? string.Empty : $" at '{issue.RelativePath}'") +
                    "): " + issue.Diagnostic))];
        }
        catch (Exception exception)
        {
            // Only the exception's type name is reported, not its message.
            return [Error("Qualified schematic package could not be read safely (" + exception.GetType().Name + "); the stage remains unqualified.")];
        }
    }

    internal static SchematicQualifiedArtifactReadModel RequireCurrent(DesignWorkflow workflow)
    {
        // A successful Verify means both dictionaries are non-null and exactly one manifest is
        // recorded, which is what the null-forgiving lookups and Single below rely on.
        IReadOnlyList<ReviewFinding> findings = new SchematicQualifiedArtifactVerifier().Verify(workflow);
        if (findings.Count != 0)
        {
            throw new InvalidDataException(
                "The published schematic must be current before board generation: " +
                string.Join("; ", findings.Select(finding => finding.Description)));
        }

        string manifestPath = ResolveManifestPath(
            workflow,
            workflow.Artifacts![WorkflowStage.SchematicGeneration].Single(IsManifestArtifactName));

        // The package is read from disk a second time here rather than reusing the read done
        // inside Verify.
        return SchematicQualifiedArtifactPackageReader.Read(
                ReadPackageClosure(manifestPath),
                workflow.StageQualificationIdentities![WorkflowStage.SchematicGeneration])
            .RequireModel();
    }

    private static string ResolveManifestPath(DesignWorkflow workflow, string recordedPath)
    {
        // Exact, case-sensitive filename match.
        if (!Path.GetFileName(recordedPath)
            .Equals("qualified-schematic-manifest.json", StringComparison.Ordinal))
        {
            throw new InvalidDataException("The recorded manifest filename is not canonical.");
        }
        if (string.IsNullOrWhiteSpace(workflow.ProjectPath))
        {
            throw new InvalidDataException("The workflow project path is absent.");
        }

        string projectRoot = Path.GetFullPath(workflow.ProjectPath);
        // A relative recorded path is joined to the project root, and an absolute one is used
        // as-is. GetFullPath collapses "..", so "../other/qualified-schematic-manifest.json" ends
        // up outside the root and is rejected below.
        string manifestPath = Path.GetFullPath(Path.IsPathFullyQualified(recordedPath)
            ? recordedPath
            : Path.Combine(projectRoot, recordedPath));
        if (!IsWithinRoot(manifestPath, projectRoot))
        {
            throw new InvalidDataException("The recorded manifest is outside the workflow project.");
        }
        if (!File.Exists(manifestPath))
        {
            throw new FileNotFoundException(
                "The explicitly recorded qualified schematic manifest is absent.",
                manifestPath);
        }

        return manifestPath;
    }

    private static Dictionary<string, ReadOnlyMemory<byte>> ReadPackageClosure(string manifestPath)
    {
        // The package is the manifest's directory and everything beneath it, including the
        // manifest itself.
        string packageRoot = Path.GetDirectoryName(manifestPath)
            ?? throw new InvalidDataException("The qualified schematic manifest has no package directory.");
        var files = new Dictionary<string, ReadOnlyMemory<byte>>(StringComparer.Ordinal);
        var caseNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Ordinal ordering makes the enumeration order the same on every run and file system.
        foreach (string filePath in Directory.EnumerateFiles(
                     packageRoot,
                     "*",
                     SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            string fullPath = Path.GetFullPath(filePath);
            // Files that are reparse points, such as symbolic links, are refused, as is anything
            // that resolves outside the package directory.
            if (!IsWithinRoot(fullPath, packageRoot)
                || (File.GetAttributes(fullPath) & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidDataException("The package contains a path outside its physical package root.");
            }

            // Separators are normalised so that "sheets\a.json" on Windows becomes the key
            // "sheets/a.json".
            string relativePath = Path.GetRelativePath(packageRoot, fullPath).Replace('\\', '/');
            relativePath = ArtifactRef.ValidatePortableRelativePath(relativePath);
            // The case-insensitive set rejects "A.json" beside "a.json" even on case-sensitive
            // file systems. Because Add fails first, the colliding file's bytes are never read.
            if (!caseNames.Add(relativePath)
                || !files.TryAdd(relativePath, File.ReadAllBytes(fullPath)))
            {
                throw new InvalidDataException("The package contains duplicate or case-colliding paths.");
            }
        }

        return files;
    }

    private static bool IsManifestArtifactName(string artifact) =>
        !string.IsNullOrWhiteSpace(artifact)
        && Path.GetFileName(artifact).Equals(
            "qualified-schematic-manifest.json",
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Appending the separator before the prefix test stops root "/proj" from matching
    /// "/proj-old/x". It also means the root path itself never counts as inside. Comparison ignores
    /// case only on Windows.
    /// </summary>
    private static bool IsWithinRoot(string candidatePath, string rootPath)
    {
        string fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(rootPath));
        StringComparison comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        return Path.GetFullPath(candidatePath).StartsWith(
            fullRoot + Path.DirectorySeparatorChar,
            comparison);
    }

    private static ReviewFinding MissingManifest() =>
        Error("No explicit 'qualified-schematic-manifest.json' artifact is recorded; a schematic file alone is legacy/unqualified and cannot advance.");

    /// <summary>
    /// Every finding is tagged with the schematic-generation stage and severity "Error".
    /// </summary>
    private static ReviewFinding Error(string description) => new()
    {
        Stage = WorkflowStage.SchematicGeneration.ToString(),
        Severity = "Error",
        Description = description
    };
}
