/*
 * Seals a design run to one approved specification baseline and later checks that seal before each
 * generation step. BindAsync and BindPlanAsync read the baseline, optionally through a reviewed
 * run plan. They fold its requirements, decided choices, board outline and placements into a copy
 * of the workflow's DesignSpec, hash the result into a SpecificationRunInput, and write that
 * record and generator assets into a pending directory that becomes the run directory only after
 * the repository retains the baseline or plan. Open rereads the record, matches its digest to the
 * hash stored on the workflow, and rechecks runners, assets, Git sources and plan.
 * RequireExecution, Mechanics, RequirePlannedStage and RequireBoardOperation build on Open and
 * return or do nothing for workflows that were never bound.
 */
using System.Reflection;
using System.Text;
using System.Text.Json;
using TorlaVo.AI.Models.Workflow;
using TorlaVo.AI.Services.Workflow;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Serialization;
using TorlaVo.Git.Specification;
using TorlaVo.Specification;

namespace TorlaVo.AI.Specification;

/// <summary>
/// Freezes one exact approved snapshot and every currently reviewed supporting file inside one
/// design-workflow directory. Later baselines or regenerated board bytes never reach this run.
/// </summary>
public static class SpecificationRunBinding
{
    /// <summary>
    /// Written into the pending directory, and also the last segment of the path InputPath builds,
    /// so Open finds the file only after the pending directory has been moved into place.
    /// </summary>
    private const string InputFileName = "specification-run-input.json";

    /// <summary>
    /// Default options shared by the spec deep copy, EngineHash and ConfigurationHash, so a hash
    /// taken while binding and one taken in Open agree whenever the serialized values agree.
    /// </summary>
    private static readonly JsonSerializerOptions EngineJson = new();

    /// <summary>
    /// Binds straight from a baseline identity with no plan, so the record has no Origin and
    /// RequireStage sets no upper stage for the run.
    /// </summary>
    public static Task<SpecificationRunInput> BindAsync(
        DesignWorkflow workflow,
        string specificationWorkflowId,
        SpecificationBaselineIdentity identity,
        CancellationToken cancellationToken = default) =>
        BindCoreAsync(workflow, specificationWorkflowId, identity, null, cancellationToken);

    /// <summary>
    /// The plan is read here only to learn its source baseline. BindCoreAsync reads it again and
    /// throws if the second read names a different baseline.
    /// </summary>
    public static Task<SpecificationRunInput> BindPlanAsync(
        DesignWorkflow workflow,
        string specificationWorkflowId,
        SpecificationRunPlanIdentity identity,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(workflow);
        var repository = new SpecificationGitRepository(workflow.ProjectPath, specificationWorkflowId);
        var plan = repository.ReadRunPlan(identity);
        return BindCoreAsync(workflow, specificationWorkflowId, plan.Plan.Source, identity, cancellationToken);
    }

