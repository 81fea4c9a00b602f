using System.Globalization;
using TorlaVo.AI.Ir;
using TorlaVo.AI.Ir.Blocks.Declarative;
using TorlaVo.AI.Ir.Change;
using TorlaVo.AI.Ir.Repairs;
using TorlaVo.AI.Ir.Synthesis.Mechanical;
using TorlaVo.AI.Models.Workflow;
using TorlaVo.AI.Plugins;
using TorlaVo.AI.Services.Workflow;
using TorlaVo.Core.Editing;
using TorlaVo.Core.IO;
using TorlaVo.Core.Library;
using TorlaVo.Core.Model.Connectivity;
using TorlaVo.Core.Model.Schematic;
using TorlaVo.Core.Routing;
using Serilog;

namespace TorlaVo.AI.Quality.Orchestration;

/// <summary>
/// Applies an approved <see cref="RepairAgenda"/> to one workflow's project.
/// Two families:
/// <list type="bullet">
/// <item><b>Delta-appending</b> — <see cref="RepairAction.AddDecoupling"/>,
/// <see cref="RepairAction.InsertBlock"/>,
/// <see cref="RepairAction.SetZoneConnection"/>,
/// <see cref="RepairAction.BiasPlacement"/>: each appends one
/// typed <c>DesignDelta</c> and marks its regeneration domain dirty, after
/// which the schematic and/or board regenerates exactly once.</item>
/// <item><b>Direct</b> — <see cref="RepairAction.RegenerateSchematic"/> /
/// <see cref="RepairAction.RegenerateBoard"/>,
/// <see cref="RepairAction.RerouteNets"/>,
/// <see cref="RepairAction.AdjustBoardSize"/>: recompile from the cached
/// contracts (with prior deltas applied), re-place, or re-route.</item>
/// </list>
/// Every step touches files only through the existing generator services.
/// Mutating steps back up their files and restore them on failure.
/// </summary>
public class RepairActionExecutor
{
    private static readonly ILogger s_log = Log.ForContext<RepairActionExecutor>();

    /// <summary>KiCad file stem the project convention uses for this workflow.</summary>
    private const string SchematicFileStem = "design";

    /// <summary>Suffix for the per-action backup copy of an existing file.</summary>
    private const string BackupSuffix = ".repair-backup";

    /// <summary>Track width in nm used when the board setup specifies none.</summary>
    private const long DefaultTrackWidthNm = 250_000;

    private static readonly char[] s_pairSeparators = { 'x', 'X' };
    private static readonly RepairAgendaItem s_regenSchematicItem =
        new(RepairAction.RegenerateSchematic, "", "regenerate schematic for appended deltas");
    private static readonly RepairAgendaItem s_regenBoardItem =
        new(RepairAction.RegenerateBoard, "", "regenerate board for appended deltas");

    /// <summary>A side that must regenerate because an appended delta touched it.</summary>
    private enum RegenDomain { Schematic, Board }

    private readonly DesignWorkflow _workflow;
    private readonly List<DeltaOutcome> _lastNotApplied = new();

    public RepairActionExecutor(DesignWorkflow workflow)
    {
        // Every path and spec access below reads from this workflow, so it must not be null.
        _workflow = workflow ?? throw new ArgumentNullException(nameof(workflow));
    }

    /// <summary>
    /// Where this workflow's typed-delta log lives.
    /// Null for an in-memory workflow with no project directory.
    /// </summary>
    public string? DeltaFilePath =>
        string.IsNullOrEmpty(_workflow.ProjectPath)
            ? null
            : DesignDeltaStore.PathFor(_workflow.ProjectPath, _workflow.WorkflowId);

