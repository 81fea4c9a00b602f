/*
 * Turns a design workflow into a KiCad PCB file and records that file as a board-placement
 * artifact on the workflow. The core method picks one path. A frozen specification, meaning one
 * with an input hash, routes the circuit captured from its qualified schematic and verifies both
 * input and output. Otherwise the Arduino-family check or the spec archetype selects a
 * connector-anchored generator: it assembles a circuit, scans a board-local library, places and
 * routes under the board work gate, and then calls the shared finish step that writes the gate
 * report. When no such generator runs or one fails, a legacy grid-placement board is written
 * instead, unless exact mechanics forbid that fallback.
 */
using Serilog;
using TorlaVo.AI.Acceptance.Board;
using TorlaVo.AI.Acceptance.Review;
using TorlaVo.AI.Configuration;
using TorlaVo.AI.Ir;
using TorlaVo.AI.Ir.Blocks;
using TorlaVo.AI.Ir.Blocks.Declarative;
using TorlaVo.AI.Ir.Intent.Board;
using TorlaVo.AI.Ir.Repairs;
using TorlaVo.AI.Ir.Synthesis;
using TorlaVo.AI.Ir.Synthesis.Mechanical;
using TorlaVo.AI.Models.Workflow;
using TorlaVo.AI.Specification;
using TorlaVo.AI.Review;
using TorlaVo.AI.Review.Tools;
using TorlaVo.Core.Editing;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.IO;
using TorlaVo.Core.Library;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Layers;
using TorlaVo.Git.Specification;
using TorlaVo.Specification;
using System.Collections.Concurrent;

namespace TorlaVo.AI.Services.Workflow;

public class BoardPlacementService : IBoardPlacementService
{
    /// <summary>
    /// Call cap for the layout-intent author, passed to CallCappedBudget on each board-intent
    /// compile.
    /// </summary>
    private const int BoardIntentMaxAuthorCallsPerRun = 3;
    /// <summary>
    /// Used only to capture the frozen-spec input and to fetch footprints for legacy placement; the
    /// routed generators each build their own board-local LibraryService.
    /// </summary>
    private readonly LibraryService _libraryService;
    /// <summary>
    /// Decides whether board-intent orchestration and the deterministic floorplan are used; a
    /// default settings instance stands in when none is supplied.
    /// </summary>
    private readonly AiProviderSettings _aiSettings;

    public BoardPlacementService(LibraryService libraryService, AiProviderSettings? aiSettings = null)
    {
        _libraryService = libraryService ?? throw new ArgumentNullException(nameof(libraryService));
        _aiSettings = aiSettings ?? new AiProviderSettings();
    }

/// <summary>
/// Uncancellable entry point; it is the only public path that can pass a block-authoring hook
/// override and a route session deadline.
/// </summary>
public Task<BoardPlacementResult> GenerateBoardAsync(
        DesignWorkflow workflow,
        ComponentSelectionResult componentSelection,
        BlockAuthoringHook? blockAuthoringHookOverride = null,
        DateTime? routeSessionDeadlineUtc = null)
        => GenerateBoardCoreAsync(workflow, componentSelection, blockAuthoringHookOverride, routeSessionDeadlineUtc, CancellationToken.None);