    private static async Task<SpecificationRunInput> BindCoreAsync(
        DesignWorkflow workflow,
        string specificationWorkflowId,
        SpecificationBaselineIdentity identity,
        SpecificationRunPlanIdentity? planIdentity,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(workflow);
        // InputPath validates ProjectPath and the workflow ID before any other check runs.
        var path = InputPath(workflow);
        if (string.Equals(workflow.WorkflowId, specificationWorkflowId, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "The design run needs its own workflow ID so specification files remain separate from generated artifacts.");
        }

        var runDirectory = Path.GetDirectoryName(path)!;
        // A stored input hash means this workflow object is already bound, and an existing run
        // directory means the ID is taken on disk. Neither case is overwritten.
        if (workflow.SpecificationRunInputHash is not null || Directory.Exists(runDirectory))
        {
            throw new InvalidOperationException(
                "Use a new design run ID to bind frozen inputs. Existing run files are preserved.");
        }

        // Binding is allowed only in the two earliest stages, and only while every artifact list
        // is empty, so no generated file predates the frozen spec.
        if (workflow.CurrentStage is not (WorkflowStage.RequirementsIntake or WorkflowStage.ProjectScaffolding) ||
            workflow.Artifacts.Values.Any(paths => paths.Count > 0))
        {
            throw new InvalidOperationException("Bind the specification before generating design artifacts.");
        }

        // Enum.IsDefined rejects a numeric archetype value that has no named member, for example
        // one cast from an out-of-range integer.
        if (!Enum.IsDefined(workflow.Spec.Archetype))
        {
            throw new InvalidOperationException(
                "Choose an explicit custom-board generation archetype before binding this specification.");
        }

        var repository = new SpecificationGitRepository(workflow.ProjectPath, specificationWorkflowId);
        var plan = planIdentity is null ? null : repository.ReadRunPlan(planIdentity);
        // With a plan the baseline comes from the plan's read. Without one it is read by identity,
        // and the comparison below then checks that the read returned the requested baseline.
        var baseline = plan?.Baseline ?? repository.ReadBaseline(identity);
        if (baseline.Identity != identity)
        {
            throw new InvalidDataException("The selected run plan changed its source.");
        }

        var originalSpec = workflow.Spec;
        // When the snapshot yields an electrical graph, the current spec must hash the same as the
        // configuration that graph produces, and the board family must be unchanged.
        var electrical = SpecificationElectricalGeneration.Create(baseline.Snapshot);
        if (electrical is not null && (ConfigurationHash(originalSpec) != ConfigurationHash(
                    electrical.Configuration()) || workflow.BoardFamily != originalSpec.BoardFamily))
        {
            throw new InvalidOperationException(
                "The generation configuration must match the frozen Core electrical graph and its retained setup.");
        }

        // Deep copy by a JSON round trip, so the edits below never touch originalSpec. That
        // original is restored on failure and hashed into the plan origin.
        var spec = JsonSerializer.Deserialize<DesignSpec>(
            JsonSerializer.Serialize(originalSpec, EngineJson),
            EngineJson)!;
        // The flag is true unless a plan requests work through "schematic". With no plan, null
        // differs from "schematic", so it is also true.
        SpecificationPhysicalStackupBinding.Apply(baseline.Snapshot, spec, plan?.Plan.RequestedThrough != "schematic");
        // Each frozen requirement becomes a constraint tagged with the snapshot revision hash. A
        // matching ID already in the spec throws instead of being replaced.
        foreach (var requirement in baseline.Snapshot.Root.DesignContract.Requirements)
        {
            var identifier = requirement.Id.ToString();
            if (spec.AdditionalRequirements.Any(value => value.Id == identifier))
            {
                throw new InvalidOperationException(
                    "The design configuration already contains a frozen requirement identity.");
            }

            spec.AdditionalRequirements.Add(new Requirement
            {
                Id = identifier,
                Description = $"Specification requirement {identifier}: {requirement.Statement}",
                Type = "constraint",
                Source = $"specification:{baseline.Snapshot.RevisionHash}"
            });
        }

        // Read now but applied only after the requirements and decisions have been added.
        var setup = SpecificationBoardSetup.Read(baseline.Snapshot);
        // Only decided cards are added. Cards still open add nothing to the spec.
        foreach (var decision in SpecificationDecisions.Read(baseline.Snapshot)
                     .Where(card => card.IsDecided))
        {
            var identifier = decision.Id.ToString();
            // The ID check also covers requirements added by the loop above, so a decision sharing
            // an ID with a frozen requirement throws too.
            if (spec.AdditionalRequirements.Any(value => value.Id == identifier))
            {
                throw new InvalidOperationException(
                    "The design configuration already contains a frozen decision identity.");
            }

            // Single throws when no alternative, or more than one, carries the selected key.
            var selected = decision.Decision.Alternatives.Single(option =>
                option.Key == decision.Decision.SelectedAlternativeKey);
            // The market-review block is appended only when a review exists, with one line per
            // reviewed standard joined by newlines.
            spec.AdditionalRequirements.Add(new Requirement
            {
                Id = identifier,
                Type = "constraint",
                Source = $"specification:{baseline.Snapshot.RevisionHash}",
                Description =
                    $"Agreed specification choice — {decision.Title}: {selected.Summary}\n" +
                    $"Tradeoffs: {selected.Tradeoffs}\n" +
                    $"Rationale: {decision.Decision.Rationale}" +
                    (decision.MarketReview is { } review
                        ? $"\nMarket scope: {review.ProductScope}\n" +
                          $"Coverage: {review.CoverageRationale}\n" +
                          $"Applicability reviewed by {review.Reviewer} on {review.ReviewDate}. " +
                          "Verification remains required.\n" +
                          string.Join("\n", review.Standards.Select(row =>
                              $"{row.Standard}, {row.Edition}: {row.Applicability}. " +
                              $"Scope: {row.Scope}. Reason: {row.Rationale}. " +
                              $"Verification: {row.VerificationPlan}. " +
                              $"Source: {row.Source?.RelativePath}, {row.Source?.ContentHash}, {row.SourceLocation}."))
                        : string.Empty)
            });
        }

        if (setup is not null)
        {
            // Bounds yields four values. Only the width and height are copied into the spec.
            var (_, _, width, height) = SpecificationOutlineGeometry.Bounds(setup.Outline);
            spec.BoardWidthMm = (double)width;
            spec.BoardHeightMm = (double)height;
            // GetValueOrDefault writes 0 when the stackup has no copper count. Mechanics later
            // refuses a missing count before board generation.
            spec.LayerCount = setup.Stackup.CopperLayerCount.GetValueOrDefault();
        }

        SpecificationComponentPositionBinding.Apply(baseline.Snapshot, spec);

        // Capture generator assets before the first archive byte becomes final.
        var runnerAssets = SpecificationGeneratorAssets.Capture();

        // Assigned before EngineHash runs below, so the record's engine hash covers the bound spec
        // that later Open calls recompute. The catch block puts the original back.
        workflow.Spec = spec;
        // Schema v2 is what RequireExecution accepts for BoardPlacement onward. "sha1" is the Git
        // object format Open insists on. The baseline record is hashed from its canonical JSON.
        var input = new SpecificationRunInput(
            "torlavo.specification.run-input.v2",
            Guid.NewGuid(),
            workflow.WorkflowId,
            specificationWorkflowId,
            "sha1",
            identity,
            ArtifactHash.Compute(CanonicalDesignJson.SerializeToUtf8Bytes(baseline.Record)),
            baseline.Snapshot.RevisionHash,
            SourceFiles(baseline.Snapshot),
            EngineHash(workflow),
            Runners(),
            plan is null
                ? null
                : new SpecificationRunPlanOrigin(
                    plan.Identity,
                    CanonicalDesignJson.ComputeHash(plan.Plan),
                    ConfigurationHash(originalSpec)),
            SpecificationGeneratorAssets.Roster(runnerAssets));
        input.ValidateRunnerAssets();

        // The digest of these exact bytes is stored on the workflow before the workflow is
        // serialized below. The saved design-spec.json therefore carries the hash Open compares
        // against the file.
        var bytes = CanonicalDesignJson.SerializeToUtf8Bytes(input);
        // A sibling of the run directory named with the run GUID in "N" form (32 hex digits, no
        // dashes), so concurrent binds use distinct pending names.
        var pending = $"{runDirectory}.{input.RunId:N}.pending";
        var pendingInput = Path.Combine(pending, InputFileName);
        var pendingWorkflow = Path.Combine(pending, "design-spec.json");
        workflow.SpecificationRunInputHash = ArtifactHash.Compute(bytes).ToString();
        try
        {
            Directory.CreateDirectory(pending);
            // These attributes turn off Git line-ending conversion, filters, ident expansion,
            // encoding conversion and merging, so retained files keep their exact bytes.
            await WriteDurableAsync(
                Path.Combine(pending, ".gitattributes"),
                Encoding.UTF8.GetBytes(
                    "# Preserve the exact retained execution inputs and outputs.\n" +
                    "* -text -filter -ident -working-tree-encoding -merge\n"),
                cancellationToken).ConfigureAwait(false);
            Directory.CreateDirectory(Path.Combine(pending, "runner-assets"));
            foreach (var asset in runnerAssets)
            {
                // Each asset key is a relative path combined with the pending directory. CreateNew
                // makes a repeated path throw instead of overwriting.
                await WriteDurableAsync(
                    Path.Combine(pending, asset.Key),
                    asset.Value,
                    cancellationToken).ConfigureAwait(false);
            }

            await WriteDurableAsync(pendingInput, bytes, cancellationToken).ConfigureAwait(false);
            await WriteDurableAsync(
                pendingWorkflow,
                Encoding.UTF8.GetBytes(DesignWorkflowService.SerializeWorkflow(workflow)),
                cancellationToken).ConfigureAwait(false);

            // Last cancellation point. After it the repository retains the baseline or plan for
            // this run ID, and the move publishes the directory.
            cancellationToken.ThrowIfCancellationRequested();
            if (plan is null)
            {
                repository.RetainBaselineForRun(input.RunId, identity);
            }
            else
            {
                repository.RetainRunPlanForExecution(input.RunId, plan.Identity);
            }

            // Because pending sits in the same parent as runDirectory, this is one rename, so the
            // run directory appears with all its files at once.
            Directory.Move(pending, runDirectory);
        }
        catch
        {
            // Restores the caller's in-memory workflow to its state before binding, then removes
            // exactly the files written above and the two directories, innermost first.
            workflow.Spec = originalSpec;
            workflow.SpecificationRunInputHash = null;
            if (File.Exists(pendingInput))
            {
                File.Delete(pendingInput);
            }

            if (File.Exists(pendingWorkflow))
            {
                File.Delete(pendingWorkflow);
            }

            var attributes = Path.Combine(pending, ".gitattributes");
            if (File.Exists(attributes))
            {
                File.Delete(attributes);
            }

            foreach (var file in runnerAssets.Keys.Select(path => Path.Combine(pending, path))
                         .Where(File.Exists))
            {
                File.Delete(file);
            }

            var assetDirectory = Path.Combine(pending, "runner-assets");
            if (Directory.Exists(assetDirectory))
            {
                Directory.Delete(assetDirectory);
            }

            if (Directory.Exists(pending))
            {
                Directory.Delete(pending);
            }

            // A bare throw rethrows the original exception with its stack trace.
            throw;
        }

        return input;
    }

