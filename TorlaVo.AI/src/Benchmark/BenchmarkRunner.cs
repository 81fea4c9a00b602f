using System.IO;
using Serilog;
using TorlaVo.AI.Configuration;
using TorlaVo.AI.Ir;
using TorlaVo.AI.Models.Workflow;
using TorlaVo.AI.Services.Project;
using TorlaVo.AI.Services.Workflow;
using TorlaVo.AI.Quality.Orchestration;
using TorlaVo.AI.Telemetry;
using TorlaVo.Core.Drc;
using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.Editing;
using TorlaVo.Core.Erc;
using TorlaVo.Core.IO;
using TorlaVo.Core.Library;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Benchmark;

/// <summary>
/// Executes the deterministic <see cref="DesignWorkflowService"/> pipeline against a
/// recorded corpus entry's <see cref="DesignSpec"/> — RequirementsIntake/pin-allocation/
/// component-selection/schematic-generation/board-placement with no LLM — then scores
/// the produced schematic and board with <c>BoardQualityEngine</c>, and also scores a
/// human-drawn reference design for comparison.
/// </summary>
public sealed class BenchmarkRunner
{
    private static readonly Serilog.ILogger s_log = Log.Logger.ForContext<BenchmarkRunner>();

    private readonly string _workRoot;
    private readonly AiProviderSettings? _aiSettings;
    private readonly BlockAuthoringHook? _blockAuthoringHook;
    private readonly TimeSpan? _routeSessionBudget;

    /// <param name="workRoot">
    /// A scratch directory for this benchmark run's generated projects (one subdirectory per
    /// corpus entry). Caller owns lifetime — this runner never deletes it.
    /// </param>
    /// <param name="aiSettings">
    /// Optional AI settings forwarded to <see cref="SchematicGenerationService"/>. Defaults to
    /// null — the deterministic-only behavior.
    /// </param>
    /// <param name="blockAuthoringHook">
    /// Optional hook that <see cref="SchematicGenerationService"/> and board placement route
    /// complex subcircuits through. Defaults to null (no block-authoring capability).
    /// </param>
    /// <param name="routeSessionBudget">
    /// Optional wall-clock budget for the board routing session, measured from the start of
    /// board placement.
    /// </param>
    public BenchmarkRunner(
        string workRoot,
        AiProviderSettings? aiSettings = null,
        BlockAuthoringHook? blockAuthoringHook = null,
        TimeSpan? routeSessionBudget = null)
    {
        _workRoot = workRoot;
        _aiSettings = aiSettings;
        _blockAuthoringHook = blockAuthoringHook;
        _routeSessionBudget = routeSessionBudget;
    }

    /// <summary>
    /// Test-only view of the AI settings this runner was constructed with.
    /// Not part of the production surface.
    /// </summary>
    internal AiProviderSettings? AiSettingsForTests => _aiSettings;

    /// <summary>
    /// Test-only view of the block-authoring hook this runner was constructed with.
    /// Mirrors <see cref="AiSettingsForTests"/>.
    /// </summary>
    internal BlockAuthoringHook? BlockAuthoringHookForTests => _blockAuthoringHook;

    /// <summary>
    /// Test-only view of the route-session wall-clock budget this runner was constructed with.
    /// Mirrors <see cref="AiSettingsForTests"/>/<see cref="BlockAuthoringHookForTests"/>.
    /// </summary>
    internal TimeSpan? RouteSessionBudgetForTests => _routeSessionBudget;