    /// <summary>
    /// Run every actionable item of the agenda, in its declared
    /// order. <see cref="RepairAction.ReportOnly"/> items are recorded and
    /// skipped without touching any file. Delta-appending items all run
    /// first, followed by a single regeneration of each dirty side; a failed
    /// delta action is reported and excluded from its regeneration domain.
    /// Cancellation propagates; every other failure is captured in that
    /// item's outcome and leaves its files untouched (backup + restore).
    /// </summary>
    public virtual async Task<IReadOnlyList<RepairOutcome>> ExecuteAsync(
        RepairAgenda agenda,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(agenda);

        // The two extra slots hold the schematic and board regeneration outcomes that the delta
        // phase may add.
        var outcomes = new List<RepairOutcome>(agenda.Items.Count + 2);
        var dirty = new HashSet<RegenDomain>();
        var appended = new List<DesignDelta>();

        // Delta-appending items always run before every other item, whatever their place in the
        // agenda. Declared order is kept only within each of the two phases.
        foreach (var item in agenda.Items.Where(i => RepairActionVocabulary.IsDeltaAppendAction(i.Action)))
        {
            ct.ThrowIfCancellationRequested();
            var (outcome, domains, delta) = await AppendDeltaAsync(item, ct).ConfigureAwait(false);
            outcomes.Add(outcome);
            // Only a successful append marks its domains dirty. A failed or malformed item leaves
            // the regeneration set unchanged.
            if (outcome.Succeeded)
            {
                dirty.UnionWith(domains);
                // A succeeded outcome from AppendDeltaAsync always carries a non-null delta.
                appended.Add(delta!);
            }
        }

        // The schematic regenerates before the board, and each side regenerates at most once
        // however many deltas touched it.
        if (dirty.Contains(RegenDomain.Schematic))
        {
            ct.ThrowIfCancellationRequested();
            // Only the schematic file is backed up here. The delta log entries appended above stay
            // even if this regeneration fails.
            outcomes.Add(await RunMutatingAsync(
                s_regenSchematicItem, new[] { SchematicPath },
                () => UpdateSchematicAsync(appended, ct)).ConfigureAwait(false));
        }
        if (dirty.Contains(RegenDomain.Board))
        {
            ct.ThrowIfCancellationRequested();
            outcomes.Add(await RunMutatingAsync(
                s_regenBoardItem, new[] { BoardPath },
                () => RegenerateBoardAsync(ct)).ConfigureAwait(false));
        }

        // Explicit regeneration / reroute / resize items run after the
        // delta phase, in their declared order.
        foreach (var item in agenda.Items.Where(i => !RepairActionVocabulary.IsDeltaAppendAction(i.Action)))
        {
            ct.ThrowIfCancellationRequested();
            outcomes.Add(await ExecuteItemAsync(item, ct).ConfigureAwait(false));
        }

        return outcomes;
    }

    private async Task<RepairOutcome> ExecuteItemAsync(RepairAgendaItem item, CancellationToken ct)
    {
        switch (item.Action)
        {
            case RepairAction.ReportOnly:
                // Report-only items succeed without touching any file.
                return new RepairOutcome(item, true, "report-only", null);

            case RepairAction.RegenerateSchematic:
                return await RunMutatingAsync(item, new[] { SchematicPath },
                    () => RegenerateSchematicAsync(ct)).ConfigureAwait(false);

            case RepairAction.RegenerateBoard:
                return await RunMutatingAsync(item, new[] { BoardPath },
                    () => RegenerateBoardAsync(ct)).ConfigureAwait(false);

            case RepairAction.RerouteNets:
                return await RunMutatingAsync(item, new[] { BoardPath },
                    () => RerouteNetsAsync(item.Target, ct)).ConfigureAwait(false);

            case RepairAction.AdjustBoardSize:
                return await AdjustBoardSizeAsync(item, ct).ConfigureAwait(false);

            default:
                // An unknown action becomes a failed outcome instead of an exception, so later
                // items still run.
                return new RepairOutcome(item, false, $"Unsupported repair action '{item.Action}'.", null);
        }
    }

