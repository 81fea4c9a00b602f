using System.Text.Json;
using TorlaVo.AI.Models.Workflow;
using TorlaVo.AI.Specification;

namespace TorlaVo.AI.Services.Workflow;

/// <summary>
/// Manages .torlavo/design-workflows/ for persistence.
/// </summary>
public class DesignWorkflowService
{
    /// <summary>
    /// Enums are written as their names, not numbers, so renaming a WorkflowStage or StageStatus
    /// member breaks loading existing files, while reordering members does not.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };

    /// <summary>
    /// Verifiers are registered once per process, before any instance exists, so
    /// StageVerifierRegistry.Verify never runs against an empty registry from this class.
    /// </summary>
    static DesignWorkflowService()
    {
        WorkflowVerifierBootstrap.RegisterDefaultVerifiers();
    }

    public DesignWorkflow? CurrentWorkflow { get; set; }

    /// <summary>
    /// Ensures a workflow exists, bootstrapping a default one if needed.
    /// Does NOT auto-create from Altium — just ensures the orchestrator has something to record against.
    /// </summary>
    public DesignWorkflow EnsureWorkflow()
    {
        // Returns the existing workflow unchanged, whatever its stage. A workflow created here has
        // no ProjectPath, so SaveWorkflowAsync skips writing it.
        if (CurrentWorkflow is not null)
            return CurrentWorkflow;

        var workflow = new DesignWorkflow
        {
            CurrentStage = WorkflowStage.RequirementsIntake
        };
        CurrentWorkflow = workflow;
        return workflow;
    }

    public async Task<DesignWorkflow> CreateWorkflowAsync(string projectPath, string? boardFamily)
    {
        var workflow = new DesignWorkflow
        {
            ProjectPath = projectPath,
            BoardFamily = boardFamily,
            CurrentStage = WorkflowStage.RequirementsIntake
        };
        // The first stage starts InProgress rather than NotStarted, so the first
        // CompleteStageAsync call has a live stage to complete.
        workflow.StageStatuses[WorkflowStage.RequirementsIntake] = StageStatus.InProgress;

        // Directives are applied before the first save, so the very first file already contains
        // them.
        DesignPartRequirementSeeder.ApplyPendingDirectives(workflow);
        await SaveWorkflowAsync(workflow);
        CurrentWorkflow = workflow;
        return workflow;
    }

    public async Task<DesignWorkflow?> LoadWorkflowAsync(string projectPath, string workflowId)
    {
        var filePath = GetWorkflowFilePath(projectPath, workflowId);
        // A missing file returns null and leaves CurrentWorkflow unchanged. A file that
        // deserializes to null clears it.
        if (!File.Exists(filePath))
            return null;

        var json = await File.ReadAllTextAsync(filePath);
        var workflow = JsonSerializer.Deserialize<DesignWorkflow>(json, JsonOptions);
        if (workflow is not null)
        {
            // Re-bind the in-memory session to wherever the recovered bundle now lives. The
            // bundle is self-contained; nothing inside it requires the machine or checkout
            // that produced it to be the one that resumes it.
            workflow.ProjectPath = Path.GetFullPath(projectPath);
            // ProjectPath is overwritten with the full path of the argument, so the path stored in
            // the file is ignored from here on.
            SpecificationRunBinding.Read(workflow);
        }

        CurrentWorkflow = workflow;
        return workflow;
    }