    /// <summary>
    /// Runs one corpus entry end to end (the full deterministic offline pipeline, never the
    /// LLM) and scores the result against the entry's recorded human reference design.
    /// </summary>
    public async Task<BenchmarkDesignResult> RunDesignAsync(CorpusEntry entry, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(entry);

        // Use a FRESH project directory on every run. Consumers of these artifacts read the
        // PATHS this method's return value reports, never `projectDir` itself.
        string projectDir = Path.Combine(_workRoot, entry.Id);
        // Any earlier output for this entry is wiped first. Stale files from a previous run then
        // cannot leak into the scores.
        if (Directory.Exists(projectDir))
        {
            Directory.Delete(projectDir, recursive: true);
        }
        Directory.CreateDirectory(projectDir);

        // The pipeline gets this entry directory as its work root, so the project it creates lives
        // in a nested directory of the same id.
        var (_, schematicPath, boardPath) = await RunPipelineAsync(entry, projectDir, ct).ConfigureAwait(false);
        var result = ScoreDesign(entry, schematicPath, boardPath);
        s_log.Information(
            "Benchmark {Id}: sch {Sch:F1} (ref {RefSch:F1}) board {Board:F1} (ref {RefBoard:F1}) erc {Erc} drc {Drc}",
            result.Id, result.SchematicOverall, result.ReferenceSchematicOverall,
            result.BoardOverall, result.ReferenceBoardOverall, result.ErcErrors, result.DrcErrors);
        return result;
    }

    /// <summary>
    /// Scores a generated schematic/board exactly like <see cref="RunDesignAsync"/> (same
    /// engines, same reference-design comparison) — shared by both the plain deterministic
    /// path and the loop-orchestrated path below.
    /// </summary>
    private static BenchmarkDesignResult ScoreDesign(CorpusEntry entry, string schematicPath, string boardPath)
    {
        // The same default settings score the generated and the reference design, so the two
        // overall values can be compared.
        var settings = new QualitySettings();

        // Score the generated design with the hierarchy-aware loader and ERC runner.
        (double schematicOverall, int ercErrors) = ScoreSchematicHierarchy(schematicPath, settings);
        (double referenceSch, _) = ScoreSchematicHierarchy(entry.SchematicReferencePath, settings);

        Board generated = KicadPcbParser.ParseFile(boardPath);
        // Zones are filled before scoring and DRC so that copper pours count toward both. The
        // reference board is scored without this step.
        ZoneFiller.FillAllZones(generated);
        BoardQualityScore generatedBoard = BoardQualityEngine.CreateDefault().Run(generated, settings);
        BoardQualityScore referenceBoard = BoardQualityEngine.CreateDefault().Run(
            KicadPcbParser.ParseFile(entry.BoardReferencePath), settings);

        // DRC runs only on the generated board. The result carries no DRC count for the reference
        // design.
        var drc = DrcEngine.CreateDefault().Run(generated, new DrcSettings());

        return new BenchmarkDesignResult(entry.Id, schematicOverall, generatedBoard.Overall, ercErrors,
            drc.ErrorCount, referenceSch, referenceBoard.Overall, schematicPath, boardPath,
            generated.Footprints.Count, generated.Tracks.Count, generated.Vias.Count);
    }

    internal static (double Overall, int ErcErrors) ScoreSchematicHierarchy(
        string rootPath, QualitySettings settings)
    {
        var hierarchy = SchematicHierarchyLoader.LoadHierarchy(rootPath);
        var erc = ErcEngine.CreateDefault();
        var ercSettings = new ErcSettings();
        double overall = SchematicHierarchyScore.ScoreOverall(hierarchy, settings);
        // A single-sheet design goes through the flat ERC run and anything larger goes through the
        // hierarchical run. Both report an ErcErrors count.
        int errors = SchematicHierarchy.EnumerateSheets(hierarchy).Count == 1
            ? erc.Run(hierarchy, ercSettings).ErrorCount
            : erc.RunHierarchy(hierarchy, ercSettings).ErrorCount;
        return (overall, errors);
    }