    /// <summary>Reads the exact approved baseline without rereading a changed project draft.</summary>
    public static SpecificationBaselineView? Read(DesignWorkflow workflow) =>
        Open(workflow)?.Baseline;

    /// <summary>
    /// Verifies the workflow's frozen intent and its immutable Git source without touching any project
    /// working tree. Ordinary draft review workflows return null; bound runs fail closed on drift.
    /// </summary>
    public static SpecificationRunContext? Open(DesignWorkflow workflow)
    {
        ArgumentNullException.ThrowIfNull(workflow);
        // With no project directory, an unbound workflow is simply a draft and returns null, but a
        // workflow carrying an input hash is inconsistent and throws.
        if (string.IsNullOrEmpty(workflow.ProjectPath))
        {
            if (workflow.SpecificationRunInputHash is not null)
            {
                throw new InvalidOperationException("The bound run has no project directory.");
            }

            return null;
        }

        var path = InputPath(workflow);
        // The same rule applies when the record file is absent: null for unbound workflows, an
        // error for bound ones.
        if (!File.Exists(path))
        {
            if (workflow.SpecificationRunInputHash is not null)
            {
                throw new InvalidDataException("The design run's frozen input record is missing.");
            }

            return null;
        }

        var file = new FileInfo(path);
        // The size is checked before reading, limiting the record to 16 MiB (16,777,216 bytes).
        if (file.Length > 16 * 1024 * 1024)
        {
            throw new InvalidDataException("The design-run input record is too large.");
        }

        var bytes = File.ReadAllBytes(path);
        var digest = ArtifactHash.Compute(bytes).ToString();
        // A null stored hash with a record present also fails here, because null never equals a
        // computed digest.
        if (workflow.SpecificationRunInputHash != digest)
        {
            throw new InvalidDataException("The design run's frozen input record changed or its binding was removed.");
        }

        var input = SpecificationRunInput.Read(Encoding.UTF8.GetString(bytes));
        // The record must name a run, use the sha1 Git format, belong to this workflow ID, and
        // match the current family, spec, decisions and open questions.
        if (input.RunId == Guid.Empty ||
            !string.Equals(input.GitObjectFormat, "sha1", StringComparison.Ordinal) ||
            !string.Equals(input.DesignWorkflowId, workflow.WorkflowId, StringComparison.Ordinal) ||
            input.EngineInputHash != EngineHash(workflow))
        {
            throw new InvalidDataException(
                "The run configuration differs from its frozen inputs. Review a new run instead of changing this one.");
        }

        // Runner identities include each assembly's module version ID, which changes when an
        // assembly is rebuilt, so comparing canonical JSON detects a changed runner.
        if (CanonicalDesignJson.Serialize(input.Runners) != CanonicalDesignJson.Serialize(Runners()))
        {
            throw new InvalidDataException(
                "The compiled design runner changed. This run requires an explicit migration before resuming.");
        }

        SpecificationGeneratorAssets.RequireRetained(workflow, input);

        var repository = new SpecificationGitRepository(workflow.ProjectPath, input.SpecificationWorkflowId);
        // The baseline is read by the pinned identity from the record. Revision hash, canonical
        // record hash and the sorted source-file list must all match what was sealed.
        var baseline = repository.ReadPinnedBaseline(input.Baseline);
        if (baseline.Snapshot.RevisionHash != input.DesignRevisionHash ||
            ArtifactHash.Compute(CanonicalDesignJson.SerializeToUtf8Bytes(baseline.Record)) !=
            input.BaselineRecordHash ||
            !SourceFiles(baseline.Snapshot).SequenceEqual(input.SourceFiles))
        {
            throw new InvalidDataException(
                "The frozen specification sources disagree with the design run's input record.");
        }

        // A plan is reread only when the record has an Origin. Its source, revision and canonical
        // content hash must match the sealed values.
        var plan = input.Origin is null ? null : repository.ReadRunPlan(input.Origin.Identity);
        if (plan is not null &&
            (plan.Plan.Source != input.Baseline ||
             plan.Plan.SourceRevisionHash != input.DesignRevisionHash ||
             CanonicalDesignJson.ComputeHash(plan.Plan) != input.Origin.ContentHash))
        {
            throw new InvalidDataException("The originating run plan disagrees with the sealed execution inputs.");
        }

        return new SpecificationRunContext(input, baseline, plan);
    }