    /// <summary>
    /// Atomically resolve, validate, and activate the durable design bundle for a project.
    /// </summary>
    public async Task<WorkflowProjectActivationResult> ActivateProjectAsync(string projectPath)
    {
        // Cleared first, so every non-activated return leaves no workflow active rather than a
        // stale one from an earlier project.
        CurrentWorkflow = null;

        // Only a single located bundle proceeds. None and Ambiguous map to their own statuses, and
        // any other location status counts as Invalid.
        var location = WorkflowProjectLocator.LocateExactlyOne(projectPath);
        if (location.Status != WorkflowProjectLocationStatus.Resolved)
        {
            var status = location.Status switch
            {
                WorkflowProjectLocationStatus.None => WorkflowProjectActivationStatus.None,
                WorkflowProjectLocationStatus.Ambiguous => WorkflowProjectActivationStatus.Ambiguous,
                _ => WorkflowProjectActivationStatus.Invalid
            };
            return new WorkflowProjectActivationResult(
                status,
                null,
                location.CandidateWorkflowIds,
                location.Diagnostic);
        }

        string json;
        try
        {
            // Content I/O is deliberately asynchronous; continuation is allowed on a
            // thread-pool thread so the caller's synchronization context is not captured.
            json = await File.ReadAllTextAsync(location.WorkflowFilePath!).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return InvalidActivation(
                location,
                $"Workflow '{location.WorkflowId}' could not be read: {exception.Message}");
        }

        DesignWorkflow? workflow;
        try
        {
            workflow = JsonSerializer.Deserialize<DesignWorkflow>(json, JsonOptions);
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException)
        {
            return InvalidActivation(
                location,
                $"Workflow '{location.WorkflowId}' is not valid JSON: {exception.Message}");
        }

        if (workflow is null)
        {
            return InvalidActivation(
                location,
                $"Workflow '{location.WorkflowId}' contains no workflow document.");
        }

        // The schema and binding checks run only after parsing succeeds. Any failure returns
        // Invalid and leaves CurrentWorkflow null.
        var validationError = ValidateActivationCandidate(
            workflow,
            location.ProjectDirectory!,
            location.WorkflowId!);
        if (validationError is not null)
        {
            return InvalidActivation(location, validationError);
        }

        CurrentWorkflow = workflow;
        return new WorkflowProjectActivationResult(
            WorkflowProjectActivationStatus.Activated,
            workflow,
            location.CandidateWorkflowIds,
            $"Resumed design workflow '{workflow.WorkflowId}' at " +
            $"{workflow.CurrentStage} revision {workflow.Revision}.");
    }

    public static async Task SaveWorkflowAsync(DesignWorkflow workflow)
    {
        // Runs before the ProjectPath check, so it happens even when nothing is written.
        SpecificationRunBinding.Read(workflow);
        // A workflow without a project path is never persisted. This returns silently, not with an
        // error.
        if (string.IsNullOrEmpty(workflow.ProjectPath))
            return;

        var filePath = GetWorkflowFilePath(workflow.ProjectPath, workflow.WorkflowId);
        var directory = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);

        // Build and durably append the complete replacement before a single metadata-only
        // file-system operation publishes it. A JSON/serialization failure, disk-full write,
        // or crash before the final operation therefore cannot zero or truncate the prior
        // authoritative bundle in place.
        var contents = JsonSerializer.SerializeToUtf8Bytes(workflow, JsonOptions);
        // The temporary file sits in the same directory as the target, so the move or replace
        // stays a rename on one volume. The leading dot and the GUID keep names unique, and
        // CreateNew throws rather than overwrite a leftover file.
        var temporaryPath = Path.Combine(
            directory!,
            $".{Path.GetFileName(filePath)}.torlavo-{Guid.NewGuid():N}.tmp");
        try
        {
            // Write and flush on the captured owner's context; no synchronous disk call
            // blocks the UI thread. WriteThrough ensures the complete replacement is
            // physically persisted before metadata replacement can publish it.
            await using (var temporaryFile = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 4096,
                options: FileOptions.Asynchronous | FileOptions.WriteThrough))
            {
                await temporaryFile.WriteAsync(contents).ConfigureAwait(false);
                await temporaryFile.FlushAsync().ConfigureAwait(false);
                // FlushAsync only empties the stream buffer. Flush(true) also asks the OS to write
                // its cache to the device before the rename publishes the file.
                temporaryFile.Flush(flushToDisk: true);
            }