    /// <summary>
    /// Cancellable entry point; no hook override and no route deadline are forwarded.
    /// </summary>
    public Task<BoardPlacementResult> GenerateBoardAsync(DesignWorkflow workflow, ComponentSelectionResult componentSelection, CancellationToken cancellationToken)
        => GenerateBoardCoreAsync(workflow, componentSelection, null, null, cancellationToken);

/// <summary>
/// Dispatches on frozen state, symbol-library availability, workflow family and archetype, and
/// returns the first generator's result.
/// </summary>
private async Task<BoardPlacementResult> GenerateBoardCoreAsync(
        DesignWorkflow workflow,
        ComponentSelectionResult componentSelection,
        BlockAuthoringHook? blockAuthoringHookOverride,
        DateTime? routeSessionDeadlineUtc,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(workflow);
        ArgumentNullException.ThrowIfNull(componentSelection);

        // Cancellation is checked here once; after this point only the frozen-spec path receives
        // the token.
        cancellationToken.ThrowIfCancellationRequested();
        SpecificationRunBinding.Mechanics(workflow);
        // A non-null input hash marks a frozen specification, which must be rebuilt from its
        // qualified schematic and never from freshly authored blocks.
        if (workflow.SpecificationRunInputHash is not null)
        {
            if (blockAuthoringHookOverride is not null)
                throw new InvalidOperationException(
                "A frozen board must use the circuit from its qualified schematic; revise the specification before authoring new blocks.");
            return await GenerateQualifiedBoardAsync(workflow, routeSessionDeadlineUtc, cancellationToken).ConfigureAwait(false);
        }
        var mechanical = ResolvedBoardMechanicalContext.Resolve(workflow.Spec);
        // Exact generation comes from the resolved mechanical context; when it is set, the legacy
        // generator may not be used as a fallback.
        var requiresExactGeneration = mechanical.RequiresExactGeneration ||
            workflow.SpecificationRunInputHash is not null;
        // The symbol root is located once here, and that single result gates every
        // connector-anchored generator below.
        var hasLocalSymbolLibrary = BoardAssetLibraryBuilder.LocateSymbolRoot() is not null;

        // Fails fast: with exact mechanics and no symbol library, no generator could run, and the
        // legacy fallback is forbidden.
        if (requiresExactGeneration && !hasLocalSymbolLibrary)
            throw ExactMechanicalFallbackException(
                "no local KiCad symbol library is available for the placed-board generator");

        // The Arduino-family check comes before the archetype checks, so such a workflow takes the
        // shield path whatever its archetype.
        if (BoardWorkflowSupport.IsArduinoFamilyWorkflow(workflow))
        {
            if (!hasLocalSymbolLibrary) { s_log.Warning("Arduino-family spec but no local KiCad symbol install found; using the legacy placeholder board generator."); }
            else
            {
                // The exception filter swallows InvalidOperationException only when exact
                // generation is off; with exact mechanics it propagates, and other exception types
                // always propagate.
                try { return await GenerateShieldBoardAsync(workflow).ConfigureAwait(false); }
                catch (InvalidOperationException ex) when (!requiresExactGeneration)
                { s_log.Warning(ex, "Shield board pipeline failed ({Reason}); falling back to the legacy placeholder board generator.", ex.Message); }
            }
        }
        else if (workflow.Spec.Archetype == DesignArchetype.StandaloneModule)
        {
            if (!hasLocalSymbolLibrary) { s_log.Warning("Standalone-module spec but no local KiCad symbol install found; using the legacy placeholder board generator."); }
            else
            {
                // This branch alone forwards the caller's authoring hook override and route
                // session deadline.
                try { return await GenerateStandaloneModuleBoardAsync(workflow, blockAuthoringHookOverride, routeSessionDeadlineUtc).ConfigureAwait(false); }
                catch (InvalidOperationException ex) when (!requiresExactGeneration)
                { s_log.Warning(ex, "Standalone-module board pipeline failed ({Reason}); falling back to the legacy placeholder board generator.", ex.Message); }
            }
        }
        else if (workflow.Spec.Archetype == DesignArchetype.McuModule)
        {
            if (!hasLocalSymbolLibrary) { s_log.Warning("MCU-module spec but no local KiCad symbol install found; using the legacy placeholder board generator."); }
            else
            {
                try { return await GenerateMcuModuleBoardAsync(workflow).ConfigureAwait(false); }
                catch (InvalidOperationException ex) when (!requiresExactGeneration)
                { s_log.Warning(ex, "MCU-module board pipeline failed ({Reason}); falling back to the legacy placeholder board generator.", ex.Message); }
            }
        }
        else if (workflow.Spec.Archetype == DesignArchetype.Synthesized)
        {
            if (!hasLocalSymbolLibrary) { s_log.Warning("Synthesized spec but no local KiCad symbol install found; using the legacy placeholder board generator."); }
            else
            {
                try { return await GenerateSynthesizedBoardAsync(workflow).ConfigureAwait(false); }
                catch (InvalidOperationException ex) when (!requiresExactGeneration)
                { s_log.Warning(ex, "Synthesized board pipeline failed ({Reason}); falling back to the legacy placeholder board generator.", ex.Message); }
            }
        }
        else
        {
            s_log.Warning("Spec archetype {Archetype} has no connector-anchored generator; using the legacy placeholder board generator.", workflow.Spec.Archetype);
        }

    // With exact mechanics, a missing library has already thrown and generator failures have
    // propagated, so control reaches this point only for an archetype that has no generator.
    if (requiresExactGeneration)
        throw ExactMechanicalFallbackException(
            $"archetype '{workflow.Spec.Archetype}' has no exact-mechanics-capable board generator");
    // Non-exact fallback, reached when the library is missing, the chosen generator threw
    // InvalidOperationException, or the archetype has no generator.
    return await GenerateLegacyBoardAsync(workflow, componentSelection).ConfigureAwait(false);
    }