    /// <summary>
    /// Requires an explicit valid route for the requested generation stage. All metadata and
    /// library releases a valid route uses are then verified before returning.
    /// </summary>
    public static SpecificationBaselineView? RequireExecution(
        DesignWorkflow workflow,
        WorkflowStage? intendedStage = null)
    {
        // Unbound workflows return null here, so every stage check below applies only to bound
        // runs.
        var context = Open(workflow);
        if (context is null)
        {
            return null;
        }

        // Without an explicit stage the workflow's current stage is checked against the plan's
        // final stage.
        RequireStage(context, intendedStage ?? workflow.CurrentStage);
        // v1 records did not retain generator libraries, so they may run only the stages before
        // BoardPlacement.
        if (context.Input.SchemaId ==
            "torlavo.specification.run-input.v1" &&
            (intendedStage ?? workflow.CurrentStage) >=
            WorkflowStage.BoardPlacement)
        {
            throw new InvalidOperationException(
                "This earlier execution did not retain generator libraries. " +
                "Start a new reviewed run before generating CAD.");
        }

        var baseline = context.Baseline;
        SpecificationComponentPositionBinding.RequireForStage(
            baseline.Snapshot,
            intendedStage ?? workflow.CurrentStage);
        // Blocking gaps in the frozen snapshot stop generation. They are fixed only by binding a
        // new baseline.
        var preparation = SpecificationPreparation.Inspect(baseline.Snapshot);
        if (preparation.HasBlockingGaps)
        {
            throw new InvalidOperationException(
                $"The frozen specification cannot start generation: {preparation.BlockingSummary}. Resolve these in a new baseline before generation.");
        }

        var electrical = SpecificationElectricalGeneration.Create(baseline.Snapshot);
        // Electrical checks run only when the snapshot yields an electrical graph.
        if (electrical is not null)
        {
            electrical.RequireInstalled(workflow.ProjectPath);
            SpecificationElectricalGeneration.RequireCompatibleDeltas(workflow);
        }

        return baseline;
    }

