using System.IO;
using System.Linq;
using System.Text.Json;
using TorlaVo.AI.Acceptance;
using TorlaVo.AI.Acceptance.Review;
using TorlaVo.AI.Configuration;
using TorlaVo.AI.Corpus;
using TorlaVo.AI.Ir;
using TorlaVo.AI.Ir.Blocks.Declarative;
using TorlaVo.AI.Ir.Intent;
using TorlaVo.AI.Ir.Repairs;
using TorlaVo.AI.Ir.Synthesis;
using TorlaVo.AI.Ir.Synthesis.Packaging;
using TorlaVo.AI.Models.Workflow;
using TorlaVo.AI.Specification;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.IO;
using TorlaVo.Core.Library;
using TorlaVo.Core.Model.Schematic;
using Serilog;

namespace TorlaVo.AI.Services.Workflow;

public class SchematicGenerationService
{
    private static readonly Serilog.ILogger s_log = Log.ForContext<SchematicGenerationService>();
    private readonly LibraryService _libraryService;
    private readonly TorlaVo.AI.Configuration.AiProviderSettings _aiSettings;

    /// <summary>
    /// Schematic file stem for <paramref name="workflow"/>.
    /// Spec-derived runs write <c>{Root}/{Root}.kicad_sch</c> so the sheet
    /// filename matches the project name in Eeschema.
    /// </summary>
    private static string SchematicFileStem(DesignWorkflow workflow)
    {
        // Spec-bound runs name the sheet after the workflow id, so a run with id "Board1" writes
        // "Board1.kicad_sch". Every other run writes "design.kicad_sch". A caller that reads the
        // file back must use the same rule.
        if (workflow.SpecificationRunInputHash is not null)
            return workflow.WorkflowId;
        return "design";
    }

    public SchematicGenerationService(LibraryService libraryService, TorlaVo.AI.Configuration.AiProviderSettings? aiSettings = null)
    {
        _libraryService = libraryService;
        // With no settings given, a default instance is used, so _aiSettings is never null in the
        // rest of the class.
        _aiSettings = aiSettings ?? new TorlaVo.AI.Configuration.AiProviderSettings();
    }

    public Task<SchematicGenerationResult> GenerateSchematicAsync(DesignWorkflow workflow, ComponentSelectionResult componentSelection, TorlaVo.AI.Ir.BlockAuthoringHook? blockAuthoringHookOverride = null, IProgress<TorlaVo.AI.Specification.SpecificationRunActivity>? progress = null, CancellationToken cancellationToken = default)
        => GenerateSchematicAsync(workflow, componentSelection, blockAuthoringHookOverride, progress, specificationLayoutModel: null, cancellationToken);

    public async Task<SchematicGenerationResult> GenerateSchematicAsync(
        DesignWorkflow workflow,
        ComponentSelectionResult componentSelection,
        TorlaVo.AI.Ir.BlockAuthoringHook? blockAuthoringHookOverride,
        IProgress<TorlaVo.AI.Specification.SpecificationRunActivity>? progress,
        Func<string, CancellationToken, Task<string>>? specificationLayoutModel,
        CancellationToken cancellationToken = default)
    {
        // These two arguments are accepted and discarded: output depends on the workflow, the
        // authoring hook and a specification run's reviewed layout model.
        _ = componentSelection;
        _ = progress;
        if (specificationLayoutModel is not null)
            return await GenerateSynthesizedSchematicAsync(workflow, LayoutIntentAuthorFactory.From(specificationLayoutModel)).ConfigureAwait(false);

        return await GenerateConnectorAnchoredSchematicAsync(workflow, blockAuthoringHookOverride)
            .ConfigureAwait(false);
    }

