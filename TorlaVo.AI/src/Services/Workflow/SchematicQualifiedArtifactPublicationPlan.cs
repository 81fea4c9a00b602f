/*
 * Publishes an S2-qualified schematic package into a workflow directory as one file-tree
 * transaction participant, then re-reads and checks what it wrote. The constructor checks the
 * source workflow and captures it as a byte snapshot. It then wires ApplyAsync and
 * ValidateReadBackAsync into the participant and builds a verifier and a precondition evaluator
 * around this same instance. ApplyAsync writes the package files, the manifest snapshot and an
 * advanced workflow, and it fills the two nullable fields. Read-back, verification and
 * ReadPublishedWorkflowAsync depend on those fields, so none of them can succeed before ApplyAsync
 * has run. Most later checks compare exact bytes against the captured snapshots, not parsed
 * values.
 */
using System.ComponentModel;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using TorlaVo.AI.Design.Transactions;
using TorlaVo.AI.Ir;
using TorlaVo.AI.Services;
using TorlaVo.AI.Services.Workflow;
using TorlaVo.AI.Specification;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.AI.Services.Workflow;

/// <summary>
/// Binds one S2-qualified schematic evidence package to complete package,
/// Core domain-artifact snapshot, and workflow read-back.
/// </summary>
internal sealed class SchematicQualifiedArtifactPublicationPlan
{
    /// <summary>
    /// Every serialize and deserialize call here uses these options. The byte comparisons against
    /// the persisted workflow file only hold when that file was written with the same settings.
    /// </summary>
    private static readonly JsonSerializerOptions s_workflowJsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly SchematicQualifiedArtifactPackage _package;
    private readonly TorlaVo.AI.Models.Workflow.DesignWorkflow _sourceWorkflow;
    /// <summary>
    /// Called at every root check, so the live root is read each time instead of a value captured
    /// at construction.
    /// </summary>
    private readonly Func<DesignRevisionRoot> _currentRootProvider;
    private readonly IReadOnlyList<DesignRevisionRoot> _currentRootHistory;
    private readonly SchematicQualifiedArtifactPublicationAuthorization _authorization;
    /// <summary>
    /// Baseline captured at construction. Preconditions use it to detect changes both to the
    /// in-memory source workflow and to the persisted workflow file.
    /// </summary>
    private readonly byte[] _sourceWorkflowBytes;
    /// <summary>
    /// Appended, unmapped, after the package paths in the schematic artifact list built by
    /// CreateOrderedArtifactPaths.
    /// </summary>
    private readonly IReadOnlyList<string> _retainedLayoutArtifacts;
    /// <summary>
    /// Null until ApplyAsync serializes the published workflow. After that, it is the exact
    /// expected content of the workflow file at every later read.
    /// </summary>
    private byte[]? _publishedWorkflowBytes;
    /// <summary>
    /// Copy of the workflow before the stage advance, with the verifier findings merged in.
    /// VerifyTransactionAsync runs the stage verifiers again on a clone of it.
    /// </summary>
    private TorlaVo.AI.Models.Workflow.DesignWorkflow? _verificationWorkflow;