            // File.Replace requires the destination to exist, so the very first save moves the
            // file instead.
            if (File.Exists(filePath))
                File.Replace(temporaryPath, filePath, destinationBackupFileName: null);
            else
                File.Move(temporaryPath, filePath);
        }
        finally
        {
            // After a successful replace or move, the temporary path no longer exists, and this
            // does nothing. It removes the file only when an earlier step threw.
            DeleteTemporaryFileBestEffort(temporaryPath);
        }
    }

    internal static string SerializeWorkflow(DesignWorkflow workflow)
    {
        return JsonSerializer.Serialize(workflow, JsonOptions);
    }

    public static async Task CompleteStageAsync(
        DesignWorkflow workflow,
        WorkflowStage stage,
        IEnumerable<string>? artifacts = null,
        GenerationMode? generationMode = null,
        bool replaceArtifacts = false)
    {
        // A materialized specification may validate only its exact finite chain (optionally
        // ending at Complete); reject an attempt to complete an unplanned stage before any
        // artifact, finding, or status mutation.
        SpecificationRunBinding.RequireExecution(workflow, stage);

        // Completion is only allowed for the stage the pointer is on. Completing an earlier or
        // later stage throws before any state is captured or changed.
        if (workflow.CurrentStage != stage)
            throw new InvalidOperationException(
                $"Cannot complete stage {stage}; workflow is at {workflow.CurrentStage}.");

        // A stage that was invalidated by a rollback is stale and MUST be regenerated
        // before it can be completed. This guard works whether or not the orchestrator
        // mutates workflow.CurrentStage. When rollback has been done
        // correctly (CurrentStage == the invalidated stage), the CurrentStage check above
        // already blocks it — this branch is defence-in-depth for callers that mutate
        // CurrentStage independently of the rollback decision.
        if (workflow.StageStatuses.GetValueOrDefault(stage) == StageStatus.Invalidated)
            throw new InvalidOperationException(
                $"Stage {stage} is Invalidated; roll the workflow back to reactivate it " +
                $"before regenerating.");

        // Completion is one atomic state transition. Stage artifacts, provenance,
        // findings, status, and the advanced workflow pointer are mutated as a unit.
        // If the deterministic verifier does not produce a clean success result,
        // including when an IStageVerifier throws, restore the exact pre-attempt
        // state before rethrowing. A failed attempt therefore cannot surface the
        // artifact or advance the workflow.
        var originalState = WorkflowPersistenceStateSnapshot.Capture(workflow);
        // Held outside the try so that a verification failure is thrown after the save. The catch
        // below therefore never sees it, and the Failed status and new findings stay persisted
        // rather than being restored.
        InvalidOperationException? verificationFailure = null;
        try
        {
            if (artifacts is not null)
            {
                // With replaceArtifacts, or when the stage has no list yet, a new list replaces
                // the old one. Otherwise, new names are appended in place to the existing list,
                // skipping duplicates. For example, existing [a,b] plus [b,c] gives [a,b,c].
                if (replaceArtifacts || !workflow.Artifacts.TryGetValue(stage, out var existing))
                {
                    existing = new List<string>();
                    workflow.Artifacts[stage] = existing;
                }
                foreach (var artifact in artifacts.Where(artifact => !existing.Contains(artifact)))
                {
                    existing.Add(artifact);
                }
            }

            // Record HOW this stage was produced before verification, so the
            // verifier (and the manifest) always sees the provenance alongside
            // the artifacts it produced.
            if (generationMode is GenerationMode mode)
            {
                workflow.StageGenerationModes[stage] = mode;
            }

            // Run the stage verifier and block advancement on reported errors.
            var findings = StageVerifierRegistry.Verify(workflow);
            // A finding is added only if none with the same Stage and Description is already
            // stored. Repeated attempts therefore don't pile up copies, but a finding whose text
            // changes is stored again.
            foreach (var finding in findings.Where(finding =>
                !workflow.Findings.Exists(existing =>
                    existing.Stage == finding.Stage && existing.Description == finding.Description)))
            {
                workflow.Findings.Add(finding);
            }

            // Blocking is decided from this run's findings only. Unresolved errors already stored
            // from earlier runs do not block by themselves.
            var errors = findings.Where(f => f.Severity == "Error" && !f.IsResolved).ToList();

            if (errors.Count > 0)
            {
                workflow.StageStatuses[stage] = StageStatus.Failed;
                verificationFailure = new InvalidOperationException(
                    $"Stage {stage} failed deterministic verification: " +
                    string.Join("; ", errors.Select(e => e.Description)));
            }
            else
            {
                workflow.StageStatuses[stage] = StageStatus.Verified;
                // Advancing writes the next stage's status as well, so the save below persists
                // both the Verified stage and the new current stage.
                AdvanceToNextStage(workflow);
            }

            await SaveWorkflowAsync(workflow).ConfigureAwait(false);
        }
        catch
        {
            // Any exception thrown inside the try, including a failed save or a throwing verifier,
            // puts every captured field back before it is rethrown.
            originalState.Restore(workflow);
            throw;
        }

        if (verificationFailure is not null)
        {
            throw verificationFailure;
        }
    }

    public static async Task<StageGateResult> ApproveStageFromHumanProviderAsync(
        DesignWorkflow workflow,
        TorlaVo.AI.Design.Approval.IHumanApprovalProvider approvalProvider,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(workflow);
        ArgumentNullException.ThrowIfNull(approvalProvider);

        var stage = workflow.CurrentStage;
        // Like completion, approval is refused up front for a stage outside the materialized
        // chain.
        SpecificationRunBinding.RequirePlannedStage(workflow, stage);
        var result = new StageGateResult { Stage = stage };

        // A session resumed from disk that already recorded this stage's approval (or predates
        // pending-approval status) must not trigger another human prompt.
        if (workflow.StageStatuses.GetValueOrDefault(stage) != StageStatus.PendingApproval)
        {
            result.Message = $"Stage {stage} is not awaiting approval " +
                $"(status: {workflow.StageStatuses.GetValueOrDefault(stage)}).";
            return result;
        }

        // Verifiers run again at approval time, because findings may have changed since the stage
        // was marked PendingApproval.
        var findings = StageVerifierRegistry.Verify(workflow);
        foreach (var finding in findings.Where(f =>
            !workflow.Findings.Exists(x =>
                x.Stage == f.Stage && x.Description == f.Description)))
        {
            workflow.Findings.Add(finding);
        }

        var blocking = findings.Where(f => f.Severity == "Error" && !f.IsResolved).ToList();
        if (blocking.Count > 0)
        {
            result.BlockingFindings = blocking;
            result.Message =
                $"Stage {stage} cannot be approved: {blocking.Count} blocking finding(s). " +
                $"Resolve them before requesting human approval.";
            // Blocking findings are saved, so the reason for the refusal survives a restart. The
            // status stays PendingApproval.
            await SaveWorkflowAsync(workflow);
            return result;
        }

        var request = new TorlaVo.AI.Design.Approval.HumanApprovalRequest(
            workflow.WorkflowId,
            stage,
            workflow.Revision,
            Array.AsReadOnly(findings.ToArray()));
        var approval = await approvalProvider
            .RequestApprovalAsync(request, cancellationToken)
            .ConfigureAwait(false);
        // The provider may suspend here for an arbitrary UI interval. Revalidate the request
        // after it resumes, before a positive result is converted into a current-stage approval.
        if (approval is null)
        {
            // A declined or null approval still saves, to keep the findings added above. The stage
            // stays PendingApproval, so the human can be asked again.
            await SaveWorkflowAsync(workflow);
            result.Message = $"Human approval was not granted for stage {stage}.";
            return result;
        }

        // Any change to the id, the current stage, the revision or the pending status during the
        // wait discards the approval without saving. Rollback is one such change, because it
        // increments Revision.
        if (!string.Equals(workflow.WorkflowId, request.WorkflowId, StringComparison.Ordinal) ||
            workflow.CurrentStage != request.Stage ||
            workflow.Revision != request.Revision ||
            workflow.StageStatuses.GetValueOrDefault(request.Stage) != StageStatus.PendingApproval)
        {
            result.Message =
                $"Human approval for stage {stage} is stale because the workflow " +
                $"changed while awaiting a decision.";
            return result;
        }

        workflow.StageStatuses[stage] = StageStatus.Approved;
        // The approval is stored with the revision at the time of approving, which ties it to that
        // exact state of the document.
        workflow.Approvals.Add(new StageApproval
        {
            Stage = stage.ToString(),
            Revision = workflow.Revision,
            ApprovedBy = approval.HumanDisplayIdentity,
            ApprovalProviderId = approval.ApprovalProviderId,
            AuthenticatedPrincipalId = approval.AuthenticatedPrincipalId,
            AuthorityClass = approval.AuthorityClass.ToString()
        });

        // Advancing happens only after the Approved status and the approval record are in place,
        // so one save persists all three.
        AdvanceToNextStage(workflow);
        await SaveWorkflowAsync(workflow);
        result.Approved = true;
        result.Message = $"Stage {stage} approved. Now at {workflow.CurrentStage}.";
        return result;
    }

    private static void AdvanceToNextStage(DesignWorkflow workflow)
    {
        // Complete is terminal. Further advances do nothing and never overflow past the last enum
        // value.
        if (workflow.CurrentStage == WorkflowStage.Complete)
            return;

        // After materialization the chain is finite and ends at a declared ExitStage
        // (optionally Complete), so execution can never advance past it into a stage
        // its requirement explicitly excluded.
        var finalStage = SpecificationRunBinding.FinalStage(workflow);
        // Reaching or passing the chain's final stage jumps straight to Complete and skips any
        // stages in between. For example, if the final stage is Layout and the current stage is
        // Layout, the next stage is Complete, not Layout + 1.
        var next = workflow.CurrentStage >= finalStage
            ? WorkflowStage.Complete
            : workflow.CurrentStage + 1;
        workflow.CurrentStage = next;
        // Complete is marked Approved directly, since it has no work or approval of its own.
        workflow.StageStatuses[next] = next == WorkflowStage.Complete
            ? StageStatus.Approved
            : StageStatus.InProgress;
    }

    private static void DeleteTemporaryFileBestEffort(string temporaryPath)
    {
        try
        {
            if (File.Exists(temporaryPath))
                File.Delete(temporaryPath);
        }
        catch (IOException)
        {
            // The finalized bundle has already been published (or will fail independently).
            // Cleanup of an uncommitted sibling cannot alter the authoritative replacement.
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    private static WorkflowProjectActivationResult InvalidActivation(
        WorkflowProjectLocationResult location,
        string diagnostic)
        => new(
            WorkflowProjectActivationStatus.Invalid,
            null,
            location.CandidateWorkflowIds,
            diagnostic);

    private static string? ValidateActivationCandidate(
        DesignWorkflow workflow,
        string expectedProjectPath,
        string expectedWorkflowId)
    {
        // Only schema version 1 is accepted. A document from any other version is refused rather
        // than partly read.
        if (workflow.SchemaVersion != 1)
        {
            return $"Workflow '{expectedWorkflowId}' uses unsupported schema version " +
                $"{workflow.SchemaVersion}; expected {1}.";
        }

        // The id inside the file must equal the name of its directory. A copied or renamed bundle
        // folder is therefore rejected.
        if (!string.Equals(workflow.WorkflowId, expectedWorkflowId, StringComparison.Ordinal))
        {
            return $"Workflow id '{workflow.WorkflowId}' does not match its directory id " +
                $"'{expectedWorkflowId}'.";
        }

        if (workflow.Revision <= 0)
        {
            return $"Workflow '{expectedWorkflowId}' has invalid revision {workflow.Revision}.";
        }

        if (string.IsNullOrWhiteSpace(workflow.ProjectPath))
        {
            return $"Workflow '{expectedWorkflowId}' has no project binding.";
        }

        string normalizedProjectPath;
        try
        {
            // Trimming the trailing separator makes "C:\proj\" and "C:\proj" compare as equal.
            normalizedProjectPath = Path.TrimEndingDirectorySeparator(
                Path.GetFullPath(workflow.ProjectPath));
        }
        catch (Exception exception)
            when (exception is ArgumentException or IOException or NotSupportedException)
        {
            return $"Workflow '{expectedWorkflowId}' has an invalid project binding: " +
                exception.Message;
        }

        // Paths compare without case only on Windows, to match how each platform's file system
        // usually treats case.
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        if (!string.Equals(normalizedProjectPath, expectedProjectPath, comparison))
        {
            return $"Workflow '{expectedWorkflowId}' is bound to '{normalizedProjectPath}', " +
                $"not the active project '{expectedProjectPath}'.";
        }

        if (!Enum.IsDefined(workflow.CurrentStage))
        {
            return $"Workflow '{expectedWorkflowId}' has an invalid current stage.";
        }

        // Each collection is checked, because JSON can set it to null explicitly even where the
        // type initializes it.
        if (workflow.Spec is null ||
            workflow.StageStatuses is null ||
            workflow.Decisions is null ||
            workflow.OpenQuestions is null ||
            workflow.Findings is null ||
            workflow.Approvals is null ||
            workflow.Artifacts is null ||
            workflow.StageGenerationModes is null ||
            workflow.StageQualificationIdentities is null)
        {
            return $"Workflow '{expectedWorkflowId}' is missing required workflow state.";
        }

        // A workflow document is a complete snapshot, not a patch over whatever its stage map
        // happened to contain before resume. A valid saved workflow MUST cover every defined
        // stage with a defined status and contain only defined stage keys; otherwise a missing
        // status (or an invalid enum value) would be silently reinterpreted as NotStarted on
        // the next save and lose the original document.
        foreach (var stage in Enum.GetValues<WorkflowStage>())
        {
            if (!workflow.StageStatuses.TryGetValue(stage, out var status) ||
                !Enum.IsDefined(status))
            {
                return $"Workflow '{expectedWorkflowId}' has incomplete or invalid stage status state.";
            }
        }

        if (workflow.StageStatuses.Keys.Any(stage => !Enum.IsDefined(stage)) ||
            workflow.Artifacts.Any(pair => !Enum.IsDefined(pair.Key) || pair.Value is null) ||
            workflow.StageGenerationModes.Keys.Any(stage => !Enum.IsDefined(stage)) ||
            workflow.StageQualificationIdentities.Keys.Any(stage => !Enum.IsDefined(stage)))
        {
            return $"Workflow '{expectedWorkflowId}' contains invalid stage-keyed state.";
        }

        return null;
    }

    public static void InvalidateDownstream(DesignWorkflow workflow, WorkflowStage fromStageExclusive)
    {
        // The loop runs from the stage after fromStageExclusive through Complete inclusive. For
        // example, with fromStageExclusive = 2 and Complete = 7, it visits stages 3 to 7.
        for (var stageValue = (int)fromStageExclusive + 1;
             stageValue <= (int)WorkflowStage.Complete;
             stageValue++)
        {
            var stage = (WorkflowStage)stageValue;
            var currentStatus = workflow.StageStatuses.GetValueOrDefault(stage);

            // Approved stages and their artifacts/questions/decisions are immutable; only
            // mark the stages themselves invalid so they must be regenerated.
            if (currentStatus is StageStatus.InProgress or StageStatus.Failed or StageStatus.PendingApproval
                || currentStatus == StageStatus.Verified)
            {
                workflow.StageStatuses[stage] = StageStatus.Invalidated;
            }

            // Drop the downstream stage's generation-mode provenance so a regenerated stage (and
            // its manifest entry) cannot report the previous run's mode.
            workflow.StageGenerationModes.Remove(stage);
            workflow.StageQualificationIdentities.Remove(stage);
        }

        // Revision increases exactly once per call, whatever the number of stages, so any pending
        // approval request becomes stale.
        workflow.Revision++;
    }

    public static async Task RollbackToStageAsync(DesignWorkflow workflow, WorkflowStage targetStage)
    {
        // Rolling back to a stage a materialized chain excluded would reactivate a stage
        // the operator scoped out; reject it explicitly rather than no-op silently.
        SpecificationRunBinding.RequirePlannedStage(workflow, targetStage);

        // Rolling forward is not supported. A target after the current stage returns without
        // saving or changing anything.
        if (targetStage > workflow.CurrentStage)
            return;

        var originalState = WorkflowPersistenceStateSnapshot.Capture(workflow);
        try
        {
            // Rewinding to the CURRENT stage also counts as a rollback: the status is
            // reset to InProgress so a genuine new attempt is persisted.
            if (targetStage == workflow.CurrentStage)
            {
                // A rewind in place changes no revision and invalidates nothing downstream.
                workflow.StageStatuses[targetStage] = StageStatus.InProgress;
            }
            else
            {
                // Downstream stages are invalidated before the pointer moves back. The target's
                // own status is then overwritten to InProgress.
                InvalidateDownstream(workflow, targetStage);
                workflow.CurrentStage = targetStage;
                workflow.StageStatuses[targetStage] = StageStatus.InProgress;
            }

            await SaveWorkflowAsync(workflow).ConfigureAwait(false);
        }
        catch
        {
            // A failed rewind must not strand the session on a persisted-yet-unsaved
            // partial state. Reverse the whole invalidation and restore the original
            // workflow document before surfacing the failure.
            originalState.Restore(workflow);
            throw;
        }
    }

    private static string GetWorkflowFilePath(string projectPath, string workflowId)
    {
        // An empty project path falls back to the per-user application data folder. Only
        // LoadWorkflowAsync can reach this, since saves skip an empty path.
        var root = string.IsNullOrEmpty(projectPath)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorlaVo")
            : projectPath;
        return Path.Combine(root, ".torlavo", "design-workflows", workflowId, "design-spec.json");
    }

    /// <summary>
    /// Reversible image of every mutable field covered by one Workflow Core save boundary.
    /// </summary>
    private sealed class WorkflowPersistenceStateSnapshot
    {
        private readonly WorkflowStage _currentStage;
        private readonly int _revision;
        private readonly Dictionary<WorkflowStage, StageStatus> _stageStatusesInstance;
        private readonly Dictionary<WorkflowStage, StageStatus> _stageStatuses;
        /// <summary>
        /// Artifact lists are stored as instance and items pairs, because CompleteStageAsync
        /// appends to an existing list in place.
        /// </summary>
        private readonly Dictionary<WorkflowStage, List<string>> _artifactsInstance;
        private readonly Dictionary<WorkflowStage, ArtifactListSnapshot> _artifacts;
        private readonly Dictionary<WorkflowStage, GenerationMode> _generationModesInstance;
        private readonly Dictionary<WorkflowStage, GenerationMode> _generationModes;
        private readonly Dictionary<WorkflowStage, string> _qualificationIdentitiesInstance;
        private readonly Dictionary<WorkflowStage, string> _qualificationIdentities;
        private readonly List<ReviewFinding> _findingsInstance;
        private readonly ReviewFinding[] _findings;
        private readonly List<StageApproval> _approvalsInstance;
        private readonly StageApproval[] _approvals;

        private WorkflowPersistenceStateSnapshot(DesignWorkflow workflow)
        {
            _currentStage = workflow.CurrentStage;
            _revision = workflow.Revision;
            _stageStatusesInstance = workflow.StageStatuses;
            _stageStatuses = new Dictionary<WorkflowStage, StageStatus>(workflow.StageStatuses);
            _artifactsInstance = workflow.Artifacts;
            _artifacts = workflow.Artifacts.ToDictionary(
                pair => pair.Key,
                pair => new ArtifactListSnapshot(pair.Value, pair.Value.ToArray()));
            _generationModesInstance = workflow.StageGenerationModes;
            _generationModes = new Dictionary<WorkflowStage, GenerationMode>(workflow.StageGenerationModes);
            _qualificationIdentitiesInstance = workflow.StageQualificationIdentities;
            _qualificationIdentities = new Dictionary<WorkflowStage, string>(workflow.StageQualificationIdentities);
            _findingsInstance = workflow.Findings;
            _findings = workflow.Findings.ToArray();
            _approvalsInstance = workflow.Approvals;
            _approvals = workflow.Approvals.ToArray();
        }

        public static WorkflowPersistenceStateSnapshot Capture(DesignWorkflow workflow)
        {
            return new WorkflowPersistenceStateSnapshot(workflow);
        }

        public void Restore(DesignWorkflow workflow)
        {
            workflow.CurrentStage = _currentStage;
            workflow.Revision = _revision;

            // Each collection is cleared and refilled rather than swapped, so keys added during
            // the attempt disappear and removed keys come back.
            _stageStatusesInstance.Clear();
            foreach (var (stage, status) in _stageStatuses)
                _stageStatusesInstance.Add(stage, status);
            workflow.StageStatuses = _stageStatusesInstance;

            _artifactsInstance.Clear();
            foreach (var (stage, snapshot) in _artifacts)
            {
                // Every list is restored in place. A list created during the attempt for a new
                // stage is not in the snapshot, and it is dropped when the dictionary is cleared.
                snapshot.Instance.Clear();
                snapshot.Instance.AddRange(snapshot.Items);
                _artifactsInstance.Add(stage, snapshot.Instance);
            }
            workflow.Artifacts = _artifactsInstance;

            _generationModesInstance.Clear();
            foreach (var (stage, mode) in _generationModes)
                _generationModesInstance.Add(stage, mode);
            workflow.StageGenerationModes = _generationModesInstance;

            _qualificationIdentitiesInstance.Clear();
            foreach (var (stage, identity) in _qualificationIdentities)
                _qualificationIdentitiesInstance.Add(stage, identity);
            workflow.StageQualificationIdentities = _qualificationIdentitiesInstance;

            _findingsInstance.Clear();
            _findingsInstance.AddRange(_findings);
            workflow.Findings = _findingsInstance;

            _approvalsInstance.Clear();
            _approvalsInstance.AddRange(_approvals);
            workflow.Approvals = _approvalsInstance;
        }
    }

    /// <summary>
    /// Pairs a list instance with a copy of its items taken at capture time.
    /// </summary>
    private sealed record ArtifactListSnapshot(List<string> Instance, string[] Items);
}