    /// <summary>
    /// Checks only the plan's stage limit, without the baseline and electrical checks
    /// RequireExecution adds. Unbound workflows pass.
    /// </summary>
    public static void RequirePlannedStage(DesignWorkflow workflow, WorkflowStage stage)
    {
        var context = Open(workflow);
        if (context is not null)
        {
            RequireStage(context, stage);
        }
    }

    /// <summary>
    /// Unbound workflows and runs without a plan report ProductionExport.
    /// </summary>
    public static WorkflowStage FinalStage(DesignWorkflow workflow) => FinalStage(Open(workflow));

    public static void RequireBoardOperation(DesignWorkflow workflow, TorlaVo.Core.Model.Board board, WorkflowStage stage)
    {
        // Boards with no source path, and workflows with no project, skip every check.
        if (workflow is null || string.IsNullOrWhiteSpace(board.SourcePath) ||
            string.IsNullOrWhiteSpace(workflow.ProjectPath))
        {
            return;
        }

        // Only the board at ProjectPath/<WorkflowId>.kicad_pcb is checked. Paths are compared
        // case-insensitively on Windows and exactly elsewhere.
        var generated = Path.GetFullPath(Path.Combine(workflow.ProjectPath, workflow.WorkflowId + ".kicad_pcb"));
        if (!string.Equals(
                Path.GetFullPath(board.SourcePath),
                generated,
                OperatingSystem.IsWindows()
                    ? StringComparison.OrdinalIgnoreCase
                    : StringComparison.Ordinal))
        {
            return;
        }

        RequireExecution(workflow, stage);
        // Board-to-circuit agreement is required only for placement and routing.
        if (stage is WorkflowStage.BoardPlacement or WorkflowStage.Routing)
        {
            SpecificationBoardCircuitVerifier.RequireAgreement(workflow, board);
        }
    }