    /// <summary>
    /// Wraps the reason in a single-message MechanicalIntentException that explains why the legacy
    /// generator is refused.
    /// </summary>
    private static MechanicalIntentException ExactMechanicalFallbackException(string reason) =>
        new([
            "Exact mechanical requirements cannot be honoured because " + reason +
            "; the legacy board generator is not permitted to discard exact geometry or placements."]);

    /// <summary>
    /// Shield boards: the catalog circuit plus deltas, routed with the resolved mechanical context
    /// and then finished through the common report step.
    /// </summary>
    private static async Task<BoardPlacementResult> GenerateShieldBoardAsync(DesignWorkflow workflow)
    {
        // 1. The board's CircuitDesign: the governed catalog blocks assembled with the workflow's design deltas.
        var catalog = await BlockCatalog.LoadAsync(workflow.ProjectPath).ConfigureAwait(false);
        // The hook built here carries only the catalog, so assembly draws on governed blocks and
        // the workflow's design deltas.
        var design = await DesignDeltaApplier
            .AssembleWithDeltasAsync(workflow, new BlockAuthoringHook { Catalog = catalog }).ConfigureAwait(false);
        var mechanical = ResolvedBoardMechanicalContext.Resolve(workflow.Spec);

        foreach (var note in design.Notes)
            s_log.Information("Board generation note: {Note}", note);

        // 2. A board-local TorlaVo library root, then one shared LibraryService over it.
        System.IO.Directory.CreateDirectory(workflow.ProjectPath);
        // A fresh service rooted at the project path; its scan must finish before the generator
        // resolves parts through it.
        var library = new LibraryService();
        library.Configure(workflow.ProjectPath, null);
        await library.ScanLibrariesAsync().ConfigureAwait(false);

        // 3. Place and route under the board work gate.
        var history = new EditHistory();
        // The gate returns the written board path, the route outcome and the board as it stood
        // before the report, and all three feed the finish step.
        var (path, outcome, boardBeforeReport) = await Acceptance.Board.BoardWorkGate
            .RunAsync(() => BoardGenerator.GenerateAndRouteWithMechanicalContextAsync(design, workflow.ProjectPath, workflow.WorkflowId, library, history, mechanical: mechanical, specificationMechanics: SpecificationRunBinding.Mechanics(workflow))).ConfigureAwait(false);
        s_log.Information("Shield board routed: {Summary}", outcome.Summary);
        return await FinishRoutedBoardAsync(workflow, path, outcome, boardBeforeReport, design).ConfigureAwait(false);
    }