    private static async Task<SchematicGenerationResult> GenerateConnectorAnchoredSchematicAsync(
        DesignWorkflow workflow,
        TorlaVo.AI.Ir.BlockAuthoringHook? blockAuthoringHookOverride)
    {
        // Catalog-authored blocks are served to the assembler through
        // the synthesis context; the ref-block tool on standard authoring
        // calls is the default behavior.
        var catalogHook = blockAuthoringHookOverride
            ?? new TorlaVo.AI.Ir.BlockAuthoringHook
            {
                Catalog = await BlockCatalog.LoadAsync(workflow.ProjectPath).ConfigureAwait(false),
            };
        // Assembly comes before any file is written, so an assembly failure leaves the project
        // folder as it was.
        var design = await DesignDeltaApplier.AssembleWithDeltasAsync(
                workflow,
                catalogHook)
            .ConfigureAwait(false);
        foreach (var note in design.Notes)
            s_log.Information("Schematic generation note: {Note}", note);

        // CreateDirectory does nothing when the folder already exists, so repeated runs in the
        // same project are fine.
        Directory.CreateDirectory(workflow.ProjectPath);
        var compiled = await SchematicGenerator.CompileSchematicIntoProjectAsync(
                workflow.ProjectPath,
                SchematicFileStem(workflow),
                design)
            .ConfigureAwait(false);

        foreach (var warning in compiled.Warnings)
            s_log.Information("Schematic compile warning: {Warning}", warning);

        // This records the root sheet and every existing child sheet the root references, so later
        // stages can find all generated files.
        RecordCompiledSchematicArtifacts(workflow, compiled.SchematicPath);
        // The board stage reads the assembled design back, as it does the synthesized path's.
        await BoardDesignStore.SaveAsync(workflow, design).ConfigureAwait(false);

        return new SchematicGenerationResult
        {
            SchematicPath = compiled.SchematicPath,
            ComponentsPlaced = compiled.SymbolsPlaced,
            NetLabelsGenerated = compiled.NetsRealized,
            Mode = GenerationMode.ConnectorAnchored,
        };
    }

