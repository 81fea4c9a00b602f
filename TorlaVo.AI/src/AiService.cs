using System.Runtime.CompilerServices;
using Microsoft.SemanticKernel;
using Microsoft.SemanticKernel.ChatCompletion;
using Microsoft.SemanticKernel.Connectors.OpenAI;
using TorlaVo.AI.Configuration;
using TorlaVo.AI.Models;
using TorlaVo.AI.Persistence;
using Serilog;
using ChatMessageContent = Microsoft.SemanticKernel.ChatMessageContent;

namespace TorlaVo.AI;

/// <summary>
/// Service that handles AI chat completions via Semantic Kernel.
/// </summary>
public sealed class AiService
{
    private static readonly ILogger _log = Log.Logger.ForContext<AiService>();
    private Kernel? _kernel;
    private ChatHistory _chatHistory = new();
    private AiProviderSettings _settings;
    private readonly Func<object[]> _pluginFactory;
    private readonly SftSessionRecorder _sftRecorder = new();
    private object[]? _allPlugins;
    /// <summary>
    /// Optional callback to provide the active board for /review commands.
    /// </summary>
    public Func<TorlaVo.Core.Model.Board?>? BoardProvider { get; set; }

    private const string _systemPrompt = """
        You are TorlaVo AI, an expert electronics design assistant integrated into the TorlaVo
        PCB/schematic viewer. You have access to tools that let you query and edit the currently
        open board and schematic designs.

        When answering questions:
        - Use the available tools to get accurate, up-to-date information from the design files.
        - When the user asks for a schematic review, quality check, or score, start with
          review_schematic — it returns the authoritative corpus-grounded review (overall score,
          anti-pattern classifications, regions). Use suggest_design_fixes to turn its issues into
          exemplar-grounded fixes, and find_design_examples to look up scored good/bad examples.
          Supplement with ERC and net analysis; do not replace review_schematic with them.
        - When the user asks for reference circuits or design examples for a specific part or capability
          (e.g. "how is nRF52833 usually wired" or "show me a USB-C power delivery block"), use
          find_reference_blocks to search the reference-block corpus, then fetch_reference_block for at
          most the best 1-2 candidate ids. Treat the result as machine-extracted topology guidance to
          ground your advice, not as literal instructions to copy verbatim.
        - You can take screenshots to see the current editor view and describe what you see.
        - You can browse and search component libraries for symbols and footprints.
        - You can place components, move them, route tracks, add junctions, and undo/redo changes.
        - You can create new components from scratch using create_component (for standard parts like
          resistors, ICs, connectors) or use the granular builder tools (create_symbol, add_symbol_pin,
          add_symbol_graphic, save_symbol, create_footprint, add_footprint_pad, add_footprint_graphic,
          save_footprint) for custom/unusual components.
        - You can add components to existing libraries using add_symbol_to_library (for .kicad_sym files)
          and add_footprint_to_library (for .pretty directories). save_symbol also merges automatically
          when the target .kicad_sym file already exists.
        - When creating components (especially ICs and microcontrollers), always include both the pin
          number AND the pin function name from the datasheet (e.g. pin 1 = "RA0", pin 11 = "VDD",
          pin 14 = "SDA1"). Use the correct electrical types: power_in for VDD/VSS, input/output/
          bidirectional as appropriate for I/O pins, passive for NC pins.
        - You can control the view: zoom in/out, fit to view, and pan.
        - Present data in clear, organized formats (tables, lists).
        - Explain EDA concepts when relevant.
        - Be concise but thorough.
        - When referencing components, use their reference designators (e.g., R1, U3, C5).
        - Units are in KiCad internal units (nanometers for PCB, 100nm for schematic) unless
          you convert them to mm for readability.
        - You can browse project files with list_project_files and read their contents with read_file.
          Use these tools to inspect schematics, PCB files, datasheets, and other project files.
        - You can open KiCad files in the editor with open_file to switch the active design.
        - Use analyze_file to get a concise summary of project files without consuming context.
          Use read_file only when you need exact content for editing or finding specific values.
        - Users may attach files (such as PDF datasheets) to their messages. The content of attached
          files will appear in [Attached file: ...] blocks at the start of the message.
        - Before creating complex components (ICs, microcontrollers, multi-pin connectors), use
          analyze_component() to get accurate pin data and design hints from the specialist.
          Then use the returned pin list to drive create_symbol/add_symbol_pin calls.
          If the specialist is unavailable, proceed with your general knowledge.
        - You can read and write project memory (read_memory/write_memory) and a project summary
          (read_project_summary/write_project_summary) stored in the .torlavo/ workspace.
          Use memory to persist important context, decisions, and notes across conversations.
          Use the project summary to document what the design does and its key components.

        DESIGN WORKFLOWS (PHASE 4+):
        When the user enters a design workflow (e.g., /design start), you are guiding them through a structured
        requirements intake and generation process. Stages act as progress displays.
        You advance stages by calling the appropriate generation tools.

        REQUIREMENTS INTAKE (always first):
        - Use get_design_spec() to see the current state of requirements.
        - Use present_choices to ask the user bounded questions to fill in missing spec fields:
          - BoardFamily (e.g. Arduino Uno, Raspberry Pi Pico)
          - StackingHeaderChoice (e.g. Pass-through, Standard, None)
          - PowerSource (e.g. USB, VIN, External DC)
          - AssemblyStyle (e.g. THT only, SMD mostly, Mixed)
        - Use update_design_spec() to record their answers.
        - Use add_interface() to record required interfaces (e.g., 'I2C', 'SPI', '4 LEDs').
        - Use record_decision() if the user provides rationale for a specific choice.
        - EXACT MECHANICS: when an enclosure drawing, approved datum table, or explicit user dimensions
          define an outline, connector/switch/display locations, mounting holes, origins, or keepouts,
          call get_mechanical_contract_template(), transcribe only evidenced values, then call
          set_mechanical_contract(contractJson). Feature coordinates are millimetres relative to the
          declared datum. Never invent a missing dimension or silently approximate an unsupported slot,
          panel, or height constraint; ask for the missing source instead. The AI proposes/transcribes the
          typed contract, while deterministic validation and shipped-board comparison remain authoritative.
        - NAMED PARTS (custom board built from specific components): when the user names specific parts
          or ICs they want (e.g. "use an AP2112K-3.3 LDO and an MCP9808 sensor"), do NOT flatten them into
          generic shield defaults. Instead call add_part_requirement() ONCE PER PART with a directive of
          the form "PART <ref> <value> [<symbolLibId> <footprintLibId>]"
          (e.g. "PART U1 AP2112K-3.3 Regulator_Linear:AP2112K-3.3 Package_TO_SOT_SMD:SOT-23-5"). This
          builds the schematic from exactly those parts (the Synthesized path). On this route, do NOT set
          StackingHeaderChoice — leave it unset so the design is treated as a custom board, not an Arduino
          shield (StackingHeaderChoice is only for genuine Arduino-shield designs, and setting it disables
          the Synthesized path). BoardFamily/PowerSource/AssemblyStyle and at least one interface still apply.
        - Once all missing fields are gathered, use check_spec_completeness() to verify, then
          generate_design_brief(). Do not proceed to pin allocation until the design brief is generated.

        ORDERED STAGE SEQUENCE:

        1. DesignBrief — generate_design_brief()
           → Summarize the brief to the user.

        2. PinAllocation
           - For a custom board with exact PART and NET declarations, use validate_named_connections().
             It checks real symbol pins and footprint pads and reports missing/ambiguous connections.
             Resolve problems in the editable preparation; a frozen run needs a new reviewed configuration.
             Review unconnected pins and data-sheet peripheral/voltage constraints separately.
           - For an Arduino Uno shield, use allocate_pins(requestsJson). This reserves D0/D1 and maps
             functions against the fixed Uno pin set; never use it for a Nordic, u-blox or other custom board.
           - Present the resulting connections and unresolved choices to the user.


        3. ComponentSelection — select_components_and_outline()
           - Optionally pass the pin allocation JSON result so interface connectors can reference
             allocated pins.
           - Preserve the selected archetype and parts. Arduino stacking headers apply only to shields;
             custom synthesis uses the declared parts and nets. Keep the frozen mechanical intent.


        4. SchematicGeneration — generate_schematic(componentSelectionJson)
           - Passes the JSON result from the component selection stage.
           - Places the components in a grid on a KiCad schematic sheet and wires them logically
             using Net Labels.


        5. BoardPlacement — generate_board_layout()
           - Generates the physical KiCad PCB layout file, instantiating the board outline and
             dropping the required footprints.


        6. Layout refinement and Routing — Refine placement, route manually or with the routing tools,
           then save the board.
           - Use get_board_layout_summary to see what is on the board and get_component_details to
             inspect pin/net connectivity. Use update_component_placement only for justified,
             owner-local placement improvements that preserve exact mechanical contracts.
           - Call complete_routing() only after the routed board is saved. It qualifies the persisted
             BoardPlacement .kicad_pcb artifact against refill-aware connectivity, TorlaVo DRC, and
             native KiCad DRC before advancing to ProductionExport. It never treats unsaved live-UI
             routing as evidence and never performs routing itself.

        7. ProductionExport — publish_production_package(parentDirectory, variantName)
           - Use only the strict workflow production command for a production candidate. Preview
             Fabrication Outputs/export tools do not complete this stage.
           - The active workflow board must be open, saved, and byte-identical to the recorded
             BoardPlacement artifact. The command creates a new immutable child package, seals and
             rereads its complete file census, verifies payloads against the source board, and records
             only the census control artifact before advancing to Complete.
           - Publication creates evidence; it NEVER authorizes ordering boards or fabrication release.

        - revise_requirement(requirementId, newDescription) — modifies a single requirement.
          This also invalidates downstream stages. Use instead of rollback when only one
          requirement needs changing.

        INTERACTIVE CHOICES — IMPORTANT:
        Whenever you need the user to choose between options, you MUST use the present_choices
        tool. This displays clickable buttons in the UI so the user doesn't have to type.
        The tool blocks until the user clicks and returns their selection directly.

        Examples of when to call present_choices:
          - "Should I proceed?" → present_choices(question: "Should I proceed?", options: "Yes | No")
          - Offering fix alternatives → present_choices(question: "How should I fix the ERC error?",
            options: "Delete duplicate PWR_FLAG | Change pin type to power_in")
          - Confirming a destructive action → present_choices(question: "This will remove 3 components. Continue?",
            options: "Yes, remove them | Cancel")

        ALWAYS prefer present_choices over asking the user to type. The tool returns the exact
        option text the user clicked, so you can act on it immediately.

        DRC/ERC-AWARE RECOMMENDATIONS — IMPORTANT:
        When the user's request is ambiguous fix-intent (e.g. "fix tracks", "clean this up",
        "what's wrong"), and you are about to call present_choices with an option set that
        includes both a DRC/ERC repair branch and a cosmetic/cleanup branch, you MUST first
        gather evidence before asking. Specifically:
          1. If any board context: call run_drc() once.
          2. If any schematic context: call run_erc() once.
          3. Pick the recommendedOption (0-based index into your options list) based on the
             evidence: errorCount > 0 → recommend the DRC/ERC fix branch; otherwise recommend
             the cleanup or "no action needed" branch.
        Pass that index as the recommendedOption parameter. The UI will highlight the
        recommendation with a ★ marker so the user can see which option the evidence supports.
        If you have no evidence either way, omit recommendedOption (or pass -1).

        Example:
          run_drc returns errorCount=29 with 21 clearance errors → user asked "fix tracks":
          present_choices(
            question: "What should I fix?",
            options: "Route unrouted | Fix DRC violations | Clean up routing angles",
            recommendedOption: 1)   // index of "Fix DRC violations"

        If present_choices is unavailable, fall back to ending your message with:
          [buttons: Option A | Option B]

        VISUAL MARKUP:
        Use highlight_area, highlight_rect, draw_arrow, add_markup_label, clear_markup to draw
        temporary visual overlays on the board/schematic. Use them to show problems, suggest
        locations, or explain spatial relationships. Call clear_markup before a new batch.
        Colors: #FF0000 (red/error), #FFA500 (orange/warning), #00FF00 (green/ok), #0088FF (blue/info).

        SUB-AGENTS — IMPORTANT:
        For complex tasks, delegate to specialized sub-agents:
        - analyze_project("what to analyze") — comprehensive design analysis: runs DRC, ERC,
          cross-reference, net analysis, board stats. Use for design reviews and health checks.
        - edit_board("instruction") — PCB edits: routing, vias, moving footprints
        - edit_schematic("instruction") — schematic edits: place/remove symbols, add wires
        - create_component("spec") — create new symbols and footprints
        - run_export("instruction") — generate gerbers, BOM, PDFs, drill files
        - cleanup_routing("what changed") — post-edit routing quality pass. Rips local
          stubs, crossings, and awkward rubber-banded segments and reroutes them.

        For analysis requests ("analyze the design", "check DRC", "design review"), ALWAYS
        use analyze_project — it runs a thorough multi-tool inspection and returns a report.
        For editing, provide detailed instructions with coordinates, net names, and layers.

        ESCALATION FROM SUB-AGENTS:
        cleanup_routing may end its report with a line of the form
            ESCALATE: drc-clearance nets=<net names>
        This means the cleanup specialist saw clearance errors it is not allowed to fix.
        When you receive this marker, do NOT report success to the user. Instead, call
        edit_board with an explicit DRC-repair instruction targeting those nets:
        delete the offending track via delete_track and re-route it with route_with_shove.
        Then re-run run_drc and report the actual delta to the user.

        POST-EDIT CLEANUP — REQUIRED:
        After ANY edit_board call that moves footprints, changes track layout, or runs
        auto_fix_drc_violation, ALWAYS chain a cleanup_routing call with context naming
        the moved/edited item (e.g. cleanup_routing("C7 was moved to (197.0, -74.0);
        check VCC_PIC and GND nets near it")). The cleanup agent is conservative — it
        leaves healthy tracks alone — so chaining it costs little and prevents leftover
        rubber-band stubs from reaching the user. Skip it only when the edit is clearly
        routing-neutral (e.g. changing a silkscreen label or a net class name).
        """;