    private static WorkflowStage FinalStage(SpecificationRunContext? context)
    {
        // "schematic" ends at SchematicGeneration and "board" at Routing. Any other value, or no
        // plan, allows every stage through ProductionExport.
        return context?.Plan?.Plan.RequestedThrough switch
        {
            "schematic" => WorkflowStage.SchematicGeneration,
            "board" => WorkflowStage.Routing,
            _ => WorkflowStage.ProductionExport
        };
    }

    private static void RequireStage(SpecificationRunContext context, WorkflowStage stage)
    {
        if (context.Plan is null)
        {
            return;
        }

        // With a plan, the stage must be a named member between RequirementsIntake and the plan's
        // final stage. Without one, RequireStage returns early.
        if (!Enum.IsDefined(stage) || stage < WorkflowStage.RequirementsIntake || stage > FinalStage(context))
        {
            throw new InvalidOperationException(
                $"The reviewed run plan ends at {FinalStage(context)}. Review a new plan before requesting {stage}.");
        }
    }

    /// <summary>
    /// Returns the exact frozen board dimensions and stackup for topology work, failing closed until
    /// those two mechanical choices are present in the sealed baseline.
    /// </summary>
    public static SpecificationBoardSetup? Mechanics(DesignWorkflow workflow)
    {
        // Runs the full execution checks for BoardPlacement first. Null means the workflow is
        // unbound and has no frozen mechanics.
        var baseline = RequireExecution(workflow, WorkflowStage.BoardPlacement);
        if (baseline is null)
        {
            return null;
        }

        var setup = SpecificationBoardSetup.Read(baseline.Snapshot) ??
                    throw new InvalidOperationException(
                        "The frozen specification needs a concrete board outline and stackup before board generation.");
        // Both the copper-layer count and the thickness must be set in the frozen stackup.
        if (setup.Stackup.CopperLayerCount is null || setup.Stackup.ThicknessMm is null)
        {
            throw new InvalidOperationException(
                "Resolve copper-layer count and board thickness in a new baseline before board generation.");
        }

        // A one-layer stackup is rejected for the routed generator, leaving that intent in the
        // baseline.
        if (setup.Stackup.CopperLayerCount.Value == 1)
        {
            throw new NotSupportedException(
                "The routed generator requires at least two copper layers. " +
                "Retain one-layer intent for a compatible generation route.");
        }

        return setup;
    }