    /// <summary>
    /// Synthesized path: the spec describes the IC but no
    /// importable reference schematic exists, so the IR is SYNTHESIZED from
    /// the deterministic part-code ontology (<c>SynthesisTemplateBank</c>:
    /// e.g. LTC3130 dual buck-boost low-side switch drivers) plus an
    /// IC-anchored fallback. The synthesized design then flows through the
    /// <b>same</b> PAM18 canonical-deferral compile as imported references —
    /// whatever IC, <i>any number of channels/modes</i> (constraint C3).
    /// </summary>
    private async Task<SchematicGenerationResult> GenerateSynthesizedSchematicAsync(DesignWorkflow workflow, ILayoutIntentAuthor? layoutAuthor = null)
    {
        // On the spec-driven run the synthesizer analyzes the
        // exact revision-bound snapshot being served (ordering hard rule) —
        // facts from Facts.Quantities (NOT inferred from absence), MOSFET
        // Vds for the low-side driver supply sizing (consumed, not inferred
        // penalty), packaging aperture for the pump capacitor.
        var specBaseline = SpecificationRunBinding.Read(workflow);
        // When the workflow carries no specification binding this stays null. The compile below
        // then uses the plain overload without the project library.
        var specElectrical = specBaseline is not null
            ? SpecificationElectricalGeneration.Create(specBaseline.Snapshot)
            : null;
        var projectLibrary = new LibraryService();
        projectLibrary.Configure(workflow.ProjectPath);
        await projectLibrary.ScanLibrariesAsync().ConfigureAwait(false);
        // This only acts on spec-driven runs. It runs after the library scan, so the check sees
        // the scanned project libraries.
        specElectrical?.RequireLibrary(projectLibrary, workflow.ProjectPath);
        // Catalog-authored blocks join the fan-in — loaded once here so
        // every hook invocation shares the same index.
        var synthesisCatalog =
            await BlockCatalog.LoadAsync(workflow.ProjectPath).ConfigureAwait(false);

        // Bounded decision accountability: 3 authoring calls/synthesis run max.
        var synthesisBudget = new SynthesisCostBudget(SynthesizedMaxAuthoringCallsPerRun, dryRun: false);

        // Grounding: the synthesized path gets the same ref-block tool +
        // capped mid-generation authoring as the spec-cover path.
        var refClient = _aiSettings.EnableBlockGrounding
            ? new RefBlockApiClient(() => _aiSettings)
            : null;
        TorlaVo.AI.Ir.BlockAuthoringHook blockAuthoringHook = SynthesisAuthoringHookFactory.Create(
            _aiSettings,
            projectLibrary,
            workflow.ProjectPath,
            synthesisCatalog,
            synthesisBudget,
            blocks: refClient);

        // Manufacturable realization: SPEC package constraint and
        // the .kicad_mod geometry reader for the constraint transfer —
        // a family with no geometry reader must surface an aperture finding,
        // not silently rely on the catalog family.
        var partResolver = new StockCatalogPartResolver(
            projectLibrary,
            SpecPackageConstraint.From(workflow.Spec),
            workflow.ProjectPath,
            new KicadModFootprintGeometryReader(projectLibrary));
        var synthesisContext = new SynthesisContext(blockAuthoringHook, partResolver);

        // Catalog blocks are served by the block-authoring hook above;
        // standard authoring calls receive the ref-block tool.
        var design = await DesignDeltaApplier.AssembleWithDeltasAsync(
                workflow,
                blockAuthoringHook,
                synthesis: synthesisContext)
            .ConfigureAwait(false);

        // Manufacturing implications from the WHOLE package-decision
        // set (received + synthesized), so a non-default channel raises the
        // implication even without a synthesized channel.
        design.ManufacturingImplications =
            ManufacturingImplications.From(design.PackageDecisions);

        foreach (var note in design.Notes)
            s_log.Information("Schematic generation note: {Note}", note);

        Directory.CreateDirectory(workflow.ProjectPath);

        // Each branch below assigns this exactly once, so it is always set when the warnings are
        // logged.
        TorlaVo.AI.Ir.CompileResult compiled;
        if (_aiSettings.EnableLayoutIntent)
        {
            // Layout-as-compilation: the intent author — universal
            // authoring of <c>LayoutIntent</c> alongside the IR (constraint C3)
            // — runs the full intent->provenance->final chain: the acceptance
            // guards (mod 2)/(mod 5) release the atomic decision or fall back to
            // intent-free, so the reviewed candidate is exactly what ships;
            // authoring failure changes layout, never ships a broken schematic
            // (mod 6). Independent of the schematic-author path flag — the two
            // authoring concerns are separate.
            var author = layoutAuthor ?? TorlaVo.AI.Ir.Intent.LayoutIntentAuthorFactory.From(_aiSettings);
            // Four calls cover one full-spec author call plus up to two refine rounds, as the
            // constant's own comment explains.
            var budget = new CallCappedBudget(LayoutIntentMaxAuthorCallsPerRun);
            var intentOutcome = await LayoutIntentOrchestrator.CompileAsync(
                    workflow.ProjectPath,
                    SchematicFileStem(workflow),
                    design,
                    workflow.Spec,
                    author,
                    budget,
                    library: specElectrical is null ? null : projectLibrary).ConfigureAwait(false);
            // The compile result is taken whether or not the intent was accepted. A rejected
            // candidate still produces the intent-free schematic.
            compiled = intentOutcome.Outcome.Result;

            // Reconciler / degradation telemetry: a shipped-but-degraded
            // plan (accepted with unprovoked intent drops) and reconciler
            // repairs keep the next strengthening pass grounded in what the
            // sloppy plan actually produced, not a blank "accepted".
            var reconciled = intentOutcome.Outcome.Intent;
            // Prefix matches are ordinal and case-sensitive. A warning whose prefix text differs
            // in case is not counted.
            var channelRepairs = intentOutcome.Outcome.Result.Warnings.Count(w => w.StartsWith("SUPPORT-OWNERSHIP-REVERTED:", StringComparison.Ordinal));
            var templateReverts = intentOutcome.Outcome.Result.Warnings.Count(w => w.StartsWith("TEMPLATE-REVERTED:", StringComparison.Ordinal));
            // Channel groups dropped by the reconciler are counted from its repair notes, not from
            // the compile warnings.
            var driftedChannels = reconciled.Repairs.Count(r => r.StartsWith("dropped ChannelGroup", StringComparison.Ordinal));
            s_log.Information(
                "Layout-intent compile: plan source={PlanSource}, accepted={IntentAccepted}, author attempts={AuthorAttemptCount}, refine rounds={RefineRounds}, unprovoked intent drops={UnprovokedIntentDropCount}, implicated intent drops={ImplicatedIntentDropCount}, restore round ran={RestoreRoundRan}, repair notes={RepairNoteCount}, support-ownership merges applied={OwnershipApplied}/reverted={OwnershipReverted}, channel groups realized={ChannelGroupsRealized}/dropped={ChannelGroupsDropped}, templates realized={TemplatesRealized}/reverted={TemplatesReverted}.",
                intentOutcome.PlanSource,
                intentOutcome.Outcome.IntentAccepted,
                intentOutcome.AuthorAttempts.Count,
                intentOutcome.RefineRounds,
                intentOutcome.UnprovokedIntentDrops.Count,
                intentOutcome.ImplicatedIntentDropCount,
                intentOutcome.RestoreRoundRan,
                reconciled.Repairs.Count,
                reconciled.SupportOwnershipHints.Count,
                channelRepairs,
                reconciled.ChannelGroups.Count,
                driftedChannels,
                reconciled.Templates.Count,
                templateReverts);
            if (intentOutcome.Repairs.Count > 0)
                s_log.Information(
                    "Layout-intent reconciler repairs ({RepairNoteCount} note(s)): {Repairs}.",
                    reconciled.Repairs.Count,
                    intentOutcome.Repairs);
            if (intentOutcome.UnprovokedIntentDrops.Count > 0)
                s_log.Warning(
                    "Layout-intent plan shipped degraded (accepted, but with unprovoked intent drops): {Drops}.",
                    intentOutcome.UnprovokedIntentDrops);

            // A rejection is logged only as a warning. The run goes on and ships the fallback
            // result.
            if (!intentOutcome.Outcome.IntentAccepted)
                s_log.Warning(
                    "Layout-intent candidate not accepted (plan source={PlanSource}); reasons: {GuardReasons}.",
                    intentOutcome.PlanSource,
                    intentOutcome.Outcome.GuardReasons);
        }
        else if (specElectrical is null)
            compiled = await SchematicGenerator.CompileSchematicIntoProjectAsync(
                workflow.ProjectPath,
                SchematicFileStem(workflow),
                design).ConfigureAwait(false);
        else
            compiled = await SchematicGenerator.CompileSchematicIntoProjectAsync(
                workflow.ProjectPath,
                SchematicFileStem(workflow),
                design,
                projectLibrary).ConfigureAwait(false);

        foreach (var warning in compiled.Warnings)
            s_log.Information("Schematic compile warning: {Warning}", warning);

        // Specification metadata is applied to the compiled sheet before the artifacts are
        // recorded and before the gate reloads the hierarchy from disk.
        SpecificationElectricalMetadata.ApplySchematic(workflow, compiled.SchematicPath);

        RecordCompiledSchematicArtifacts(workflow, compiled.SchematicPath);

        // Synthesis gate: snapshot the assembled IR + gate
        // verdict + spec fidelity next to the workflow artifacts. The report
        // (errors/warnings/redundancy) is informational for the synthesis
        // harness; evaluation against the spec's acceptance criteria is a
        // separate concern evaluated from the real run.
        await PersistSynthesisGateAsync(workflow, design, compiled.SchematicPath, CancellationToken.None).ConfigureAwait(false);

        return new SchematicGenerationResult
        {
            SchematicPath = compiled.SchematicPath,
            ComponentsPlaced = compiled.SymbolsPlaced,
            NetLabelsGenerated = compiled.NetsRealized,
            Mode = GenerationMode.ConnectorAnchored,
        };
    }