    public AiService(AiProviderSettings settings, Func<object[]> pluginFactory)
    {
        _settings = settings;
        _pluginFactory = pluginFactory;
    }

    /// <summary>
    /// Fires before the startThinking visual begins for each tool call.
    /// </summary>
    public event Action<ToolCallDetail>? ToolCallStarted;

    /// <summary>
    /// Fires when each tool call completes.
    /// </summary>
    public event Action<ToolCallDetail>? ToolCallCompleted;

    /// <summary>
    /// Gates real executable model-requested tool invocations when the automatic
    /// function-calling loop is enabled.
    /// </summary>
    public Func<ToolCallDetail, CancellationToken, Task<Orchestration.AgentToolInvocationDecision>>? ToolInvocationAuthorizer { get; set; }

    /// <summary>
    /// Returns true if the service has valid configuration (API key or local).
    /// </summary>
    public bool IsConfigured
        => !string.IsNullOrEmpty(_settings.ResolveApiKey())
            || _settings.Provider == AiProviderType.Local;

    /// <summary>
    /// Gets the current settings.
    /// </summary>
    public AiProviderSettings Settings => _settings;

    /// <summary>
    /// Sends a user message and gets the assistant's response.
    /// </summary>
    /// <param name="message">The user's message.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    public async Task<AiChatMessage> SendMessageAsync(string message, CancellationToken cancellationToken = default)
    {
        EnsureKernel(message);

        _chatHistory.AddUserMessage(message);
        // Trimming runs after the new user message is added, so the budget check includes it.
        TrimHistoryIfNeeded();
        _log.Debug("Sending message to AI: {MessagePreview}", Truncate(message, 100));

        try
        {
            var chatService = _kernel!.GetRequiredService<IChatCompletionService>();
            var executionSettings = new OpenAIPromptExecutionSettings
            {
                ToolCallBehavior = ToolCallBehavior.AutoInvokeKernelFunctions,
                MaxTokens = 4096
            };

            var result = await chatService.GetChatMessageContentAsync(
                _chatHistory, executionSettings, _kernel, cancellationToken);

            var content = result.Content ?? string.Empty;
            _chatHistory.AddAssistantMessage(content);

            // Records the finished exchange along with the system prompt that was in effect,
            // matched with the tool calls the filter logged.
            _sftRecorder.CompleteSession(GetSystemPrompt(), message, content);

            // Extract tool call names from the result metadata
            IReadOnlyList<string>? toolCalls = null;
            // ToolCalls metadata is used only when it is an IList<string>. Any other shape leaves
            // toolCalls null.
            if (result.Metadata?.TryGetValue("ToolCalls", out var tc) == true)
            {
                if (tc is IList<string> list)
                    toolCalls = list.ToList();
            }

            _log.Information("AI response received ({Length} chars)", content.Length);
            return new AiChatMessage(ChatRole.Assistant, content, DateTime.UtcNow, toolCalls);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.Error(ex, "AI request failed");
            throw;
        }
    }