    /// <summary>
    /// Like <see cref="RunDesignAsync"/>, but instead of stopping after the initial (no-LLM)
    /// generation, runs the <see cref="QualityIterationLoop"/> built by
    /// <paramref name="loopFactory"/> against the generated design until the loop finishes.
    /// </summary>
    /// <returns>
    /// <c>before</c> is scored on the same generated schematic/board exactly as
    /// <see cref="RunDesignAsync"/> would score it; <c>after</c> re-scores those same paths
    /// once the loop has finished mutating them.
    /// </returns>
    public async Task<(BenchmarkDesignResult Before, BenchmarkDesignResult After, IterationResult Loop)>
        RunDesignWithLoopAsync(
            CorpusEntry entry,
            Func<DesignWorkflow, string, string, (QualityIterationLoop Loop, TokenLedger Ledger)> loopFactory,
            CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentNullException.ThrowIfNull(loopFactory);

        // Fresh directory per run, exactly as in RunDesignAsync.
        string projectDir = Path.Combine(_workRoot, entry.Id);
        if (Directory.Exists(projectDir))
        {
            Directory.Delete(projectDir, recursive: true);
        }
        Directory.CreateDirectory(projectDir);

        var (workflow, schematicPath, boardPath) = await RunPipelineAsync(entry, projectDir, ct).ConfigureAwait(false);
        // The before score is taken before the loop runs. The loop mutates the same schematic and
        // board files in place, so this is the only snapshot of the initial state.
        var before = ScoreDesign(entry, schematicPath, boardPath);

        // The ledger returned by the factory is discarded, and only the loop is used.
        var (loop, _) = loopFactory(workflow, schematicPath, boardPath);
        var loopResult = await loop.RunAsync(schematicPath, boardPath, ct).ConfigureAwait(false);

        // The after score re-reads the same paths, so it reflects whatever the loop last wrote
        // there.
        var after = ScoreDesign(entry, schematicPath, boardPath);
        s_log.Information(
            "Benchmark loop {Id}: {Rounds} round(s), stop '{Stop}', sch {SchBefore:F1}->{SchAfter:F1} board {BoardBefore:F1}->{BoardAfter:F1}",
            entry.Id, loopResult.Rounds.Count, loopResult.StopReason,
            before.SchematicOverall, after.SchematicOverall, before.BoardOverall, after.BoardOverall);
        return (before, after, loopResult);
    }

