using System.Globalization;
using TorlaVo.AI.Ir;
using TorlaVo.AI.Ir.Blocks;
using TorlaVo.AI.Ir.Blocks.Declarative;
using TorlaVo.AI.Ir.Change;
using TorlaVo.AI.Ir.Repairs;
using TorlaVo.AI.Models.Workflow;
using TorlaVo.AI.Services.Workflow;
using TorlaVo.Core.Erc;
using TorlaVo.Core.IO;
using TorlaVo.Core.Library;
namespace TorlaVo.AI.Power;
/// <summary>
/// Inserts a rail block into the open project's design workflow: it persists an
/// <see cref="DesignDeltaKind.InsertRailBlock"/> delta, re-assembles the design, updates
/// <c>design.kicad_sch</c> (as a local edit where possible, otherwise by recompiling) and
/// measures the resulting schematic's ERC error count. Any failure after the delta was
/// persisted restores the previous delta set.
/// </summary>
public static class RailBlockProjectInserter
{
    const string SchematicFileStem = "design";
    static readonly string s_workflowsRoot = Path.Combine(".torlavo", "design-workflows");
    /// <summary>
    /// Test seam (null in production): a mutation applied to the catalog just before the
    /// post-persistence re-assembly.
    /// </summary>
    internal static Action<BlockCatalog>? BeforeReassembleCatalogMutator = null;
    /// <summary>
    /// Test seam (null in production): replaces the call to
    /// <c>SchematicGenerator.CompileSchematicIntoProjectAsync</c>; when set, the local schematic
    /// edit is skipped and the schematic is always produced by this override.
    /// </summary>
    internal static Func<string, string, BoardDesign, Task<CompileResult>>? CompileOverride = null;
    /// <summary>
    /// Applies the rail block through the power domain assembler, persists the resulting
    /// <see cref="DesignDeltaKind.InsertRailBlock"/> delta onto the open project's workflow,
    /// updates the schematic and runs ERC over the result.
    /// </summary>
    /// <param name="projectDir">The open project; its single design workflow receives the delta.</param>
    /// <param name="blockId">The catalog block ID of the rail block.</param>
    /// <param name="instanceLabel">The <c>BlockInstance</c> tag the inserted parts carry in the
    /// design (also the suffix of the delta's target).</param>
    internal static async Task<RailBlockInsertResult> InsertAsync(
        string? projectDir, string blockId, string instanceLabel,
        double? vinV, double? voutV, double? ioutA,
        CancellationToken ct = default)
    {
        // The target has the form blockId@instanceLabel, so block "ldo" and label "PWR1" give
        // "ldo@PWR1". It is built before any check, so every result carries it, including
        // NoProjectOpen.
        string target = blockId + "@" + instanceLabel;
        if (string.IsNullOrWhiteSpace(projectDir))
            return new RailBlockInsertResult(RailBlockInsertStatus.NoProjectOpen, target,
                "no project is open, so there is no design under construction to insert the rail block into; open (or generate) a project first.");

        (DesignWorkflow? workflow, string? error) = await TryLoadSingleWorkflowAsync(projectDir).ConfigureAwait(false);
        if (workflow is null)
            return new RailBlockInsertResult(RailBlockInsertStatus.NoWorkflow, target, error!);
        workflow.ProjectPath = projectDir;

        // The open project's own block catalog, so the delta resolves against this project's blocks.
        BlockCatalog catalog = await BlockCatalog.LoadAsync(projectDir, ct).ConfigureAwait(false);
        BlockAuthoringHook hook = new() { Catalog = catalog };
        // The design under construction before this insert.
        BoardDesign current = await DesignDeltaApplier.AssembleWithDeltasAsync(
            workflow, hook, ct: ct).ConfigureAwait(false);
        // This stays null when the project catalog has no block with this ID. The harvest and scan
        // are then skipped, and the assembler receives null libraries.
        LibraryService? libraries = null;
        if (catalog.TryGet(blockId, out ICircuitBlock? block))
            libraries = await HarvestAndScanAsync(projectDir, current, block!).ConfigureAwait(false);

        DeltaOutcome apply = await PowerDomainAssembler.ApplyInsertRailBlockAsync(
            current, target, catalog, libraries, vinV, voutV, ioutA, ct).ConfigureAwait(false);
        if (!apply.Applied)
            return new RailBlockInsertResult(RailBlockInsertStatus.Rejected, target, apply.Detail);
        // This is the pre-insert delta set. Rollback restores it, and the local edit also builds
        // its before-design from it.
        IReadOnlyList<DesignDelta> existing = await DesignDeltaStore.LoadAsync(
            projectDir, workflow.WorkflowId, ct).ConfigureAwait(false);
        // An earlier InsertRailBlock delta with the same target (ordinal match) makes this insert
        // count as a replacement in the result.
        bool replaced = existing.Any(d => d.Kind == DesignDeltaKind.InsertRailBlock
                                          && string.Equals(d.Target, target, StringComparison.Ordinal));
        var delta = new DesignDelta(DesignDeltaKind.InsertRailBlock,
            Target: target, Value: "",
            Rationale: "power specialist insert of rail block '" + blockId + "'",
            VinV: vinV, VoutV: voutV, IoutA: ioutA);
        // After this append, every failure path must go through RollBackAndFailAsync with
        // existing.
        await DesignDeltaStore.AppendAsync(projectDir, workflow.WorkflowId, delta, ct).ConfigureAwait(false);

        // A failure past this point must not leave the project carrying the new delta:
        // restore the pre-insert delta set before reporting it.
        BoardDesign final;
        try
        {
            // Re-assemble from the persisted delta set.
            BeforeReassembleCatalogMutator?.Invoke(catalog);
            final = await DesignDeltaApplier.AssembleWithDeltasAsync(
                workflow, hook, ct: ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            await DesignDeltaStore.SaveAllAsync(projectDir, workflow.WorkflowId, existing, CancellationToken.None).ConfigureAwait(false);
            throw;
        }
        catch (Exception ex)
        {
            return await RollBackAndFailAsync(projectDir, workflow.WorkflowId, existing, target,
                replaced, RailBlockInsertStatus.AssemblyFailed,
                "re-assembling the schematic failed: " + ex.Message).ConfigureAwait(false);
        }
        // Re-assembly can finish without the delta taking effect. In that case no part carries the
        // instance label (ordinal match), and the insert is treated as failed.
        if (!final.Parts.Any(p => string.Equals(p.BlockInstance, instanceLabel, StringComparison.Ordinal)))
            return await RollBackAndFailAsync(projectDir, workflow.WorkflowId, existing, target,
                replaced, RailBlockInsertStatus.AssemblyFailed,
                $"the '{target}' delta was persisted, but no part tagged '{instanceLabel}' is present in the " +
                "re-assembled design — the InsertRailBlock delta did not take effect on this re-assembly " +
                "(see the design-delta-apply log for the buried not-applied reason)").ConfigureAwait(false);

        // Prefer splicing the insert into the existing schematic; recompile only when the
        // local edit reports that regeneration is needed.
        SchematicDesignEditResult? edit = null;
        string schematicPath;
        int ercErrors;
        try
        {
            if (CompileOverride is null)
            {
                // This design is assembled from the pre-insert delta set. The local edit compares
                // it with final to find what the insert adds.
                BoardDesign spliced = await DesignDeltaApplier.AssembleWithDeltasAsync(
                    workflow, hook, ct, null, null, existing).ConfigureAwait(false);
                edit = await SchematicDesignEdit.ApplyAsync(
                    Path.Combine(projectDir, SchematicFileStem + ".kicad_sch"),
                    spliced, final,
                    parts => Quality.Orchestration.RepairActionExecutor.LoadDefinitionsAsync(
                        projectDir, parts),
                    ct).ConfigureAwait(false);
            }
            // The local edit counts only when it ran and did not ask for regeneration. When
            // CompileOverride is set, edit stays null, so the schematic is always recompiled.
            if (edit is not null && edit.Status == SchematicDesignEditStatus.Applied)
                schematicPath = Path.Combine(projectDir, SchematicFileStem + ".kicad_sch");
            else
            {
                CompileResult compile = CompileOverride is not null
                    ? await CompileOverride(projectDir, SchematicFileStem, final).ConfigureAwait(false)
                    : await SchematicGenerator.CompileSchematicIntoProjectAsync(
                        projectDir, SchematicFileStem, final).ConfigureAwait(false);
                schematicPath = compile.SchematicPath;
            }

            // ERC measures whichever file was produced: the locally edited schematic or the
            // compiler's output.
            var loaded = SchematicHierarchyLoader.LoadHierarchy(schematicPath);
            // ERC runs hierarchically when the schematic has sub-sheets, flat otherwise.
            ErcEngine engine = ErcEngine.CreateDefault();
            // ERC errors are only counted here. A nonzero count still ends as Applied.
            ercErrors = loaded.Sheets.Exists(s => s.SubSchematic is not null)
                ? engine.RunHierarchy(loaded, new ErcSettings()).ErrorCount
                : engine.Run(loaded, new ErcSettings()).ErrorCount;
        }
        catch (OperationCanceledException)
        {
            await DesignDeltaStore.SaveAllAsync(projectDir, workflow.WorkflowId, existing, CancellationToken.None).ConfigureAwait(false);
            throw;
        }
        catch (Exception ex)
        {
            // Any failure while editing, compiling, loading or checking the schematic rolls back
            // the delta set.
            return await RollBackAndFailAsync(projectDir, workflow.WorkflowId, existing, target,
                replaced, RailBlockInsertStatus.CompileFailed,
                "compiling the schematic, parsing the compiled file, or running ERC over it failed: " + ex.Message).ConfigureAwait(false);
        }
        string ercText = ercErrors.ToString(CultureInfo.InvariantCulture);
        string regen = edit is not null && edit.Status == SchematicDesignEditStatus.Applied
            ? $"Added it to {SchematicFileStem}.kicad_sch as a local edit (ERC errors: {ercText})."
            : $"Recompiled {SchematicFileStem}.kicad_sch{RegenerationReason(edit)} (ERC errors: {ercText}).";
        string what = replaced
            ? "Replaced the existing '" + target + "' delta; the new parameters take effect on this re-assembly. " + regen
            : $"Inserted rail block '{blockId}' as '{instanceLabel}' and persisted its delta. " + regen;
        return new RailBlockInsertResult(RailBlockInsertStatus.Applied,
            target, what, replaced, schematicPath, ercErrors, final.Parts.Count);
    }

    /// <summary>
    /// A null edit (the override path) and any status not listed give an empty suffix.
    /// </summary>
    static string RegenerationReason(SchematicDesignEditResult? edit) => edit?.Status switch
    {
        SchematicDesignEditStatus.NotAnAddition => " (the insert rewires existing parts)",
        SchematicDesignEditStatus.Refused => $" (the local edit was refused: {edit!.Reason})",
        SchematicDesignEditStatus.Missing => " (no schematic existed yet)",
        _ => string.Empty
    };
    static async Task<RailBlockInsertResult> RollBackAndFailAsync(
        string projectDir, string workflowId, IReadOnlyList<DesignDelta> snapshot,
        string target, bool replaced, RailBlockInsertStatus status, string reason)
    {
        // The whole pre-insert snapshot is saved back. This drops the new delta and, on a
        // replacement, restores the earlier one. It is deliberately not cancellable.
        await DesignDeltaStore.SaveAllAsync(projectDir, workflowId, snapshot, CancellationToken.None).ConfigureAwait(false);
        return new RailBlockInsertResult(status, target,
            reason + ". Delta rolled back — project unchanged.", replaced);
    }

    static async Task<(DesignWorkflow? Workflow, string? Error)> TryLoadSingleWorkflowAsync(string projectDir)
    {
        string root = Path.Combine(projectDir, s_workflowsRoot);
        if (!Directory.Exists(root))
            return (null, "the open project has no design workflow (no .torlavo/design-workflows). " +
                          "Generate a design first, then insert the rail block.");

        // Only subdirectories holding design-spec.json count as workflows. The ordinal sort makes
        // the order deterministic, but only a count of exactly one proceeds.
        List<string> dirs = Directory.EnumerateDirectories(root)
            .Where(d => File.Exists(Path.Combine(d, "design-spec.json")))
            .OrderBy(d => d, StringComparer.Ordinal)
            .ToList();
        if (dirs.Count == 0)
            return (null, "the open project has no design workflow to insert into. " +
                          "Generate a design first.");
        if (dirs.Count > 1)
            return (null, "the open project has " + dirs.Count.ToString(CultureInfo.InvariantCulture) +
                          " design workflows; the synthesis tool needs exactly one. Open a project with a single workflow.");

        // The workflow directory's name is used as its run ID.
        string runId = Path.GetFileName(dirs[0]);
        DesignWorkflow? loaded = await new DesignWorkflowService().LoadWorkflowAsync(projectDir, runId)
                                                                  .ConfigureAwait(false);
        return loaded is null
            ? (null, "the project's design workflow could not be read.")
            : (loaded, null);
    }

    /// <summary>
    /// Harvests the symbols and footprints the current design and the inserted block need into
    /// the project's libraries, then scans those libraries.
    /// </summary>
    static async Task<LibraryService> HarvestAndScanAsync(
        string projectDir, BoardDesign current, ICircuitBlock block)
    {
        // A declarative block is built at its authored supply voltage.
        double supplyV = block is DeclarativeCircuitBlock dg
            ? DeclarativeCircuitBlock.AuthoredSupplyVoltageV(dg.Spec)
            : new BlockInputs().SupplyVoltageV;
        // This throwaway build with the label "PROBE" only lists the parts whose symbols and
        // footprints must be harvested. The module is never inserted.
        IrModule module = block.Build(new BlockInputs { InstanceLabel = "PROBE", GroundNet = "GND", SupplyVoltageV = supplyV });
        // Symbol IDs must have the form "Lib:Name". "Device:R" gives ("Device", "R"), while IDs
        // with no colon or with more than one are dropped.
        var required = current.RequiredSymbolLibIds
            .Concat(module.Parts.Select(p => p.SymbolLibId))
            .Distinct(StringComparer.Ordinal)
            .Select(id => id.Split(':'))
            .Where(p => p.Length == 2)
            .Select(p => new RequiredSymbol(p[0], p[1]))
            .ToList();
        // Only the nickname before the first colon is kept, so "Resistor_SMD:R_0603" gives
        // "Resistor_SMD". Footprint IDs without a colon are dropped.
        var requiredFootprints = current.RequiredFootprintNicknames
            .Concat(module.Parts.Select(p => p.FootprintLibId).Where(fp => fp.Contains(':')).Select(fp => fp.Split(':')[0]))
            .Distinct(StringComparer.Ordinal)
            .Select(n => new RequiredFootprint(n))
            .ToList();
        Directory.CreateDirectory(projectDir);
        await BoardAssetLibraryBuilder.BuildProjectLibrariesAsync(projectDir, required, requiredFootprints).ConfigureAwait(false);
        var library = new LibraryService();
        library.Configure(projectDir, null);
        await library.ScanLibrariesAsync().ConfigureAwait(false);
        return library;
    }
}
public sealed record RailBlockInsertResult(
    RailBlockInsertStatus Status,
    string Target,
    string Detail,
    bool Replaced = false,
    string? SchematicPath = null,
    int ErcErrorCount = 0,
    int PartCount = 0);
public enum RailBlockInsertStatus
{
    /// <summary>No project is open — nothing to insert into.</summary>
    NoProjectOpen,
    /// <summary>The project has no single design workflow to take the delta.</summary>
    NoWorkflow,
    /// <summary>Domain assembly rejected the delta — not persisted.</summary>
    Rejected,
    /// <summary>
    /// Persisted the delta and updated the schematic; ERC errors are reported, not fatal.
    /// </summary>
    Applied,
    /// <summary>
    /// The persisted delta could not be re-assembled into parts carrying the block's label
    /// (assembly threw, or the delta did not take effect). The project's delta set is rolled
    /// back to its pre-insert state.
    /// </summary>
    AssemblyFailed,
    /// <summary>
    /// Updating the schematic or running ERC over it failed after the delta was persisted. The
    /// project's delta set is rolled back to its pre-insert state.
    /// </summary>
    CompileFailed,
}