    /// <summary>
    /// Standalone modules follow the shield steps, except that the circuit may come from the
    /// caller's hook and routing is bounded by the optional deadline.
    /// </summary>
    private static async Task<BoardPlacementResult> GenerateStandaloneModuleBoardAsync(DesignWorkflow workflow,
        BlockAuthoringHook? blockAuthoringHookOverride = null, DateTime? routeSessionDeadlineUtc = null)
    {
        // 1. Circuit: the caller's authoring hook when one is given, otherwise one over the block catalog.
        var hookUsed = blockAuthoringHookOverride;
        // The catalog is loaded only when the caller supplied no hook, so an override hook
        // replaces the catalog entirely.
        if (hookUsed is null)
        {
            var hook = await BlockCatalog.LoadAsync(workflow.ProjectPath).ConfigureAwait(false);
            hookUsed = new BlockAuthoringHook { Catalog = hook };
        }

        var design = await DesignDeltaApplier
            .AssembleWithDeltasAsync(workflow, hookUsed).ConfigureAwait(false);
        var mechanical = ResolvedBoardMechanicalContext.Resolve(workflow.Spec);

        foreach (var note in design.Notes)
            s_log.Information("Board generation note: {Note}", note);

        // 2. A board-local TorlaVo library root, then one shared LibraryService over it.
        System.IO.Directory.CreateDirectory(workflow.ProjectPath);
        var library = new LibraryService();
        library.Configure(workflow.ProjectPath, null);
        await library.ScanLibrariesAsync().ConfigureAwait(false);

        // 3. Place and route under the board work gate, bounded by the route session deadline.
        var history = new EditHistory();
        // A null deadline is passed through unchanged to the generator.
        var (path, outcome, boardBeforeReport) = await Acceptance.Board.BoardWorkGate
            .RunAsync(() => BoardGenerator.GenerateAndRouteWithMechanicalContextAsync(
                design, workflow.ProjectPath, workflow.WorkflowId, library, history, mechanical: mechanical,
                routeSessionDeadlineUtc: routeSessionDeadlineUtc,
                specificationMechanics: SpecificationRunBinding.Mechanics(workflow))).ConfigureAwait(false);
        s_log.Information("Standalone-module board routed: {Summary}", outcome.Summary);
        return await FinishRoutedBoardAsync(workflow, path, outcome, boardBeforeReport, design)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// MCU modules use the same catalog-and-deltas circuit and the same place-and-route sequence as
    /// shields; only the log label differs.
    /// </summary>
    private static async Task<BoardPlacementResult> GenerateMcuModuleBoardAsync(DesignWorkflow workflow)
    {
        // 1. The board's CircuitDesign: the governed catalog blocks assembled with the workflow's design deltas.
        var catalog = await BlockCatalog.LoadAsync(workflow.ProjectPath).ConfigureAwait(false);
        var design = await DesignDeltaApplier
            .AssembleWithDeltasAsync(workflow, new BlockAuthoringHook { Catalog = catalog }).ConfigureAwait(false);
        var mechanical = ResolvedBoardMechanicalContext.Resolve(workflow.Spec);

        foreach (var note in design.Notes)
            s_log.Information("Board generation note: {Note}", note);

        // 2. A board-local TorlaVo library root, then one shared LibraryService over it.
        System.IO.Directory.CreateDirectory(workflow.ProjectPath);
        var library = new LibraryService();
        library.Configure(workflow.ProjectPath, null);
        await library.ScanLibrariesAsync().ConfigureAwait(false);

        // 3. Place and route under the board work gate.
        var history = new EditHistory();
        var (path, outcome, boardBeforeReport) = await Acceptance.Board.BoardWorkGate
            .RunAsync(() => BoardGenerator.GenerateAndRouteWithMechanicalContextAsync(design, workflow.ProjectPath, workflow.WorkflowId, library, history, mechanical: mechanical, specificationMechanics: SpecificationRunBinding.Mechanics(workflow))).ConfigureAwait(false);
        s_log.Information("MCU-module board routed: {Summary}", outcome.Summary);
        return await FinishRoutedBoardAsync(workflow, path, outcome, boardBeforeReport, design).ConfigureAwait(false);
    }

    // Frozen-specification path: routes the circuit captured from the qualified schematic and
    // checks that the input is still current and the output matches it before staging the artifacts.
    private async Task<BoardPlacementResult> GenerateQualifiedBoardAsync(
        DesignWorkflow workflow,
        DateTime? routeSessionDeadlineUtc,
        CancellationToken token)
    {
        // The circuit and library inputs are captured from the qualified schematic using the
        // injected library service, and the later checks compare against this capture.
        var input = await SpecificationBoardInput.CaptureAsync(workflow, _libraryService, token).ConfigureAwait(false);
        var mechanical = ResolvedBoardMechanicalContext.Resolve(workflow.Spec);
        // Board-intent planning is rejected before any routing, because it cannot be bound to the
        // frozen contract.
        if (ShouldUseBoardIntentOrchestrator(_aiSettings, mechanical.FixedPlacements.Count > 0))
            throw new NotSupportedException(
                "Board-intent planning does not yet support the frozen specification contract. " +
                "Use deterministic board generation for this run.");
        // The library comes from the captured input, not from scanning the project folder.
        var library = await input.CreateLibraryAsync(workflow, token).ConfigureAwait(false);
        var history = new EditHistory();
        // The token goes to both the gate and the generator, so either can stop a cancelled run.
        var (path, outcome, beforeReport) = await Acceptance.Board.BoardWorkGate.RunAsync(() =>
            BoardGenerator.GenerateAndRouteWithMechanicalContextAsync(
                input.Circuit, workflow.ProjectPath, workflow.WorkflowId, library, history,
                mechanical, routeSessionDeadlineUtc: routeSessionDeadlineUtc,
                specificationMechanics: SpecificationRunBinding.Mechanics(workflow),
                cancellationToken: token), token).ConfigureAwait(false);
        // After routing, the run must still be uncancelled, the workflow must still match the
        // captured input, and the routed board must match the expected output before anything is
        // finished.
        token.ThrowIfCancellationRequested();
        input.RequireCurrent(workflow);
        input.RequireOutput(beforeReport);
        // The finish step also makes sure the board-placement artifact list exists, which the
        // indexer lookups below rely on.
        var result = await FinishRoutedBoardAsync(
            workflow, path, outcome, beforeReport, input.Circuit).ConfigureAwait(false);
        // The file on disk is parsed again after finishing and checked again, so the staged file
        // is the verified one and not only the in-memory board.
        input.RequireOutput(KicadPcbParser.ParseFile(path));
        input.RequireCurrent(workflow);
        // The gate report is added once, without duplicates, so that it is staged with the board.
        var reportPath = BoardGateReport.GetReportPath(path);
        if (!workflow.Artifacts[WorkflowStage.BoardPlacement].Contains(reportPath))
            workflow.Artifacts[WorkflowStage.BoardPlacement].Add(reportPath);
        // The workflow is saved before staging, so the persisted artifact list matches the staged
        // outputs.
        await DesignWorkflowService.SaveWorkflowAsync(workflow).ConfigureAwait(false);
        SpecificationExecutionWorkspace.StageOutputs(workflow.ProjectPath, workflow.WorkflowId,
            workflow.Artifacts[WorkflowStage.BoardPlacement]);
        return result;
    }
    /// <summary>
    /// Synthesized boards: the schematic stage's design when one is persisted, then either
    /// board-intent orchestration or the deterministic generator.
    /// </summary>
    private async Task<BoardPlacementResult> GenerateSynthesizedBoardAsync(DesignWorkflow workflow)
    {
        // 1. The board's CircuitDesign: the schematic stage's persisted design when present, the catalog-only re-resolve otherwise.
        var design = await ResolveSynthesizedBoardDesignAsync(workflow, CancellationToken.None).ConfigureAwait(false);
        var mechanical = ResolvedBoardMechanicalContext.Resolve(workflow.Spec);

        foreach (var note in design.Notes)
            s_log.Information("Board generation note: {Note}", note);

        // 2. A board-local TorlaVo library root, then one shared LibraryService over it.
        System.IO.Directory.CreateDirectory(workflow.ProjectPath);
        var library = new LibraryService();
        library.Configure(workflow.ProjectPath, null);
        await library.ScanLibrariesAsync().ConfigureAwait(false);

        // 3. Place and route: board-intent orchestration when enabled, otherwise the deterministic generator.
        if (ShouldUseBoardIntentOrchestrator(_aiSettings, mechanical.FixedPlacements.Count > 0))
        {
            // Frozen-spec mechanics are refused here instead of being silently dropped by the
            // intent path.
            if (SpecificationRunBinding.Mechanics(workflow) is not null)
                throw new NotSupportedException("Use the deterministic board generator for frozen specification mechanics until board-intent generation supports the same source contract.");
            return await GenerateSynthesizedBoardWithIntentAsync(workflow, design, library, mechanical).ConfigureAwait(false);
        }

        var history = new EditHistory();
        var (path, outcome, boardBeforeReport) = await Acceptance.Board.BoardWorkGate
            .RunAsync(() => BoardGenerator.GenerateAndRouteWithMechanicalContextAsync(
                design, workflow.ProjectPath, workflow.WorkflowId, library, history,
                mechanical: mechanical, specificationMechanics: SpecificationRunBinding.Mechanics(workflow))).ConfigureAwait(false);
        s_log.Information("Synthesized board routed: {Summary}", outcome.Summary);
        return await FinishRoutedBoardAsync(workflow, path, outcome, boardBeforeReport, design)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Compiles a board-intent plan under the gate, logs how it was accepted, then finishes with
    /// the shipped route outcome and the board parsed from the compiled path.
    /// </summary>
    private async Task<BoardPlacementResult> GenerateSynthesizedBoardWithIntentAsync(
        DesignWorkflow workflow,
        BoardDesign design,
        LibraryService library,
        ResolvedBoardMechanicalContext mechanical)
    {
        // The author is null when only the deterministic floorplan is enabled; the orchestrator
        // then receives no author.
        var author = ResolveBoardIntentAuthor(_aiSettings);
        var orchestration = await Acceptance.Board.BoardWorkGate.RunAsync(() =>
            BoardIntentOrchestrator.CompileWithMechanicalContextAsync(
                workflow.ProjectPath, workflow.WorkflowId, design, library, author,
                new CallCappedBudget(BoardIntentMaxAuthorCallsPerRun),
                mechanical: mechanical,
                includeDeterministicFloorplan: _aiSettings.EnableDeterministicBoardFloorplan)).ConfigureAwait(false);

        // The summary counts come from the returned intent, whether or not it was accepted.
        var intent = orchestration.Outcome.Intent;
        s_log.Information(
            "Board-intent compile: plan source={PlanSource}, accepted={IntentAccepted}, author attempts={AuthorAttemptCount}, refine rounds={RefineRounds}, connector edges={ConnectorEdgeCount}, regions={RegionCount}, separation hints={SeparationHintCount}, repair notes={RepairNoteCount}.",
            orchestration.PlanSource,
            orchestration.Outcome.IntentAccepted,
            orchestration.AuthorAttempts.Count,
            orchestration.RefineRounds,
            intent.ConnectorEdges.Count,
            intent.Regions.Count,
            intent.SeparationHints.Count,
            intent.Repairs.Count);

        // A rejected candidate logs its guard reasons; an accepted candidate with guard reasons
        // logs them as proxy disagreements under exact mechanical authority.
        if (!orchestration.Outcome.IntentAccepted)
            s_log.Warning("Board-intent candidate not accepted (plan source={PlanSource}); reasons: {GuardReasons}.",
                orchestration.PlanSource, orchestration.Outcome.GuardReasons);
        else if (orchestration.Outcome.GuardReasons.Count > 0)
            s_log.Warning("Board-intent candidate accepted under exact mechanical authority with proxy disagreement(s): {ProxyChallenges}.",
                orchestration.Outcome.GuardReasons);

        // The board is read back from disk, because the orchestration outcome supplies a path and
        // not a parsed board.
        var board = KicadPcbParser.ParseFile(orchestration.Outcome.BoardPath);
        return await FinishRoutedBoardAsync(workflow, orchestration.Outcome.BoardPath, orchestration.ShippedRouteOutcome, board, design).ConfigureAwait(false);
    }

    /// <summary>
    /// Board-intent orchestration is opt-in: it is used only when the AI settings enable board layout intent
    /// or the deterministic floorplan, and never when the spec fixes placements.
    /// </summary>
    internal static bool ShouldUseBoardIntentOrchestrator(
        AiProviderSettings settings,
        bool hasFixedPlacements = false)
        => !hasFixedPlacements &&
            (settings.EnableBoardLayoutIntent || settings.EnableDeterministicBoardFloorplan);

    /// <summary>Resolves the layout-intent author from the provider settings, or <c>null</c> when board layout intent is disabled.</summary>
    internal static IBoardIntentAuthor? ResolveBoardIntentAuthor(AiProviderSettings settings)
    {
        // Layout intent disabled means no author, even when the floorplan option enables
        // orchestration.
        if (!settings.EnableBoardLayoutIntent)
            return null;
        return BoardIntentAuthorFactory.From(settings);
    }

    /// <summary>Re-materializes the schematic stage's persisted design for a synthesized board; a run without a persisted design
    /// falls back to the catalog-only re-resolve from the spec.</summary>
    internal static async Task<BoardDesign> ResolveSynthesizedBoardDesignAsync(DesignWorkflow workflow, CancellationToken ct)
    {
        // A persisted design wins; only when none loads is the circuit assembled again from the
        // catalog and deltas, with the token forwarded to both loads.
        ArgumentNullException.ThrowIfNull(workflow);
        var persisted = await BoardDesignStore.TryLoadAsync(workflow, ct).ConfigureAwait(false);
        if (persisted is not null)
        {
            s_log.Information("Synthesized board: re-materializing the schematic stage's persisted design ({PartCount} part(s)).", persisted.Parts.Count);
            return persisted;
        }

        // Fallback: catalog-only assembly, with no override hook.
        s_log.Information("Synthesized board: no persisted schematic-stage design; re-synthesizing catalog-only from the spec.");
        var catalog = await BlockCatalog.LoadAsync(workflow.ProjectPath, ct).ConfigureAwait(false);
        return await DesignDeltaApplier.AssembleWithDeltasAsync(workflow, new BlockAuthoringHook { Catalog = catalog }, ct).ConfigureAwait(false);
    }
    /// <summary>
    /// Static logger shared by every path, tagged with this service's type as its context.
    /// </summary>
    private static readonly ILogger s_log = Log.ForContext<BoardPlacementService>();


    /// <summary>
    /// Writes a minimal board with layers, outline and grid-placed footprints; no routing, no gate
    /// report and no metadata step, and the result keeps the legacy mode.
    /// </summary>
    private async Task<BoardPlacementResult> GenerateLegacyBoardAsync(
        DesignWorkflow workflow,
        ComponentSelectionResult componentSelection)
    {
        // The edge and footprint counters start at zero and are incremented by the outline and
        // placement helpers.
        var result = new BoardPlacementResult { Mode = GenerationMode.LegacyFallback };

        // Create a minimal KiCad PCB board
        var board = new Board
        {
            FormatVersion = 20240108,
            Generator = "TorlaVo",
            GeneratorVersion = "1.0",
            PageSettings = BoardGenerator.CreateGeneratedPageSettings(
                workflow.Spec.BoardFamily,
                workflow.BoardFamily)
        };

        // Setup layers based on spec
        SetupLayersForSpec(board, workflow.Spec);

        // Generate board outline
        GenerateOutline(board, workflow.Spec, result);

        // Place components
        await PlaceComponentsAsync(board, componentSelection, result).ConfigureAwait(false);

        // Save board
        var boardFileName = workflow.WorkflowId + ".kicad_pcb";
        // The board is named after the workflow id and placed in the project folder, the same
        // folder the routed paths write to.
        var boardPath = System.IO.Path.Combine(workflow.ProjectPath, boardFileName);
        KicadPcbSerializer.SerializeToFile(board, boardPath);
        result.BoardPath = boardPath;

        // Registered on the workflow in memory; this path does not save the workflow.
        RecordBoardArtifact(workflow, boardPath);

        return result;
    }

    /// <summary>
    /// Common finish for every routed path: applies electrical metadata, builds and saves the gate
    /// report, records the artifact and reports counts taken from the board.
    /// </summary>
    private static async Task<BoardPlacementResult> FinishRoutedBoardAsync(
        DesignWorkflow workflow, string boardPath, BoardRouteOutcome outcome, Board board,
        BoardDesign design)
    {
        // A fresh edit history is used, so metadata edits are not tied to any history used during
        // generation.
        SpecificationElectricalMetadata.ApplyBoard(
            workflow, board, boardPath, new EditHistory());
        // Every routed board produces the gate report; the render review runs in shadow mode.
        var report = await BoardGateReportBuilder.ComputeAsync(boardPath, outcome).ConfigureAwait(false);
        // The render review runs in shadow mode before the censuses are attached and the report is
        // saved.
        await BoardRenderReviewStage.TryReviewShadowAsync(report, board).ConfigureAwait(false);
        // Spec fidelity is judged against the physical board, while interface coverage and
        // electrical topology are judged against the circuit design.
        report.SpecFidelity = Acceptance.Board.SpecFidelityCensus.Evaluate(workflow.Spec, board);
        report.InterfaceCoverage = Acceptance.Board.InterfaceCoverageCensus.Evaluate(workflow.Spec, design);
        report.ElectricalTopology = Acceptance.Board.ElectricalTopologyCensus.Evaluate(workflow.Spec, design);
        // Saved only after all three census results are attached, so the report on disk includes
        // them.
        report.Save();
        // The oracle column reads NOT RUN when kicad-cli did not run, and shows the
        // error-violation count when it did.
        s_log.Information(
            "Board gate report: our-DRC errors {DrcErrors}, unconnected {Unconnected}, DQA {Dqa:F1}, kicad-cli {OracleState} → {ReportPath}",
            report.OurDrc.ErrorCount, report.Connectivity.UnconnectedCount, report.Quality.Overall,
            report.KicadCli.Ran ? $"{report.KicadCli.TotalErrorViolations} error(s)" : "NOT RUN (no install found)",
            BoardGateReport.GetReportPath(boardPath));

        RecordBoardArtifact(workflow, boardPath);

        // Counts are taken from the board, not from a running tally, so the edge count covers
        // every edge-cuts shape the board holds.
        return new BoardPlacementResult
        {
            BoardPath = boardPath,
            FootprintsPlaced = board.Footprints.Count,
            EdgeCutsGenerated = board.Shapes.Count(s => s.Layer == LayerId.EdgeCuts),
            Mode = GenerationMode.ConnectorAnchored,
        };
    }

    /// <summary>
    /// Creates the stage's artifact list on first use and adds the path only once, so repeated
    /// finishes do not duplicate it.
    /// </summary>
    private static void RecordBoardArtifact(DesignWorkflow workflow, string boardPath)
    {
        if (!workflow.Artifacts.TryGetValue(WorkflowStage.BoardPlacement, out var artifacts))
        {
            artifacts = [];
            workflow.Artifacts[WorkflowStage.BoardPlacement] = artifacts;
        }

        if (!artifacts.Contains(boardPath))
            artifacts.Add(boardPath);
    }

    /// <summary>
    /// An invalid layer count does not fail generation; it logs the error and uses the default
    /// stackup.
    /// </summary>
    private static void SetupLayersForSpec(Board board, Models.Workflow.DesignSpec spec)
    {
        if (!CopperStackup.TryCreate(spec.LayerCount, out var stackup, out var error))
        {
            s_log.Warning(
                "Board layer stack falling back to {DefaultLayers} copper layers: {Error}",
                CopperStackup.Default.LayerCount,
                error);
            stackup = CopperStackup.Default;
        }

        BoardGenerator.SetupLayersFor(board, stackup);
    }

    /// <summary>
    /// Closes the outline as a polygon: each point joins the next, and the last point joins the
    /// first.
    /// </summary>
    private static void GenerateOutline(Board board, Models.Workflow.DesignSpec spec, BoardPlacementResult result)
    {
        // Honour the spec board family's outline shape instead of hardcoding a rectangle, so each form factor produces its outline at the spec's width/height.
        var pts = BoardTemplateService
            .GetOutlineForDesign(spec.BoardFamily, spec.BoardWidthMm, spec.BoardHeightMm);
        // A null or empty outline leaves the board without edge cuts, and the counter stays at
        // zero.
        if (pts is null || pts.Count == 0)
            return;

        for (int i = 0; i < pts.Count; i++)
        {
            var (x1, y1) = pts[i];
            // The modulo wraps the last index back to zero; with four points the edges are 0–1,
            // 1–2, 2–3 and 3–0.
            var (x2, y2) = pts[(i + 1) % pts.Count];

            // In the same units as the placement grid's 20000000-for-20mm comment, the stroke
            // width of 100000 is 0.1mm.
            var edge = new Shape
            {
                ShapeType = ShapeType.Line,
                Layer = LayerId.EdgeCuts,
                StrokeWidth = 100000,
                AbsoluteStart = new Vector2L(x1, y1),
                AbsoluteEnd = new Vector2L(x2, y2)
            };

            // The edge goes into both the shape list and the file-ordered list, the same pair that
            // placed footprints use.
            board.Shapes.Add(edge);
            board.FileOrderedItems.Add(edge);
            result.EdgeCutsGenerated++;
        }
    }

    /// <summary>
    /// Places footprints on a fixed grid starting at 20mm,20mm with 20mm columns. X steps through
    /// 20, 40 and 60mm; the next step gives 80mm, which exceeds 60mm, so X resets to 20mm and Y
    /// moves down 15mm, giving three per row.
    /// </summary>
    private async Task PlaceComponentsAsync(
        Board board,
        ComponentSelectionResult selection,
        BoardPlacementResult result)
    {
        // Simple grid placement
        long currentX = 20000000; // 20mm
        long currentY = 20000000; // 20mm
        long rowHeight = 15000000; // 15mm
        long colWidth = 20000000; // 20mm
        long maxX = 60000000; // 60mm

        foreach (var comp in selection.Components)
        {
            // A component is skipped unless its footprint reference has exactly one colon, as in
            // Lib:Name; an empty reference, no colon or extra colons all skip it silently.
            if (!string.IsNullOrWhiteSpace(comp.FootprintLib))
            {
                var parts = comp.FootprintLib.Split(':');
                if (parts.Length == 2)
                {
                    var libName = parts[0];
                    var fpName = parts[1];

                    // A footprint that cannot be resolved is skipped, and the grid does not
                    // advance, so no empty slot is left.
                    var lib = (await _libraryService.GetFootprintForPlacementAsync(libName, fpName).ConfigureAwait(false));
                    if (lib is not null)
                    {
                        var newFp = lib;
                        newFp.Reference = comp.Reference;
                        newFp.Value = comp.Value;

                        // The reference and value property texts are updated only when present, to
                        // match the footprint's new reference and value.
                        var refText = newFp.PropertyTexts.FirstOrDefault(t => t.FpTextKind == FpTextKind.Reference);
                        if (refText != null) refText.Value = comp.Reference;

                        var valText = newFp.PropertyTexts.FirstOrDefault(t => t.FpTextKind == FpTextKind.Value);
                        if (valText != null) valText.Value = comp.Value;

                        // Position it
                        newFp.Position = new Vector2L(currentX, currentY);
                        // Zones are adopted and child geometry is synced after the position is
                        // set, so the children follow the new location.
                        FootprintPlacement.AdoptLibraryZonesForBoard(newFp);
                        FootprintPlacement.SyncChildGeometry(newFp);

                        board.Footprints.Add(newFp);
                        board.FileOrderedItems.Add(newFp);
                        result.FootprintsPlaced++;

                        // Advance grid
                        currentX += colWidth;
                        if (currentX > maxX)
                        {
                            currentX = 20000000;
                            currentY += rowHeight;
                        }
                    }
                }
            }
        }
    }
}
