using TorlaVo.AI.Ir;
using TorlaVo.AI.Ir.Change;
using TorlaVo.AI.Ir.Hierarchy;
using TorlaVo.AI.Ir.Layout;
using TorlaVo.AI.Ir.Placement;
using TorlaVo.AI.Ir.Synthesis;
using TorlaVo.AI.Services.Project;
using TorlaVo.Core.IO;
using TorlaVo.Core.Library;
using TorlaVo.Core.Model.Schematic;
using TorlaVo.Core.Power.Decoupling;

namespace TorlaVo.AI.Services.Workflow;

/// <summary>Create schematics for a project through the schematic engine path.</summary>
public static class SchematicGenerator
{
    /// <summary>Whether eligible designs are emitted as hierarchical sheets; scoped to the
    /// current async flow and enabled by default.</summary>
    public static bool EmitHierarchyForEligibleDesigns
    {
        // An unset value is null and reads as true, so hierarchy stays on until a flow sets it to
        // false. AsyncLocal keeps a setting inside the async flow that made it, so parallel
        // compiles never see each other's choice.
        get => s_emitHierarchyForEligibleDesigns.Value ?? true;
        set => s_emitHierarchyForEligibleDesigns.Value = value;
    }

    private static readonly AsyncLocal<bool?> s_emitHierarchyForEligibleDesigns = new();

    internal static readonly AsyncLocal<Action<Schematic>?> GeneratedHierarchyObserverForTests = new();

    /// <summary>Create one engine-generated schematic for a project, including every asset it references.</summary>
    public static async Task<string> GenerateDemoShieldAsync(string projectDir, string projectName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectDir);
        ArgumentException.ThrowIfNullOrWhiteSpace(projectName);

        var (_, _, _, projectFilePath) = await ProjectScaffoldingService
            .CreateProjectAsync(projectName, projectDir)
            .ConfigureAwait(false);