    internal SchematicQualifiedArtifactPublicationPlan(
        SchematicQualifiedArtifactPackage package,
        TorlaVo.AI.Models.Workflow.DesignWorkflow sourceWorkflow,
        Func<DesignRevisionRoot> currentRootProvider,
        SchematicQualifiedArtifactPublicationAuthorization authorization,
        SchematicQualifiedArtifactPublicationLayout layout,
        IReadOnlyList<DesignRevisionRoot> currentRootHistory)
    {
        _package = package ?? throw new ArgumentNullException(nameof(package));
        _sourceWorkflow = sourceWorkflow ?? throw new ArgumentNullException(nameof(sourceWorkflow));
        _currentRootProvider = currentRootProvider ??
            throw new ArgumentNullException(nameof(currentRootProvider));
        // Copied with ToArray, so later changes to the caller's list cannot alter the revision
        // hash computed in ValidateCurrentRootAuthority.
        _currentRootHistory = Array.AsReadOnly(currentRootHistory.ToArray());
        _authorization = authorization ??
            throw new ArgumentNullException(nameof(authorization));
        Layout = layout ?? throw new ArgumentNullException(nameof(layout));
        // Construction fails unless the workflow sits at SchematicGeneration with that stage not
        // Invalidated.
        ValidateWorkflowState(sourceWorkflow);
        _sourceWorkflowBytes = SerializeWorkflow(sourceWorkflow);
        // The retained layout paths are derived from a round-tripped copy of the captured bytes,
        // not from the live object.
        var retainedWorkflowSchemaRead = DeserializeWorkflow(_sourceWorkflowBytes);
        _retainedLayoutArtifacts = SpecificationSchematicGeneration.RetainedLayoutArtifacts(
            retainedWorkflowSchemaRead);
        // The apply and read-back callbacks are the private methods below. Writes are scoped to
        // the layout's workflow directory, its allowed relative paths and the authorized declared
        // impact set.
        Participant = new FileTreeTransactionParticipant(
            "qualified-schematic-publication-files/v1",
            Layout.WorkflowDirectoryPath,
            Layout.AllowedRelativePaths,
            authorization.ChangeSet.DeclaredImpactSet,
            ApplyAsync,
            null,
            ValidateReadBackAsync);
        // Both helpers receive this instance, so they share the captured snapshots and the fields
        // that ApplyAsync fills.
        Verifier = new SchematicQualifiedArtifactTransactionVerifier(this);
        PreconditionEvaluator = new SchematicQualifiedArtifactPublicationPreconditionEvaluator(this);
    }

    internal SchematicQualifiedArtifactPublicationLayout Layout { get; }
    internal IDesignTransactionParticipant Participant { get; }
    internal IDesignTransactionVerifier Verifier { get; }
    internal IDesignTransactionPreconditionEvaluator PreconditionEvaluator { get; }

    /// <summary>
    /// Re-reads the workflow file and requires it to be byte-identical to what ApplyAsync wrote.
    /// Any later change to the file throws InvalidDataException instead of returning a different
    /// workflow.
    /// </summary>
    internal async Task<TorlaVo.AI.Models.Workflow.DesignWorkflow> ReadPublishedWorkflowAsync(
        CancellationToken cancellationToken)
    {
        var expectedBytes = _publishedWorkflowBytes ??
            throw new InvalidOperationException("The publication has not materialized a workflow.");
        var actualBytes = await File.ReadAllBytesAsync(Layout.WorkflowPath, cancellationToken)
            .ConfigureAwait(false);
        if (!actualBytes.AsSpan().SequenceEqual(expectedBytes))
        {
            throw new InvalidDataException(
                "The accepted workflow bytes changed after verification.");
        }

        return DeserializeWorkflow(actualBytes);
    }

    /// <summary>
    /// Checks run in order: change-set hash, root authority, full staged read-back, then stage
    /// verifiers. Only unresolved findings whose severity is exactly "Error" cause Failed.
    /// Exceptions of the listed types become Indeterminate rather than Failed. Other types, such as
    /// OperationCanceledException, propagate.
    /// </summary>
    internal async ValueTask<DesignTransactionVerificationResult> VerifyTransactionAsync(
        DesignTransactionContext context,
        CancellationToken cancellationToken)
    {
        try
        {
            if (context.ChangeSet.DesignChangeSetHash !=
                _authorization.ChangeSet.DesignChangeSetHash)
            {
                // A mismatched change set is reported as a Failed result, not thrown.
                return Verification(DesignTransactionVerificationStatus.Failed,
                    "The staged transaction does not carry the authorized schematic publication change set.");
            }
            // Throws InvalidOperationException on a root mismatch, which the filter below turns
            // into Indeterminate.
            ValidateCurrentRootAuthority(context);

            await ValidateStagedStateAsync(cancellationToken).ConfigureAwait(false);
            var verificationWorkflow = _verificationWorkflow ??
                throw new InvalidOperationException(
                    "The verification workflow was not materialized.");
            // Works on a clone, so the verifiers cannot mutate the stored field. They see the
            // pre-advance workflow, with SchematicGeneration still current.
            var errors = StageVerifierRegistry.Verify(CloneWorkflow(verificationWorkflow))
                .Where(finding => finding.Severity.Equals("Error", StringComparison.Ordinal) &&
                    !finding.IsResolved)
                .ToArray();
            return errors.Length == 0
                ? Verification(DesignTransactionVerificationStatus.Passed,
                    "The sealed package, explicit root, exact assets, workflow binding, and stage gates passed fresh read-back.")
                : Verification(DesignTransactionVerificationStatus.Failed,
                    string.Join("; ", errors.Select(finding => finding.Description)));
        }
        catch (Exception exception) when (exception is
            ArgumentException or InvalidDataException or InvalidOperationException or
            IOException or JsonException or UnauthorizedAccessException)
        {
            return Verification(DesignTransactionVerificationStatus.Indeterminate,
                $"Qualified schematic read-back became indeterminate ({exception.GetType().Name}): {exception.Message}");
        }
    }