    private async Task<(RepairOutcome Outcome, IReadOnlyCollection<RegenDomain> Domains, DesignDelta? Delta)> AppendDeltaAsync(
        RepairAgendaItem item, CancellationToken ct)
    {
        if (!TryBuildDelta(item, out var delta, out var domains, out var error))
            return (new RepairOutcome(item, false, error, null), Array.Empty<RegenDomain>(), null);
        // The delta log is backed up, so a failed append restores it. If the log did not exist
        // before, restore deletes whatever the append wrote.
        var outcome = await RunMutatingAsync(item, new[] { DesignDeltaStore.PathFor(_workflow.ProjectPath, _workflow.WorkflowId) }, async () =>
        {
            await DesignDeltaStore.AppendAsync(_workflow.ProjectPath, _workflow.WorkflowId, delta!, ct).ConfigureAwait(false);
            return $"appended {delta!.Kind} delta (target='{delta.Target}', value='{delta.Value}')";
        }).ConfigureAwait(false);
        // A failed append reports no domains and no delta, so it cannot trigger a regeneration.
        return outcome.Succeeded ? (outcome, domains, delta) : (outcome, Array.Empty<RegenDomain>(), null);
    }

    /// <summary>Map a delta-appending agenda item onto its typed delta and
    /// the dirty regeneration domain(s), or report why the item cannot map.</summary>
    private static bool TryBuildDelta(
        RepairAgendaItem item,
        out DesignDelta? delta,
        out IReadOnlyCollection<RegenDomain> domains,
        out string error)
    {
        delta = null;
        domains = Array.Empty<RegenDomain>();
        error = "";
        switch (item.Action)
        {
            case RepairAction.AddDecoupling:
            {
                var reference = item.Target.Trim();
                // A target that is empty or only whitespace is rejected. Otherwise the trimmed
                // designator is stored.
                if (reference.Length == 0)
                {
                    error = $"Malformed AddDecoupling target '{item.Target}' (expected an IC reference designator).";
                    return false;
                }
                delta = new DesignDelta(DesignDeltaKind.AddDecoupling, reference, "", item.Rationale, null, null, null);
                // Adding decoupling or a block changes both the schematic and the board, so both
                // sides become dirty.
                domains = new[] { RegenDomain.Schematic, RegenDomain.Board };
                return true;
            }
            case RepairAction.InsertBlock:
            {
                if (!TryParseBlockRef(item.Target, out var blockRef))
                {
                    error = $"Malformed InsertBlock target '{item.Target}' (expected \"blockId@connectorRef\").";
                    return false;
                }
                delta = new DesignDelta(DesignDeltaKind.InsertBlock, blockRef, "", item.Rationale, null, null, null);
                domains = new[] { RegenDomain.Schematic, RegenDomain.Board };
                return true;
            }
            case RepairAction.SetZoneConnection:
            {
                if (!TryParseZoneTarget(item.Target, out var net, out var mode))
                {
                    error = $"Malformed SetZoneConnection target '{item.Target}' (expected \"net:thermal\" or \"net:solid\").";
                    return false;
                }
                delta = new DesignDelta(DesignDeltaKind.SetZoneConnection, net, mode, item.Rationale, null, null, null);
                // Zone connection and placement bias deltas only dirty the board, and the
                // schematic is not rebuilt for them.
                domains = new[] { RegenDomain.Board };
                return true;
            }
            case RepairAction.BiasPlacement:
            {
                if (!TryParseBiasTarget(item.Target, out var reference, out var offset))
                {
                    error = $"Malformed BiasPlacement target '{item.Target}' (expected \"ref:dxMm x dyMm\", e.g. \"C4:1.5x-0.5\").";
                    return false;
                }
                delta = new DesignDelta(DesignDeltaKind.BiasPlacement, reference, offset, item.Rationale, null, null, null);
                domains = new[] { RegenDomain.Board };
                return true;
            }
            default:
                error = $"Action '{item.Action}' is not a delta-appending action.";
                return false;
        }
    }