    private async Task<SchematicGenerationResult> GenerateGridSchematicAsync(DesignWorkflow workflow, ComponentSelectionResult componentSelection)
    {
        var sch = new TorlaVo.Core.Model.Schematic.Schematic
        {
            FormatVersion = 20241209,
            Generator = "TorlaVo.AI",
            Paper = "A4",
            Title = "AI Generated Schematic - " + workflow.Spec.BoardFamily,
            Date = DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            Revision = "1",
            Company = "TorlaVo",
            SourceFilePath = Path.Combine(workflow.ProjectPath, $"{SchematicFileStem(workflow)}.kicad_sch")
        };

        int componentsPlaced = 0;
        int netLabelsGenerated = 0;

        // Simple grid layout logic to spread out the components
        long currentX = 50_000_000L;
        long currentY = 50_000_000L;
        // Coordinates are in nanometres, so 60_000_000 is 60 mm.
        const long xStep = 60_000_000L;  // 60mm
        const long yStep = 60_000_000L;  // 60mm
        // With a 50 mm start and 60 mm steps, X runs 50, 110, 170, 230. The next step, 290, is
        // past 250, so each row holds four symbols before wrapping.
        const long maxX = 250_000_000L; // 250mm width limit before starting a new row in the same column

        foreach (var comp in componentSelection.Components)
        {
            var parts = comp.SymbolLib.Split(':');
            // An entry whose SymbolLib is not exactly "Lib:Symbol" is skipped entirely. It is not
            // placed or counted, and it does not advance the grid. A name with two colons is
            // skipped too.
            if (parts.Length == 2)
            {
                var libName = parts[0];
                var symName = parts[1];

                // Create symbol instance
                var symbol = new SchSymbol
                {
                    Id = Guid.NewGuid(),
                    HasExplicitUuid = true,
                    LibId = comp.SymbolLib,
                    LibName = libName,
                    Position = new Vector2L(currentX, currentY),
                    Orientation = 0,
                    InBom = true,
                    OnBoard = true
                };

                // Add properties
                symbol.Fields.Add(new SchField { Name = "Reference", Value = comp.Reference, Position = new Vector2L(currentX, currentY - 5_000_000L) });
                // Field offsets are relative to the symbol origin. Reference sits 5 mm above it,
                // and Value, Footprint and Datasheet sit 5, 10 and 15 mm below it.
                symbol.Fields.Add(new SchField { Name = "Value", Value = comp.Value, Position = new Vector2L(currentX, currentY + 5_000_000L) });
                symbol.Fields.Add(new SchField { Name = "Footprint", Value = comp.FootprintLib, Position = new Vector2L(currentX, currentY + 10_000_000L) });
                symbol.Fields.Add(new SchField { Name = "Datasheet", Value = "~", Position = new Vector2L(currentX, currentY + 15_000_000L), IsHidden = true });

                sch.Symbols.Add(symbol);
                componentsPlaced++;

                // Try to load the actual symbol definition to provide pin mappings
                var libSymbol = await _libraryService.GetSymbolAsync(libName, symName).ConfigureAwait(false);
                // A symbol that fails to load is still placed with its fields. It gets no net
                // labels and no cached library definition.
                if (libSymbol is null)
                {
                    s_log.Warning("Could not load symbol {Lib}:{Symbol}", libName, symName);
                }
                else
                {
                    s_log.Debug("Loaded symbol {Lib}:{Symbol} with {PinCount} pins.", libName, symName, libSymbol.SubSymbols.SelectMany(s => s.Pins).Count());
                }

                // Add net labels for assigned pins
                if (libSymbol is not null && comp.AssignedPins is not null && comp.AssignedPins.Count > 0)
                {
                    // Nets are matched to pins by position in this sorted list, not by pin name.
                    // The i-th assigned net goes to the i-th pin in Number order.
                    var allPins = libSymbol.SubSymbols.SelectMany(s => s.Pins).OrderBy(p => p.Number).ToList();
                    // The loop stops at the shorter list. Extra nets past the pin count are
                    // silently left out, and extra pins get no label.
                    for (int i = 0; i < comp.AssignedPins.Count && i < allPins.Count; i++)
                    {
                        var net = comp.AssignedPins[i];
                        var pin = allPins[i];

                        // Calculate absolute pin tip position
                        // KiCad pin position represents the connection point (tip)
                        var absPinX = currentX + pin.Position.X;
                        // Library pin Y points the opposite way to sheet Y, hence the subtraction.
                        // For example, a symbol at (50 mm, 50 mm) with a pin at (-7.62 mm, 2.54
                        // mm) puts the label at (42.38 mm, 47.46 mm).
                        var absPinY = currentY - pin.Position.Y; // Y is inverted in schematic

                        // Create a global label at the pin tip
                        var label = new SchGlobalLabel
                        {
                            Id = Guid.NewGuid(),
                            HasExplicitUuid = true,
                            Name = net,
                            Position = new Vector2L(absPinX, absPinY),
                            Orientation = 0,
                            TextHeight = 1_270_000L,
                            JustifyH = TextJustifyH.Left,
                            JustifyV = TextJustifyV.Center
                        };

                        // A label is added for every pair, even when two pins share a net name.
                        // The count therefore grows per pin, not per distinct net.
                        sch.GlobalLabels.Add(label);
                        netLabelsGenerated++;
                    }
                }

                // Make sure lib symbol is cached in the schematic header
                if (libSymbol is not null && !sch.LibSymbols.ContainsKey(libSymbol.Name))
                {
                    sch.LibSymbols[libSymbol.Name] = libSymbol;
                }

                // Advance grid position
                currentX += xStep;
                // Only X wraps. Y keeps growing by 60 mm per row and has no upper limit.
                if (currentX > maxX)
                {
                    // The wrap resets X to the same 50 mm start as the first row.
                    currentX = 50_000_000L;
                    currentY += yStep;
                }
            }
        }

        // Ensure project path exists
        var projectDir = workflow.ProjectPath;
        if (!Directory.Exists(projectDir))
        {
            Directory.CreateDirectory(projectDir);
        }

        var schPath = Path.Combine(projectDir, $"{SchematicFileStem(workflow)}.kicad_sch");

        // Serialize to file
        KicadSchSerializer.SerializeToFile(sch, schPath);
        // Only this single file is recorded. This path writes no child sheets.
        RecordSchematicArtifact(workflow, schPath);

        return new SchematicGenerationResult
        {
            SchematicPath = schPath,
            ComponentsPlaced = componentsPlaced,
            NetLabelsGenerated = netLabelsGenerated,
            Mode = GenerationMode.LegacyFallback,
        };
    }