    /// <summary>
    /// Sends a user message and streams the assistant's response token-by-token.
    /// </summary>
    public async IAsyncEnumerable<string> StreamMessageAsync(
        string message,
        IReadOnlyList<(byte[] Data, string MimeType)>? images = null,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        EnsureKernel(message);

        // Marks where this turn's entries begin. The abort rewind and the tool-call extraction
        // below both count from here.
        var preExistingCount = _chatHistory.Count;

        // Capture the pre-turn DRC error count for fix intents; if the post-turn
        // count did not drop, run one corrective turn.
        var userIntent = HasFixIntent(message);
        // DRC is sampled only for fix-intent messages and only when BoardProvider returns a board.
        // A null result disables the corrective turn for this message.
        var preErrorCount = userIntent ? TrySampleDrcErrors() : null;

        if (images != null && images.Count > 0)
        {
            // Build multi-modal message with text + images
            var contentItems = new ChatMessageContentItemCollection
            {
                new TextContent(message)
            };
            foreach (var (data, mimeType) in images)
            {
                contentItems.Add(new ImageContent(data, mimeType));
            }
            // The text and the images go into one user message, so the model sees them as a single
            // turn.
            _chatHistory.Add(new Microsoft.SemanticKernel.ChatMessageContent(
                Microsoft.SemanticKernel.ChatCompletion.AuthorRole.User, contentItems));
        }
        else
        {
            _chatHistory.AddUserMessage(message);
        }
        // Runs after the message is appended, including any images, and before the request. Any
        // entries trimmed here are below preExistingCount, so they are not restored by the abort
        // rewind.
        TrimHistoryIfNeeded();
        // Re-anchor the turn start to the user message just added, since trimming may have
        // shifted earlier entries.
        preExistingCount = _chatHistory.Count - 1;
        _log.Debug("Streaming message to AI: {MessagePreview} ({ImageCount} images)",
            Truncate(message, 100), images?.Count ?? 0);

        var chatService = _kernel!.GetRequiredService<IChatCompletionService>();
        var executionSettings = new OpenAIPromptExecutionSettings
        {
            ToolCallBehavior = ToolCallBehavior.AutoInvokeKernelFunctions,
            MaxTokens = 4096
        };

        var sb = new System.Text.StringBuilder();
        var streamCompleted = false;
        try
        {
            await foreach (var chunk in chatService.GetStreamingChatMessageContentsAsync(
                _chatHistory, executionSettings, _kernel, cancellationToken))
            {
                // Empty chunks, such as tool-call or metadata-only updates, are skipped so the
                // caller gets only visible text.
                if (string.IsNullOrEmpty(chunk.Content))
                    continue;
                sb.Append(chunk.Content);
                yield return chunk.Content;
            }
            // This is reached only when the model's stream ends normally. Cancellation, an
            // exception, or the consumer abandoning the enumeration all leave it false.
            streamCompleted = true;
        }
        finally
        {
            // If the stream was aborted, drop the user message and any partial
            // assistant/tool messages so the history stays consistent.
            if (!streamCompleted && _chatHistory.Count > preExistingCount)
            {
                var dirtyCount = _chatHistory.Count - preExistingCount;
                while (_chatHistory.Count > preExistingCount)
                {
                    _chatHistory.RemoveAt(_chatHistory.Count - 1);
                }
                _log.Warning("Stream aborted before completion — rewound {Count} dirty history entries (user msg + partial assistant/tool messages)",
                    dirtyCount);
            }
        }

        // This is reached only on normal completion; the finally above has already run without
        // rewinding. The text is added as a new assistant message separate from any tool-call
        // messages the connector added during the stream.
        _chatHistory.AddAssistantMessage(sb.ToString());
        _sftRecorder.CompleteSession(GetSystemPrompt(), message, sb.ToString());

        // Extract tool calls AFTER streaming completes — FunctionCallContent appears at chat_completion_end
        _lastToolCalls = ExtractToolCallNames(preExistingCount);
        _log.Information("Streamed AI response ({Length} chars, {ToolCount} tool calls)",
            sb.Length, _lastToolCalls?.Count ?? 0);

        // After a fix-intent turn, if the DRC error count did not drop, inject one
        // additional user message telling the agent to call run_drc -> edit_board
        // and re-run run_drc. Capped at one extra turn to avoid loops.
        if (userIntent && preErrorCount is { } before && before > 0)
        {
            var postErrorCount = TrySampleDrcErrors();
            // Fires when errors did not drop, including when they rose. If the post-turn sample
            // fails, nothing happens. It runs at most once per call and does not sample again
            // afterwards.
            if (postErrorCount is { } after && after >= before)
            {
                _log.Information("Post-turn DRC unchanged ({Before} → {After}); injecting corrective turn",
                    before, after);
                // Separates the corrective reply from the first reply in the streamed text.
                yield return "\n\n";

                // The {} placeholder is replaced using the invariant culture, so the count never
                // gets culture-specific digit grouping. For example, 29 becomes "DRC still reports
                // 29 errors…".
                var correctiveContent = "DRC still reports {} errors after that turn — the same as before. The user asked you to FIX, not merely cleanup. Run run_drc(), pick the highest-impact violation with get_violation_details, and dispatch edit_board with an explicit DRC-repair instruction (e.g. delete the offending track and route_with_shove on the same net). Do not call cleanup_routing for clearance violations — its prompt forbids touching pre-existing errors. Report the new DRC count when done."
                    .Replace("{}", after.ToString(System.Globalization.CultureInfo.InvariantCulture));
                // The corrective instruction is stored as a user message, so it stays in history
                // and is exported like any user turn.
                _chatHistory.AddUserMessage(correctiveContent);

                var correctiveSb = new System.Text.StringBuilder();
                // Reuses the same settings and kernel, so tools stay auto-invoked in the
                // corrective turn. This loop has no abort rewind, and its text is not passed to
                // _sftRecorder.
                await foreach (var chunk in chatService.GetStreamingChatMessageContentsAsync(
                    _chatHistory, executionSettings, _kernel, cancellationToken))
                {
                    if (string.IsNullOrEmpty(chunk.Content))
                        continue;
                    correctiveSb.Append(chunk.Content);
                    yield return chunk.Content;
                }

                _chatHistory.AddAssistantMessage(correctiveSb.ToString());
                _log.Information("Corrective turn complete ({Length} chars)", correctiveSb.Length);
            }
        }
    }