    /// <summary>Parse a <c>"blockId@connectorRef"</c> target.</summary>
    internal static bool TryParseBlockRef(string target, out string blockRef)
    {
        blockRef = "";
        var text = target.Trim();
        var idx = text.IndexOf('@', StringComparison.Ordinal);
        // There must be exactly one '@', and it must be neither the first nor the last character.
        // For example "ldo@J1" passes, while "@J1", "ldo@" and "a@b@c" fail. The whole trimmed
        // text is kept as the reference.
        if (idx <= 0 || idx >= text.Length - 1 || text.IndexOf('@', idx + 1) >= 0)
            return false;
        blockRef = text;
        return true;
    }

    /// <summary>Parse a <c>"net:thermal"</c> / <c>"net:solid"</c> target.</summary>
    internal static bool TryParseZoneTarget(string target, out string net, out string mode)
    {
        net = "";
        mode = "";
        // A net name containing ':' splits into more than two parts and is rejected. The mode is
        // case-insensitive: " GND : Thermal " gives net "GND" and mode "thermal".
        var parts = target.Split(':');
        if (parts.Length != 2)
            return false;
        net = parts[0].Trim();
        var normalised = parts[1].Trim().ToLowerInvariant();
        if (net.Length == 0 || normalised is not ("thermal" or "solid"))
            return false;
        mode = normalised;
        return true;
    }

    /// <summary>Parse a <c>"ref:dxMm x dyMm"</c> target into the reference and the
    /// raw "dxMm x dyMm" value (validated as a millimetre pair before return).</summary>
    internal static bool TryParseBiasTarget(string target, out string refDes, out string value)
    {
        refDes = "";
        value = "";
        var text = target.Trim();
        // The split is at the first ':'. "C4:1.5x-0.5" gives reference "C4" and value "1.5x-0.5".
        // Nothing may be empty on either side.
        var idx = text.IndexOf(':', StringComparison.Ordinal);
        if (idx <= 0 || idx >= text.Length - 1)
            return false;
        var reference = text[..idx].Trim();
        var payload = text[(idx + 1)..].Trim();
        if (reference.Length == 0 || !IsMillimetrePair(payload))
            return false;
        refDes = reference;
        value = payload;
        return true;
    }