    /// <summary>
    /// Shared by <see cref="RunDesignAsync"/> and <see cref="RunDesignWithLoopAsync"/> —
    /// identical ProjectScaffolding → RequirementsIntake → PinAllocation →
    /// ComponentSelection → SchematicGeneration → BoardPlacement pipeline, no LLM.
    /// </summary>
    private async Task<(DesignWorkflow Workflow, string SchematicPath, string BoardPath)> RunPipelineAsync(
        CorpusEntry entry, string workRoot, CancellationToken ct)
    {
        // Cancellation is checked only between stages: here, before library preparation, and
        // before board placement. A stage that is already running is not interrupted by these
        // checks.
        ct.ThrowIfCancellationRequested();

        string projectName = entry.Id;
        string projectDir = Path.Combine(workRoot, projectName);
        // This removes a leftover nested project directory. The work root itself is kept and
        // created if it is absent.
        if (Directory.Exists(projectDir))
        {
            Directory.Delete(projectDir, recursive: true);
        }

        Directory.CreateDirectory(workRoot);

        var workflowService = new DesignWorkflowService();
        var workflow = await workflowService.CreateWorkflowAsync(projectDir, entry.Spec.BoardFamily).ConfigureAwait(false);

        CopySpecOntoWorkflow(workflow, entry.Spec);
        // The completeness check runs after the spec is copied, so it judges the recorded spec and
        // not the defaults from workflow creation. An incomplete recording fails fast, before any
        // project files are scaffolded.
        var (complete, missing) = DesignSpecService.CheckCompleteness(workflow);
        if (!complete)
        {
            throw new InvalidOperationException(
                $"Recorded spec for '{entry.Id}' is incomplete for RequirementsIntake (missing: {string.Join(", ", missing)}).");
        }
        await DesignSpecService.SaveDesignBriefAsync(workflow).ConfigureAwait(false);
        await DesignWorkflowService.CompleteStageAsync(workflow, WorkflowStage.RequirementsIntake).ConfigureAwait(false);

        // Scaffolding is completed after RequirementsIntake even though it precedes it in the
        // stage list. The project is scaffolded under the work root with the entry id as its name.
        var (_, scaffoldedPath, _, _) = await ProjectScaffoldingService.CreateProjectAsync(
            projectName, workRoot).ConfigureAwait(false);
        await DesignWorkflowService.CompleteStageAsync(
            workflow, WorkflowStage.ProjectScaffolding, [scaffoldedPath]).ConfigureAwait(false);

        // Each spec interface name is used as both the component id and the required function. An
        // empty Interfaces list produces no requests.
        var allocationRequests = workflow.Spec.Interfaces
            .Select(i => new PinAllocationRequest
            {
                ComponentId = i,
                RequiredFunction = i,
                Description = $"Derived from spec interface '{i}'",
            })
            .ToList();

        var pins = await PinAllocationService.AllocatePinsAsync(workflow, allocationRequests).ConfigureAwait(false);
        // Unresolved pin conflicts are logged only. The pipeline still continues to component
        // selection.
        foreach (string conflict in pins.UnresolvedConflicts)
        {
            s_log.Debug("Pin allocation conflict (non-fatal) for {Id}: {Conflict}", entry.Id, conflict);
        }
        await DesignWorkflowService.CompleteStageAsync(workflow, WorkflowStage.PinAllocation).ConfigureAwait(false);

        var selection = await ComponentSelectionService.SelectComponentsAsync(workflow, pins).ConfigureAwait(false);
        s_log.Debug("Components selected for {Id}: {Count} (board family '{Family}', outline '{Outline}')",
            entry.Id, selection.Components.Count, selection.BoardFamily, selection.OutlineDimensions);
        foreach (string note in selection.Notes)
        {
            s_log.Debug("Selection note for {Id}: {Note}", entry.Id, note);
        }
        await DesignWorkflowService.CompleteStageAsync(workflow, WorkflowStage.ComponentSelection).ConfigureAwait(false);

        ct.ThrowIfCancellationRequested();

        // Symbols and footprints are harvested into the project before the library is scanned.
        // Schematic generation and placement then resolve parts from these project-local
        // libraries.
        var library = await PrepareProjectLibrariesAsync(entry.Id, projectDir, selection).ConfigureAwait(false);

        // The runner's AI settings (if any) are forwarded here; null keeps the
        // deterministic-only default. The block-authoring hook rides the same call.
        var generator = new SchematicGenerationService(library, _aiSettings);
        var generation = await generator.GenerateSchematicAsync(
            workflow, selection, _blockAuthoringHook, null, ct).ConfigureAwait(false);
        s_log.Debug(
            "Schematic generated for {Id}: {Path} ({Components} components, {Labels} net labels)",
            entry.Id, generation.SchematicPath, generation.ComponentsPlaced, generation.NetLabelsGenerated);

        ct.ThrowIfCancellationRequested();

        // Placement gets no AI settings, even when the runner was given some for schematic
        // generation.
        var placementService = new BoardPlacementService(library, null);
        // The deadline is taken here, after schematic generation, so the budget covers placement
        // and routing only. For example, a 10-minute budget started at 12:00:00 UTC gives a
        // 12:10:00 deadline, however long the earlier stages took. Null means no deadline.
        DateTime? routeSessionDeadlineUtc = _routeSessionBudget.HasValue
            ? DateTime.UtcNow + _routeSessionBudget.Value
            : null;
        // The board is generated as a detached preview. The schematic stage stays InProgress, and
        // board placement is never completed as a workflow stage here.
        var placement = await GenerateDetachedBoardPreviewAsync(
            workflow,
            generation,
            () => placementService.GenerateBoardAsync(
                workflow, selection, _blockAuthoringHook, routeSessionDeadlineUtc)).ConfigureAwait(false);
        s_log.Debug(
            "Board generated for {Id}: {Path} ({Footprints} footprints, {Edges} edge segments)",
            entry.Id, placement.BoardPath, placement.FootprintsPlaced, placement.EdgeCutsGenerated);

        return (workflow, generation.SchematicPath, placement.BoardPath);
    }