        // The compile runs in the folder holding the created project file, which may differ from
        // the directory that was passed in.
        var result = await CompileSchematicIntoProjectAsync(Path.GetDirectoryName(projectFilePath)!, projectName)
            .ConfigureAwait(false);
        return result.SchematicPath;
    }

    /// <summary>Create the schematic engine's one generic demo shield in a folder and wire it to the
    /// project's library model.</summary>
    public static async Task<CompileResult> CompileSchematicIntoProjectAsync(string projectDir, string projectName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectDir);
        ArgumentException.ThrowIfNullOrWhiteSpace(projectName);

        return await CompileSchematicIntoProjectAsync(
            projectDir,
            projectName,
            BoardDesignAssembler.AssembleDemoShield()).ConfigureAwait(false);
    }

    /// <summary>Compile an explicit evaluated design so repair attempts preserve their typed intent overlays.</summary>
    public static async Task<CompileResult> CompileSchematicIntoProjectAsync(
        string projectDir,
        string projectName,
        BoardDesign design)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectDir);
        ArgumentException.ThrowIfNullOrWhiteSpace(projectName);
        ArgumentNullException.ThrowIfNull(design);

        // Assets are harvested before the library scan so the newly written symbols and footprints
        // are part of what the scan finds.
        await EnsureSchematicAssetsHarvestedAsync(projectDir, design).ConfigureAwait(false);

        var library = new LibraryService();
        // Null leaves the second configuration input unset; only the project directory is given.
        library.Configure(projectDir, null);
        await library.ScanLibrariesAsync().ConfigureAwait(false);

        return await CompileScopedAsync(projectDir, projectName, design, library).ConfigureAwait(false);
    }

    public static async Task<CompileResult> CompileSchematicIntoProjectAsync(string projectDir, string projectName,
        LibraryService library)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectDir);
        ArgumentException.ThrowIfNullOrWhiteSpace(projectName);
        ArgumentNullException.ThrowIfNull(library);

        // This overload always compiles the demo shield flat with the caller's library. It skips
        // the hierarchy plan and leaves the pull-up consolidation setting untouched.
        return await SchematicCompiler.CompileAsync(
            BoardDesignAssembler.AssembleDemoShield(), projectDir, projectName + ".kicad_sch", library)
            .ConfigureAwait(false);
    }

    /// <summary>Create an explicit evaluated demo/test design through the schematic engine with a caller-owned library.</summary>
    public static async Task<CompileResult> CompileSchematicIntoProjectAsync(
        string projectDir,
        string projectName,
        BoardDesign design,
        LibraryService library)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectDir);
        ArgumentException.ThrowIfNullOrWhiteSpace(projectName);
        ArgumentNullException.ThrowIfNull(design);
        ArgumentNullException.ThrowIfNull(library);

        return await CompileScopedAsync(projectDir, projectName, design, library).ConfigureAwait(false);
    }

    private static async Task<CompileResult> CompileScopedAsync(
        string projectDir, string projectName, BoardDesign design, LibraryService library)
    {
        // Synthesized designs share pull-up rails as global labels; the previous
        // consolidation setting is restored once the compile is done.
        var previousPullupConsolidation = SchematicEngineFacade.PullupRailConsolidation;
        // Only synthesized designs switch consolidation on. Other designs compile with whatever
        // value is already set.
        if (BoardGenerator.IsSynthesizedDesign(design))
        {
            SchematicEngineFacade.PullupRailConsolidation = true;
        }

        try
        {
            // With no plan, the design compiles as one flat sheet.
            var plan = SelectHierarchyPlanForCompile(design);
            // One runtime is captured per compile and shared by the flat or hierarchical path,
            // including its UUID sessions and cancellation token.
            var runtime = SchematicCompilerBuildRuntime.CaptureProduction();
            CompileResult result;
            if (plan is null)
            {
                result = await SchematicCompiler.CompileAsync(
                    design,
                    projectDir,
                    projectName + ".kicad_sch",
                    library,
                    runtime)
                    .ConfigureAwait(false);
            }
            else
            {
                result = await CompileHierarchyAsync(design, projectDir, projectName + ".kicad_sch", library,
                    plan, runtime)
                    .ConfigureAwait(false);
            }

            return result;
        }
        finally
        {
            // The previous value is restored even when the compile throws, so one build's setting
            // never leaks into the next.
            SchematicEngineFacade.PullupRailConsolidation = previousPullupConsolidation;
        }
    }

    /// <summary>Chosen per design: when hierarchy emission is enabled the hub-scale
    /// sheet plan is used (<see cref="HubScaleHierarchy"/>); otherwise, or when no
    /// plan applies, the design stays flat.</summary>
    internal static SheetPartition? SelectHierarchyPlanForCompile(BoardDesign design)
    {
        ArgumentNullException.ThrowIfNull(design);

        // When hierarchy is on, TryPlanSheets can still return null, and the design then stays
        // flat.
        return EmitHierarchyForEligibleDesigns
            ? HubScaleHierarchy.TryPlanSheets(design)
            : null;
    }

    /// <summary>Build, commit and write a hub-scale design.</summary>
    /// <exception cref="SchematicCompilerContractException">The schematic engine
    /// refused the generated hierarchy; the engine's reported reason is the
    /// contract message.</exception>
    private static async Task<CompileResult> CompileHierarchyAsync(
        BoardDesign design,
        string projectDir,
        string schematicFileName,
        LibraryService library,
        SheetPartition plan,
        SchematicCompilerBuildRuntime runtime)
    {
        // Generate the hierarchy, then commit it through the change engine before writing.
        var generation = await HierarchicalSchematicGenerator
            .GenerateAsync(design, new DecouplingPlan(), projectDir, library, plan, runtime).ConfigureAwait(false);
        // The test observer sees the generated root before the engine commit, not the committed
        // document that is written.
        GeneratedHierarchyObserverForTests.Value?.Invoke(generation.Root);
        var committed = await CommitThroughEngineAsync(
            design, generation.Root, runtime, runtime.CancellationToken).ConfigureAwait(false);

        var schematicPath = HierarchicalSchematicWriter.Write(committed, projectDir, schematicFileName);
        // Net and symbol counts for the result come from re-reading the written files.
        // SymbolsPlaced comes from the generated root, so a gap between the two shows a write/read
        // difference.
        var engineDiskSheets = SchematicHierarchy.EnumerateSheets(
            SchematicHierarchyLoader.LoadHierarchy(schematicPath), "root");
        var result = new CompileResult
        {
            SchematicPath = schematicPath,
            RootSheetUuid = generation.Root.Uuid,
            SymbolsPlaced = SchematicHierarchy.EnumerateSheets(generation.Root, "root")
                .Sum(s => s.Schematic.Symbols.Count),
            NetsRealized = engineDiskSheets.Sum(s =>
                s.Schematic.Labels.Count + s.Schematic.GlobalLabels.Count + s.Schematic.HierarchicalLabels.Count),
            ReparsedSymbolCount = engineDiskSheets.Sum(s => s.Schematic.Symbols.Count),
            EngineStrategy = "planner-arrangement"
        };
        result.Warnings.AddRange(generation.Warnings);
        return result;
    }

    /// <summary>Commit the generated hierarchy through the change engine, placing satellites
    /// per sheet occurrence and refusing the build when a required placement obligation is missed.</summary>
    private static async Task<Schematic> CommitThroughEngineAsync(
        BoardDesign design, Schematic generated, SchematicCompilerBuildRuntime runtime,
        CancellationToken cancellationToken)
    {
        var proposed = ChangeSnapshot.CaptureIndex(generated);
        var loaded = new Dictionary<string, LibSymbol>(StringComparer.Ordinal);
        var occurrenceOf = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var occurrence in proposed.Occurrences)
        {
            foreach (var (id, symbol) in occurrence.Sheet.LibSymbols)
            {
                // Library symbols are keyed by lib id with the first definition kept, so identical
                // ids on several sheets load once.
                loaded.TryAdd(id, symbol);
            }

            foreach (var symbol in occurrence.Sheet.Symbols)
            {
                // TryAdd keeps the first sheet a reference is seen on. A later occurrence with the
                // same reference does not move the part.
                occurrenceOf.TryAdd(DocumentPlanProjection.ReferenceIn(symbol, occurrence.Path), occurrence.Path);
            }
        }

        // Occurrences[0] is treated as the root sheet, so the index must hold at least one
        // occurrence. Parts with no known sheet fall back to this path.
        var rootPath = proposed.Occurrences[0].Path;
        var batch = DesignBatch.FromDesign(design, loaded, rootPath);
        batch = batch with
        {
            NewParts = [.. batch.NewParts.Select(p => p with
            {
                TargetOccurrencePath = occurrenceOf.GetValueOrDefault(p.Reference, rootPath)
            })],
            SheetPlan = [.. proposed.Occurrences.Skip(1).Select(o => o.Path)]
        };
        var empty = ChangeSnapshot.Empty(generated.Uuid, "A4");
        // One session per whole build: every satellite batch draws from it, so a
        // second satellite can never re-present a UUID the first consumed.
        var satelliteUuids = runtime.CreateUuidSession("hierarchy.satellite");
        var outcome = await new ChangeEngine(new SchematicChangeComposer(
            new SheetArrangement(async (scratch, _, token) =>
            {
                // Fill the scratch document from the generated hierarchy.
                ChangePatchApplier.ApplyInPlace(scratch, DocumentPatchBuilder.FromScratch(
                    ChangeSnapshot.Capture(scratch), generated));
                List<string> satelliteWarnings = [];
                List<ObligationOutcome> missedObligations = [];

                foreach (var occurrence in ChangeSnapshot.CaptureIndex(scratch).Occurrences)
                {
                    var satelliteDesign = new BoardDesign();
                    // Each sheet's satellite design holds only the parts mapped to that sheet's
                    // path. This keeps satellites placed per occurrence and not across the whole
                    // board.
                    satelliteDesign.Parts.AddRange(design.Parts.Where(
                        p => occurrenceOf.GetValueOrDefault(p.RefDes, rootPath) == occurrence.Path));
                    // Sheets with no parts mapped to them get no satellite step.
                    if (satelliteDesign.Parts.Count == 0)
                    {
                        continue;
                    }

                    var satelliteOutcomes = await SatelliteStep.ApplyAsync(
                        occurrence.Sheet,
                        occurrence.Path,
                        satelliteDesign,
                        loaded,
                        null,
                        satelliteWarnings,
                        uuids: satelliteUuids,
                        treeRoot: scratch,
                        cancellationToken: token).ConfigureAwait(false);
                    // Only required obligations that are not satisfied fail the build. Optional
                    // misses and satisfied ones pass.
                    missedObligations.AddRange(satelliteOutcomes.Where(o => o.Obligation.Required
                        && o.Status != ObligationStatus.Held));
                }

                if (missedObligations.Count > 0)
                {
                    // Throwing inside the arrangement makes the change engine refuse the compose.
                    // The message joins each missed obligation's ledger line with any
                    // repair-refused placement warnings.
                    throw new ChangeComposeRefusedException(
                        UnableReason.PlacementIntentNotMet,
                        string.Join("; ", missedObligations.Select(o => o.LedgerLine)
                            .Concat(satelliteWarnings.Where(w => w.StartsWith(
                                "PLACEMENT-INTENT: repair refused", StringComparison.Ordinal)))));
                }
            }))).ApplyAsync(
            empty, batch, ChangeScope.WholeDocument(empty), cancellationToken).ConfigureAwait(false);
        // The change is committed only when the engine accepted it. A refused outcome is passed on
        // unchanged, so its Reason and Evidence reach the exception below.
        var committedChange = outcome.Accepted ? ChangeEngine.Commit(empty.Root, outcome.Result!) : outcome;
        if (!committedChange.Accepted)
        {
            throw new SchematicCompilerContractException(
                $"The schematic engine refused the generated hierarchy ({committedChange.Reason}): " +
                string.Join("; ", committedChange.Evidence));
        }

        // Carry the generated document's source path over to the committed root for the writer.
        empty.Root.SourceFilePath = generated.SourceFilePath;
        return empty.Root;
    }

    /// <summary>Make every harvestable asset this board references available before the compile loads its symbols.</summary>
    private static async Task EnsureSchematicAssetsHarvestedAsync(string projectDir, BoardDesign design)
    {
        // Created symbols are written into the project first, so the harvest below can resolve
        // them.
        CreatedSymbolFactory.MaterializeCreatedSymbols(projectDir, design);

        // Lib ids that fail to parse are dropped here and never reach the harvester.
        var symbols = design.RequiredSymbolLibIds.Select(ToRequiredSymbol).Where(s => s is not null).Select(s => s!).ToList();
        var footprints = design.RequiredFootprintNicknames.Select(n => new RequiredFootprint(n)).ToList();
        var result = await BoardAssetLibraryBuilder.BuildProjectLibrariesAsync(projectDir, symbols, footprints)
            .ConfigureAwait(false);
        // Only unresolved symbols stop the build. Unresolved footprints in the result do not throw
        // here.
        if (result.UnresolvedSymbols.Count > 0)
        {
            throw new InvalidOperationException(
                $"Could not harvest required symbols: {string.Join(", ", result.UnresolvedSymbols)}");
        }
    }

    /// <summary>Parse a "Library:SymbolName" lib id into the harvester's required-symbol input.</summary>
    private static RequiredSymbol? ToRequiredSymbol(string libId)
    {
        var colon = libId.IndexOf(':', StringComparison.Ordinal);
        // Only a colon after at least one character splits the id. "Lib:Sym" gives ("Lib", "Sym").
        // An id with no colon, or with a leading colon, returns null. With "A:B:C" the first colon
        // splits it, giving symbol "B:C".
        return colon > 0 ? new RequiredSymbol(libId[..colon], libId[(colon + 1)..]) : null;
    }
}