    /// <summary>True when <paramref name="value"/> is exactly
    /// <c>"&lt;mm&gt;x&lt;mm&gt;"</c> with both halves parseable as invariant
    /// doubles.</summary>
    internal static bool IsMillimetrePair(string value)
    {
        // Either 'x' or 'X' separates the halves. Negative and exponent forms are accepted, so
        // "-0.5X1e-1" passes. This differs from TryParseSize, which requires positive values.
        var parts = value.Split(s_pairSeparators);
        return parts.Length == 2
            && double.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out _)
            && double.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out _);
    }

    /// <summary>
    /// The schematic always uses the fixed stem, while the board file is named after the workflow
    /// id.
    /// </summary>
    private string SchematicPath => Path.Combine(_workflow.ProjectPath, SchematicFileStem + ".kicad_sch");

    private string BoardPath => Path.Combine(_workflow.ProjectPath, _workflow.WorkflowId + ".kicad_pcb");

    /// <summary>
    /// Back up the mutating step's target files, run the step, and restore the
    /// backups when the step throws — so a failed
    /// repair never leaves a half-compiled or half-routed file behind.
    /// </summary>
    private static async Task<RepairOutcome> RunMutatingAsync(
        RepairAgendaItem item,
        IReadOnlyList<string> targetFiles,
        Func<Task<string>> action)
    {
        var backups = new List<(string Original, string? Backup)>();
        RepairOutcome outcome;
        try
        {
            // Backups are made inside the try, so if a copy fails partway, the files already
            // recorded are still restored.
            CreateBackups(targetFiles, backups);
            var detail = await action().ConfigureAwait(false);
            outcome = new RepairOutcome(item, true, detail, null);
        }
        catch (OperationCanceledException)
        {
            // Files are restored on cancellation too, and the exception is rethrown so it
            // propagates out of ExecuteAsync.
            RestoreBackups(backups);
            throw;
        }
        catch (Exception ex)
        {
            s_log.Warning(ex, "Repair {Action} failed", item.Action);
            RestoreBackups(backups);
            return new RepairOutcome(item, false, ex.Message, null);
        }
        // Backups are removed only after success. On failure, RestoreBackups deletes each backup
        // it copies back.
        TryDeleteBackups(backups);
        return outcome;
    }

    /// <summary>
    /// Re-run schematic generation into the existing project, applying this
    /// workflow's accepted typed deltas — so a direct
    /// recompile never silently drops earlier repairs.
    /// </summary>
    protected virtual async Task<string> RegenerateSchematicAsync(CancellationToken ct)
    {
        RequireProject();
        var design = await RebuildDesignAsync(ct).ConfigureAwait(false);
        var result = await SchematicGenerator
            .CompileSchematicIntoProjectAsync(_workflow.ProjectPath, SchematicFileStem, design)
            .ConfigureAwait(false);
        return $"recompiled {Path.GetFileName(result.SchematicPath)}{NotAppliedSuffix()}";
    }

    /// <summary>
    /// Apply only the newly appended deltas directly to the existing schematic when
    /// they form a straight local edit. A delta that rewires an
    /// existing part makes the prior wires stale, so it falls back to a full rebuild.
    /// </summary>
    protected virtual async Task<string> UpdateSchematicAsync(IReadOnlyList<DesignDelta> appended, CancellationToken ct)
    {
        // With no schematic file yet there is nothing to edit locally, so this falls back to a
        // full compile.
        if (!File.Exists(SchematicPath))
            return await RegenerateSchematicAsync(ct).ConfigureAwait(false);

        var catalog = await BlockCatalog.LoadAsync(_workflow.ProjectPath, ct).ConfigureAwait(false);
        // Load the full delta log, then drop the deltas appended in this run. What remains is the
        // "before" design, and the rebuilt design that includes the new deltas is the "after"
        // design. The diff between the two is what the local edit may add.
        var all = (await DesignDeltaStore.LoadAsync(_workflow.ProjectPath, _workflow.WorkflowId, ct).ConfigureAwait(false)).ToList();
        // Remove drops one matching entry per appended delta, so any earlier identical delta still
        // stays in the "before" design.
        foreach (var delta in appended)
            all.Remove(delta);
        var before = await DesignDeltaApplier.AssembleWithDeltasAsync(
            _workflow, new BlockAuthoringHook { Catalog = catalog }, ct, deltas: all).ConfigureAwait(false);
        var after = await RebuildDesignAsync(ct).ConfigureAwait(false);
        var result = await SchematicDesignEdit.ApplyAsync(
            SchematicPath, before, after, parts => LoadDefinitionsAsync(_workflow.ProjectPath, parts), ct).ConfigureAwait(false);

        switch (result.Status)
        {
            case SchematicDesignEditStatus.Edited:
                return $"added {string.Join(", ", result.Paths)} to {Path.GetFileName(SchematicPath)} as a local edit{NotAppliedSuffix()}";
            case SchematicDesignEditStatus.NoChange:
                return $"no schematic change{NotAppliedSuffix()}";
            case SchematicDesignEditStatus.NotAnAddition:
                // A change that rewires existing parts cannot be a pure addition, so the whole
                // schematic is recompiled instead.
                return await RegenerateSchematicAsync(ct).ConfigureAwait(false)
                    + " (the change rewires existing parts)";
            default:
                return await RegenerateSchematicAsync(ct).ConfigureAwait(false)
                    + $" (the local edit was refused: {result.Reason})";
        }
    }

    /// <summary>Symbol definitions for exactly the given parts, keyed by library id;
    /// parts whose symbol cannot be loaded are left out.</summary>
    internal static async Task<IReadOnlyDictionary<string, LibSymbol>> LoadDefinitionsAsync(
        string projectPath, IEnumerable<DesignPart> parts)
    {
        var library = new LibraryService();
        library.Configure(projectPath, null);
        await library.ScanLibrariesAsync().ConfigureAwait(false);
        var load = CircuitPlugin.LibraryLoader(() => library);

        var loaded = new Dictionary<string, LibSymbol>(StringComparer.Ordinal);
        // Each distinct library id is loaded once. Symbols that load as null are left out of the
        // map.
        foreach (var libId in parts.Select(p => p.SymbolLibId).Distinct(StringComparer.Ordinal))
        {
            var definition = await load(libId, CancellationToken.None).ConfigureAwait(false);
            if (definition is not null)
                loaded[libId] = definition;
        }
        return loaded;
    }

    /// <summary>
    /// Regenerates and routes the board from the rebuilt design, with the
    /// mechanical context resolved from the spec in force.
    /// </summary>
    protected virtual async Task<string> RegenerateBoardAsync(CancellationToken ct)
    {
        RequireProject();
        var design = await RebuildDesignAsync(ct).ConfigureAwait(false);
        var mechanical = ResolvedBoardMechanicalContext.Resolve(_workflow.Spec);
        var library = new LibraryService();
        library.Configure(_workflow.ProjectPath, null);
        await library.ScanLibrariesAsync().ConfigureAwait(false);
        // A fresh EditHistory is used, so this regeneration shares no undo history with other
        // edits.
        var (boardPath, routeOutcome, _) = await BoardGenerator.GenerateAndRouteWithMechanicalContextAsync(
            design,
            _workflow.ProjectPath,
            _workflow.WorkflowId,
            library,
            new EditHistory(),
            mechanical,
            cancellationToken: ct).ConfigureAwait(false);
        return $"regenerated {Path.GetFileName(boardPath)}: {routeOutcome.Summary}{NotAppliedSuffix()}";
    }

    private Task<string> RerouteNetsAsync(string target, CancellationToken ct)
    {
        var boardPath = BoardPath;
        var board = KicadPcbParser.ParseFile(boardPath);
        // The target is a comma-separated list of net names. Blank entries and names with no board
        // net are ignored. For example, "GND, VCC,,FOO" reroutes GND and VCC if those nets exist.
        var netCodes = target
            .Split(',', StringSplitOptions.None)
            .Select(n => n.Trim())
            .Where(n => n.Length > 0)
            .Select(board.Nets.GetByName)
            .Where(n => n is not null)
            .Select(n => n!.NetCode)
            .ToHashSet();
        // The step fails only when no listed name matches a board net, and this throw makes
        // RunMutatingAsync restore the board.
        if (netCodes.Count == 0)
            throw new InvalidOperationException($"No board net matched RerouteNets target '{target}'.");

        // Every new track uses this single width and is placed on F.Cu.
        var width = ResolveDefaultWidth(board);
        var history = new EditHistory();
        var graph = ConnectivityBuilder.Build(board);
        var rerouted = 0;
        foreach (var ratsnest in graph.RatsnestLines.Where(l => netCodes.Contains(l.NetCode)))
        {
            ct.ThrowIfCancellationRequested();
            RouteAndVerifyService.Execute(
                board, history,
                new RouteAndVerifyRequest(ratsnest.Start, ratsnest.End, TorlaVo.Core.Model.Layers.LayerId.FCu, width, ratsnest.NetCode));
            // This counts each ratsnest edge passed to the router, not the edges verified as
            // routed.
            rerouted++;
        }

        // Our routes add new tracks but leave existing zone fills in place, so
        // they must be cleared and re-poured or they can sit inside the new
        // copper's clearance.
        BoardRouter.ClearZoneFillsForExternalRefill(board);

        // The board file is overwritten in place. If anything above throws, the wrapper restores
        // it from the backup.
        KicadPcbSerializer.SerializeToFile(board, boardPath);
        // The work runs synchronously, and the result is wrapped in a completed task.
        return Task.FromResult($"rerouted {rerouted} edge(s) on nets [{target}] in {Path.GetFileName(boardPath)}");
    }

    private async Task<RepairOutcome> AdjustBoardSizeAsync(RepairAgendaItem item, CancellationToken ct)
    {
        if (!TryParseSize(item.Target, out var widthMm, out var heightMm))
        {
            return new RepairOutcome(item, false,
                $"Malformed AdjustBoardSize target '{item.Target}' (expected \"WxH\" in mm).", null);
        }

        // Fixed placements or a mechanical contract pin the board frame to the
        // enclosure; resizing would reinterpret enclosure-bound geometry. Refuse it
        // up front and leave the workflow spec untouched.
        var mechanicalInterpretation = SpecMechanicalIntentResolver.Analyze(_workflow.Spec);
        // An invalid mechanical interpretation refuses the resize before any file or spec field is
        // touched.
        if (!mechanicalInterpretation.IsValid)
        {
            return new RepairOutcome(item, false,
                "Cannot resize a board whose mechanical placement requirements are invalid: "
                + string.Join("; ", mechanicalInterpretation.Errors), null);
        }
        if (mechanicalInterpretation.HasFixedPlacements || mechanicalInterpretation.HasMechanicalContract)
        {
            return new RepairOutcome(item, false,
                "AdjustBoardSize is disabled because the specification contains exact mechanical requirements. " +
                "Changing the board frame would reinterpret enclosure-bound geometry; update and approve the " +
                "mechanical contract instead.", null);
        }

        var deltaPath = DesignDeltaStore.PathFor(_workflow.ProjectPath, _workflow.WorkflowId);
        // Invariant formatting keeps '.' as the decimal separator, so 80.5 and 60 become
        // "80.5x60". That is the same form TryParseSize reads back.
        var size = FormattableString.Invariant($"{widthMm}x{heightMm}");

        // Remember the current frame so a failed resize can put it back.
        var currentWidthMm = _workflow.Spec.BoardWidthMm;
        var currentHeightMm = _workflow.Spec.BoardHeightMm;
        var succeeded = false;
        try
        {
            // Both the board and the delta log are backed up. A failed regeneration therefore also
            // removes the SetBoardSize delta that was just appended.
            var outcome = await RunMutatingAsync(item, new[] { BoardPath, deltaPath }, async () =>
            {
                await DesignDeltaStore.AppendAsync(_workflow.ProjectPath, _workflow.WorkflowId,
                    new DesignDelta(DesignDeltaKind.SetBoardSize, "", size, item.Rationale, null, null, null), ct).ConfigureAwait(false);
                return await RegenerateBoardAsync(ct).ConfigureAwait(false);
            }).ConfigureAwait(false);
            // If RunMutatingAsync rethrows cancellation, this line is skipped. "succeeded" stays
            // false and the spec frame is restored.
            succeeded = outcome.Succeeded;
            return outcome;
        }
        finally
        {
            // RunMutatingAsync restores the board and delta files on failure; restore
            // the spec frame too so the workflow matches them.
            if (!succeeded)
            {
                _workflow.Spec.BoardWidthMm = currentWidthMm;
                _workflow.Spec.BoardHeightMm = currentHeightMm;
            }
        }
    }

    /// <summary>
    /// Design JSON plus every applicable typed delta of this workflow, shared by the
    /// <see cref="RegenerateSchematicAsync"/> and
    /// <see cref="RegenerateBoardAsync"/> phases. The no-longer-applicable
    /// outcomes are remembered and reported by the phase summaries.
    /// </summary>
    private async Task<BoardDesign> RebuildDesignAsync(CancellationToken ct)
    {
        var catalog = await BlockCatalog.LoadAsync(_workflow.ProjectPath, ct).ConfigureAwait(false);
        // This is cleared on every rebuild, so NotAppliedSuffix only reports the most recent
        // rebuild. In UpdateSchematicAsync that is the "after" design, or the full recompile it
        // falls back to.
        _lastNotApplied.Clear();
        return await DesignDeltaApplier.AssembleWithDeltasAsync(
            _workflow, new BlockAuthoringHook { Catalog = catalog }, ct,
            notApplied: _lastNotApplied).ConfigureAwait(false);
    }

    /// <summary>Human-readable suffix naming every not-applied delta, empty when none.</summary>
    private string NotAppliedSuffix()
    {
        if (_lastNotApplied.Count == 0)
            return string.Empty;
        var names = string.Join(", ", _lastNotApplied.Select(o => $"{o.Delta.Kind} '{o.Delta.Target}' ({o.Detail})"));
        return $"; {_lastNotApplied.Count} delta(s) NOT applied: {names}";
    }

    private void RequireProject()
    {
        if (!Directory.Exists(_workflow.ProjectPath))
        {
            throw new DirectoryNotFoundException(
                $"Project directory does not exist: {_workflow.ProjectPath}");
        }
    }

    private static long ResolveDefaultWidth(Core.Model.Board board)
    {
        // The width is chosen in this order: last used trace width, then minimum track width, then
        // 250_000 nm (0.25 mm).
        if (board.Setup.LastTraceWidth > 0)
            return board.Setup.LastTraceWidth;
        if (board.Setup.MinTrackWidth > 0)
            return board.Setup.MinTrackWidth;
        return DefaultTrackWidthNm;
    }

    /// <summary>Parse a strict <c>"WxH"</c> (mm) target — invalid text or non-positive
    /// dimensions are rejected.</summary>
    internal static bool TryParseSize(string? target, out double widthMm, out double heightMm)
    {
        widthMm = 0;
        heightMm = 0;
        // Null, empty or whitespace targets are rejected before splitting.
        if (string.IsNullOrWhiteSpace(target))
            return false;
        var parts = target.Split(s_pairSeparators);
        if (parts.Length != 2)
            return false;
        // Both sizes must be strictly positive, so "0x10" and "-5x10" are rejected. "100X80" is
        // accepted as 100 mm by 80 mm.
        return double.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out widthMm)
            && double.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out heightMm)
            && widthMm > 0
            && heightMm > 0;
    }

    private static void CreateBackups(IReadOnlyList<string> targetFiles, List<(string Original, string? Backup)> backups)
    {
        foreach (var file in targetFiles)
        {
            // A file that does not exist yet is recorded with a null backup, so a restore deletes
            // anything the step created there.
            if (File.Exists(file))
            {
                var backup = file + BackupSuffix;
                // Overwriting replaces a backup left over from an earlier run at the same path.
                File.Copy(file, backup, overwrite: true);
                backups.Add((file, backup));
            }
            else
            {
                backups.Add((file, null));
            }
        }
    }

    private static void RestoreBackups(IReadOnlyList<(string Original, string? Backup)> backups)
    {
        foreach (var (original, backup) in backups)
        {
            // File did not exist before the step: remove whatever the step wrote.
            if (backup is null)
            {
                if (File.Exists(original))
                    File.Delete(original);
                continue;
            }

            // If the backup has disappeared, the original is left as the step left it.
            if (File.Exists(backup))
            {
                File.Copy(backup, original, overwrite: true);
                File.Delete(backup);
            }
        }
    }

    private static void TryDeleteBackups(IReadOnlyList<(string Original, string? Backup)> backups)
    {
        foreach (var (_, backup) in backups)
        {
            if (backup is null || !File.Exists(backup))
                continue;
            try
            {
                File.Delete(backup);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                s_log.Warning(ex, "Could not delete repair backup {Backup}; leaving it in place", backup);
            }
        }
    }
}