    internal static async Task<BoardPlacementResult> GenerateDetachedBoardPreviewAsync(
        DesignWorkflow workflow,
        SchematicGenerationResult schematic,
        Func<Task<BoardPlacementResult>> generateBoardAsync)
    {
        ArgumentNullException.ThrowIfNull(workflow);
        ArgumentNullException.ThrowIfNull(schematic);
        ArgumentNullException.ThrowIfNull(generateBoardAsync);

        // Preview guard: board generation runs only while the schematic stage is still the
        // current, InProgress stage and neither stage holds a qualification identity. The stages
        // are snapshotted after this, so any change made by the board call can be detected and
        // undone.
        if (workflow.CurrentStage != WorkflowStage.SchematicGeneration)
        {
            throw new InvalidOperationException(
                $"Detached benchmark preview requires {WorkflowStage.SchematicGeneration}; " +
                $"workflow is at {workflow.CurrentStage}.");
        }
        if (workflow.StageStatuses.GetValueOrDefault(WorkflowStage.SchematicGeneration) !=
            StageStatus.InProgress)
        {
            throw new InvalidOperationException(
                "Detached benchmark preview requires the current schematic draft to remain InProgress.");
        }
        if (workflow.StageQualificationIdentities.ContainsKey(WorkflowStage.SchematicGeneration) ||
            workflow.StageQualificationIdentities.ContainsKey(WorkflowStage.BoardPlacement))
        {
            throw new InvalidOperationException(
                "Detached benchmark preview requires schematic and board stages with no " +
                "qualification identity.");
        }

        // The schematic artifact and its generation mode are recorded before the board runs. A
        // rollback from the check below does not remove them.
        RecordPreviewArtifact(workflow, WorkflowStage.SchematicGeneration, schematic.SchematicPath);
        workflow.StageGenerationModes[WorkflowStage.SchematicGeneration] = schematic.Mode;
        var originalCurrentStage = workflow.CurrentStage;
        var originalSchematicStatus =
            workflow.StageStatuses.GetValueOrDefault(WorkflowStage.SchematicGeneration);
        var originalBoardStatus =
            workflow.StageStatuses.GetValueOrDefault(WorkflowStage.BoardPlacement);

        var placement = await generateBoardAsync().ConfigureAwait(false);

        // If the board call moved the current stage, changed either stage status or gained a
        // qualification identity, every one of those fields is put back and saved before throwing.
        // The persisted workflow then never keeps a preview that claimed production authority.
        if (workflow.CurrentStage != originalCurrentStage ||
            workflow.StageStatuses.GetValueOrDefault(WorkflowStage.SchematicGeneration) !=
            originalSchematicStatus ||
            workflow.StageStatuses.GetValueOrDefault(WorkflowStage.BoardPlacement) !=
            originalBoardStatus ||
            workflow.StageQualificationIdentities.ContainsKey(WorkflowStage.SchematicGeneration) ||
            workflow.StageQualificationIdentities.ContainsKey(WorkflowStage.BoardPlacement))
        {
            workflow.CurrentStage = originalCurrentStage;
            workflow.StageStatuses[WorkflowStage.SchematicGeneration] = originalSchematicStatus;
            workflow.StageStatuses[WorkflowStage.BoardPlacement] = originalBoardStatus;
            workflow.StageQualificationIdentities.Remove(WorkflowStage.SchematicGeneration);
            workflow.StageQualificationIdentities.Remove(WorkflowStage.BoardPlacement);
            await DesignWorkflowService.SaveWorkflowAsync(workflow).ConfigureAwait(false);
            throw new InvalidOperationException(
                "Detached board preview attempted to acquire or advance production workflow authority.");
        }

        // The board artifact and mode are recorded only after the authority check passes, so a
        // rejected preview leaves no board entry in Artifacts.
        RecordPreviewArtifact(workflow, WorkflowStage.BoardPlacement, placement.BoardPath);
        workflow.StageGenerationModes[WorkflowStage.BoardPlacement] = placement.Mode;
        await DesignWorkflowService.SaveWorkflowAsync(workflow).ConfigureAwait(false);
        return placement;
    }

    private static void RecordPreviewArtifact(
        DesignWorkflow workflow, WorkflowStage stage, string artifactPath)
    {
        // A stage's artifact list is created on first use. A path that is already listed is not
        // added again, so a repeated run does not duplicate entries.
        if (!workflow.Artifacts.TryGetValue(stage, out var artifacts))
        {
            artifacts = [];
            workflow.Artifacts[stage] = artifacts;
        }
        if (!artifacts.Contains(artifactPath))
        {
            artifacts.Add(artifactPath);
        }
    }