    /// <summary>
    /// Caps the synthesized path's mid-generation authoring calls (bounded decision
    /// accountability).
    /// </summary>
    private const int SynthesizedMaxAuthoringCallsPerRun = 3;

    /// <summary>
    /// Caps the spec-driven layout-intent author's calls per run (the
    /// analog of <see cref="SynthesizedMaxAuthoringCallsPerRun"/>). One
    /// full-spec author call plus up to two post-compile refine rounds: the
    /// mod-2 guard's ungated-role corrections (power symbols / isolation
    /// correction steps) propagate back through the run — round one's
    /// <c>spec-cover-author-isolation-prompt</c> primitive vocabulary enables
    /// them — and refine rounds must not strand before propagation completes
    /// (BoostConverter_v0: 2× isolated sub-sheet breaks → round 3).
    /// </summary>
    private const int LayoutIntentMaxAuthorCallsPerRun = 4;

    private static void RecordCompiledSchematicArtifacts(
        DesignWorkflow workflow,
        string rootPath)
    {
        RecordSchematicArtifact(workflow, rootPath);

        var projectDir = Path.GetDirectoryName(rootPath);
        // GetDirectoryName returns null for a root path. In that case only the root sheet is
        // recorded.
        if (projectDir is null) return;

        // The root file is parsed again from disk here, so it must already be written when this is
        // called.
        var design = KicadSchParser.ParseFile(rootPath);
        // Only sheets referenced directly by the root are visited. Sheet files are resolved
        // against the root's folder, and missing files are skipped, not reported.
        foreach (var sheet in design.Sheets.Where(s => !string.IsNullOrEmpty(s.SheetFile)))
        {
            var childPath = Path.Combine(projectDir, sheet.SheetFile);
            if (File.Exists(childPath))
                RecordSchematicArtifact(workflow, childPath);
        }
    }