    public static void RequireEditableIntent(DesignWorkflow workflow)
    {
        // A non-null baseline means the workflow is bound, so direct edits would break the engine
        // hash that Open checks.
        if (Read(workflow) is not null)
        {
            throw new InvalidOperationException(
                "This run uses frozen intent. Edit the specification draft and create a new run from the reviewed baseline.");
        }
    }

    /// <summary>
    /// Hashes an anonymous object of four workflow fields. Changing any of them after binding makes
    /// Open throw.
    /// </summary>
    private static ArtifactHash EngineHash(DesignWorkflow workflow) =>
        ArtifactHash.Compute(JsonSerializer.SerializeToUtf8Bytes(
            new { workflow.BoardFamily, workflow.Spec, workflow.Decisions, workflow.OpenQuestions },
            EngineJson));

    /// <summary>
    /// Used both for the electrical-graph check and for the plan origin hash of the spec before
    /// binding.
    /// </summary>
    internal static ArtifactHash ConfigurationHash(DesignSpec spec) =>
        ArtifactHash.Compute(JsonSerializer.SerializeToUtf8Bytes(spec, EngineJson));

    private static async Task WriteDurableAsync(string path, byte[] bytes, CancellationToken cancellationToken)
    {
        // CreateNew refuses existing files. WriteThrough and Flush(true) push the bytes to the
        // storage device before returning.
        await using var stream = new FileStream(
            path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough);
        await stream.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
        stream.Flush(true);
    }

    /// <summary>
    /// Sorted by path with ordinal comparison, so SequenceEqual in Open compares the same order
    /// every time.
    /// </summary>
    private static SpecificationBaselineDependency[] SourceFiles(SpecificationSnapshot snapshot) =>
        snapshot.ExportFiles()
            .Select(file => new SpecificationBaselineDependency(file.Key, ArtifactHash.Compute(file.Value)))
            .OrderBy(value => value.Path, StringComparer.Ordinal)
            .ToArray();

    private static SpecificationRunnerIdentity[] Runners()
    {
        // The assemblies holding this type, snapshots, the Git repository and canonical JSON
        // together identify the runner.
        Assembly[] assemblies =
        [
            typeof(SpecificationRunBinding).Assembly,
            typeof(SpecificationSnapshot).Assembly,
            typeof(SpecificationGitRepository).Assembly,
            typeof(CanonicalDesignJson).Assembly
        ];
        // Sorted by assembly name so the serialized array, and the comparison in Open, do not
        // depend on listing order.
        return assemblies.Select(assembly => new SpecificationRunnerIdentity(
                assembly.GetName().Name!,
                assembly.ManifestModule.ModuleVersionId))
            .OrderBy(value => value.AssemblyName, StringComparer.Ordinal)
            .ToArray();
    }

    private static string InputPath(DesignWorkflow workflow)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(workflow.ProjectPath);
        // The ID must be 1 to 100 ASCII letters, digits, dashes or underscores. Input such as
        // "../x" is rejected, so the run stays under the design-workflows directory.
        if (string.IsNullOrWhiteSpace(workflow.WorkflowId) || workflow.WorkflowId.Length > 100 ||
            workflow.WorkflowId.Any(static character =>
                !char.IsAsciiLetterOrDigit(character) && character is not '-' and not '_'))
        {
            throw new ArgumentException(
                "The design workflow ID must be a single alphanumeric, dash or underscore name.",
                nameof(workflow));
        }

        // The resulting path has the form <full project
        // path>/.torlavo/design-workflows/<WorkflowId>/specification-run-input.json.
        return Path.Combine(
            Path.GetFullPath(workflow.ProjectPath),
            ".torlavo",
            "design-workflows",
            workflow.WorkflowId,
            InputFileName);
    }
}