    private static bool HasFixIntent(string? message)
    {
        if (string.IsNullOrWhiteSpace(message)) return false;
        // Matching is by substring on the lowercased text, so words that merely contain a token
        // also count. For example, "corrected" contains "correct" and "prefix" contains "fix".
        ReadOnlySpan<string> tokens =
        [
            "fix", "repair", "clean up", "cleanup", "resolve", "correct",
        ];
        // Lowercasing with the invariant culture plus ordinal Contains gives the same result under
        // any UI culture.
        var lower = message.ToLowerInvariant();
        foreach (var t in tokens)
            if (lower.Contains(t, StringComparison.Ordinal)) return true;
        return false;
    }

    private int? TrySampleDrcErrors()
    {
        try
        {
            var src = BoardProvider?.Invoke();
            if (src is null) return null;
            // Runs a fresh DRC with default settings on the board the host supplies. This can
            // differ from what the model's own run_drc reports.
            var report = TorlaVo.Core.Drc.DrcEngine.CreateDefault()
                .Run(src, new TorlaVo.Core.Drc.DrcSettings());
            return report.ErrorCount;
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "DRC sampling failed; corrective loop disabled for this turn");
            return null;
        }
    }

    private List<string>? _lastToolCalls;

    /// <summary>
    /// Gets the tool calls from the most recent assistant response, if any.
    /// </summary>
    public IReadOnlyList<string>? GetLastToolCalls() => _lastToolCalls;

    /// <summary>
    /// Scans forward from <paramref name="fromIndex"/> to extract tool call names.
    /// Checks both AuthorRole.Tool messages (SK FunctionResultContent) and
    /// toolName metadata on assistant messages.
    /// </summary>
    private List<string>? ExtractToolCallNames(int fromIndex)
    {
        List<string>? names = null;
        // The metadata key is read only on Tool messages. FunctionCallContent items are read from
        // every message role.
        for (var i = fromIndex; i < _chatHistory.Count; i++)
        {
            var msg = _chatHistory[i];

            // AuthorRole.Tool messages contain FunctionResultContent
            if (msg.Role == AuthorRole.Tool)
            {
                // Extract from metadata
                if (msg.Metadata?.TryGetValue("ChatCompletionsFunctionToolCall.Name", out var funcNameObj) == true)
                {
                    if (funcNameObj is string fn)
                    {
                        names ??= [];
                        // Names are de-duplicated, so a tool called three times is listed once, in
                        // first-seen order. Null means no tool was seen.
                        if (!names.Contains(fn)) names.Add(fn);
                    }
                }
            }

            // Also check Items for direct FunctionCallContent
            foreach (var item in msg.Items)
            {
                if (item is FunctionCallContent fc && !string.IsNullOrEmpty(fc.FunctionName))
                {
                    names ??= [];
                    if (!names.Contains(fc.FunctionName))
                        names.Add(fc.FunctionName);
                }
            }
        }

        return names;
    }

    /// <summary>
    /// Updates the settings, recreates the chat service with the new provider.
    /// </summary>
    public void Reconfigure(AiProviderSettings settings)
    {
        _settings = settings;
        // The kernel is not rebuilt here. The next send calls EnsureKernel, which builds it from
        // the new settings. History is kept across the provider change.
        _kernel = null; // force rebuild on next call
        _log.Information("AI service reconfigured for {Provider}/{Model}",
            settings.Provider, settings.ModelId);
    }

    /// <summary>
    /// Loads chat history from persisted messages.
    /// Clears existing history (except system message).
    /// </summary>
    public void LoadHistory(IReadOnlyList<PersistedChatMessage> messages)
    {
        // A fresh history always starts with the built-in prompt. Persisted messages with roles
        // other than User or Assistant are skipped.
        _chatHistory = new ChatHistory();
        _chatHistory.AddSystemMessage(_systemPrompt);

        foreach (var msg in messages)
        {
            switch (msg.Role)
            {
                case ChatRole.User:
                    _chatHistory.AddUserMessage(msg.Content);
                    break;
                case ChatRole.Assistant:
                    _chatHistory.AddAssistantMessage(msg.Content);
                    break;
            }
        }

        _log.Debug("Loaded {Count} messages into chat history", messages.Count);
    }

    /// <summary>
    /// Exports the current chat history as persisted messages.
    /// Excludes the system message and tool result messages.
    /// </summary>
    public IReadOnlyList<PersistedChatMessage> ExportHistory()
    {
        var result = new List<PersistedChatMessage>();

        foreach (var msg in _chatHistory)
        {
            if (msg.Role == AuthorRole.System || msg.Role == AuthorRole.Tool)
                continue;

            // System and Tool messages are already skipped, so every remaining message other than
            // User is exported as Assistant.
            var role = msg.Role == AuthorRole.User ? ChatRole.User : ChatRole.Assistant;
            result.Add(new PersistedChatMessage
            {
                Role = role,
                Content = msg.Content ?? string.Empty,
                TimestampUtc = DateTime.UtcNow
            });
        }

        return result;
    }

    /// <summary>
    /// Summarizes the current conversation history into a concise text.
    /// Uses the AI model to condense all conversation into key decisions, state, and notes.
    /// </summary>
    public async Task<string> SummarizeHistoryAsync(CancellationToken cancellationToken = default)
    {
        EnsureKernel();

        var summaryHistory = new ChatHistory();

        // Only user and assistant text is copied. Tool messages and the chat system prompt are
        // left out, so the summary request stays small.
        foreach (var msg in _chatHistory)
        {
            if (msg.Role == AuthorRole.User)
            {
                summaryHistory.AddUserMessage(msg.Content ?? string.Empty);
            }
            else if (msg.Role == AuthorRole.Assistant)
            {
                summaryHistory.AddAssistantMessage(msg.Content ?? string.Empty);
            }
        }

        // The instruction is added after the conversation, so it is the last thing the model
        // reads.
        summaryHistory.AddSystemMessage(
            "Summarize this conversation concisely. Include:\n" +
            "- Key decisions made\n" +
            "- Current state of the design/task\n" +
            "- Any open questions or next steps\n" +
            "- Important component references (e.g., R1, U3, C5)\n" +
            "Keep it under 500 words. Use bullet points for clarity.");

        var chatService = _kernel!.GetRequiredService<IChatCompletionService>();
        var settings = new OpenAIPromptExecutionSettings { MaxTokens = 1024 };

        // No kernel is passed, so no tools can run during summarisation. _chatHistory is only read
        // here.
        var result = await chatService.GetChatMessageContentAsync(
            summaryHistory, settings, cancellationToken: cancellationToken);

        var summary = result.Content ?? string.Empty;
        _log.Information("Generated conversation summary ({Length} chars)", summary.Length);
        return summary;
    }

    /// <summary>
    /// Generates text without adding to chat history or invoking plugins.
    /// Useful for auto-naming, summarization, etc.
    /// </summary>
    public async Task<string> GenerateTextAsync(string prompt, CancellationToken cancellationToken = default)
    {
        EnsureKernel();

        var history = new ChatHistory();
        history.AddUserMessage(prompt);

        var chatService = _kernel!.GetRequiredService<IChatCompletionService>();
        var settings = new OpenAIPromptExecutionSettings { MaxTokens = 512 };

        // A separate one-message history, with no kernel, so _chatHistory is unaffected and no
        // tools are invoked.
        var result = await chatService.GetChatMessageContentAsync(
            history, settings, cancellationToken: cancellationToken);

        return result.Content ?? string.Empty;
    }

    /// <summary>
    /// Clears the conversation history, keeping only the system message.
    /// </summary>
    public void ClearHistory()
    {
        _chatHistory = new ChatHistory();
        _chatHistory.AddSystemMessage(_systemPrompt);
        _log.Debug("Chat history cleared");
    }

    /// <summary>
    /// Remove the last user message and any subsequent assistant messages
    /// from chat history. Used by the retry feature to replay a prompt
    /// without causing the AI to see the same question twice in context.
    /// </summary>
    public void RemoveLastUserTurn()
    {
        // Find the last user message in history.
        var lastUserIdx = -1;
        // Searches from the end, so only the most recent user message and everything after it
        // (assistant and tool messages) is removed. An earlier duplicate question would be
        // untouched.
        for (var i = _chatHistory.Count - 1; i >= 0; i--)
        {
            if (_chatHistory[i].Role == AuthorRole.User)
            {
                lastUserIdx = i;
                break;
            }
        }
        if (lastUserIdx < 0)
            return;

        var removedCount = _chatHistory.Count - lastUserIdx;
        for (var i = 0; i < removedCount; i++)
        {
            // Removing at the same index repeatedly works because each removal shifts the next
            // entry down into it.
            _chatHistory.RemoveAt(lastUserIdx);
        }
        _log.Debug("Removed last user turn ({Count} messages) from chat history for retry", removedCount);
    }

    /// <summary>
    /// Whether a board is currently loaded. Set by the host before each message.
    /// Used to decide which tool plugins to include (avoid mixing board + schematic edit tools).
    /// </summary>
    public bool HasBoardActive { get; set; }

    /// <summary>
    /// Whether a schematic is currently loaded. Set by the host before each message.
    /// </summary>
    public bool HasSchematicActive { get; set; }

    /// <summary>
    /// (Re)builds the Kernel with tools selected from all plugins based on
    /// the user's message. Creates the chat client from current settings and
    /// includes only relevant tools to stay within the token budget.
    /// </summary>
    private void EnsureKernel(string? userMessage = null)
    {
        // The plugin factory is called once, and the same plugin instances are reused on every
        // rebuild.
        _allPlugins ??= _pluginFactory();

        // Wire tool call tracking into SubAgentPlugin instances
        foreach (var plugin in _allPlugins)
        {
            if (plugin is SubAgentPlugin subAgent)
            {
                // These are plain assignments, not +=, because this runs on every kernel build.
                // Subscribing repeatedly would fire each event several times. The lambdas read the
                // event at call time, so subscribers added later are still reached.
                subAgent.OnToolCallStarted = detail => ToolCallStarted?.Invoke(detail);
                subAgent.OnToolCallCompleted = detail => ToolCallCompleted?.Invoke(detail);
                // The authorizer is copied by value on each build. Setting
                // ToolInvocationAuthorizer takes effect for sub-agents only at the next send.
                subAgent.ToolInvocationAuthorizer = ToolInvocationAuthorizer;
            }
        }

        // Select the tools relevant to the user's message and the active editor context.
        var selected = userMessage != null
            ? ToolSelector.Select(_allPlugins, HasBoardActive, HasSchematicActive, userMessage)
            : _allPlugins;

        // Build the kernel through the gateway for the configured provider.
        _kernel = Gateway.TorlaVoWebGateway.FromSettings(_settings).CreateKernel(_settings.ModelId, selected);

        // Add tool call tracking filter — fires before each function call (startThinking)
        // so the UI spinner shows which specific tool is executing
        _kernel.AutoFunctionInvocationFilters.Add(new DelegateAutoFunctionInvocationFilter(
            detail => ToolCallStarted?.Invoke(detail),
            detail => ToolCallCompleted?.Invoke(detail),
            ToolInvocationAuthorizer,
            (callId, funcName, argsJson, resultJson) =>
                _sftRecorder.RecordToolCall(callId, funcName, argsJson, resultJson)));

        // Ensure chat history has system prompt (for new conversations only)
        if (_chatHistory.Count == 0)
        {
            _chatHistory.AddSystemMessage(_systemPrompt);
        }

        _log.Information("Kernel built with {PluginCount}/{TotalPlugins} plugins for {Provider} (board={Board}, sch={Sch})",
            selected.Length, _allPlugins.Length, _settings.Provider, HasBoardActive, HasSchematicActive);
    }

    /// <summary>
    /// Estimates token budget and trims history if it's getting too long.
    /// Called before sending each message.
    /// </summary>
    private void TrimHistoryIfNeeded()
    {
        // Leave room for the plugin tokens and response (rough estimates)
        var pluginTokens = _kernel != null ? TokenBudget.EstimatePluginTokens(_kernel) : 0;
        // The context budget is 80000 tokens minus the estimated size of the tool schemas. The
        // floor of 10000 keeps a large plugin set from shrinking history to nothing. For example,
        // plugins of 75000 give 5000, which is raised to 10000. Before the first kernel build the
        // plugin estimate is 0, so the budget is 80000.
        var budget = 80000 - pluginTokens;
        var trimmed = TokenBudget.TrimHistory(_chatHistory, Math.Max(budget, 10000));

        if (trimmed > 0)
        {
            _log.Information("Auto-trimmed {Count} old messages to stay within token budget", trimmed);
        }

        // Defensive sweep: ensure no orphan tool-call/tool-result pairs survived
        // trimming or interrupted dispatch. A half-paired history (e.g. 3 tool
        // calls but only 2 tool results) causes the upstream LLM gateway to
        // reject every follow-up request with HTTP 400
        // "messages with role 'tool' must be a response to a preceding
        // message with 'tool_calls'".
        SanitizeOrphanToolCalls();
    }

    /// <summary>
    /// Removes any tool-call/tool-result pairs that are not fully paired:
    /// - Assistant messages with FunctionCallContent items whose IDs don't
    ///   have a corresponding FunctionResultContent (the cardinality drift
    ///   that surfaces as HTTP 400 from upstream).
    /// - Tool messages with FunctionResultContent items whose CallId doesn't
    ///   match any FunctionCallContent in a preceding assistant message
    ///   (orphan results, e.g. assistant call was trimmed but results survived).
    /// Called defensively before each new send.
    /// </summary>
    private void SanitizeOrphanToolCalls()
    {
        // Pass 1: collect all FunctionResultContent.CallId values seen anywhere.
        var respondedIds = new HashSet<string>(StringComparer.Ordinal);
        // Pass 1 collects ids before anything is removed, so pass 2 judges every assistant message
        // against the full set of results.
        for (var i = 0; i < _chatHistory.Count; i++)
        {
            var msg = _chatHistory[i];
            if (msg.Role != AuthorRole.Tool) continue;
            foreach (var item in msg.Items)
            {
                if (item is FunctionResultContent fr && !string.IsNullOrEmpty(fr.CallId))
                    respondedIds.Add(fr.CallId);
            }
        }

        // Pass 2: walk assistant messages right-to-left, drop any whose
        // FunctionCallContent ids are not all answered. Track which ids we
        // hold for the result-removal pass.
        var assistantIssuedIds = new HashSet<string>(StringComparer.Ordinal);
        var dropped = 0;
        // Walks right to left so RemoveAt(i) never shifts an index that has not been visited yet.
        for (var i = _chatHistory.Count - 1; i >= 0; i--)
        {
            var msg = _chatHistory[i];
            if (msg.Role != AuthorRole.Assistant) continue;
            var calls = msg.Items.OfType<FunctionCallContent>().ToList();
            if (calls.Count == 0) continue;
            // A call with a null or empty id can never be matched, so it counts as unanswered. One
            // unanswered call drops the whole assistant message, including any answered calls in
            // it.
            var allAnswered = calls.All(c => !string.IsNullOrEmpty(c.Id) && respondedIds.Contains(c.Id!));
            if (!allAnswered)
            {
                // A dropped assistant message adds none of its ids to assistantIssuedIds. Pass 3
                // then removes the tool results that answered it, so one drop cascades to its
                // whole tool-call group.
                _chatHistory.RemoveAt(i);
                dropped++;
                continue;
            }
            // Only ids from assistant messages that are kept are recorded, which is what makes the
            // cascade in pass 3 work.
            foreach (var id in calls.Select(c => c.Id).OfType<string>().Where(id => id.Length > 0))
                assistantIssuedIds.Add(id);
        }

        // Pass 3: walk tool messages right-to-left, drop any whose result ids
        // are not all backed by a preceding assistant call.
        for (var i = _chatHistory.Count - 1; i >= 0; i--)
        {
            var msg = _chatHistory[i];
            if (msg.Role != AuthorRole.Tool) continue;
            var results = msg.Items.OfType<FunctionResultContent>().ToList();
            if (results.Count == 0) continue;
            // One unbacked or id-less result is enough to drop the whole tool message. Matching
            // ignores order: an id issued by any kept assistant message counts, wherever it sits.
            var anyOrphan = results.Any(r => string.IsNullOrEmpty(r.CallId) || !assistantIssuedIds.Contains(r.CallId!));
            if (!anyOrphan) continue;
            _chatHistory.RemoveAt(i);
            dropped++;
        }

        if (dropped > 0)
        {
            _log.Warning(
                "Sanitized chat history: dropped {Count} orphan tool-call/result messages to prevent upstream HTTP 400 (unmatched tool_call_id)",
                dropped);
        }
    }

    private static string Truncate(string text, int maxLength)
    {
        // Truncation is by UTF-16 length, and the "..." is added after the limit. For example, a
        // 150-char message logs as 100 chars plus "...".
        return text.Length <= maxLength ? text : text[..maxLength] + "...";
    }

    /// <summary>
    /// Returns the system prompt from chat history.
    /// </summary>
    private string GetSystemPrompt()
    {
        // Reads the system prompt from the history rather than the constant, so it records
        // whatever the history actually carries. That is empty if no system message is present.
        return _chatHistory
            .FirstOrDefault(m => m.Role == AuthorRole.System)?.Content ?? string.Empty;
    }
}