    private static void RecordSchematicArtifact(DesignWorkflow workflow, string artifactPath)
    {
        // The artifact list for this stage is created on first use, so the dictionary never holds
        // a null entry for it.
        if (!workflow.Artifacts.TryGetValue(WorkflowStage.SchematicGeneration, out var artifacts))
        {
            artifacts = [];
            workflow.Artifacts[WorkflowStage.SchematicGeneration] = artifacts;
        }

        // The Contains check keeps paths unique. Recording the same path twice, for example on a
        // rerun, leaves one entry in first-insert order.
        if (!artifacts.Contains(artifactPath))
            artifacts.Add(artifactPath);
    }

    private static readonly JsonSerializerOptions s_auditJsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// The single sanctioned single-entry-point composite of
    /// PersistSynthesisGateAsync (string-trace-allow): the gate, audit, and
    /// performance writes execute as one post-assembly step; there is no
    /// coherent sub-operation to extract without splitting the
    /// gate/persist/audit contract.
    /// </summary>
    private static async Task PersistSynthesisGateAsync(DesignWorkflow workflow, BoardDesign design, string compiledSchematicPath, CancellationToken ct)
    {
        // Persist the assembled IR next to the workflow: the evaluation side
        // of synthesis-mode validation reads it back instead of inferring the
        // design from file existence.
        await BoardDesignStore.SaveAsync(workflow, design, ct).ConfigureAwait(false);

        // Gate on the RESOLVED hierarchy (multi-sheet docs keep their sub-sheet
        // symbols separate from the root's). Connectivity-consistency requires
        // the dangling graph (net == pin OR truthful ERC flag) — the same
        // classifier as the hardware-free emulator lane.
        var compiled = SchematicHierarchyLoader.LoadHierarchy(compiledSchematicPath);
        // The gate is evaluated against the hierarchy read back from disk, not against the
        // in-memory design. Anything changed in the files after compile is what gets checked.
        var gate = AssembledDesignGate.EvaluateResolved(design, compiled);

        // Fidelity compares the spec with the assembled design. It does not look at the compiled
        // files, so it can disagree with the gate.
        var fidelity = SpecFidelityAnalyzer.Analyze(workflow.Spec, design);
        // The audit lives under ".torlavo/design-workflows/{WorkflowId}" inside the project.
        // Each workflow id overwrites only its own audit file.
        var auditDir = Path.Combine(workflow.ProjectPath, ".torlavo", "design-workflows", workflow.WorkflowId);
        Directory.CreateDirectory(auditDir);
        var auditPath = Path.Combine(auditDir, "synthesis-gate-audit.json");
        var audit = new SynthesisGateAudit(
            gate.ErcErrors,
            gate.ConnectivityConsistent,
            gate.Passed,
            fidelity.Coverage,
            fidelity.NetRealization,
            fidelity.MissingParts,
            fidelity.MissingNets);
        await File.WriteAllTextAsync(
                auditPath,
                JsonSerializer.Serialize(audit, s_auditJsonOptions),
                ct)
            .ConfigureAwait(false);
        // The audit JSON is recorded under the schematic stage alongside the sheets. Consumers of
        // that list must tolerate a non-schematic path.
        RecordSchematicArtifact(workflow, auditPath);
    }

    /// <summary>
    /// Coverage and NetRealization are nullable and are written as JSON null when the analyzer
    /// gives no value. The missing lists are written as arrays.
    /// </summary>
    private sealed record SynthesisGateAudit(
        int ErcErrors,
        bool ConnectivityConsistent,
        bool GatePassed,
        double? Coverage,
        double? NetRealization,
        IReadOnlyList<string> MissingParts,
        IReadOnlyList<string> MissingNets);
}