    /// <summary>
    /// Requires three views to agree: the package still publishable, the live source workflow still
    /// serializing to the captured bytes, and the persisted file equal to those bytes. It then
    /// checks the change set and the root.
    /// </summary>
    internal async ValueTask ValidatePreconditionsAsync(
        DesignTransactionContext context,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!_package.CanPublish)
        {
            throw new InvalidOperationException(
                "The S2 authority changed before publication began.");
        }

        // Serializing again catches in-place mutation of the shared source workflow object since
        // the plan was built.
        var currentWorkflowBytes = SerializeWorkflow(_sourceWorkflow);
        if (!currentWorkflowBytes.AsSpan().SequenceEqual(_sourceWorkflowBytes))
        {
            throw new InvalidOperationException(
                "The workflow changed after the publication plan was captured.");
        }
        // Gives a specific message before ReadAllBytesAsync would raise a file-not-found error.
        if (!File.Exists(Layout.WorkflowPath))
        {
            throw new InvalidOperationException(
                "The persisted workflow is missing before qualified publication.");
        }
        var persistedWorkflowBytes = await File.ReadAllBytesAsync(
            Layout.WorkflowPath, cancellationToken).ConfigureAwait(false);
        if (!persistedWorkflowBytes.AsSpan().SequenceEqual(_sourceWorkflowBytes))
        {
            throw new InvalidOperationException(
                "The persisted workflow differs from the captured workflow state.");
        }
        if (context.ChangeSet.DesignChangeSetHash !=
            _authorization.ChangeSet.DesignChangeSetHash)
        {
            throw new InvalidOperationException(
                "The transaction change set is not the publication authorization.");
        }
        ValidateCurrentRootAuthority(context);
    }

    /// <summary>
    /// Hashes the live root with the captured history and requires the context's base revision. For
    /// creation, neither the authorized artifact id nor any artifact with DomainId "schematic" may
    /// exist. For replacement, the id must exist. SingleOrDefault throws if two artifacts share
    /// that id.
    /// </summary>
    private void ValidateCurrentRootAuthority(DesignTransactionContext context)
    {
        var currentRoot = _currentRootProvider() ??
            throw new InvalidOperationException("The current design root is unavailable.");
        var currentRootHash = DesignTransactionCoordinator.ComputeCurrentRevisionHash(
            currentRoot, _currentRootHistory);
        if (currentRootHash != context.BaseRevisionHash)
        {
            throw new InvalidOperationException(
                "The qualified design root changed before publication acceptance.");
        }
        var currentArtifact = currentRoot.DesignContract.DomainArtifacts.SingleOrDefault(
            artifact => artifact.Id == _authorization.DomainArtifact.Id);
        if (_authorization.CreatesDomainArtifact)
        {
            if (currentArtifact is not null ||
                currentRoot.DesignContract.DomainArtifacts.Any(artifact =>
                    artifact.DomainId.Equals("schematic", StringComparison.Ordinal)))
            {
                throw new InvalidOperationException(
                    "The schematic domain artifact is no longer absent.");
            }
        }
        else if (currentArtifact is null)
        {
            throw new InvalidOperationException(
                "The schematic domain artifact selected for replacement is absent.");
        }
    }

    private async ValueTask ApplyAsync(
        DesignTransactionContext context,
        CancellationToken cancellationToken)
    {
        // Runs the same checks the transaction evaluates beforehand, immediately before anything
        // is written.
        await ValidatePreconditionsAsync(context, cancellationToken).ConfigureAwait(false);
        // Strict reread of the in-memory package before any disk write.
        var packageRead = SchematicQualifiedArtifactPackageReader.Read(
            _package, _package.Manifest.Body.QualifiedLogicalInputIdentity);
        if (!packageRead.IsComplete)
        {
            throw new InvalidOperationException(
                "The in-memory S3 package failed strict reread immediately before writing.");
        }

        // Files are written in ordinal path order, so the write sequence is deterministic.
        foreach (var file in _package.Files.OrderBy(
            static file => file.RelativePath, StringComparer.Ordinal))
        {
            await WriteExactAsync(Layout.PackageFilePath(file.RelativePath),
                file.ExactBytes.AsMemory(), cancellationToken)
                .ConfigureAwait(false);
        }
        await WriteExactAsync(Layout.ManifestSnapshotPath, _package.ManifestBytes.AsMemory(),
            cancellationToken).ConfigureAwait(false);

        // Ensures the registry holds the default verifiers before Verify runs.
        // VerifyTransactionAsync later uses the same registry.
        WorkflowVerifierBootstrap.RegisterDefaultVerifiers();
        var verificationWorkflow = CreateVerificationWorkflow();
        var findings = StageVerifierRegistry.Verify(verificationWorkflow);
        // Findings are sorted by stage, severity and description. One is skipped when the workflow
        // already holds a finding with the same stage and description; severity is ignored in that
        // match. The filter runs lazily after each Add, so two identical new findings are added
        // once.
        foreach (var finding in findings.OrderBy(static f => f.Stage, StringComparer.Ordinal)
            .ThenBy(static f => f.Severity, StringComparer.Ordinal)
            .ThenBy(static f => f.Description, StringComparer.Ordinal)
            .Where(finding => !verificationWorkflow.Findings.Exists(existing =>
                existing.Stage.Equals(finding.Stage, StringComparison.Ordinal) &&
                existing.Description.Equals(finding.Description, StringComparison.Ordinal))))
        {
            // The id depends only on stage, severity and description, so the same finding gets the
            // same id on every run.
            verificationWorkflow.Findings.Add(CopyFindingWithStableId(finding));
        }

        // Uses all verifier output, including findings skipped above as already present. At this
        // point the package files and manifest snapshot are on disk, while the workflow file is
        // still unchanged.
        var qualificationErrors = findings.Where(finding =>
            finding.Severity.Equals("Error", StringComparison.Ordinal) &&
            !finding.IsResolved).ToArray();
        if (qualificationErrors.Length > 0)
        {
            throw new InvalidOperationException(
                "Schematic publication failed deterministic stage verification: " +
                string.Join("; ", qualificationErrors.Select(static finding =>
                    finding.Description)));
        }
        // Stored before the stage advance below, so verification sees the qualifying state rather
        // than the advanced one.
        _verificationWorkflow = CloneWorkflow(verificationWorkflow);

        // Example: a run whose final stage is SchematicGeneration publishes CurrentStage Complete
        // and leaves BoardPlacement untouched. Otherwise it publishes BoardPlacement as current
        // and as InProgress.
        var publishedWorkflow = CloneWorkflow(verificationWorkflow);
        publishedWorkflow.StageStatuses[TorlaVo.AI.Models.Workflow.WorkflowStage.SchematicGeneration] =
            TorlaVo.AI.Models.Workflow.StageStatus.Verified;
        publishedWorkflow.CurrentStage = PublishedNextStage;
        if (PublishedNextStage != TorlaVo.AI.Models.Workflow.WorkflowStage.Complete)
        {
            publishedWorkflow.StageStatuses[TorlaVo.AI.Models.Workflow.WorkflowStage.BoardPlacement] =
                TorlaVo.AI.Models.Workflow.StageStatus.InProgress;
        }
        // Stored before writing, so every read-back compares against exactly these bytes.
        _publishedWorkflowBytes = SerializeWorkflow(publishedWorkflow);
        await WriteExactAsync(Layout.WorkflowPath, _publishedWorkflowBytes,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Not async: a change-set mismatch throws directly to the caller instead of inside the
    /// returned ValueTask.
    /// </summary>
    private ValueTask ValidateReadBackAsync(DesignTransactionContext context, CancellationToken token)
    {
        if (context.ChangeSet.DesignChangeSetHash !=
            _authorization.ChangeSet.DesignChangeSetHash)
        {
            throw new InvalidOperationException(
                "The read-back transaction is not the authorized publication.");
        }
        return new ValueTask(ValidateStagedStateAsync(token));
    }

    /// <summary>
    /// Reads the package back from disk, then the manifest snapshot and the workflow file. Each
    /// artifact must match its expected bytes or hash before the workflow's fields are checked.
    /// </summary>
    private async Task ValidateStagedStateAsync(CancellationToken cancellationToken)
    {
        if (!_package.CanPublish)
        {
            throw new InvalidOperationException(
                "The S2 source changed after package materialization.");
        }
        if (!Directory.Exists(Layout.PackageDirectoryPath))
        {
            throw new InvalidDataException("The qualified package directory is missing.");
        }

        Dictionary<string, ReadOnlyMemory<byte>> packageFiles = new(StringComparer.Ordinal);
        // Files are enumerated recursively in ordinal order. Relative paths are rewritten with '/'
        // so keys match the portable paths the package reader expects.
        foreach (var path in Directory.EnumerateFiles(
            Layout.PackageDirectoryPath, "*", SearchOption.AllDirectories)
            .Order(StringComparer.Ordinal))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var relativePath = Path.GetRelativePath(Layout.PackageDirectoryPath, path)
                .Replace(Path.DirectorySeparatorChar, '/')
                .Replace(Path.AltDirectorySeparatorChar, '/');
            // Separator normalization could map two disk paths to one key; that case is rejected
            // rather than overwritten.
            if (!packageFiles.TryAdd(relativePath, await File.ReadAllBytesAsync(path,
                cancellationToken).ConfigureAwait(false)))
            {
                throw new InvalidDataException(
                    "The qualified package contains a duplicate portable path.");
            }
        }
        var packageRead = SchematicQualifiedArtifactPackageReader.Read(
            packageFiles, _package.Manifest.Body.QualifiedLogicalInputIdentity);
        if (!packageRead.IsComplete)
        {
            throw new InvalidDataException(
                "The persisted qualified package failed strict read-back: " +
                string.Join("; ", packageRead.Issues.Select(issue =>
                    $"{issue.Code}:{issue.RelativePath ?? "<package>"}")));
        }
        var snapshotBytes = await File.ReadAllBytesAsync(Layout.ManifestSnapshotPath,
            cancellationToken).ConfigureAwait(false);
        if (!snapshotBytes.AsSpan().SequenceEqual(_package.ManifestBytes.AsSpan()))
        {
            throw new InvalidDataException(
                "The Core domain-artifact snapshot differs from the package manifest bytes.");
        }
        // The snapshot must equal the manifest bytes and also hash to the content hash recorded in
        // the authorization.
        if (ArtifactHash.Compute(snapshotBytes) !=
            _authorization.DomainArtifact.Artifact.ContentHash)
        {
            throw new InvalidDataException(
                "The Core domain-artifact snapshot no longer matches its authorization hash.");
        }

        var expectedWorkflow = _publishedWorkflowBytes ?? throw new InvalidOperationException(
            "The published workflow was not materialized.");
        var actualWorkflow = await File.ReadAllBytesAsync(Layout.WorkflowPath,
            cancellationToken).ConfigureAwait(false);
        if (!actualWorkflow.AsSpan().SequenceEqual(expectedWorkflow))
        {
            throw new InvalidDataException(
                "The staged workflow bytes differ from the verified workflow snapshot.");
        }

        // After the byte match, the parsed fields are checked against the values ApplyAsync set.
        var workflow = DeserializeWorkflow(actualWorkflow);
        ValidatePublishedWorkflow(workflow);
    }

    /// <summary>
    /// Starts from a fresh copy of the captured bytes, never the live object, and checks its state
    /// again. It then sets the schematic artifact list, the ConnectorAnchored mode and the
    /// qualified input identity.
    /// </summary>
    private TorlaVo.AI.Models.Workflow.DesignWorkflow CreateVerificationWorkflow()
    {
        var workflow = DeserializeWorkflow(_sourceWorkflowBytes);
        ValidateWorkflowState(workflow);
        workflow.Artifacts[TorlaVo.AI.Models.Workflow.WorkflowStage.SchematicGeneration] =
            CreateOrderedArtifactPaths();
        workflow.StageGenerationModes[TorlaVo.AI.Models.Workflow.WorkflowStage.SchematicGeneration] =
            TorlaVo.AI.Models.Workflow.GenerationMode.ConnectorAnchored;
        workflow.StageQualificationIdentities[TorlaVo.AI.Models.Workflow.WorkflowStage.SchematicGeneration] =
            _package.Manifest.Body.QualifiedLogicalInputIdentity;
        return workflow;
    }

    /// <summary>
    /// Builds the ordered artifact list shared by apply and read-back. Both calls must produce the
    /// same sequence, because ValidatePublishedWorkflow compares them element by element.
    /// </summary>
    private List<string> CreateOrderedArtifactPaths()
    {
        var artifactPrefix = "artifacts/";
        var rootPackagePath = artifactPrefix + _package.Manifest.Body.RootRelativePath;
        // Example: root "top.x" with manifest files "b.x", "top.x" and "a.x", plus a package file
        // "index.json". The result is artifacts/top.x, artifacts/a.x, artifacts/b.x, index.json,
        // each mapped through PackageFilePath.
        var manifestArtifactPaths = _package.Manifest.Body.ArtifactFiles
            .Select(file => artifactPrefix + file.RelativePath)
            .Where(path => !path.Equals(rootPackagePath, StringComparison.Ordinal))
            .Order(StringComparer.Ordinal)
            .ToArray();
        // The third group takes only package files outside "artifacts/". A package file under that
        // prefix appears only if the manifest lists it.
        var paths = new[] { rootPackagePath }
            .Concat(manifestArtifactPaths)
            .Concat(_package.Files
                .Select(file => file.RelativePath)
                .Where(path => !path.StartsWith(artifactPrefix, StringComparison.Ordinal))
                .Order(StringComparer.Ordinal))
            .Distinct(StringComparer.Ordinal)
            .ToArray()
            .Select(Layout.PackageFilePath)
            .ToList();
        // Retained layout paths are appended as given, without PackageFilePath mapping or
        // de-duplication.
        paths.AddRange(_retainedLayoutArtifacts);
        return paths;
    }

    /// <summary>
    /// Evaluated on every access from the source workflow's final stage.
    /// </summary>
    private TorlaVo.AI.Models.Workflow.WorkflowStage PublishedNextStage =>
        SpecificationRunBinding.FinalStage(_sourceWorkflow) ==
            TorlaVo.AI.Models.Workflow.WorkflowStage.SchematicGeneration
            ? TorlaVo.AI.Models.Workflow.WorkflowStage.Complete
            : TorlaVo.AI.Models.Workflow.WorkflowStage.BoardPlacement;

    /// <summary>
    /// Every value ApplyAsync set must match. The schematic artifact list must equal
    /// CreateOrderedArtifactPaths in exact order under ordinal comparison.
    /// </summary>
    private void ValidatePublishedWorkflow(TorlaVo.AI.Models.Workflow.DesignWorkflow workflow)
    {
        if (!workflow.WorkflowId.Equals(_sourceWorkflow.WorkflowId, StringComparison.Ordinal) ||
            workflow.CurrentStage != PublishedNextStage ||
            workflow.StageStatuses.GetValueOrDefault(
                TorlaVo.AI.Models.Workflow.WorkflowStage.SchematicGeneration) !=
                TorlaVo.AI.Models.Workflow.StageStatus.Verified ||
            (PublishedNextStage == TorlaVo.AI.Models.Workflow.WorkflowStage.BoardPlacement &&
             workflow.StageStatuses.GetValueOrDefault(
                TorlaVo.AI.Models.Workflow.WorkflowStage.BoardPlacement) !=
                TorlaVo.AI.Models.Workflow.StageStatus.InProgress) ||
            workflow.StageGenerationModes.GetValueOrDefault(
                TorlaVo.AI.Models.Workflow.WorkflowStage.SchematicGeneration) !=
                TorlaVo.AI.Models.Workflow.GenerationMode.ConnectorAnchored ||
            !workflow.StageQualificationIdentities.TryGetValue(
                TorlaVo.AI.Models.Workflow.WorkflowStage.SchematicGeneration,
                out var stageIdentity) ||
            !stageIdentity.Equals(_package.Manifest.Body.QualifiedLogicalInputIdentity,
                StringComparison.Ordinal) ||
            !workflow.Artifacts.TryGetValue(
                TorlaVo.AI.Models.Workflow.WorkflowStage.SchematicGeneration,
                out var paths) ||
            !paths.SequenceEqual(CreateOrderedArtifactPaths(), StringComparer.Ordinal))
        {
            throw new InvalidDataException(
                "The staged workflow does not exactly select the qualified schematic package.");
        }
    }

    /// <summary>
    /// A missing SchematicGeneration status compares as the enum's default value.
    /// </summary>
    private static void ValidateWorkflowState(
        TorlaVo.AI.Models.Workflow.DesignWorkflow workflow)
    {
        if (workflow.CurrentStage != TorlaVo.AI.Models.Workflow.WorkflowStage.SchematicGeneration)
        {
            throw new InvalidOperationException(
                "Qualified schematic publication requires the SchematicGeneration stage.");
        }
        if (workflow.StageStatuses.GetValueOrDefault(
            TorlaVo.AI.Models.Workflow.WorkflowStage.SchematicGeneration) ==
            TorlaVo.AI.Models.Workflow.StageStatus.Invalidated)
        {
            throw new InvalidOperationException(
                "An invalidated schematic stage must be reactivated before publication.");
        }
    }

    /// <summary>
    /// The id is "stage-finding-sha256:" followed by lowercase hex of SHA-256 over UTF-8
    /// "stage\nseverity\ndescription". Only the five properties set here are carried over.
    /// </summary>
    private static TorlaVo.AI.Models.Workflow.ReviewFinding CopyFindingWithStableId(
        TorlaVo.AI.Models.Workflow.ReviewFinding finding)
    {
        var material = finding.Stage + "\n" + finding.Severity + "\n" + finding.Description;
        var id = "stage-finding-sha256:" + Convert.ToHexStringLower(
            System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(material)));
        return new TorlaVo.AI.Models.Workflow.ReviewFinding
        {
            Id = id,
            Stage = finding.Stage,
            Severity = finding.Severity,
            Description = finding.Description,
            IsResolved = finding.IsResolved
        };
    }

    /// <summary>
    /// Creates the parent directory first. A path with no directory part is rejected rather than
    /// written relative to the process's working directory.
    /// </summary>
    private static async Task WriteExactAsync(
        string path, ReadOnlyMemory<byte> bytes, CancellationToken cancellationToken)
    {
        var directory = Path.GetDirectoryName(path);
        if (string.IsNullOrEmpty(directory))
        {
            throw new InvalidOperationException("A publication target has no parent directory.");
        }
        Directory.CreateDirectory(directory);
        await File.WriteAllBytesAsync(path, bytes, cancellationToken).ConfigureAwait(false);
    }

    private static byte[] SerializeWorkflow(TorlaVo.AI.Models.Workflow.DesignWorkflow workflow) =>
        JsonSerializer.SerializeToUtf8Bytes(workflow, s_workflowJsonOptions);

    /// <summary>
    /// A JSON null literal becomes InvalidDataException, so callers never get a null workflow.
    /// </summary>
    private static TorlaVo.AI.Models.Workflow.DesignWorkflow DeserializeWorkflow(
        ReadOnlySpan<byte> bytes) =>
        JsonSerializer.Deserialize<TorlaVo.AI.Models.Workflow.DesignWorkflow>(bytes, s_workflowJsonOptions) ??
            throw new InvalidDataException("The workflow JSON deserialized to null.");

    /// <summary>
    /// A deep copy by serialization round trip. It carries only what the JSON options serialize,
    /// and shares no object with the original.
    /// </summary>
    private static TorlaVo.AI.Models.Workflow.DesignWorkflow CloneWorkflow(
        TorlaVo.AI.Models.Workflow.DesignWorkflow workflow) =>
        DeserializeWorkflow(SerializeWorkflow(workflow));

    /// <summary>
    /// Every result carries the same read-back identifier string and the constant true argument;
    /// only status and summary vary.
    /// </summary>
    private static DesignTransactionVerificationResult Verification(
        DesignTransactionVerificationStatus status,
        string summary)
    {
        return new DesignTransactionVerificationResult(
            "qualified-schematic-publication-readback/v1", true,
            status,
            summary);
    }
}