    /// <summary>
    /// Copies the corpus entry's spec onto the workflow's already-hydrated spec object, so
    /// the in-memory workflow matches what the following stage completions persist.
    /// </summary>
    private static void CopySpecOntoWorkflow(DesignWorkflow workflow, DesignSpec spec)
    {
        var target = workflow.Spec;
        target.Archetype = spec.Archetype;
        target.BoardFamily = spec.BoardFamily;
        target.BoardWidthMm = spec.BoardWidthMm;
        target.BoardHeightMm = spec.BoardHeightMm;
        target.StackingHeaderChoice = spec.StackingHeaderChoice;
        target.PowerSource = spec.PowerSource;
        target.AssemblyStyle = spec.AssemblyStyle;
        target.LayerCount = spec.LayerCount;
        // A JSON round trip gives the workflow its own copy of the contract. Later edits to the
        // workflow spec then do not touch the corpus entry's object, and it can be reused across
        // runs.
        target.PhysicalStackupContract = spec.PhysicalStackupContract is null
            ? null
            : System.Text.Json.JsonSerializer.Deserialize<PhysicalStackupDesignContract>(
                System.Text.Json.JsonSerializer.Serialize(spec.PhysicalStackupContract));
        target.MechanicalContract = spec.MechanicalContract is null
            ? null
            : System.Text.Json.JsonSerializer.Deserialize<MechanicalDesignContract>(
                System.Text.Json.JsonSerializer.Serialize(spec.MechanicalContract));
        // The lists are copied for the same reason: the workflow must not share list instances
        // with the corpus entry.
        target.RailAssumptions = new List<string>(spec.RailAssumptions);
        target.Interfaces = new List<string>(spec.Interfaces);
        target.ReservedPins = new List<string>(spec.ReservedPins);
        // This is a shallow copy. The Requirement elements themselves are still shared with the
        // corpus entry.
        target.AdditionalRequirements = new List<Requirement>(spec.AdditionalRequirements);
    }

    internal static async Task<LibraryService> PrepareProjectLibrariesAsync(
        string id, string projectDir, ComponentSelectionResult selection)
    {
        // Symbol ids without a usable "lib:name" split are dropped. Duplicates collapse through
        // RequiredSymbol equality.
        var symbols = selection.Components
            .Select(c => ToRequiredSymbol(c.SymbolLib))
            .OfType<RequiredSymbol>()
            .Distinct()
            .ToList();

        // Only the library nickname is kept for footprints. Ids with no colon, or with a leading
        // colon, give an empty string and are skipped. For example, "Lib:Part" yields "Lib".
        var footprints = selection.Components
            .Select(c => NicknameOf(c.FootprintLib))
            .Where(n => n.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .Select(n => new RequiredFootprint(n))
            .ToList();

        var harvest = await BoardAssetLibraryBuilder.BuildProjectLibrariesAsync(projectDir, symbols, footprints).ConfigureAwait(false);
        s_log.Debug("Library harvest for {Id}: {Resolved} symbols resolved, {Unresolved} unresolved",
            id, harvest.ResolvedSymbols.Count, harvest.UnresolvedSymbols.Count);
        // Unresolved symbols do not stop the run. They are only logged, and later stages get
        // whatever the scan finds.
        if (harvest.UnresolvedSymbols.Count > 0)
        {
            s_log.Debug("Unresolved symbols for {Id} (missing local KiCad install or libraries): {Symbols}",
                id, string.Join(", ", harvest.UnresolvedSymbols));
        }

        var library = new LibraryService();
        library.Configure(projectDir);
        await library.ScanLibrariesAsync().ConfigureAwait(false);
        return library;
    }

    private static RequiredSymbol? ToRequiredSymbol(string symbolLibId)
    {
        int idx = symbolLibId.IndexOf(':', StringComparison.Ordinal);
        // The id is split at the first colon, and both sides must be non-empty. For example,
        // "Lib:Part" splits into ("Lib", "Part"), while ":Part", "Lib:" or a string with no colon
        // give null.
        return idx <= 0 || idx >= symbolLibId.Length - 1
            ? null
            : new RequiredSymbol(symbolLibId[..idx], symbolLibId[(idx + 1)..]);
    }

    private static string NicknameOf(string footprintLibId)
    {
        int idx = footprintLibId.IndexOf(':', StringComparison.Ordinal);
        return idx > 0 ? footprintLibId[..idx] : string.Empty;
    }
}
