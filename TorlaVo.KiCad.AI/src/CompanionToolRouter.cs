/*
 * Routes AI engineering tool calls for one companion task. Read-only operations (catalog, document
 * listing, inspection, analysis, simulation, verification, library search) return bounded JSON.
 * Mutation operations build a DesignProposal, write it to the pending-proposal store and then
 * place it in the in-memory `_proposals` cache. A proposal then either waits for user review
 * (ProposalPrepared or ApplyRequested) or, when the access mode permits, goes through
 * ApplyCoreAsync under a write lease. The task's event history is replayed by
 * PendingProposalHistory to rebuild which proposals are still pending, and
 * RestorePendingProposalsAsync uses it to reload retained proposals after a restart. Every path
 * compares the task's AccessRevision with the revision a proposal was prepared under, so a change
 * of access invalidates earlier proposals.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using TorlaVo.Core.DesignQuality;
using TorlaVo.KiCad.Core;
using TorlaVo.KiCad.Core.Companion;
using TorlaVo.KiCad.Engineering;
using TorlaVo.Simulation;

namespace TorlaVo.KiCad.AI;

public sealed partial class CompanionToolRouter
{
    /// <summary>
    /// The library tools are optional; without them every library operation fails in
    /// RequireLibrary. The native verifier defaults to one built on the same task store. The
    /// durable proposal store is rooted in the store's PendingProposalDirectory.
    /// </summary>
    public CompanionToolRouter(CompanionTaskStore tasks, EngineeringReviewService engineering,
        CompanionLibraryTools? library = null, CompanionNativeVerifier? nativeVerifier = null)
    {
        _tasks = tasks; _engineering = engineering; _library = library;
        _nativeVerifier = nativeVerifier ?? new CompanionNativeVerifier(_tasks);
        // The pending store is created once here and shared by preparation, apply, reject, dismiss
        // and restore, so they all read the same index and epoch.
        _pendingProposals = new CompanionPendingProposalStore(_tasks.PendingProposalDirectory);
    }

    /// <summary>
    /// Raised when a proposal waits for user review. This happens after normal preparation, when
    /// automatic apply is blocked by new deterministic errors, and when automatic apply stops while
    /// the proposal is still cached. Handlers run synchronously on the calling thread.
    /// </summary>
    public event Action<CompanionProposal>? ProposalPrepared;
    /// <summary>
    /// Raised only by request_apply when the proposal is queued for human review rather than
    /// applied automatically.
    /// </summary>
    public event Action<CompanionProposal>? ApplyRequested;
    /// <summary>
    /// Carries the task id after the saved file was written and the write lease completed. By then
    /// every cached proposal of that task has already been removed.
    /// </summary>
    public event Action<Guid>? ProposalApplied;
    public CompanionTaskStore Tasks => _tasks;
    /// <summary>
    /// Ordering by CreatedAt, then Sequence, then Id keeps the result deterministic even when two
    /// proposals share a timestamp. ToArray takes a snapshot of the concurrent dictionary, so later
    /// removals do not change the returned list.
    /// </summary>
    public IReadOnlyList<CompanionProposal> GetProposals(Guid taskId)
        => _proposals.Values.Where(p => p.TaskId == taskId).OrderBy(p => p.CreatedAt).ThenBy(p => p.Sequence).ThenBy(p => p.Id).ToArray();

    /// <summary>
    /// Runs synchronously by blocking on the async store calls. It first collects the ids that the
    /// event history still lists as pending. If the snapshot cannot be read, the store is told to
    /// clear with an empty id list, and the cached entries are still removed.
    /// </summary>
    public void ClearProposals(Guid taskId)
    {
        Guid[] pendingIds;
        try
        {
            var task = _tasks.ReadSnapshotAsync(taskId).GetAwaiter().GetResult();
            pendingIds = PendingProposalHistory(task).Keys.ToArray();
        }
        catch (PluginException)
        {
            pendingIds = [];
        }
        // Holding the gate keeps RetainProposalAsync and restore from inserting into the cache
        // between the durable clear and the cache removal.
        lock (_proposalGate)
        {
            _pendingProposals.Clear(taskId, pendingIds);
            // Iterates a snapshot from GetProposals, so removing entries during the loop is
            // allowed.
            foreach (var proposal in GetProposals(taskId)) _proposals.TryRemove(proposal.Id, out _);
        }

        try
        {
            // The "proposals_cleared" event is a boundary for PendingProposalHistory, which drops
            // every earlier pending entry when it reaches one. If recording fails, the cleared
            // cache and store stay cleared and the event is simply missing.
            _tasks.RecordEventAsync(taskId, "proposals_cleared",
                "Prepared change previews were retired for this task.", CancellationToken.None)
                .GetAwaiter().GetResult();
        }
        catch (PluginException)
        {
            // Clearing local staged proposals is still safe if the workspace was
            // concurrently removed or the history lock is unavailable.
        }
    }

    public Task<CompanionTaskRecord?> GetTaskAsync(Guid id, CancellationToken cancellationToken = default)
        => _tasks.GetAsync(id, cancellationToken);

    /// <summary>
    /// Passes requireReview as false, so the task's access mode alone decides whether a prepared
    /// proposal is applied automatically. expectedAccessRevision lets the caller pin the revision
    /// its AI turn started under.
    /// </summary>
    public Task<string> ExecuteAsync(Guid taskId, string operation, JsonElement arguments, CancellationToken cancellationToken = default, long? expectedAccessRevision = null)
        => ExecuteCoreAsync(taskId, operation, arguments, false, cancellationToken, expectedAccessRevision);

    /// <summary>Prepares a mutation and retains its proposal without file writes, live editor access, or local approval.</summary>
    public Task<string> PrepareForReviewAsync(Guid taskId, string operation, JsonElement arguments, CancellationToken cancellationToken = default)
    {
        // Only mutation operations are accepted. Read-only operations and request_apply are
        // rejected, so a caller of this entry point always gets a proposal that requires review.
        if (operation is not ("propose_move_footprint" or "propose_add_components" or "propose_schematic_field" or "propose_pin_electrical_type" or "propose_edits" or "propose_add_component" or "link_footprints"))
            throw new PluginException("Choose a supported change proposal.");
        return ExecuteCoreAsync(taskId, operation, arguments, true, cancellationToken);
    }

    /// <summary>
    /// Checks run in a fixed order: cancellation, task load, pinned access revision, task status,
    /// and the argument shape. Operations that need no document return first. request_apply is
    /// handled next. Only then is a board or schematic resolved and loaded for inspect, analyze,
    /// simulate or a proposal.
    /// </summary>
    private async Task<string> ExecuteCoreAsync(
        Guid taskId,
        string operation,
        JsonElement arguments,
        bool requireReview,
        CancellationToken cancellationToken,
        long? expectedAccessRevision = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var task = await _tasks.GetAsync(taskId, cancellationToken);
        // A turn started under one access mode must not run under another. Any revision difference
        // stops the call before any operation runs.
        if (expectedAccessRevision.HasValue && task.AccessRevision != expectedAccessRevision.Value)
            throw new PluginException("Task access changed after this AI turn started. No operation was authorized under the new mode; start a new turn.");
        // Canceled, interrupted, recovering and failed tasks refuse every operation, including
        // read-only ones such as tool_catalog.
        if (task.Status is CompanionTaskStatus.Canceled or CompanionTaskStatus.Interrupted
            or CompanionTaskStatus.NeedsRecovery or CompanionTaskStatus.Failed)
            throw new PluginException("This task is cancelled or needs recovery. Resume or recover it in the companion first.");
        // Applies to every operation, so even tool_catalog needs an object such as {}.
        if (arguments.ValueKind != JsonValueKind.Object) throw new PluginException("Engineering arguments must be a JSON object.");
        if (operation == "tool_catalog") return Catalog();
        if (operation == "documents") return await DocumentsAsync(task, cancellationToken);
        if (operation == "inspect_project_libraries") return await InspectProjectLibrariesAsync(task, cancellationToken);
        if (operation == "verify_native")
            return JsonSerializer.Serialize(await _nativeVerifier.VerifyAsync(task, cancellationToken), JsonSerializerOptions.Web);

        if (operation == "verify_project")
        {
            // Root documents are the bounded project schematic and PCB. This is
            // not a hierarchical-schematic netlist certification.
            var rootArguments = JsonSerializer.SerializeToElement(new { });
            // An empty argument object has no documentPath, so ResolveDocumentAsync returns the
            // root schematic and board derived from ProjectPath. Passing mutation as false skips
            // the shared-instance acknowledgement.
            var schematicPath = await ResolveDocumentAsync(task, "schematic", rootArguments, false, cancellationToken);
            var schematic = await _engineering.LoadAsync(schematicPath, cancellationToken);
            var boardPath = await ResolveDocumentAsync(task, "board", rootArguments, false, cancellationToken);
            var board = await _engineering.LoadAsync(boardPath, cancellationToken);
            // VerifyProject is synchronous and runs on the thread pool. The token only prevents
            // the work from starting; it does not interrupt a run in progress.
            var report = await Task.Run(() => _engineering.VerifyProject(schematic, board), cancellationToken);
            return JsonSerializer.Serialize(report, JsonSerializerOptions.Web);
        }

        if (operation == "library_search")
            return await RequireLibrary().SearchAsync(taskId, RequiredString(arguments, "query"), OptionalString(arguments, "kind") ?? "symbol", cancellationToken);
        if (operation == "library_inspect")
            return await RequireLibrary().InspectAsync(taskId, RequiredGuid(arguments, "assetId"), cancellationToken);
        // Reports task identity, access label and revision, cached pending proposals, and up to
        // the 12 most recent events of the listed kinds, each message capped at 1000 characters.
        // AllowedOperations must list the same names that the dispatch below accepts.
        if (operation == "context")
            return JsonSerializer.Serialize(new
            {
                task.Id,
                task.Title,
                task.Branch,
                task.WorkspacePath,
                task.ProjectPath,
                Mode = task.Mode.ToString(),
                Status = task.Status.ToString(),
                Authority = "saved task files; unsaved KiCad edits are not included",
                AccessMode = CompanionAccessPolicy.Label(task.AccessMode),
                task.AccessRevision,
                DocumentDiscovery = "Call documents for the saved board and reachable schematic sheets. Pass documentPath to inspect/analyze/edit a specific file. Each analysis covers that document, not a full hierarchical netlist. Shared sheet files affect every instance; use exact item UUIDs, not display-reference aliases.",
                PendingProposals = GetProposals(taskId).Select(p => new { p.Id, p.Design.Description }),
                RecentEvents = task.Events.Where(entry => entry.Kind is "verification" or "interrupted" or "access" or "access_changed" or "external_tool_authorized").TakeLast(12).Select(entry => new { entry.Timestamp, entry.Kind, Message = Bounded(entry.Message) }),
                ControlledClock = "Each analysis loads current saved bytes. The recorded branch and review baseline are rechecked before applying a proposal.",
                AllowedOperations = new[] { "tool_catalog", "documents", "inspect", "analyze", "verify_project", "verify_native", "inspect_project_libraries", "link_footprints", "dqa_rules", "simulate", "library_search", "library_inspect", "propose_add_component", "propose_add_components", "propose_edits", "propose_move_footprint", "propose_schematic_field", "propose_pin_electrical_type", "request_apply" },
                AccessCapabilities = AccessDescription(task.AccessMode)
            });
        if (operation == "dqa_rules")
        {
            // Lists the rule sets of both default engines as one sequence; the schematic rules
            // come first.
            var rules = SchematicQualityEngine.CreateDefault().Rules
                .Cast<IQualityRule>().Concat(BoardQualityEngine.CreateDefault().Rules);
            return JsonSerializer.Serialize(new
            {
                Source = "TorlaVo.Core built-in DQA rules",
                Policy = "Run analysis before proposing a change and compare the proposal's before/after findings. Heuristic concerns need evidence and are not deterministic violations. Missing project constraints are unknown, never assumed to pass. DQA is not manufacturing or electrical certification.",
                Rules = rules.Select(r => new { r.Id, r.Name, Category = r.Category.ToString(), Severity = r.DefaultSeverity.ToString(), Confidence = r.Confidence.ToString() })
            });
        }
        // Before any review or apply, request_apply checks four things: the task allows changes,
        // the proposal is cached for this task, its access revision is current, and the durable
        // index still reports it active under the current epoch. A proposal that fails the last
        // check is also removed from the cache.
        if (operation == "request_apply")
        {
            RequireChanges(task);
            var proposalId = RequiredGuid(arguments, "proposalId");
            if (!_proposals.TryGetValue(proposalId, out var proposal) || proposal.TaskId != taskId)
                throw new PluginException("This proposal is unavailable in this task. Prepare it again before requesting review.");
            if (proposal.AccessRevision != task.AccessRevision)
                throw new PluginException("Task access changed. Prepare a new proposal under the current access mode.");
            // The index is read from disk on the thread pool, and its epoch is the one the
            // activity check compares against.
            var index = await Task.Run(() => _pendingProposals.ReadIndex(taskId), cancellationToken)
                .ConfigureAwait(false);
            if (!_pendingProposals.IsActive(taskId, proposalId, index.Epoch))
            {
                // Removing the stale entry stops a later request_apply or ApplyCoreAsync from
                // finding a proposal that the durable store has already discarded.
                lock (_proposalGate) _proposals.TryRemove(proposalId, out _);
                throw new PluginException("This proposed change was discarded. Prepare a new proposal before requesting review.");
            }
            // A proposal made through PrepareForReviewAsync, or one restored at startup, always
            // has RequiresUserReview set and therefore never takes the automatic path.
            if (!proposal.RequiresUserReview && CompanionAccessPolicy.AllowsAutomaticApply(task.AccessMode))
                return await TryAutomaticApplyAsync(task, proposal, cancellationToken);
            // PendingProposalHistory parses this exact "Review requested for proposal {id}:
            // {description}" shape after stripping the prefix. Changing the format would stop
            // restarts from finding the request.
            await _tasks.RecordEventAsync(taskId, "apply_requested", $"Review requested for proposal {proposalId}: {proposal.Design.Description}", cancellationToken);
            ApplyRequested?.Invoke(proposal);
            return JsonSerializer.Serialize(new { proposalId, status = "awaiting_user_review", Applied = false, AddedComponents = AddedComponentItems(proposal.Design) });
        }
        // Whatever remains must be one of the document operations. Anything else is rejected
        // before any file is resolved.
        if (operation is not ("inspect" or "analyze" or "simulate" or "propose_move_footprint" or "propose_add_components" or "propose_schematic_field" or "propose_pin_electrical_type" or "propose_edits" or "propose_add_component" or "link_footprints"))
            throw new PluginException("This engineering operation is unavailable. No shell, arbitrary file writes, or live editor writes are exposed.");
        var mutation = operation.StartsWith("propose_", StringComparison.Ordinal) || operation == "link_footprints";
        if (mutation) RequireChanges(task);
        // The epoch is read before the slow preparation begins. The proposal is stored and later
        // checked against this epoch, so if the index moved on meanwhile (for example through a
        // clear), the retain step refuses to cache the proposal. Read-only operations never use
        // the value.
        var preparationEpoch = mutation
            ? await Task.Run(() => _pendingProposals.ReadIndex(taskId).Epoch, cancellationToken).ConfigureAwait(false)
            : Guid.Empty;
        // link_footprints always targets the board. Otherwise an explicit "document" string wins.
        // Without one, propose_move_footprint uses the board, and so does analyze when ProjectPath
        // itself ends in .kicad_pcb. Every other case uses the schematic. For example, inspect
        // with {} on "amp.kicad_pro" resolves to the schematic.
        var documentKind = operation == "link_footprints" ? "board"
            : OptionalString(arguments, "document") ?? (operation == "propose_move_footprint" || (operation == "analyze" && string.Equals(Path.GetExtension(task.ProjectPath), ".kicad_pcb", StringComparison.OrdinalIgnoreCase)) ? "board" : "schematic");
        // An explicit "document" value other than board or schematic, such as "pcb", stops here.
        if (documentKind is not ("board" or "schematic")) throw new PluginException("Choose document 'board' or 'schematic'.");
        // For mutations, ResolveDocumentAsync also enforces the shared-sheet acknowledgement and
        // the legacy root-annotation checks.
        var path = await ResolveDocumentAsync(task, documentKind, arguments, mutation, cancellationToken);
        var snapshot = await _engineering.LoadAsync(path, cancellationToken);
        // The cast to object? makes the serializer use the runtime type of the inspection result,
        // so all of its properties are written.
        if (operation == "inspect") return JsonSerializer.Serialize((object?)_engineering.Inspect(snapshot, arguments), JsonSerializerOptions.Web);
        if (operation == "analyze") return JsonSerializer.Serialize((object?)AnalysisSummary(await _engineering.AnalyzeAsync(snapshot, cancellationToken)));
        if (operation == "simulate")
        {
            // Only the first 50 findings and 100 operating-point entries are returned, with at
            // most 10 values per entry. Non-finite values become null because System.Text.Json
            // rejects NaN and infinities by default. Truncated reports whether either cap was hit.
            var result = await _engineering.SimulateAsync(snapshot, cancellationToken);
            return JsonSerializer.Serialize(new
            {
                result.EngineRan,
                Findings = result.Findings.Take(50).Select(f => new { Severity = f.Severity.ToString(), Title = Bounded(f.Title), Detail = Bounded(f.Detail) }),
                FindingCount = result.Findings.Count,
                OperatingPoint = result.OperatingPoint.Take(100).Select(v => new { Name = Bounded(v.Name), Values = v.Values.Take(10).Select(value => double.IsFinite(value) ? (double?)value : null) }),
                Truncated = result.Findings.Count > 50 || result.OperatingPoint.Count > 100,
                Scope = "Advisory saved-sheet operating-point check. Inspect the companion for full findings and model-coverage limitations."
            });
        }

        DesignProposal design;
        switch (operation)
        {
            case "propose_move_footprint":
                // Coordinates must be finite JSON numbers, and the reference must be a non-blank
                // string.
                design = await _engineering.ProposeMoveFootprintAsync(snapshot, RequiredString(arguments, "reference"), RequiredFiniteDouble(arguments, "xMm"), RequiredFiniteDouble(arguments, "yMm"), cancellationToken);
                break;
            case "propose_schematic_field":
                design = await _engineering.ProposeSchematicFieldAsync(snapshot, RequiredString(arguments, "reference"), RequiredString(arguments, "fieldName"), RequiredString(arguments, "value"), cancellationToken);
                break;
            case "propose_pin_electrical_type":
                // affectedItemIds must name 1 to 100 non-empty symbol UUIDs; ReadAffectedItemIds
                // rejects anything else before the engineering service runs.
                design = await _engineering.ProposePinElectricalTypeAsync(snapshot, RequiredGuid(arguments, "itemId"), RequiredString(arguments, "libraryId"), RequiredString(arguments, "librarySubSymbol"), RequiredString(arguments, "pinNumber"), RequiredString(arguments, "expectedElectricalType"), RequiredString(arguments, "electricalType"), ReadAffectedItemIds(arguments), cancellationToken);
                break;
            case "propose_edits":
                design = await _engineering.PrepareEditBatchAsync(snapshot, ReadEdits(arguments), cancellationToken);
                break;
            case "propose_add_components":
                // The local named components actually holds the "edits" element. An explicit empty
                // edits array becomes an empty list. Any other present edits value goes through
                // ReadEdits, which requires 1 to 100 entries. An absent edits property also
                // becomes empty. So {"edits":[]} is allowed here, while a non-array edits value is
                // rejected.
                design = await RequireLibrary().ProposeAssemblyAsync(taskId, snapshot,
                    ReadComponents(arguments),
                    arguments.TryGetProperty("edits", out var components) && components.ValueKind == JsonValueKind.Array && components.GetArrayLength() == 0
                        ? Array.Empty<DesignEditOperation>() : (arguments.TryGetProperty("edits", out _) ? ReadEdits(arguments) : []),
                    cancellationToken);
                break;
            case "link_footprints":
                // Footprint linking needs both documents. The root schematic is loaded with empty
                // arguments and without the mutation checks, and the board snapshot is the one
                // resolved above.
                var schematicPath = await ResolveDocumentAsync(task, "schematic",
                    JsonSerializer.SerializeToElement(new { }), false, cancellationToken);
                var schematicSnapshot = await _engineering.LoadAsync(schematicPath, cancellationToken);
                design = await _engineering.PrepareLinkFootprintsAsync(schematicSnapshot, snapshot, cancellationToken);
                break;
            case "propose_add_component":
                // rotation defaults to 0 and unit to 0. value and sheetInstancePath may be null
                // when absent or not strings.
                design = await RequireLibrary().ProposeAddAsync(taskId, snapshot, RequiredGuid(arguments, "assetId"), RequiredString(arguments, "reference"), RequiredFiniteDouble(arguments, "xMm"), RequiredFiniteDouble(arguments, "yMm"), OptionalDouble(arguments, "rotation", 0), OptionalInt(arguments, "unit", 0), OptionalString(arguments, "value"), OptionalString(arguments, "sheetInstancePath"), cancellationToken);
                break;
            default: throw new PluginException("Unknown proposal operation.");
        }
        // Preparation can take a while, so the task is read again. The proposal is kept only if
        // changes are still allowed and the access revision equals the one read at the start of
        // this call.
        var accessTask = await _tasks.GetAsync(taskId, cancellationToken);
        RequireChanges(accessTask);
        if (task.AccessRevision != accessTask.AccessRevision)
            throw new PluginException("Task access changed while preparing the edit. Retry under the current mode.");
        // The increment is atomic across concurrent calls. The value breaks ties in GetProposals
        // ordering and is raised by AdvanceProposalSequence after restores.
        var sequence = Interlocked.Increment(ref _proposalSequence);
        // The proposal records the access revision it was prepared under and whether review was
        // demanded, and ApplyCoreAsync later checks both.
        var prepared = new CompanionProposal(
            Guid.NewGuid(), taskId, design, task.AccessRevision, requireReview, DateTimeOffset.UtcNow, sequence);
        // The proposal is made durable and cached before any event is raised or any apply is
        // tried. If retaining throws, nothing is announced and the exception reaches the caller.
        await RetainProposalAsync(accessTask, prepared, preparationEpoch, cancellationToken).ConfigureAwait(false);
        if (!requireReview && CompanionAccessPolicy.AllowsAutomaticApply(task.AccessMode))
            return await TryAutomaticApplyAsync(task, prepared, cancellationToken);
        ProposalPrepared?.Invoke(prepared);
        return JsonSerializer.Serialize(new
        {
            ProposalId = prepared.Id,
            Status = "awaiting_user_review",
            Applied = false,
            design.Description,
            BeforeAnalysis = AnalysisSummary(design.BeforeAnalysis),
            AfterAnalysis = AnalysisSummary(design.AfterAnalysis),
            BeforeDocumentHash = design.Before.ContentHash,
            AddedComponents = AddedComponentItems(design),
            Note = "Review the graphical before/after comparison in the companion. Only the user can apply this proposal."
        });
    }

    /// <summary>
    /// Caps the findings at 50 and the item ids per finding at 20, and shortens descriptions with
    /// Bounded. FindingCount and Truncated let the AI see how much was left out.
    /// </summary>
    private static object AnalysisSummary(EngineeringAnalysis analysis) => new
    {
        Hash = analysis.ContentHash,
        Score = analysis.QualityScore,
        analysis.ErrorCount,
        analysis.WarningCount,
        analysis.ScopeNote,
        FindingCount = analysis.Findings.Count,
        Findings = analysis.Findings.Take(50).Select(f => new
        {
            f.Source, f.RuleId, f.Severity, Description = Bounded(f.Description), f.Confidence, f.IsExcluded,
            f.XMillimeters, f.YMillimeters, ItemIds = f.ItemIds.Take(20)
        }),
        Truncated = analysis.Findings.Count > 50,
        TruncationNote = "AI evidence shows the first 50 ordered findings. The companion retains the complete engineering analysis."
    };
    /// <summary>
    /// Strings longer than 1000 characters keep their first 1000 characters plus a suffix. For
    /// example, a 1500-character message becomes 1012 characters.
    /// </summary>
    private static string Bounded(string value) => value.Length <= 1000 ? value : value[..1000] + " [truncated]";
    private static string? OptionalString(JsonElement args, string name)
    {
        // Returns null when args is not an object, the property is absent, or its value is not a
        // JSON string. So {"kind":5} behaves the same as no kind.
        if (args.ValueKind != JsonValueKind.Object || !args.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.String) return null;
        return v.GetString();
    }

    private static string RequiredString(JsonElement args, string name)
    {
        var value = OptionalString(args, name);
        // Blank, whitespace-only, non-string, and over-4096-character values all give the same
        // error.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 4096) throw new PluginException($"Provide a nonempty '{name}' value (at most 4096 characters).");
        return value;
    }

    private static double RequiredFiniteDouble(JsonElement args, string name)
    {
        // Only JSON numbers that parse to a finite double pass. The same check is used for
        // rotation through OptionalDouble.
        if (!args.TryGetProperty(name, out var v) || !v.TryGetDouble(out var value) || !double.IsFinite(value))
            throw new PluginException($"Provide a finite millimeter value for '{name}'.");
        return value;
    }

    private CompanionLibraryTools RequireLibrary() => _library
        ?? throw new PluginException("Component library access is unavailable. Connect the Companion account first.");

    /// <summary>
    /// Every mutation, apply, reject and dismiss path goes through this check, so Read only access
    /// blocks all of them.
    /// </summary>
    private static void RequireChanges(CompanionTaskRecord task)
    {
        if (!CompanionAccessPolicy.AllowsChanges(task.AccessMode))
            throw new PluginException("This task has Read only access. Only the user can change Access in the Companion; no edit was prepared or applied.");
    }

    /// <summary>
    /// Texts for the four access modes. Any other enum value throws instead of returning a
    /// description.
    /// </summary>
    private static string AccessDescription(CompanionAccessMode mode) => mode switch
    {
        CompanionAccessMode.ReadOnly => "Inspect only. Edit proposals, application and external MCP invocations are disabled. Tools cannot change access.",
        CompanionAccessMode.Review => "Prepare detached proposals. Only explicit user review in Companion can apply them. External MCP discovery/calls require separate approval.",
        CompanionAccessMode.Automatic => "Validated built-in proposals may apply automatically to saved files in this task workspace, with backups and conflict/editor-lock checks. New deterministic errors require manual review. External MCP still requires per-call approval.",
        CompanionAccessMode.Full => "Automatic built-in editing with backups and conflict/editor-lock checks. Configured trusted external MCP servers may execute without per-call approval and can have effects outside the workspace; their side effects cannot be constrained by built-in file guards.",
        _ => throw new PluginException("Invalid task access mode.")
    };
    /// <summary>
    /// Static tool documentation for the AI. Tool names and limits here (100 edits, 1-32
    /// components) describe the checks in ExecuteCoreAsync, ReadEdits and ReadComponents, so a
    /// change to one must be reflected in the other.
    /// </summary>
    private static string Catalog() => JsonSerializer.Serialize(new
    {
        Tools = new[] {
            new { Name = "documents", Arguments = "{}", Purpose = "List reachable saved schematic sheets and the PCB. Paths are workspace-relative." },
            new { Name = "inspect", Arguments = "{document:schematic|board,documentPath?:path,offset?:0,limit?:100,kind?:filter,reference?:ref,itemId?:uuid}", Purpose = "Read exact item IDs, geometry, pins/pads/nets and library identifiers before editing." },
            new { Name = "analyze", Arguments = "{document:schematic|board,documentPath?:path}", Purpose = "Run current saved-document DQA and ERC/DRC; not full-hierarchy certification." },
            new { Name = "verify_project", Arguments = "{}", Purpose = "Compare the saved root schematic and PCB where coverage and identity permit. Hierarchical/incomplete designs skip cross-document comparisons with parityStatus/circuitStatus unverified, not mismatch/absent. Root-only counts cannot be compared to the full board. Independent board checks remain; native KiCad verification is still required." },
            new { Name = "verify_native", Arguments = "{}", Purpose = "Run installed KiCad 10.0.4+ native ERC and PCB DRC with schematic parity on the closed saved task project. Returns stable-input evidence, violations, ignored checks, exclusions and private report handles. No arbitrary command arguments, zone refill or file save. Unavailable/blocked/incomplete is not passed." },
            new { Name = "library_search", Arguments = "{query:string,kind?:symbol|footprint}", Purpose = "Search real component assets; returns task-bound assetId handles." },
            new { Name = "inspect_project_libraries", Arguments = "{}", Purpose = "Read saved hierarchy library requirements and selected-project sym-lib-table/fp-lib-table mappings without cloud access. Check guarded project-local target existence only. Missing project entries may resolve globally; external/global configuration and file contents are unverified. No table changes, downloads or permission grants." },
            new { Name = "library_inspect", Arguments = "{assetId:uuid}", Purpose = "Download and inspect a selected real component and its provenance before placement." }
        },
        MutationTool = new { Name = "propose_edits", Arguments = "{document:schematic|board,documentPath?:path,ackSharedInstances?:true,edits:[{operation:operationName,arguments:{...}}]}", MaximumOperations = 100, Catalog = (object)EngineeringReviewService.OperationCatalog, Policy = "One batch edits one saved document atomically. Use UUIDs from inspect and complete connection-preserving groups. No arbitrary S-expressions, shell commands or raw file writes. Read only denies edits; other modes follow task Access." },
        PlaceComponentTool = new { Name = "propose_add_component", Arguments = "{document:schematic|board,documentPath?:path,assetId:uuid,reference:string,xMm:number,yMm:number,rotation?:degrees,unit?:0,value?:string,sheetInstancePath?:uuidPath}", Policy = "Adds the inspected real library asset. Unit 0 places all units; inspect actual positions afterward. Symbols and footprints are separate document edits, not an automatic schematic-to-PCB synchronization." },
        PlaceComponentsTool = new { Name = "propose_add_components", Arguments = "{document:schematic|board,documentPath?:path,components:[{assetId:uuid,reference:string,xMm:number,yMm:number,rotation?:degrees,unit?:0,value?:string,sheetInstancePath?:uuidPath}],edits?:[{operation:string,arguments:{...}}]}", Policy = "Add 1-32 inspected components and up to 100 wiring/field/net/routing/outline edits as ONE saved-document proposal. Final candidate validation applies without waiving errors. Use unique references in edit selectors for new components. Needed to build complete connected circuits without applying disconnected intermediate parts." },
        LinkFootprintsTool = new { Name = "link_footprints", Arguments = "{}", Policy = "Prepare a PCB proposal linking matching unique references to real saved root schematic UUIDs. Both files must contain all matching components; stale schematic dependencies block application. Uses task Access policy." },
        ApplyTool = new { Name = "request_apply", Arguments = "{proposalId:uuid}", Policy = "Ask for approval queues human review; Automatic and Full access use guarded application. Never report applied unless the result has applied:true." },
        Exclusions = "Per-document transactions only. No live KiCad mutation, arbitrary filesystem/Git operations, library-table writes, automatic full-board routing, zone refill, or full-hierarchy electrical certification."
    }, JsonSerializerOptions.Web);
    /// <summary>
    /// A new DesignNavigationService loads the saved hierarchy on every call. Nothing is cached, so
    /// each caller sees the files as they are on disk at that moment.
    /// </summary>
    private async Task<DesignNavigationIndex> NavigationAsync(CompanionTaskRecord task, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(task.ProjectPath))
            throw new PluginException("Choose a saved task design first.");
        return await new DesignNavigationService()
            .LoadAsync(task.WorkspacePath, task.ProjectPath, cancellationToken);
    }

    private async Task<string> DocumentsAsync(CompanionTaskRecord task, CancellationToken cancellationToken)
    {
        // Paths are reported relative to the workspace. Instances counts the sheets whose file
        // path matches, so a value above 1 marks a reused file that needs ackSharedInstances for
        // mutations.
        var index = await NavigationAsync(task, cancellationToken); const string sharedWarning = "Geometry and connectivity edits target a saved file. Reused child-sheet files affect every instance; acknowledge shared instances explicitly before changing them. Display reference aliases are not item IDs.";
        return JsonSerializer.Serialize(new {
            Board = index.BoardSnapshot is null ? null : Path.GetRelativePath(task.WorkspacePath, index.BoardSnapshot.Path),
            Sheets = index.Sheets.Select(sheet => new {
                sheet.Key, sheet.ParentKey, sheet.Name, sheet.DisplayPath,
                Document = Path.GetRelativePath(task.WorkspacePath, sheet.FilePath), Loaded = sheet.Snapshot is not null, sheet.Problem,
                Instances = index.Sheets.Count(other => Files.SamePath(other.FilePath, sheet.FilePath))
            }),
            Warnings = index.Warnings, Limitation = sharedWarning
        }, JsonSerializerOptions.Web);
    }

    /// <summary>
    /// Returns an absolute path for a board or schematic of this task. The board must be the root
    /// PCB. A schematic must be a loaded, reachable sheet. For mutations it also enforces the
    /// shared-instance acknowledgement and refuses edits that the root's legacy instance data would
    /// contradict.
    /// </summary>
    private async Task<string> ResolveDocumentAsync(CompanionTaskRecord task, string domain, JsonElement arguments, bool mutation, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(task.ProjectPath))
            throw new PluginException("Choose the task's saved KiCad project first.");
        var extension = domain == "board" ? ".kicad_pcb" : ".kicad_sch";
        var requested = OptionalString(arguments, "documentPath");
        // The root path swaps the project extension. For example, ProjectPath ".../amp.kicad_pro"
        // gives ".../amp.kicad_pcb" for the board and ".../amp.kicad_sch" for the schematic.
        var rootPath = Path.GetFullPath(Path.ChangeExtension(task.ProjectPath, extension));
        // A requested documentPath is combined with the workspace through Files.Within. Without
        // one, the root document is used.
        var path = requested is null ? rootPath : Files.Within(task.WorkspacePath, requested);
        if (!Path.GetExtension(path).Equals(extension, StringComparison.OrdinalIgnoreCase))
            throw new PluginException("The selected document path does not match its board/schematic domain.");
        // The extension check, existence check and workspace guard all run before the navigation
        // index is loaded.
        if (!File.Exists(path)) throw new PluginException("The selected saved design is unavailable. Use documents to inspect this task's files.");
        CompanionSavedFileGuard.EnsureWorkspacePath(task.WorkspacePath, path);
        if (domain == "board")
        {
            // Another .kicad_pcb inside the workspace is refused even though it passed the
            // extension and workspace checks.
            if (!Files.SamePath(path, rootPath))
                throw new PluginException("Choose this task's saved PCB, not an unrelated workspace board.");
            return path;
        }
        var index = await NavigationAsync(task, cancellationToken);
        // Only sheets with a loaded snapshot count, so a sheet that failed to parse cannot be
        // edited through this path.
        var reachable = index.Sheets.Where(sheet => sheet.Snapshot is not null && Files.SamePath(sheet.FilePath, path)).ToArray();
        if (reachable.Length == 0)
            throw new PluginException("The schematic is not a reachable saved sheet of this task's project.");
        // Only a JSON true is accepted. Both "true" as a string and an absent flag are refused
        // when the file backs more than one sheet instance.
        if (mutation && reachable.Length > 1 && (!arguments.TryGetProperty("ackSharedInstances", out var acknowledgement) || acknowledgement.ValueKind != JsonValueKind.True))
            throw new PluginException("This file is reused by multiple sheet instances. Inspect documents and set ackSharedInstances:true only when the requested edit is intended for every instance.");

        // A child-sheet proposal uses the child UUIDs, not the parent
        // LocalSheetInstancePath values of legacy hierarchical instances. Do not
        // claim to repair/update those parent data blocks until that separate,
        // independently verified migration exists.
        if (mutation && !Files.SamePath(path, rootPath))
        {
            // Every matching entry points to the same file, so the first loaded snapshot supplies
            // the child's symbols.
            var childSymbols = reachable[0].Snapshot!.Schematic.Symbols;
            var childIds = childSymbols.Select(symbol => symbol.Id).ToHashSet();
            // When the root schematic is not loaded, the legacy checks below are skipped.
            var rootSchematic = index.Sheets.FirstOrDefault(sheet => Files.SamePath(sheet.FilePath, rootPath))?.Snapshot?.Schematic;
            if (rootSchematic is not null)
            {
                // A root symbol instance counts as legacy for this child when the last segment of
                // its path, after trimming a trailing slash, parses as a Guid that is one of the
                // child's symbol ids. For example, "/<sheet>/<symbol>/" is checked by its
                // "<symbol>" segment.
                var legacyInstances = rootSchematic.SymbolInstances.Where(
                    instance => Guid.TryParse(instance.Path.TrimEnd('/').Split('/').LastOrDefault(), out var id)
                        && childIds.Contains(id)).ToArray();
                // Field changes or removals in a child would leave the root's stored annotations
                // unchanged, so the proposal is refused before anything is prepared.
                if (legacyInstances.Length > 0 && ChangesSymbolAnnotations(arguments))
                    throw new PluginException("The root schematic owns legacy instance annotations for this child sheet. Field changes and symbol deletion would require a coordinated multi-file update. Open and re-save/migrate the complete project in KiCad first; no edit was prepared.");
                // Refuses connection-preserving moves when any legacy root instance records a unit
                // different from the matching child symbol.
                if (PreservesSymbolConnections(arguments) && legacyInstances.Any(instance =>
                    Guid.TryParse(instance.Path.TrimEnd('/').Split('/').LastOrDefault(), out var symbolId)
                    && childSymbols.Any(symbol => symbolId == symbol.Id && instance.Unit != symbol.Unit)))
                    throw new PluginException("Legacy root annotation units differ from this child's source symbols. Normalize/re-save the complete project in KiCad before preserving connections, or explicitly plan detached rewiring.");
            }
        }
        return path;
    }

    /// <summary>
    /// The || has lower precedence than &amp;&amp;. So any fieldName argument counts, as does an
    /// edits array with at least one set_symbol_field, remove_symbol or remove_item operation. As a
    /// result, propose_schematic_field always counts.
    /// </summary>
    private static bool ChangesSymbolAnnotations(JsonElement arguments)
        => arguments.TryGetProperty("fieldName", out _) || arguments.TryGetProperty("edits", out var edits)
        && edits.ValueKind == JsonValueKind.Array && edits.EnumerateArray().Any(edit =>
            OptionalString(edit, "operation") is "set_symbol_field" or "remove_symbol" or "remove_item");

    /// <summary>
    /// A move_symbol, rotate_symbol or move_sheet_pin edit counts unless its arguments object sets
    /// preserveConnections to JSON false. A missing arguments object or a missing flag is treated
    /// as preserving connections.
    /// </summary>
    private static bool PreservesSymbolConnections(JsonElement arguments)
        => arguments.TryGetProperty("edits", out var edits) && edits.ValueKind == JsonValueKind.Array
        && edits.EnumerateArray().Any(edit => OptionalString(edit, "operation") is "move_symbol" or "rotate_symbol" or "move_sheet_pin"
            && (!edit.TryGetProperty("arguments", out var p) || p.ValueKind != JsonValueKind.Object
                || !p.TryGetProperty("preserveConnections", out var v) || v.ValueKind != JsonValueKind.False));

    private static IReadOnlyList<DesignEditOperation> ReadEdits(JsonElement arguments)
    {
        // Requires an edits array of 1 to 100 entries. Each entry needs a non-blank operation
        // string and an arguments object.
        if (!arguments.TryGetProperty("edits", out var operations)
            || operations.ValueKind != JsonValueKind.Array
            || operations.GetArrayLength() is < 1 or > 100)
            throw new PluginException("Provide an edits array containing 1 to 100 operations.");
        return operations.EnumerateArray().Select(edit =>
        {
            var operation = RequiredString(edit, "operation");
            if (!edit.TryGetProperty("arguments", out var args) || args.ValueKind != JsonValueKind.Object)
                throw new PluginException("Each edit must have an arguments object.");
            // Clone detaches the arguments from the request's JsonDocument, so the edit stays
            // usable after the caller disposes that document.
            return new DesignEditOperation(operation, args.Clone());
        }).ToArray();
    }

    private static IReadOnlyList<Guid> ReadAffectedItemIds(JsonElement arguments)
    {
        // The whole list is refused unless it holds 1 to 100 entries. Every entry must be a JSON
        // string that parses as a non-empty Guid.
        if (!arguments.TryGetProperty("affectedItemIds", out var ids)
            || ids.ValueKind != JsonValueKind.Array || ids.GetArrayLength() is < 1 or > 100)
            throw new PluginException("Explicitly acknowledge every source symbol sharing this embedded definition in affectedItemIds (one to 100 UUIDs).");
        return ids.EnumerateArray().Select(item => item.ValueKind == JsonValueKind.String && item.TryGetGuid(out var value) && value != Guid.Empty
            ? value : throw new PluginException("Every affectedItemId must be a source symbol UUID from inspection.")).ToArray();
    }

    /// <summary>
    /// Goes through RequiredString, so the UUID must be a JSON string. An all-zero Guid is refused
    /// like an unparsable one.
    /// </summary>
    private static Guid RequiredGuid(JsonElement arguments, string name)
        => Guid.TryParse(RequiredString(arguments, name), out var value) && value != Guid.Empty ? value
            : throw new PluginException($"Provide a valid '{name}' UUID.");

    /// <summary>
    /// An absent property gives the fallback. A present property must be a finite number, so
    /// {"rotation":90} gives 90.
    /// </summary>
    private static double OptionalDouble(JsonElement arguments, string name, double fallback)
        => !arguments.TryGetProperty(name, out _) ? fallback : RequiredFiniteDouble(arguments, name);

    /// <summary>
    /// The out argument overwrites fallback. If the property is absent, the original fallback is
    /// returned. If it is present and TryGetInt32 succeeds, the parsed value is returned. A present
    /// value such as 2.5 throws. For example, {"unit":2} returns 2.
    /// </summary>
    private static int OptionalInt(JsonElement arguments, string name, int fallback)
        => arguments.TryGetProperty(name, out var value) && !value.TryGetInt32(out fallback)
            ? throw new PluginException($"Provide an integer '{name}'.") : fallback;

    /// <summary>
    /// userReviewed true skips only the RequiresUserReview and automatic-mode check. Access,
    /// revision, activity, editor and lease checks still apply.
    /// </summary>
    public Task<string> ApplyReviewedAsync(Guid taskId, Guid proposalId, CancellationToken cancellationToken = default)
        => ApplyCoreAsync(taskId, proposalId, true, cancellationToken);

    /// <summary>
    /// Compares sets of non-excluded findings with severity "Error" and confidence "Deterministic".
    /// Each finding is keyed by a JSON string of source, rule, sorted item ids, description and
    /// coordinates. For example, if before has error X and after has X plus Y, the result is true.
    /// If X only changes its coordinates, it also counts as new. Removing errors alone gives false.
    /// </summary>
    internal static bool IntroducesDeterministicErrors(
        EngineeringAnalysis before, EngineeringAnalysis after)
    {
        static HashSet<string> Errors(EngineeringAnalysis analysis)
            => analysis.Findings.Where(finding => !finding.IsExcluded
                && finding.Severity == "Error"
                && finding.Confidence == "Deterministic")
                .Select(finding => JsonSerializer.Serialize(new
                {
                    finding.Source, finding.RuleId,
                    Items = finding.ItemIds.Order(), finding.Description,
                    finding.XMillimeters, finding.YMillimeters
                })).ToHashSet(StringComparer.Ordinal);
        return Errors(after).Except(Errors(before)).Any();
    }

    /// <summary>
    /// Blocks automatic application when the after-analysis adds a deterministic error, and hands
    /// the proposal to review instead. Otherwise it applies without user review. Only
    /// PluginException, IOException, UnauthorizedAccessException and InvalidOperationException are
    /// turned into a "stopped" result; any other exception propagates.
    /// </summary>
    private async Task<string> TryAutomaticApplyAsync(
        CompanionTaskRecord task, CompanionProposal proposal,
        CancellationToken cancellationToken)
    {
        if (IntroducesDeterministicErrors(proposal.Design.BeforeAnalysis, proposal.Design.AfterAnalysis))
        {
            ProposalPrepared?.Invoke(proposal);
            return JsonSerializer.Serialize(new
            {
                ProposalId = proposal.Id,
                Status = "awaiting_user_review",
                Applied = false,
                AddedComponents = AddedComponentItems(proposal.Design),
                BeforeAnalysis = AnalysisSummary(proposal.Design.BeforeAnalysis),
                AfterAnalysis = AnalysisSummary(proposal.Design.AfterAnalysis),
                Note = "This proposal introduces a new reported deterministic error. Review its findings and explicitly apply it in Companion, or revise it. Automatic application was blocked."
            });
        }
        try
        {
            // userReviewed is false, so ApplyCoreAsync re-checks that the mode still allows
            // automatic apply and that the proposal does not require review.
            var applied = await ApplyCoreAsync(task.Id, proposal.Id, false, cancellationToken);
            return JsonSerializer.Serialize(new
            {
                ProposalId = proposal.Id, status = "applied", Applied = true, Result = applied,
                AddedComponents = AddedComponentItems(proposal.Design),
                AfterAnalysis = AnalysisSummary(proposal.Design.AfterAnalysis)
            });
        }
        catch (Exception error) when (error is PluginException or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // ApplyCoreAsync removes every cached proposal of the task just before saving. So the
            // proposal is offered for review again only if the failure happened before that point
            // and it is still cached.
            if (_proposals.ContainsKey(proposal.Id))
                ProposalPrepared?.Invoke(proposal);
            // Applied is null because the failure can come from any step up to lease completion,
            // including after SaveProposalAsync returned. The outcome is therefore reported as
            // unknown rather than as false.
            return JsonSerializer.Serialize(new
            {
                ProposalId = proposal.Id,
                Status = "stopped",
                Applied = (bool?)null,
                AddedComponents = AddedComponentItems(proposal.Design),
                Reason = Bounded(error.Message),
                Recommendation = "Inspect this task's saved state and history before retrying. Access, file conflicts, editor locks and recovery checks cannot be bypassed."
            });
        }
    }

    /// <summary>
    /// Checks run in order: cached for this task, changes allowed, revision unchanged, durable
    /// index active, review policy, target file check. Then the write lease is taken, the activity
    /// is re-checked, BeginApplying is claimed under the gate, cached previews are removed, the
    /// clearing event is recorded, and the file is saved. The lease is completed with a provenance
    /// message and always disposed.
    /// </summary>
    private async Task<string> ApplyCoreAsync(Guid taskId, Guid proposalId, bool userReviewed, CancellationToken cancellationToken)
    {
        if (!_proposals.TryGetValue(proposalId, out var proposal) || proposal.TaskId != taskId)
            throw new PluginException("The proposal is no longer available in this task.");
        var task = await _tasks.GetAsync(taskId, cancellationToken); RequireChanges(task);
        if (task.AccessRevision != proposal.AccessRevision)
            throw new PluginException("Task access changed after this proposal. Prepare a new proposal.");
        var pendingIndex = await Task.Run(() => _pendingProposals.ReadIndex(taskId), cancellationToken)
            .ConfigureAwait(false);
        if (!_pendingProposals.IsActive(taskId, proposalId, pendingIndex.Epoch))
            throw new PluginException("The proposal was discarded or is no longer retained. Prepare it again before applying.");
        // Without explicit review, both the proposal and the current access mode must permit
        // automatic application.
        if (!userReviewed && (proposal.RequiresUserReview || !CompanionAccessPolicy.AllowsAutomaticApply(task.AccessMode)))
            throw new PluginException("Explicit user review is required before applying this task's proposal.");
        CompanionSavedFileGuard.EnsureClosed(task, proposal.Design.Before.Path);

        // The lease is requested for the proposal's access revision, and EnsureValidAsync then
        // confirms that it still holds before anything changes.
        var lease = await _tasks.AcquireWriteLeaseAsync(taskId, cancellationToken, proposal.AccessRevision);
        try
        {
            await lease.EnsureValidAsync(cancellationToken);
            // A reject or clear can run while the lease is being acquired, so the activity check
            // is repeated under the lease.
            if (!_pendingProposals.IsActive(taskId, proposalId, pendingIndex.Epoch))
                throw new PluginException("The proposal was discarded while its apply request was starting. No design file was changed.");
            string path;
            using (CompanionSavedFileGuard.Acquire(task, proposal.Design.Before.Path))
            {
                lock (_proposalGate)
                {
                    // BeginApplying receives the ids still pending in the event history. If it
                    // returns false, the proposal is no longer applicable and no file has been
                    // touched.
                    if (!_pendingProposals.BeginApplying(taskId, proposalId, pendingIndex.Epoch,
                            PendingProposalHistory(task).Keys.ToArray()))
                        throw new PluginException("The proposal was discarded before its saved-file write. No design file was changed.");
                    // Every other preview of the task was prepared against the content that is
                    // about to change, so all of them leave the cache together with this one.
                    foreach (var pending in GetProposals(taskId))
                        _proposals.TryRemove(pending.Id, out _);
                }
                // The event is recorded with CancellationToken.None so that cancellation cannot
                // drop the boundary after the cache was already emptied.
                await _tasks.RecordEventAsync(taskId, "proposals_cleared",
                    "Prepared previews were retired before the authorized saved-file change.",
                    CancellationToken.None);
                // The returned path is reported in the provenance as the recovery copy.
                path = await _engineering.SaveProposalAsync(proposal.Design, cancellationToken);
            }
            // This message starts with "Applied to saved task file under ", the prefix
            // PendingProposalHistory looks for in verification events to clear pending history.
            // The two strings must stay identical.
            var provenance = $"Applied to saved task file under {CompanionAccessPolicy.Label(task.AccessMode)}{(userReviewed ? " after explicit user review" : " using automatic validation")}. Recovery copy: {path}.";
            // Completion uses CancellationToken.None because the design file has already been
            // written at this point.
            await lease.CompleteAsync(provenance, CancellationToken.None);
            ProposalApplied?.Invoke(taskId);
            return provenance;
        }
        finally { await lease.DisposeAsync(); }
    }

    /// <summary>
    /// Collects every library reference from loaded sheet symbols (symbol and footprint ids) and
    /// from board footprints. It groups them by kind and nickname, checks each group against the
    /// project's own table, and returns JSON capped at 60,000 characters. Nothing is written.
    /// </summary>
    private async Task<string> InspectProjectLibrariesAsync(CompanionTaskRecord task, CancellationToken cancellationToken)
    {
        var index = await NavigationAsync(task, cancellationToken);
        TorlaVo.Core.Model.Board? board = index.BoardSnapshot?.Board;
        // Relative library URIs are judged against the project's directory, which can differ from
        // the workspace root.
        var projectDirectory = Path.GetDirectoryName(Path.GetFullPath(task.ProjectPath))!;
        var tables = new[] {
            await ReadProjectLibraryTableAsync(task.WorkspacePath, projectDirectory, "symbol", cancellationToken),
            await ReadProjectLibraryTableAsync(task.WorkspacePath, projectDirectory, "footprint", cancellationToken) };
        var requirements = new Dictionary<(string Kind, string Nickname), ProjectLibraryRequirement>();
        var omittedUses = 0;
        // The nickname is the text before the first colon, but only when the colon is not at index
        // 0. "Device:R" gives "Device", while "R" and ":R" give "". Ids over 1024 characters or
        // nicknames over 128 count as omitted. Repeats only raise Uses. New groups beyond
        // MaximumProjectLibraryRequirements are omitted. The stored example id is cut to 192
        // characters.
        void AddReference(string kind, string id)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(id)) return;
            var separator = id.IndexOf(':');
            var nickname = separator > 0 ? id[..separator] : "";
            if (id.Length > 1024 || nickname.Length > 128) { omittedUses++; return; }
            if (requirements.TryGetValue((kind, nickname), out var requirement)) { requirement.Uses++; return; }
            if (requirements.Count >= MaximumProjectLibraryRequirements) { omittedUses++; return; }
            requirements[(kind, nickname)] = new ProjectLibraryRequirement(
                kind, nickname, id.Length > 192 ? id[..192] : id);
        }
        // Unloaded sheets have no snapshot and are skipped; UnloadedSheets in the result reports
        // how many there were.
        foreach (var sheet in index.Sheets)
        {
            cancellationToken.ThrowIfCancellationRequested();
            TorlaVo.Core.Model.Schematic.Schematic? schematic = sheet.Snapshot?.Schematic;
            if (schematic is null) continue;
            foreach (var symbol in schematic.Symbols) { AddReference("symbol", symbol.LibId); AddReference("footprint", symbol.Footprint); }
        }
        // A project without a loaded board contributes no footprint references.
        foreach (var footprint in board?.Footprints ?? [])
            AddReference("footprint", footprint.LibraryId);
        var rows = new List<object>();
        // Rows are sorted by kind, then nickname. Single expects exactly one table whose Kind
        // matches the requirement.
        foreach (var requirement in requirements.Values.OrderBy(item => item.Kind).ThenBy(item => item.Nickname))
        {
            cancellationToken.ThrowIfCancellationRequested();
            rows.Add(DescribeProjectLibraryRequirement(
                task.WorkspacePath, projectDirectory, requirement,
                tables.Single(table => table.Kind == requirement.Kind)));
        }
        var truncated = omittedUses > 0;
        // The local function reads rows and truncated each time it runs, so re-serializing after
        // removing rows reflects the smaller list.
        string Serialize() => JsonSerializer.Serialize(new
        {
            Boundary = "inspection_only",
            Project = Path.GetRelativePath(task.WorkspacePath, task.ProjectPath),
            SheetCount = index.Sheets.Count,
            UnloadedSheets = index.Sheets.Count(sheet => sheet.Snapshot is null),
            HierarchyLoaded = index.Sheets.Count > 0 && index.Warnings.Count == 0 &&
                index.Sheets.Any(sheet => sheet.Snapshot is not null && Files.SamePath(
                    sheet.FilePath, Path.ChangeExtension(task.ProjectPath, ".kicad_sch"))) &&
                index.Sheets.All(sheet => sheet.Snapshot is not null),
            RootOnlyScope = "not_checked_not_required_for_this_local_inspection",
            Tables = tables.Select(table => new { table.Kind, table.FileName, table.Status, table.EntryCount, table.Sha256 }),
            Requirements = rows,
            OmittedDistinctReferences = omittedUses,
            Truncated = truncated,
            ScopeAndBoundaries = "Read-only saved project library diagnostics, independent of cloud library_search and its library:read permission. Only this project's sym-lib-table and fp-lib-table are read; no global tables, external libraries, assets, downloads or credentials are read. Embedded schematic symbols may remain usable without resolving a global table. Missing project entries mean global resolution is unverified, not that the asset is missing. Local target presence does not verify individual symbol/footprint contents or prove native library resolution. No table or design was changed.",
            Limitations = new
            {
                GlobalResolutionUnverified = "KiCad may resolve this nickname through user-global tables. Check in KiCad; do not invent or download a replacement.",
                TargetPresent = "The configured workspace-local file/directory exists; library contents were not opened.",
                TargetMissing = "The mapped workspace-local target was absent at inspection time. This is a project mapping finding, not proof that an alternative asset is safe.",
                ExternalNotAccessed = "Absolute/external locations and variables other than a leading ${KIPRJMOD} were not accessed.",
                LinkedNotAccessed = "Linked paths or unsafe path syntax were not accessed.",
                TableUnavailable = "A missing, invalid or unavailable project table cannot establish native library resolution."
            }
        }, JsonSerializerOptions.Web);
        // The result is serialized once, and again after each row removal while it stays too long.
        var result = Serialize();
        // A bounded diagnostic response remains valid JSON.
        while (result.Length > 60_000 && rows.Count > 0) { rows.RemoveAt(rows.Count - 1); truncated = true; result = Serialize(); }
        cancellationToken.ThrowIfCancellationRequested();
        return result;
    }
    /// <summary>
    /// Chooses the first matching status. A blank nickname and a table that is missing, unread,
    /// empty of the name, ambiguous, disabled or of a non-KiCad type each stop before "mapped".
    /// Names are compared case-sensitively. For example, "Device" with one enabled KiCad row in a
    /// read table is "mapped" and then gets a target check.
    /// </summary>
    private static object DescribeProjectLibraryRequirement(
        string workspace, string projectDirectory, ProjectLibraryRequirement requirement,
        ProjectLibraryTable table)
    {
        var entries = table.Entries.Where(entry => entry.Name == requirement.Nickname).ToArray();
        var status = requirement.Nickname.Length == 0 ? "nickname_unverified"
            : table.Status == "missing" ? "project_entry_missing_global_unverified"
            : table.Status != "read" ? "project_table_unverified"
            : entries.Length == 0 ? "project_entry_missing_global_unverified"
            : entries.Length > 1 ? "ambiguous_project_entries_unverified"
            : entries[0].Disabled ? "project_entry_disabled"
            : entries[0].Type != "KiCad" ? "unsupported_library_type_unverified" : "mapped";
        string? targetState = null;
        // Only a mapped requirement is inspected on disk, and that check can replace the status
        // along with setting TargetState.
        if (status == "mapped")
            (status, targetState) = InspectProjectLibraryTarget(
                workspace, projectDirectory, requirement.Kind, entries[0].Uri);
        return new { requirement.Kind, requirement.Nickname, requirement.ExampleId, requirement.Uses, Status = status, TargetState = targetState };
    }

    /// <summary>
    /// Classifies a workspace path without opening it. A rooted relative result (another drive),
    /// the workspace itself, or any ".." segment is "blocked". Then each component is probed from
    /// the workspace root down. A reparse point anywhere gives "blocked", and an absent component
    /// gives "missing". For example, "libs/x.pretty" probes the workspace, then "libs", then
    /// "libs/x.pretty".
    /// </summary>
    private static string ProjectLibraryPathState(string workspace, string path)
    {
        var relative = Path.GetRelativePath(workspace, path);
        if (Path.IsPathRooted(relative) || relative == "." || relative.Replace('\\', '/').Split('/').Any(part => part == ".."))
            return "blocked";

        // Use File attributes/File.Exists rather than Directory APIs. File
        // attributes also expose file/directory-junction reparse points on
        // Windows; Directory.Exists is != false for an existing file.
        // Never open or enumerate the target — a linked directory could read outside the workspace.
        var probe = Path.GetFullPath(workspace);
        // The workspace root itself is checked first, so a linked workspace blocks every target
        // beneath it.
        if ((File.GetAttributes(probe) & FileAttributes.ReparsePoint) != 0)
            return "blocked";
        foreach (var part in relative.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
        {
            probe = Path.Combine(probe, part);
            // File.GetAttributes throws FileNotFoundException or DirectoryNotFoundException for an
            // absent component, and both are turned into "missing".
            try { if ((File.GetAttributes(probe) & FileAttributes.ReparsePoint) != 0) return "blocked"; }
            catch (FileNotFoundException) { return "missing"; }
            catch (DirectoryNotFoundException) { return "missing"; }
        }
        // After the per-component walk, the shared workspace guard runs on the full path before
        // "present" is returned.
        CompanionSavedFileGuard.EnsureWorkspacePath(workspace, path);
        return "present";
    }

    private static IReadOnlyList<CompanionComponentPlacement> ReadComponents(JsonElement arguments)
    {
        // Accepts 1 to 32 components. Each must be an object with a UUID assetId, a non-blank
        // reference and finite xMm/yMm. rotation and unit default to 0.
        if (!arguments.TryGetProperty("components", out var items) || items.ValueKind != JsonValueKind.Array || items.GetArrayLength() is < 1 or > 32)
            throw new PluginException("Provide 1-32 inspected library components.");
        return items.EnumerateArray().Select(item =>
        {
            if (item.ValueKind != JsonValueKind.Object) throw new PluginException("Each component must be an object.");
            return new CompanionComponentPlacement(RequiredGuid(item, "assetId"), RequiredString(item, "reference"),
                RequiredFiniteDouble(item, "xMm"), RequiredFiniteDouble(item, "yMm"),
                OptionalDouble(item, "rotation", 0), OptionalInt(item, "unit", 0), OptionalString(item, "value"), OptionalString(item, "sheetInstancePath"));
        }).ToArray();
    }

    /// <summary>
    /// Lists only items that exist after the change and not before, and only for AddComponent
    /// proposals. Schematic coordinates are divided by 10,000 and board coordinates by 1,000,000
    /// for the xMm/yMm fields. For example, a symbol at X=254000 reports 25.4.
    /// </summary>
    private static object[] AddedComponentItems(DesignProposal design)
    {
        if (design.Operation.Kind != DesignOperationKind.AddComponent) return [];
        // A non-null After.Schematic marks a schematic proposal. Otherwise the proposal is treated
        // as a board change and both board snapshots are compared.
        if (design.After.Schematic is { } after)
        {
            var before = design.Before.Schematic.Symbols.Select(symbol => symbol.Id).ToHashSet();
            return after.Symbols.Where(symbol => !before.Contains(symbol.Id)).Select(symbol => (object)new
            { symbol.Id, Kind = "symbol", symbol.Reference, symbol.Unit,
              xMm = symbol.Position.X / 10000d, yMm = symbol.Position.Y / 10000d,
              Rotation = symbol.Orientation, Library = symbol.LibId }).ToArray();
        }
        var previous = design.Before.Board.Footprints.Select(footprint => footprint.Id).ToHashSet();
        return design.After.Board.Footprints.Where(footprint => !previous.Contains(footprint.Id))
            .Select(footprint => (object)new { footprint.Id, Kind = "footprint", footprint.Reference,
                xMm = footprint.Position.X / 1_000_000d, yMm = footprint.Position.Y / 1_000_000d,
                footprint.Orientation.Degrees, Library = footprint.LibraryId }).ToArray();
    }

    /// <summary>
    /// Test hook awaited during restore, after the index read and before cached proposals are
    /// pruned.
    /// </summary>
    internal Func<Guid, Task>? RestoreSnapshotsCapturedForTest { get; set; }

    /// <summary>
    /// Copies the task list so that later changes to the caller's list do not affect the run. The
    /// restore loop runs on the thread pool, and one outcome list is returned for all tasks.
    /// </summary>
    public Task<IReadOnlyList<CompanionProposalRestoreOutcome>> RestorePendingProposalsAsync(
        IReadOnlyList<CompanionTaskRecord> taskRecords,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(taskRecords);
        var capturedTasks = taskRecords.ToArray();
        return Task.Run(() => RestorePendingProposalsCoreAsync(
            capturedTasks, cancellationToken), cancellationToken);
    }

    private async Task<IReadOnlyList<CompanionProposalRestoreOutcome>> RestorePendingProposalsCoreAsync(
        IReadOnlyList<CompanionTaskRecord> taskRecords, CancellationToken cancellationToken)
    {
        var outcomes = new List<CompanionProposalRestoreOutcome>();
        // Duplicate task records are handled once. Each task goes through: cache snapshot, task
        // snapshot, event-history replay, durable index read, prune, then one restore attempt per
        // pending id.
        foreach (var taskId in taskRecords.Select(task => task.Id).Distinct())
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Capture only proposals that were visible before disk index I/O.
            // After the restore revision boundary, prune exactly that cache
            // snapshot so a newly prepared proposal cannot be deleted merely
            // because it was absent while this startup discovery was reading.
            var observedCache = GetProposals(taskId).ToArray();
            TorlaVo.KiCad.Core.Companion.CompanionTaskRecord? restoreTask;
            try
            {
                // If the snapshot cannot be read, the observed cache entries are pruned and one
                // Unavailable outcome is reported for the task.
                restoreTask = await _tasks.ReadSnapshotAsync(taskId, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception restoreFailure) when (IsRestoreFailure(restoreFailure))
            {
                PruneObservedProposals(observedCache);
                outcomes.Add(new(taskId, null, CompanionProposalRestoreStatus.Unavailable,
                    "Saved change previews could not be read. Prepare the change again after reviewing this task.", null));
                continue;
            }
            // The event history decides which proposal ids are still open and supplies the
            // description each retained record must match.
            var pendingHistory = PendingProposalHistory(restoreTask);
            PendingProposalIndex index;
            try
            {
                // If the index cannot be read, each history entry gets an Invalid outcome. When
                // history has none, one Unavailable outcome is reported for the task instead.
                index = await Task.Run(() => _pendingProposals.ReadIndex(taskId), cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Exception indexFailure) when (IsRestoreFailure(indexFailure))
            {
                PruneObservedProposals(observedCache);
                foreach (var pending in pendingHistory)
                    outcomes.Add(new(taskId, pending.Key,
                        CompanionProposalRestoreStatus.Invalid,
                        "This saved change preview could not be read. Dismiss it or prepare the change again after reviewing the task.",
                        null, pending.Value));
                if (pendingHistory.Count == 0)
                    outcomes.Add(new(taskId, null, CompanionProposalRestoreStatus.Unavailable,
                        "Saved change previews could not be read. Review the task before preparing another change.",
                        null));
                continue;
            }

            // Separate observed-before/load-after boundary. Any revision interplay
            // fails closed before an already-live object can become observable.
            if (RestoreSnapshotsCapturedForTest is { } captureRestoreBoundary)
                await captureRestoreBoundary(taskId).ConfigureAwait(false);
            // Cancellation is checked again before any cache entry is pruned or restored.
            cancellationToken.ThrowIfCancellationRequested();
            // Avoid completion-order cache mutation. Preserve the proposal that was
            // observed before this boundary; otherwise (notably after a cache-read
            // failure) a restored proposal would never become live again.
            PruneObservedProposals(observedCache.Where(cached =>
                !pendingHistory.ContainsKey(cached.Id) || !index.ActiveIds.Contains(cached.Id) || index.RetiredIds.Contains(cached.Id)));
            // Retired ids are skipped silently. Ids that are pending in history but not active in
            // the index are reported as Expired. Only active, unretired ids are restored.
            foreach (var pending in pendingHistory)
            {
                if (index.RetiredIds.Contains(pending.Key))
                    continue;
                if (!index.ActiveIds.Contains(pending.Key))
                {
                    outcomes.Add(new(taskId, pending.Key, CompanionProposalRestoreStatus.Expired,
                        "This earlier change has no retained before and proposed preview. Prepare it again before approving.",
                        null, pending.Value));
                    continue;
                }
                // Restores run one after another, so each one's cache insertion and capacity check
                // sees the proposals restored before it.
                outcomes.Add(await RestoreOneProposalAsync(restoreTask, index.Epoch, pending.Key,
                    pending.Value, cancellationToken).ConfigureAwait(false));
            }
        }
        return outcomes;
    }

    /// <summary>
    /// Reloads one retained proposal and checks it twice against the task: before the design is
    /// rebuilt and again after. It also checks the byte quota and the current workspace
    /// fingerprint. An already-cached proposal is returned as AlreadyLoaded after an identity
    /// check. Any failure in IsRestoreFailure removes the id from the cache and reports Invalid or
    /// Unavailable.
    /// </summary>
    private async Task<CompanionProposalRestoreOutcome> RestoreOneProposalAsync(
        Core.Companion.CompanionTaskRecord task, Guid epoch, Guid id, string description,
        CancellationToken cancellationToken)
    {
        try
        {
            var retained = await Task.Run(() => _pendingProposals.ReadRecord(task.Id, id), cancellationToken)
                .ConfigureAwait(false);
            ValidateRetainedBinding(task, retained, id, epoch, description);
            // Quota only the proposal-owned bytes: schematic project-library
            // capture excludes external libraries and user-global tables.
            var capturedBytes = (long)(retained.Design!.BeforeContent?.Length ?? 0)
                + (long)(retained.Design.AfterContent?.Length ?? 0)
                + (retained.Design.Dependencies?.Values.Sum(bytes => (long?)bytes?.Length ?? 0) ?? 0L);
            // For example, 1 MiB before, 1 MiB after and no dependencies total 2 MiB, well under
            // the 256 MiB cap. Larger captures are reported as Invalid.
            if (capturedBytes > 256L * 1024 * 1024)
                throw new InvalidDataException("The retained preview exceeds the captured-byte cache limit.");

            // A saved workspace whose current fingerprint differs from the one recorded at
            // preparation cannot use this preview.
            var current = await _tasks.ReadCurrentStateAsync(task.Id, cancellationToken).ConfigureAwait(false);
            if (current.Fingerprint != retained.ExpectedFingerprint)
                throw new InvalidOperationException("The saved workspace changed after this proposal.");
            if (_proposals.TryGetValue(id, out var live))
            {
                if (live.TaskId != task.Id || live.AccessRevision != task.AccessRevision)
                    throw new InvalidDataException("The retained preview identity does not match its current task.");
                // The durable FIFO index is now authoritative about preparation
                // and apply submission. A queued lifecycle marker can be
                // observed before its index movement finishes; never cancel a
                // live object just because that query momentarily disagrees.
                if (!_pendingProposals.IsActive(task.Id, id, epoch))
                    throw new InvalidDataException("The retained preview was retired.");
                return new(task.Id, id, CompanionProposalRestoreStatus.AlreadyLoaded, "This change is awaiting your review.", live, description);
            }
            // The document kind is inferred from the retained path's extension and then resolved
            // without mutation checks. This confirms that the file is still the root board or a
            // reachable schematic sheet.
            var relativePath = Path.GetRelativePath(task.WorkspacePath, retained.Design!.Path);
            var expectedDocument = Path.GetExtension(retained.Design.Path)
                .Equals(".kicad_pcb", StringComparison.OrdinalIgnoreCase) ? "board" : "schematic";
            var path = await ResolveDocumentAsync(task, expectedDocument,
                JsonSerializer.SerializeToElement(new { documentPath = relativePath }), false, cancellationToken)
                .ConfigureAwait(false);
            // The engineering service rebuilds the design from the retained data against the
            // resolved path.
            var design = await _engineering.RestorePendingProposalAsync(retained.Design, path, cancellationToken).ConfigureAwait(false);
            // The task may have changed during the rebuild, so the binding is validated again on a
            // fresh snapshot.
            var revalidated = await _tasks.ReadSnapshotAsync(task.Id, cancellationToken).ConfigureAwait(false);
            ValidateRetainedBinding(revalidated, retained, id, epoch, description);
            // Restored proposals always require user review, whatever their original preparation
            // allowed.
            var proposal = new CompanionProposal(id, task.Id,
                design, retained.AccessRevision, true, retained.CreatedAt, retained.Sequence);
            // Under the gate, activity, an existing live entry, and capacity are checked together
            // with the insertion, so a concurrent retain or clear cannot interleave.
            lock (_proposalGate)
            {
                if (!_pendingProposals.IsActive(task.Id, id, epoch))
                    throw new InvalidDataException("The retained preview was retired while it was loading.");
                if (_proposals.TryGetValue(id, out live))
                    return new(task.Id, id, CompanionProposalRestoreStatus.AlreadyLoaded, "This change is awaiting your review.", live, description);
                EnsureProposalCapacity(design);
                _proposals[id] = proposal;
                // Raises the shared counter so that proposals prepared later sort after this
                // restored one.
                AdvanceProposalSequence(proposal.Sequence);
            }
            return new(task.Id, id, CompanionProposalRestoreStatus.Restored,
                "The saved change preview is restored. Review it before approving.", proposal, description);
        }
        catch (Exception restoreFailure) when (IsRestoreFailure(restoreFailure))
        {
            // The removal also drops a live entry whose identity or activity check failed above.
            lock (_proposalGate)
                _proposals.TryRemove(id, out _);
            return new(task.Id, id, restoreFailure is JsonException or InvalidDataException
                ? CompanionProposalRestoreStatus.Invalid : CompanionProposalRestoreStatus.Unavailable,
                "This saved change no longer matches the current task or design. Prepare it again before approving.", null, description);
        }
    }

    /// <summary>
    /// Exceptions outside this list, such as OperationCanceledException, are not caught, so they
    /// end the whole restore.
    /// </summary>
    private static bool IsRestoreFailure(Exception failure)
        => failure is PluginException or IOException or InvalidDataException or UnauthorizedAccessException
            or InvalidOperationException or ArgumentException or JsonException or NotSupportedException;

    /// <summary>
    /// An entry is removed only if the cache still holds the very instance that was observed. A
    /// proposal replaced or newly inserted under the same id survives.
    /// </summary>
    private void PruneObservedProposals(IEnumerable<CompanionProposal> observed)
    {
        lock (_proposalGate)
        {
            foreach (var proposal in observed)
                if (_proposals.TryGetValue(proposal.Id, out var live) && ReferenceEquals(live, proposal))
                    _proposals.TryRemove(proposal.Id, out _);
        }
    }

    /// <summary>
    /// Compare-and-swap loop that raises _proposalSequence to at least sequence and never lowers
    /// it. For example, with the counter at 5 and a restored 9, the counter becomes 9 and the next
    /// prepare gets 10. With the counter at 12, nothing changes.
    /// </summary>
    private void AdvanceProposalSequence(long sequence)
    {
        long observed;
        do
        {
            observed = Interlocked.Read(ref _proposalSequence);
            if (observed >= sequence) break;
        } while (Interlocked.CompareExchange(ref _proposalSequence, sequence, observed) != observed);
    }

    /// <summary>
    /// The retained record must match schema 1, the id, task, epoch, access revision and mode,
    /// workspace, repository, project file, branch, expected fingerprint and description. The task
    /// must allow changes and be Idle, Running or WaitingForUser. Any difference gives
    /// InvalidDataException, which restore reports as Invalid.
    /// </summary>
    private static void ValidateRetainedBinding(
        CompanionTaskRecord task, StoredCompanionProposal retained, Guid id, Guid epoch, string description)
    {
        if (retained.SchemaVersion != 1 || retained.Id != id || retained.TaskId != task.Id || retained.Epoch != epoch
            || retained.AccessRevision != task.AccessRevision || retained.AccessMode != task.AccessMode
            || !CompanionAccessPolicy.AllowsChanges(task.AccessMode)
            || task.Status is not (TorlaVo.KiCad.Core.Companion.CompanionTaskStatus.Idle
                or TorlaVo.KiCad.Core.Companion.CompanionTaskStatus.Running
                or TorlaVo.KiCad.Core.Companion.CompanionTaskStatus.WaitingForUser)
            || !Files.SamePath(retained.WorkspacePath, task.WorkspacePath)
            || !Files.SamePath(retained.RepositoryPath, task.RepositoryPath)
            || retained.ProjectFile != task.ProjectFile || retained.Branch != task.Branch
            || task.ExpectedState is null || retained.ExpectedFingerprint != task.ExpectedState.Fingerprint
            || retained.Design is null || retained.Design.Description != description
            || retained.CreatedAt == default || retained.Sequence < 1)
            throw new InvalidDataException("The retained preview belongs to a different task revision or workspace.");
        // After the field checks, the design's path must also pass the workspace guard.
        CompanionSavedFileGuard.EnsureWorkspacePath(task.WorkspacePath, retained.Design.Path);
    }

    /// <summary>
    /// Limits the cache, across all tasks, to 32 proposals and 256 MiB of captured bytes. For
    /// example, 31 proposals totalling 200 MiB plus an incoming 60 MiB give 260 MiB and are
    /// refused. Callers hold the gate so the count and the insertion agree.
    /// </summary>
    private void EnsureProposalCapacity(DesignProposal design)
    {
        var existing = _proposals.Values.Sum(proposal => proposal.Design.CapturedByteCount);
        var incoming = design.CapturedByteCount;
        if (_proposals.Count >= 32 || existing + incoming > 256L * 1024 * 1024)
            throw new PluginException("The proposal preview cache is full. Review or clear existing proposals before preparing more.");
    }

    /// <summary>
    /// Persists the proposal first and records a "proposal" event. Then, under the gate, it
    /// confirms that the proposal is still active under the preparation epoch and that capacity
    /// allows it, before caching it. Any failure after the save retires the stored record and
    /// rethrows.
    /// </summary>
    private async Task RetainProposalAsync(
        CompanionTaskRecord task, CompanionProposal proposal, Guid epoch, CancellationToken cancellationToken)
    {
        // The record binds the proposal to the task's access revision and mode, workspace,
        // repository, branch, project file, expected fingerprint and epoch.
        // ValidateRetainedBinding checks each of these on restore.
        await _pendingProposals.SaveAsync(new StoredCompanionProposal(
            1, proposal.Id, task.Id, task.AccessRevision,
            task.AccessMode, task.WorkspacePath, task.RepositoryPath, task.Branch,
            task.ProjectFile, task.ExpectedState?.Fingerprint, epoch,
            proposal.CreatedAt, proposal.Sequence, _engineering.ExportPendingProposal(proposal.Design)),
            cancellationToken).ConfigureAwait(false);
        try
        {
            // The "{id}: {description}" message is what TryProposalEvent parses, so
            // PendingProposalHistory can rebuild this pending entry after a restart.
            await _tasks.RecordEventAsync(task.Id, "proposal",
                $"{proposal.Id}: {proposal.Design.Description}", cancellationToken)
                .ConfigureAwait(false);
            lock (_proposalGate)
            {
                if (!_pendingProposals.IsActive(task.Id, proposal.Id, epoch))
                    throw new PluginException("Prepared changes were cleared while this proposal was being retained. Prepare it again.");
                EnsureProposalCapacity(proposal.Design);
                _proposals[proposal.Id] = proposal;
            }
        }
        catch
        {
            // Do not promote a save that did not become the active item. Retire
            // the detached proposal when it does not remain visible in the cache.
            _pendingProposals.Retire(task.Id, proposal.Id, false);
            throw;
        }
    }

    /// <summary>
    /// Lets the user dismiss a request that the event history still lists as pending but that has
    /// no cached preview. The task must allow changes and be Idle or WaitingForUser. The call is
    /// serialized with rejections by the semaphore.
    /// </summary>
    public async Task DismissExpiredProposalAsync(Guid taskId, Guid proposalId,
        CancellationToken cancellationToken = default)
    {
        await _proposalRejectionGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var task = await _tasks.ReadSnapshotAsync(taskId, cancellationToken).ConfigureAwait(false);
            RequireChanges(task);
            if (task.Status is not (TorlaVo.KiCad.Core.Companion.CompanionTaskStatus.Idle
                or TorlaVo.KiCad.Core.Companion.CompanionTaskStatus.WaitingForUser)
                || _proposals.ContainsKey(proposalId)
                || !PendingProposalHistory(task).ContainsKey(proposalId))
                throw new PluginException("This earlier change request is no longer awaiting a decision in this task.");
            cancellationToken.ThrowIfCancellationRequested();
            // Retire returns false when the id was already retired, which is reported as already
            // dismissed.
            if (!await Task.Run(() => _pendingProposals.Retire(taskId, proposalId, false), cancellationToken).ConfigureAwait(false))
                throw new PluginException("This earlier change request was already dismissed.");
            // The id prefix in this message lets PendingProposalHistory remove the entry on later
            // replays.
            await _tasks.RecordEventAsync(taskId, "proposal_expired_dismissed",
                $"{proposalId}: The user dismissed the earlier change request. No design files were changed.",
                CancellationToken.None).ConfigureAwait(false);
        }
        finally { _proposalRejectionGate.Release(); }
    }

    /// <summary>
    /// Replays the events in order to get pending id-to-description pairs. "proposal" adds an entry
    /// and "apply_requested" adds it if absent. Rejection, dismissal and discard remove it. Clears,
    /// access changes and applied-provenance verification wipe everything. For example, proposal A,
    /// proposal B, proposal_rejected A gives {B}; a later access_changed gives {}.
    /// </summary>
    private static Dictionary<Guid, string> PendingProposalHistory(CompanionTaskRecord task)
    {
        var pending = new Dictionary<Guid, string>();
        foreach (var entry in task.Events)
        {
            if (entry.Kind is "proposals_cleared" or "access_changed")
            {
                // Retained fingerprint restoration cannot reconstruct proposals
                // discarded before those persistence boundaries. Drop complete
                // history so an old event cannot resurrect a reverted/cleared
                // proposal after a later Access decision.
                pending.Clear();
                continue;
            }
            if (entry.Kind is "proposal_rejected" or "proposal_expired_dismissed" or "proposal_discarded")
            {
                // Events that carry an id prefix remove that exact id. Events without an id fall
                // back to matching the full legacy rejection text.
                if (TryProposalEvent(entry.Message, out var resolvedId, out _))
                    pending.Remove(resolvedId);
                else if (entry.Kind == "proposal_rejected")
                {
                    // Single legacy pairing fallback for events written before
                    // proposal IDs existed. Ambiguity remains unresolved.
                    foreach (var legacyId in pending.Where(pair =>
                            entry.Message == "The user rejected the proposed change: "
                            + Bounded(pair.Value) + ". No design files were changed.")
                        .Select(pair => pair.Key).ToArray())
                        pending.Remove(legacyId);
                }
                continue;
            }
            // A later "proposal" event for the same id replaces the stored description.
            if (entry.Kind == "proposal" && TryProposalEvent(entry.Message, out var proposalId, out var description))
                pending[proposalId] = description;
            if (entry.Kind == "apply_requested" && entry.Message.StartsWith(
                    "Review requested for proposal ", StringComparison.Ordinal)
                && TryProposalEvent(entry.Message["Review requested for proposal ".Length..], out var requestedId, out var requestedDescription))
                pending.TryAdd(requestedId, requestedDescription);
            // The provenance is the final recovery marker when an applied proposal
            // could not be removed from the in-memory cache after a later crash.
            if (entry.Kind == "verification" && entry.Message.StartsWith(
                    "Applied to saved task file under ", StringComparison.Ordinal))
                pending.Clear();
        }
        return pending;
    }

    /// <summary>
    /// Accepts only a 36-character hyphenated Guid, then ": ", then a non-blank description. The
    /// Guid must not be all zeros. The description is everything from index 38 on, so
    /// "&lt;guid&gt;: Move R1" gives "Move R1".
    /// </summary>
    private static bool TryProposalEvent(string message, out Guid id, out string description)
    {
        id = Guid.Empty; description = "";
        if (message.Length < "00000000-0000-0000-0000-000000000000: ".Length
            || message[36] != ':' || message[37] != ' ' || !Guid.TryParseExact(message[..36], "D", out id)
            || id == Guid.Empty) return false;
        description = message[38..];
        return !string.IsNullOrWhiteSpace(description);
    }

    /// <summary>
    /// Removes a cached proposal at the user's request. It checks the task, access revision and
    /// status, then confirms under the gate that the same instance is still cached. It retires the
    /// record durably, drops it from the cache and records a rejection event that carries the id.
    /// </summary>
    public async Task RejectReviewedAsync(Guid taskId, Guid proposalId, CancellationToken cancellationToken = default)
    {
        await _proposalRejectionGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!_proposals.TryGetValue(proposalId, out var proposal) || proposal.TaskId != taskId)
                throw new PluginException("The proposal is no longer available in this task.");
            var task = await _tasks.ReadSnapshotAsync(taskId, cancellationToken).ConfigureAwait(false);
            RequireChanges(task);
            if (task.AccessRevision != proposal.AccessRevision)
                throw new PluginException("Task access changed after this proposal. Prepare a new proposal.");
            if (task.Status is not (TorlaVo.KiCad.Core.Companion.CompanionTaskStatus.Idle
                or TorlaVo.KiCad.Core.Companion.CompanionTaskStatus.WaitingForUser))
                throw new PluginException("Finish the active operation or resume this task before reviewing its proposal.");
            cancellationToken.ThrowIfCancellationRequested();
            lock (_proposalGate)
            {
                // If the cache now holds a different instance, or none, a concurrent apply, clear
                // or restore has replaced it, and the rejection stops before touching the store.
                if (!_proposals.TryGetValue(proposalId, out var current) || !ReferenceEquals(current, proposal))
                    throw new PluginException("The proposal is no longer available in this task.");
            }

            // The true flag is passed when the user rejects; the dismiss and retain paths pass
            // false.
            if (!await Task.Run(() => _pendingProposals.Retire(taskId, proposalId, true), cancellationToken).ConfigureAwait(false))
                throw new PluginException("The proposal is no longer available in this task.");
            lock (_proposalGate)
                _proposals.TryRemove(proposalId, out _);
            await _tasks.RecordEventAsync(taskId, "proposal_rejected",
                $"{proposal.Id}: The user rejected the proposed change: {Bounded(proposal.Design.Description)}. No design files were changed.",
                CancellationToken.None).ConfigureAwait(false);
        }
        finally { _proposalRejectionGate.Release(); }
    }
    private readonly CompanionTaskStore _tasks;
    private readonly EngineeringReviewService _engineering;
    private readonly CompanionLibraryTools? _library;
    private readonly CompanionNativeVerifier _nativeVerifier;
    /// <summary>
    /// Cache of live proposals for all tasks. Single operations use the concurrent dictionary
    /// directly, while compound check-then-change steps take _proposalGate.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, CompanionProposal> _proposals = new();
    /// <summary>
    /// Guards multi-step cache changes together with the pending store's activity checks. It is
    /// never held across an await.
    /// </summary>
    private readonly object _proposalGate = new();
    // Keep a bounded library file from becoming an unbounded AI/catalog payload.
    private const int MaximumProjectLibraryTableBytes = 1_048_576;
    /// <summary>
    /// Caps the distinct kind and nickname groups collected by InspectProjectLibrariesAsync;
    /// further new groups are counted as omitted.
    /// </summary>
    private const int MaximumProjectLibraryRequirements = 128;
    /// <summary>
    /// One group of library references. Uses starts at 1 and is incremented for each repeat
    /// reference of the same kind and nickname.
    /// </summary>
    private sealed class ProjectLibraryRequirement
    {
        public ProjectLibraryRequirement(string kind, string nickname, string exampleId)
        {
            Kind = kind; Nickname = nickname; ExampleId = exampleId; Uses = 1;
        }
        public string Kind { get; }
        public string Nickname { get; }
        public string ExampleId { get; }
        public int Uses { get; set; }
    }
    private sealed record ProjectLibraryEntry(string Name, string Type, string Uri, bool Disabled);
    /// <summary>
    /// Status values such as "read" and "missing" drive the cascade in
    /// DescribeProjectLibraryRequirement.
    /// </summary>
    private sealed record ProjectLibraryTable(string Kind, string FileName, string Status, int EntryCount, string? Sha256, IReadOnlyList<ProjectLibraryEntry> Entries);
    private readonly CompanionPendingProposalStore _pendingProposals;
    /// <summary>
    /// Read and updated only through Interlocked, by the increment in ExecuteCoreAsync and by
    /// AdvanceProposalSequence.
    /// </summary>
    private long _proposalSequence;
    /// <summary>
    /// An async semaphore with one slot, so rejection and dismissal run one at a time even across
    /// awaits, which a lock statement cannot span.
    /// </summary>
    private readonly SemaphoreSlim _proposalRejectionGate = new(1, 1);
}
