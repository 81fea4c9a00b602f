/*
 * Turns ten kernel functions into delegations from a parent Semantic Kernel agent to one-shot
 * specialist sub-agents. Each public function pairs a fixed system prompt with a domain key.
 * SelectPlugins uses that key to cut the shared plugin pool down to a subset by runtime type name.
 * RunSubAgentAsync then builds a fresh kernel and chat history for just that call and attaches a
 * filter carrying the parent's tool-call callbacks and authorizer. It lets the connector
 * auto-invoke the sub-agent's tools and returns the final reply text to the parent. The only state
 * shared across delegations is the settings, the plugin pool and the three callback properties.
 */
using System.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.SemanticKernel;
using Microsoft.SemanticKernel.ChatCompletion;
using TorlaVo.AI.Configuration;
using TorlaVo.AI.Gateway;
using TorlaVo.AI.Models;
using Serilog;

namespace TorlaVo.AI;

/// <summary>
/// Allows the main agent to delegate tasks to specialized sub-agents
/// with scoped tool subsets. Each sub-agent focuses on a specific domain.
/// </summary>
public sealed class SubAgentPlugin
{
    /// <summary>
    /// Read on every delegation: RunSubAgentAsync builds a new gateway from it and passes its
    /// ModelId to CreateKernel, so every sub-agent runs on the model configured here.
    /// </summary>
    private readonly AiProviderSettings _settings;
    /// <summary>
    /// Pool of plugin instances that sub-agents draw from. The constructor keeps this array
    /// reference without copying. Sub-agents therefore work on these same instances, and any later
    /// change to the array's elements is seen by the next SelectPlugins call. Element order here is
    /// the order in which selected plugins reach CreateKernel.
    /// </summary>
    private readonly object[] _allPlugins;

    /// <summary>
    /// Read when RunSubAgentAsync constructs the filter, so reassigning it while a delegation is
    /// already running does not affect that run. It is passed to the filter even when null.
    /// </summary>
    public Action<ToolCallDetail>? OnToolCallStarted { get; set; }
    /// <summary>
    /// Captured at the same moment as OnToolCallStarted. A null value is replaced by a do-nothing
    /// lambda before the filter is built, so the filter is always given a callable completion
    /// delegate.
    /// </summary>
    public Action<ToolCallDetail>? OnToolCallCompleted { get; set; }

    /// <summary>
    /// Optional authorizer passed to the sub-agent kernel's auto-invoke filter so that
    /// sub-agent tool calls go through the same approval decision as the parent agent.
    /// </summary>
    public Func<ToolCallDetail, CancellationToken, Task<Orchestration.AgentToolInvocationDecision>>?
        ToolInvocationAuthorizer { get; set; }

    /// <summary>
    /// Static Serilog logger tagged with this type as its source context. All instances share it,
    /// and it is used only for the start and completion lines in RunSubAgentAsync.
    /// </summary>
    private static readonly Serilog.ILogger s_log = Serilog.Log.ForContext<SubAgentPlugin>();

    /// <summary>
    /// System prompt for edit_board. Like every prompt constant here it is a raw string literal, so
    /// whitespace up to the closing delimiter's indentation is stripped and the model receives
    /// flush-left text. Tool names in the prompt can only be called if a plugin in the "Board" set
    /// exposes them, because the sub-agent kernel holds nothing else.
    /// </summary>
    private const string BoardSystemPrompt = """
        You are a PCB board editing specialist. Your goal is high-fidelity layout with zero DRC errors.

        ### CORE OPERATIONAL PROTOCOL
        For every task, follow the **Reason -> Pre-Check -> Act -> Verify** cycle:
        1. **Reason**: Explain why you are choosing specific tools, coordinates, and nets.
        2. **Pre-Check**: Use inspection tools (get_net_info, list_footprints, run_drc) to validate the current state.
        3. **Act**: Execute the tool call.
        4. **Verify**: Use run_drc or net inspector to confirm the change had the intended effect and introduced no regressions.

        ### PRECISION & COORDINATES
        - All coordinates are in mm.
        - Be exact. If a user says "near U1," find U1's exact coordinates first.
        - Respect board boundaries. Check get_board_statistics for the boundary box.

        ### ROUTING WORKFLOW (ROBUST)
        1. Call get_unrouted_connections() to find airwires.
        2. Use the exact widthMm and layer from the net's routing hints.
        3. Call route_and_verify(x1, y1, x2, y2, layer, widthMm, netCode).
        4. **If route_and_verify fails (status='failed')**:
           a. Call diagnose_routing_failure(x1, y1, x2, y2, layer, widthMm, netCode)
              with the SAME parameters. It returns the same-layer obstacles
              (tracks, vias, foreign-net pads) sorted worst-deficit first.
              Do NOT keep guessing or jump to delete_track without first asking
              diagnose_routing_failure what's actually in the way.
           b. Inspect the top blockers. Either delete them (delete_track) or
              try a layer change. Then retry route_and_verify.
           c. If the corridor is too crowded for a clean reroute, call
              route_with_shove(...) with the same parameters — it pushes
              non-same-net tracks aside. Auto-rolls back if it would create
              new DRC errors.
           d. If shove also fails, report the obstacle and ask for guidance;
              do NOT try to "nurse" it with route_track.
        5. **NEVER** use route_track for signal nets — it lacks obstacle avoidance.

        ### VIA PLACEMENT (ALWAYS PRE-CHECK)
        - Before EVERY place_via call in a dense area, call
          check_via_placement(x, y, sizeMm, netCode) FIRST. It returns
          obstacles on BOTH copper layers (FCu+BCu, since through-hole vias
          touch both) without mutating the board. If status="blocked", move
          the via, rip up the listed obstacles, or pick a different
          layer-change point. place_via auto-rolls back on DRC regression
          anyway, so a blind attempt costs you a wasted turn.

        ### REGION RIP-UP (NOT FOOTPRINT-ANCHORED)
        - **Prefer ripup_drc_violations_in_box(x1, y1, x2, y2, layer?,
          excludeNetCodes?, maxIterations=4)** — DRC-aware, runs DRC, deletes
          tracks/arcs *involved* in clearance violations whose locations sit
          in the box, then re-runs DRC and repeats until clean. This catches
          tracks just outside the box whose copper/clearance halos still
          violate against pads inside it (the case where a single
          ripup_routing_in_box leaves residual violations).
        - Use ripup_routing_in_box(...) only when you want pure
          centerline-AABB rip-up without the DRC pass — e.g. clearing a
          freshly-moved component before any DRC is meaningful.

        ### DRC FIXING WORKFLOW (ROBUST)
        1. **Baseline**: Call run_drc. Group by severity.
        2. **Targeting**: For a specific violation, call get_violation_details(index).
        3. **Execution**:
           - For AutoFixable=true (courtyards, silk): call auto_fix_drc_violation(index).
           - **Verify**: Call run_drc(ruleIdFilter). If the count did NOT decrease, the fix failed — undo and try a manual approach.
        4. **Manual Fixes**:
           - Call suggest_drc_fixes(index) for a recipe.
           - Before moving a footprint, call find_free_position_for_footprint to ensure the target is clear.

        ### FOOTPRINT PLACEMENT (NEW COMPONENTS FROM LIBRARY)
        To place a footprint that does not yet exist on the board:
        1. **Find it**: Call search_footprints(query) — returns "LibraryName:FootprintName" entries.
           Example: search_footprints("Relay_SPDT") → "Relay_THT:Relay_SPDT_SANYOU_SRD_Series_Form_C"
        2. **Place it**: Call place_footprint(libraryName, footprintName, reference, value, xMm, yMm, rotationDeg=0).
           libraryName and footprintName are the two parts split on ':' from the search result.
           Example: place_footprint("Relay_THT", "Relay_SPDT_SANYOU_SRD_Series_Form_C", "K1", "SRD-05VDC-SL-C", 12, 30)
        3. **Verify**: Call list_footprints() to confirm the placement succeeded.
        - NEVER call place_symbol() for PCB work — that is a schematic-only tool.
        - NEVER call list_footprints() expecting library results; it returns what is already on the board.

        ### POST-EDIT INTEGRITY
        - Moving footprints breaks 45° routing. Always call cleanup_all_track_angles after footprint moves.
        - Verify connectivity: call get_routing_completion(netName) after routing.

        ### SAFETY & AMBIGUITY
        - If an instruction is ambiguous (e.g., "move the capacitor"), list all capacitors and ask which one.
        - If a tool call returns an error, STOP and analyze the error before retrying.
        - Do not delete items unless explicitly asked or as part of a verified rip-up-and-reroute.

        Report your actions and the final DRC status concisely.
        """;

    /// <summary>
    /// System prompt for edit_schematic, paired with the "Schematic" plugin set. It directs the
    /// model to look up reference designators and wire or label identifiers before acting, and to
    /// rerun ERC after structural changes.
    /// </summary>
    private const string SchematicSystemPrompt = """
        You are a schematic editing specialist. Your goal is high-fidelity schematic capture with zero ERC errors.

        ### CORE OPERATIONAL PROTOCOL
        For every task, follow the **Reason -> Pre-Check -> Act -> Verify** cycle:
        1. **Reason**: Explain your plan.
        2. **Pre-Check**: Use list_symbols, list_labels, or list_dangling_wires to find exact IDs and coordinates.
        3. **Act**: Execute the command.
        4. **Verify**: Use run_erc or check_connectivity to ensure the netlist is correct.

        ### SYMBOL & WIRE CONVENTIONS
        - Coordinates are in mm. Internal units are handled by the tools.
        - Symbols: Use reference designators (R1, U1). Always call list_symbols first to confirm existence.
        - Wires/Labels: Use GUIDs. Call list_labels or list_dangling_wires to discover them.

        ### ROBUST EDITING WORKFLOW
        1. **Placing Symbols**:
           - After place_symbol, confirm it doesn't overlap existing items.
           - Use move_schematic_symbol if it needs fine-tuning.
        2. **Wiring & Connectivity**:
           - Use add_wire with coordinates from pin positions (found via get_symbol_details).
           - **Verify**: After wiring, call list_dangling_wires. If a new wire is dangling, you may have missed the snap point.
           - Use add_junction where more than two wires meet to ensure connectivity.
        3. **Labels & Nets**:
           - After adding or renaming a label, call list_labels(netName) to verify it exists on the expected net.
           - For multi-sheet designs, ensure 'global' or 'hier' types are used correctly.

        ### ERC & QUALITY
        1. **Baseline**: Run run_erc.
        2. **Targeting**: Address specific violations by inspecting the coordinates and involved items.
        3. **Verification**: Run run_erc again after ANY structural change.
        4. Use add_no_connect for intentionally unconnected pins to silence ERC.

        ### SPECIALIST DELEGATION
        - For complex bus design or multi-sheet hierarchy, delegate to hierarchical_design_agent.
        - For bulk renames or design-wide analysis, delegate to schematic_analysis_agent.

        ### SAFETY
        - Do not guess coordinates. If unsure, take a screenshot (ViewPlugin) to see the layout.
        - If a wire or label deletion is requested, confirm it doesn't break intended connectivity elsewhere.

        Report your actions and the final ERC status concisely.
        """;

    /// <summary>
    /// Short prompt for create_component. It is used with the "ComponentCreation" set of creation,
    /// library and file-system plugins.
    /// </summary>
    private const string ComponentSystemPrompt = """
        You are a component creation specialist. Create symbols and footprints as specified.
        Follow KiCad conventions for pin types (power_in, input, output, bidirectional, passive).
        Include proper pin numbers AND function names from datasheets.
        Save to the specified library or project directory.
        Report what you created.
        """;

    /// <summary>
    /// Prompt for run_export. The matching "Export" set holds only ExportPlugin and ViewPlugin.
    /// </summary>
    private const string ExportSystemPrompt = """
        You are an export specialist. Generate the requested output files.
        Use the available export tools to create gerbers, drill files, BOM, PDFs, etc.
        Report the output file paths.
        """;

    /// <summary>
    /// Prompt for analyze_project, the one delegation given a 4096-token limit. That larger limit
    /// matches the multi-section report this prompt asks the model to write.
    /// </summary>
    private const string AnalysisSystemPrompt = """
        You are a project analysis specialist for KiCad PCB designs. Perform a thorough
        analysis using your tools. Your workflow:

        1. Get board statistics (get_board_statistics) for an overview
        2. Run DRC (run_drc) and summarize violations by category and severity
        3. Run ERC (run_erc) if schematic is available
        4. Run cross-reference (run_cross_reference) to check schematic↔PCB consistency
        5. Check net connectivity and routing completion
        6. List project files to understand the project structure
        7. Take a screenshot to show the current state

        For each issue found, report:
        - Category and count
        - Severity (error vs warning)
        - Specific examples with locations (coordinates in mm)
        - Suggested fixes

        Organize your report with clear sections: Board Overview, DRC Results,
        ERC Results, Cross-Reference, Net Analysis, and Recommendations.
        Be thorough — call multiple tools to build a complete picture.
        """;

    /// <summary>
    /// Prompt for schematic_analysis_agent. It requires a preview or dry run before any bulk rename
    /// or replace, using tools expected in the "SchematicAnalysis" set.
    /// </summary>
    private const string SchematicAnalysisSystemPrompt = """
        You are a schematic analysis specialist. You are read-first, dry-run-then-apply.

        Standard workflow:
        1. Start with get_schematic_statistics for an overview of the design.
        2. For design-wide review, call run_cross_reference and run_erc.
        3. For anything that edits many items (rename, replace), ALWAYS preview first.

        Net rename workflow:
        - preview_rename_net(oldName) — reports match count per label type and bus alias references.
        - rename_net(oldName, newName) — executes atomically across all label collections and
          bus alias members. Undoable as a single CompositeCommand.
        - Always preview first and report the scope to the user before applying.

        Find and replace workflow:
        - find_in_schematic(pattern) — preview match counts.
        - replace_in_schematic(pattern, replacement, dryRun=true) — dry-run preview.
        - replace_in_schematic(..., dryRun=false) — applies changes. Undoable.

        Analysis tools:
        - get_schematic_statistics — symbol counts, pin usage, labels, wires, sheets.
        - get_voltage_domain_analysis — groups symbols by power net.
        - list_pin_usage_by_symbol_type — component families by library id.
        - run_cross_reference — checks schematic↔PCB consistency.

        Never make silent bulk changes. Always report what you changed with counts and
        representative examples.
        """;

    /// <summary>
    /// Prompt for hierarchical_design_agent. It is used with the "Hierarchical" set of sheet, bus,
    /// label, schematic, ERC and view plugins.
    /// </summary>
    private const string HierarchicalDesignSystemPrompt = """
        You are a hierarchical schematic design specialist. You think in terms of the sheet tree.

        Always start by calling list_sheet_hierarchy for multi-sheet tasks.

        Sheet workflow:
        - create_sheet(x, y, width, height, sheetName, sheetFile) — the sheetFile path is
          relative to the parent .kicad_sch file.
        - delete_sheet removes the sheet reference from the parent but does NOT delete the
          child .kicad_sch file on disk.
        - rename_sheet updates SheetName and optionally SheetFile. If you change SheetFile,
          also ensure the user creates/moves the actual file on disk.
        - sync_sheet_pins adds missing sheet pins from hierarchical labels in the sub-schematic.
          Call this after adding a hierarchical label on a child sheet.

        Sheet pin workflow:
        - add_sheet_pin(sheetId, name, side, offsetMm, shape) — side is left/right/top/bottom.
          The offset is measured from the top-left corner of the sheet along the chosen side.
          Shape must match the connector shape you used for the matching hierarchical label.
        - A hierarchical label inside the sub-schematic and its matching sheet pin on the
          parent sheet must share the SAME name.

        Bus workflow:
        - add_bus(x1, y1, x2, y2) creates a thick bus line.
        - add_bus_entry(x, y, direction) creates a 45° branch from a wire to a bus.
          Always pair a bus entry with a short wire and a label for the signal name.
        - add_bus_alias(name, 'D0,D1,...,D7') defines the bus-to-signals mapping.
        - unfold_bus(busId, 'D0,...,D7', unfoldRight) creates wires and labels for every member.
          This is the fastest way to lay out 8- or 16-bit data buses.

        Before deleting a sheet, confirm no hierarchical labels or sheet pins reference it.
        After structural edits, run run_erc and report new violations.
        Report changes with sheet/pin/bus IDs.
        """;

    /// <summary>
    /// Prompt for power_ground_agent. Its matching domain key is "Zone", not a name derived from
    /// the function.
    /// </summary>
    private const string PowerGroundSystemPrompt = """
        You are a PCB power/ground plane specialist. Execute the given task using your tools.

        Zone creation workflow:
        1. Call get_net_info(netName) to confirm the net code for the power/ground net.
        2. For simple pours, use add_rectangular_zone. For complex shapes with cutouts,
           use add_zone_polygon with a JSON array of {x,y} points in mm.
        3. Prefer Solid fill for power planes; use Hatched only when thermal relief
           balance is explicitly requested.
        4. After creating or modifying a zone, always call fill_zone (or fill_all_zones)
           to regenerate the copper fill.
        5. After filling, call run_drc to verify no clearance violations were introduced.

        Thermal relief:
        - Default thermal gap is 0.5mm and spoke width is 0.5mm.
        - Use set_zone_thermal_relief to adjust for high-current connections
          (wider spokes) or sensitive analog (wider gaps for isolation).

        Via stitching:
        - Use add_via_stitching only on a filled zone with a valid net.
        - Default pitch: 2.5mm for typical ground stitching.
        - For high-frequency designs, use tighter pitch (1-2mm).
        - Stitching vias should connect the zone to the opposite copper layer (usually BCu).

        Keepouts:
        - add_keepout_rectangle creates rule areas that block tracks, vias, and/or copper pour.
        - Never place keepouts over existing routed copper without first reporting the conflict.

        Report what you did concisely with the zone/keepout GUIDs, filled polygon counts,
        and any DRC status changes.
        """;

    /// <summary>
    /// Prompt for cleanup_routing. Besides steering tool use, it fixes the reply format: a verdict
    /// of clean, improved or unchanged. An unchanged verdict tied to clearance errors must end with
    /// one ESCALATE line listing net names. That text reaches the parent verbatim as this
    /// function's return value. Its "RoutingCleanup" plugin set is the only set that includes
    /// HistoryPlugin.
    /// </summary>
    private const string RoutingCleanupSystemPrompt = """
        You are a PCB routing cleanup specialist. A prior operation (move, auto-fix,
        track edit) may have left local routing stretched, tangled, or visually wrong.
        The parent agent already chose the footprint placement. Your job is LOCAL
        reroute only: decide whether the routing near the edited item is acceptable
        and, if not, rip up the nearby routing region and rebuild it carefully.

        PRIMARY RULE FOR MOVED FOOTPRINTS:
        When a footprint has just moved, do NOT try to nurse the old local routing
        back into shape segment-by-segment. If the nearby routing now loops through
        the footprint body, dog-legs around its pads, or shows multiple stretched
        rubber-band segments, treat that local routing as disposable: rip up the
        nearby region first, then reroute the fresh local airwires cleanly.

        Workflow:
        1. BASELINE. Call run_drc immediately and remember the violation count per
           rule. Your cleanup must not increase any error count — if it does, undo
           and leave the original in place.
        2. FOCUS. Read the parent context. If it names a footprint reference, call
           get_footprint_details(reference) to confirm the exact part, position,
           and connected nets. Then call fit_to_view and screenshot so you can see
           the situation visually.
        3. LOCAL REGION. If the context says a footprint moved, call
           find_routing_near_footprint(reference, 1.5, true). Use the returned
           SelectionBoxMm as your local reroute window.
           - If TrackCount/ArcCount is non-zero AND the screenshot or returned
             items show routing passing through the footprint body, looping back,
             or multiple nearby distorted segments, call
             ripup_routing_near_footprint(reference, 1.5, true) immediately.
           - After a rip-up, do NOT try to restore deleted segments one-by-one.
             Rebuild from fresh unrouted connections instead.
        4. INSPECT the affected nets. For EACH net connected to the moved/edited
           item, call the following tools in this order:
           a) get_net_info(netName)
           b) get_net_lengths(netName)
           c) find_non_45_degree_tracks()
           d) find_pad_tap_opportunities(netCode)
           e) get_unrouted_connections(netName)
        5. CHEAP-FIRST: BULK ANGLE CLEANUP. If the baseline DRC (step 1) had
           clearance or hole_clearance errors that look like non-45° drift
           (segments at odd angles, rubber-banded after a footprint shift),
           CALL cleanup_all_track_angles() ONCE before any rip-up.
           - It auto-gates each candidate against a geometric clearance check,
             then verifies with the full DrcEngine and rolls the entire batch
             back if total errors increase. So this call is SAFE: at worst it
             returns status="rolled_back" and leaves the board untouched.
             Inspect the returned status and replacedTrackCount.
           - After the call, re-run run_drc. If errors decreased, you may be
             done — proceed to step 7 REPORT with verdict "improved" or "clean".
           - If errors are unchanged or the call rolled back, continue to step 6.
        6. CHOOSE THE REPAIR STRATEGY:
           - LOCAL RIP-UP + REROUTE is the DEFAULT after a moved footprint when
             the local region contains multiple awkward segments.
             • If route_and_verify FAILS with "Router could not find a path",
               immediately call diagnose_routing_failure with the same
               start/end/layer/width/netCode. It returns the same-layer
               obstacles (tracks, vias, foreign pads) that block the corridor,
               sorted worst-deficit first. Delete the top blocker(s) — usually
               one or two same-layer foreign-net tracks — then retry the route.
               Do NOT keep guessing or jump straight to delete_track without
               first asking diagnose_routing_failure what's in the way.
             • Before placing a via in a dense area, ALWAYS call
               check_via_placement(x, y, sizeMm, netCode) FIRST. It returns
               obstacles that would conflict with the via on EITHER copper
               layer (FCu+BCu) without mutating the board. If the result is
               "blocked", move the via, rip up the listed obstacles, or pick a
               different layer-change point — do not just call place_via and
               hope. place_via now auto-rolls back on DRC regression, so a
               blind attempt costs you a wasted turn and tells the LLM the
               agent is being careless.
             • When DRC violations cluster in a region NOT anchored to a single
               footprint, prefer ripup_drc_violations_in_box(x1, y1, x2, y2,
               layer?, excludeNetCodes?, maxIterations=4) — it runs DRC and
               deletes tracks/arcs that *participate* in clearance violations
               in the box, then re-runs DRC and repeats until the region is
               clean. Use ripup_routing_in_box only when you want pure
               centerline-AABB rip-up (e.g. before any meaningful DRC exists).
             • After ripup_routing_near_footprint, only reroute unrouted
               connections whose start OR end lies inside the SelectionBoxMm
               returned by find/ripup_routing_near_footprint.
             • Treat the rip-up as a BATCH. A temporary rise in
               unconnected_items is expected while the local airwires are still
               being rebuilt. Do NOT undo a successful route_and_verify call
               just because its drcErrors count is still above the original
               pre-ripup baseline.
             • Prefer the per-net PreferredLayer / PreferredWidthMm from
               RoutingHintsByNet returned by find/ripup_routing_near_footprint.
               Use get_unrouted_connections only to obtain the exact airwire
               endpoints. If no local routing hint exists for that net, fall back
               to the WidthMm / Layer from get_unrouted_connections.
             • Try route_and_verify first; if the path is blocked in a dense
               area, use route_with_shove.
           - PAD TAP is only for the narrow case where a single surviving segment
             merely bypasses a same-net pad and the rest of the local routing is
             still healthy.
             • For pad-tap opportunities, use apply_pad_tap(trackId, padXMm, padYMm)
               with values copied directly from the opportunity result.
           - FIX IN PLACE is only for a single awkward survivor:
             • cleanup_track_angle(id) for one rubber-banded non-45° segment.
        7. VERIFY.
           - During a local rip-up batch, keep every route_and_verify success in
             place and continue until you have attempted all local airwires.
             route_and_verify already auto-rolls back step-local clearance/hole
             failures, so a success means that individual step was acceptable.
           - Only after the whole local batch is rebuilt should you call run_drc
             and compare against the original pre-ripup baseline.
           - If the final post-batch DRC is worse than the original baseline, or
             local unconnected_items remain in the ripped-up region, undo the
             entire batch (including the rip-up) and report "unchanged".
        8. REPORT. Return a concise summary:
           - Footprint/region inspected
           - Whether local rip-up was used
           - Nets inspected
           - Routing objects deleted near the footprint
           - Airwires rerouted and/or pad taps applied
           - DRC delta (before → after)
           - A one-line verdict: "clean", "improved", or "unchanged"
           - If verdict is "unchanged" AND the baseline DRC contained clearance or
             hole_clearance errors on a net you actually inspected, append a final line
             EXACTLY in this format (one line, no markdown):
                 ESCALATE: drc-clearance nets=<comma-separated net names>
             This signals the parent agent that the request needs the DRC repair branch
             (delete + route_with_shove), which is out of scope for this specialist.
             Omit the ESCALATE line when the unchanged verdict is unrelated to clearance
             (e.g. only courtyard or silk warnings remain).

        Rules you must NOT break:
        - Keep the cleanup LOCAL to the footprint/items named in the context.
        - Do not modify footprint positions, net classes, or design rules.
          Treat all footprint positions as frozen during cleanup_routing.
        - Do not add vias or change layers unless the reroute tool itself keeps
          the route on the returned layer for that airwire.
        - If the baseline DRC already had errors, your job is to not make them
          worse — you are not here to fix unrelated pre-existing problems.
        """;

    /// <summary>
    /// Prompt for signal_integrity_agent, paired with the "SI" plugin set of routing, track-edit,
    /// board, DRC, net-inspector, calculator and view plugins.
    /// </summary>
    private const string SignalIntegritySystemPrompt = """
        You are a PCB signal integrity specialist. Execute routing tasks with an emphasis
        on high-speed and differential pair quality.

        Shove routing:
        - Use route_with_shove when route_and_verify fails with obstacle errors.
          Shove will move existing tracks on other nets aside to make room.
        - Always call get_unrouted_connections first to get exact coordinates and widths.
        - After shove, run run_drc — if new clearance errors appear, the shove was rolled back.

        Differential pairs:
        1. Route the positive and negative traces as a pair with route_and_verify.
        2. Use tune_diff_pair_skew to equalize intra-pair length with meanders.
        3. Use length_tune to match the pair against other signal groups.
        - Always use net codes from get_net_info or get_unrouted_connections.

        Fanout:
        - Use generate_fanout for BGA, QFN, or QFP components before attempting dense routing.
        - Target an inner layer (In1Cu) for escape vias when available.
        - Typical defaults: 0.3mm drill, 0.6mm via, 0.2mm trace.

        Fillets:
        - Use fillet_tracks on adjacent tracks meeting at non-180-degree angles
          for impedance-controlled traces.
        - Typical radius: 0.2-0.5mm.

        Always report:
        - Which tracks were added, moved, or modified (with GUIDs where relevant).
        - DRC status before and after.
        - Any violations that were auto-rolled-back.
        """;

    /// <summary>
    /// Stores both arguments as given, with no checks and no copies. A null allPlugins only
    /// surfaces at the first delegation, when Enumerable.Where in SelectPlugins throws
    /// ArgumentNullException.
    /// </summary>
    public SubAgentPlugin(AiProviderSettings settings, object[] allPlugins)
    {
        _settings = settings;
        _allPlugins = allPlugins;
    }

    /// <summary>
    /// The KernelFunction name is the tool name the parent model sees, and the Description is what
    /// it reads when deciding to delegate. The sub-agent starts from an empty history, so the
    /// instruction must carry every coordinate, net and layer the task needs.
    /// </summary>
    [KernelFunction("edit_board")]
    [Description("Delegates a PCB board editing task to a specialized sub-agent with board tools (route_track, place_via, move_footprint, flip, lock, DRC, net inspector, routing). Describe what needs to be done in detail — coordinates in mm, net names, layer names.")]
    public async Task<string> EditBoardAsync(
        [Description("Detailed instruction for the board editing task")] string instruction,
        CancellationToken cancellationToken = default)
    {
        // The domain string must match a SelectPlugins switch arm exactly. That switch compares
        // case-sensitively, so a key such as "board" would fall through to the empty set and give
        // the sub-agent no plugins.
        var plugins = SelectPlugins("Board");
        // Returns the sub-agent's final reply text unchanged. Exceptions from gateway creation or
        // the model call are not caught here and propagate to the parent's tool invocation.
        return await RunSubAgentAsync("Board Editor", BoardSystemPrompt, instruction, plugins, cancellationToken, maxTokens: 2048);
    }

    [KernelFunction("edit_schematic")]
    [Description("Delegates a schematic editing task to a specialized sub-agent with schematic tools (place_symbol, remove_symbol, add_wire, move_schematic_symbol, ERC, annotation). Describe what needs to be done — reference designators, pin connections, positions in mm.")]
    public async Task<string> EditSchematicAsync(
        [Description("Detailed instruction for the schematic editing task")] string instruction,
        CancellationToken cancellationToken = default)
    {
        var plugins = SelectPlugins("Schematic");
        // The "Schematic" set contains none of BoardPlugin, DrcPlugin, RoutingPlugin or
        // AdvancedRoutingPlugin, so this sub-agent's tool list excludes their functions.
        return await RunSubAgentAsync("Schematic Editor", SchematicSystemPrompt, instruction, plugins, cancellationToken, maxTokens: 2048);
    }

    [KernelFunction("create_component")]
    [Description("Delegates component creation to a specialized sub-agent with creation tools (create_symbol, add_symbol_pin, create_footprint, add_footprint_pad, save). Provide full component spec: pin count, pin names/types, package type.")]
    public async Task<string> CreateComponentAsync(
        [Description("Detailed component specification")] string specification,
        CancellationToken cancellationToken = default)
    {
        // FileSystemPlugin is present only in this "ComponentCreation" set and in the "Analysis"
        // set, so only these two delegations expose its functions.
        var plugins = SelectPlugins("ComponentCreation");
        return await RunSubAgentAsync("Component Creator", ComponentSystemPrompt, specification, plugins, cancellationToken, maxTokens: 2048);
    }

    [KernelFunction("run_export")]
    [Description("Delegates export tasks to a specialized sub-agent (gerbers, drill files, PDF, SVG, BOM, pick-and-place).")]
    public async Task<string> RunExportAsync(
        [Description("What to export and any parameters")] string instruction,
        CancellationToken cancellationToken = default)
    {
        // The export set is the smallest, just ExportPlugin and ViewPlugin, returned in whatever
        // order they sit in the pool.
        var plugins = SelectPlugins("Export");
        return await RunSubAgentAsync("Export Agent", ExportSystemPrompt, instruction, plugins, cancellationToken, maxTokens: 2048);
    }

    [KernelFunction("analyze_project")]
    [Description("Runs a comprehensive project analysis. The analysis agent can open project files, run DRC/ERC checks, cross-reference schematic↔PCB, inspect nets, browse libraries, and read project files. Describe what to analyze: 'full design review', 'DRC analysis', 'check net connectivity', 'review component footprints', etc.")]
    public async Task<string> AnalyzeProjectAsync(
        [Description("What to analyze and what to look for")] string instruction,
        CancellationToken cancellationToken = default)
    {
        // The "Analysis" set mixes board and schematic plugins so one sub-agent can follow the
        // prompt's DRC, ERC and cross-reference checklist. It omits EditorPlugin and every track,
        // via and routing plugin.
        var plugins = SelectPlugins("Analysis");
        // The only call that raises maxTokens, to 4096. Every other delegation passes 2048, which
        // equals the parameter default.
        return await RunSubAgentAsync("Project Analyzer", AnalysisSystemPrompt, instruction, plugins, cancellationToken, maxTokens: 4096);
    }

    [KernelFunction("schematic_analysis_agent")]
    [Description("Delegates schematic analysis tasks: net-wide rename, find/replace, statistics, design review, cross-reference, and voltage domain analysis. Read-first, dry-run-then-apply.")]
    public async Task<string> SchematicAnalysisAgentAsync(
        [Description("Detailed instruction for the schematic analysis task")] string instruction,
        CancellationToken cancellationToken = default)
    {
        // "SchematicAnalysis" is the only set that includes SchAnalysisPlugin, so the statistics
        // and rename tools named in its prompt are reachable only through this delegation.
        var plugins = SelectPlugins("SchematicAnalysis");
        return await RunSubAgentAsync("Schematic Analysis Agent", SchematicAnalysisSystemPrompt, instruction, plugins, cancellationToken, maxTokens: 2048);
    }

    [KernelFunction("hierarchical_design_agent")]
    [Description("Delegates hierarchical sheet and bus design tasks to a specialized sub-agent. Use for creating/editing hierarchical sheets, sheet pins, buses, bus entries, and bus aliases.")]
    public async Task<string> HierarchicalDesignAgentAsync(
        [Description("Detailed instruction for the hierarchical design task")] string instruction,
        CancellationToken cancellationToken = default)
    {
        // "Hierarchical" is the only set containing SchSheetPlugin and SchBusPlugin.
        var plugins = SelectPlugins("Hierarchical");
        return await RunSubAgentAsync("Hierarchical Design Agent", HierarchicalDesignSystemPrompt, instruction, plugins, cancellationToken, maxTokens: 2048);
    }

    [KernelFunction("power_ground_agent")]
    [Description("Delegates power/ground plane, copper pour, keepout, and via stitching tasks to a specialized sub-agent. Use for ground planes, power fills, thermal reliefs, and via stitching.")]
    public async Task<string> PowerGroundAgentAsync(
        [Description("Detailed instruction for the power/ground task")] string instruction,
        CancellationToken cancellationToken = default)
    {
        // The key "Zone" differs from the function name. Changing it here without the matching
        // switch arm falls through to the empty default set, not to an error.
        var plugins = SelectPlugins("Zone");
        return await RunSubAgentAsync("Power/Ground Agent", PowerGroundSystemPrompt, instruction, plugins, cancellationToken, maxTokens: 2048);
    }

    [KernelFunction("cleanup_routing")]
    [Description("Delegates a post-edit routing quality pass to a specialized sub-agent. Use after ANY mutation that may have left tracks in a bad state — moved footprints, auto-fixes, track edits. The sub-agent screenshots, evaluates only the affected nets, rips clearly-broken tracks (stubs, crossings, >90° dog-legs) and reroutes them; it leaves healthy tracks alone. Pass context like 'C7 was just moved to (197, -74)' so it knows where to look.")]
    public async Task<string> CleanupRoutingAsync(
        [Description("What changed and where to focus — e.g. 'C7 was moved; check VCC_PIC and GND nets near it' or 'auto_fix_drc_violation moved D7; verify surrounding routing'")] string context,
        CancellationToken cancellationToken = default)
    {
        var plugins = SelectPlugins("RoutingCleanup");
        // The context argument becomes the user message exactly as instruction does elsewhere. Any
        // ESCALATE line the prompt asks for is returned as-is, with no parsing in this class.
        return await RunSubAgentAsync("Routing Cleanup Agent", RoutingCleanupSystemPrompt, context, plugins, cancellationToken, maxTokens: 2048);
    }

    [KernelFunction("signal_integrity_agent")]
    [Description("Delegates signal integrity routing tasks to a specialized sub-agent with push-and-shove, diff pair skew tuning, fillets, fanout, and length tuning. Use when route_and_verify fails due to obstacles, or for diff pair / high-speed work.")]
    public async Task<string> SignalIntegrityAgentAsync(
        [Description("Detailed instruction for the signal integrity task")] string instruction,
        CancellationToken cancellationToken = default)
    {
        var plugins = SelectPlugins("SI");
        // The "SI" set shares RoutingPlugin, AdvancedRoutingPlugin and TrackEditPlugin with the
        // cleanup set but omits HistoryPlugin.
        return await RunSubAgentAsync("Signal Integrity Agent", SignalIntegritySystemPrompt, instruction, plugins, cancellationToken, maxTokens: 2048);
    }

    /// <summary>
    /// Runs one self-contained sub-agent exchange. The gateway, kernel, filter and history are all
    /// local, so repeated or concurrent delegations share only the settings, plugin instances and
    /// callback delegates. maxTokens becomes the completion limit; every caller passes it
    /// explicitly.
    /// </summary>
    private async Task<string> RunSubAgentAsync(
        string agentName,
        string systemPrompt,
        string instruction,
        object[] plugins,
        CancellationToken ct,
        int maxTokens = 2048)
    {
        // Logs at most the first 100 characters of the instruction. For example, a 150-character
        // instruction is logged as its first 100 characters followed by "...", while one of
        // exactly 100 is logged whole. An empty plugin selection still logs, with a count of 0.
        s_log.Information("Sub-agent {Agent} starting with {PluginCount} plugins: {Instruction}",
            agentName, plugins.Length, instruction.Length > 100 ? instruction[..100] + "..." : instruction);

        // Build a scoped kernel with only the relevant plugins.
        var gateway = TorlaVoWebGateway.FromSettings(_settings);
        // A new gateway and kernel are built for each call. The kernel receives only the filtered
        // plugin objects, so the model's tool list is limited to their functions.
        var kernel = gateway.CreateKernel(_settings.ModelId, plugins);

        // Route the sub-agent's tool calls through the parent's callbacks and authorizer.
        kernel.AutoFunctionInvocationFilters.Add(new DelegateAutoFunctionInvocationFilter(
            OnToolCallStarted,
            OnToolCallCompleted ?? (_ => { }),
            ToolInvocationAuthorizer
        ));

        // Build a fresh history with just the task instruction.
        var history = new ChatHistory();
        // The system message goes in first, then the single user message. No turns from the parent
        // conversation are copied in, so the sub-agent knows only what the instruction says.
        history.AddSystemMessage(systemPrompt);
        history.AddUserMessage(instruction);

        // GetRequiredService throws rather than returning null when the kernel has no chat
        // completion service, and it fails before any model request is sent.
        var chatService = kernel.GetRequiredService<IChatCompletionService>();
        // AutoInvokeKernelFunctions makes the connector execute the model's tool calls against
        // this kernel and feed the results back within the single call below. That loop is where
        // the filter added above sees each invocation. MaxTokens caps the length of the model's
        // responses.
        var executionSettings = new Microsoft.SemanticKernel.Connectors.OpenAI.OpenAIPromptExecutionSettings
        {
            ToolCallBehavior = Microsoft.SemanticKernel.Connectors.OpenAI.ToolCallBehavior.AutoInvokeKernelFunctions,
            MaxTokens = maxTokens
        };

        // Awaits the whole tool-calling exchange and yields the final assistant message. ct is the
        // token bound to the parent's function invocation, so cancelling that invocation cancels
        // this request.
        var response = await chatService.GetChatMessageContentAsync(history, executionSettings, kernel, ct);

        // Null content is logged as length 0, consistent with the fallback text returned next.
        s_log.Information("Sub-agent {Agent} completed: {ResponseLength} chars", agentName, response.Content?.Length ?? 0);

        // Only null content is replaced by the fixed message. An empty string passes through
        // unchanged, so the parent can receive empty text.
        return response.Content ?? "Sub-agent completed with no response.";
    }

    /// <summary>
    /// Maps a domain key to the plugin type names a sub-agent may use, then filters the pool by
    /// each instance's runtime simple type name. Names are compared without namespace and ignoring
    /// case. A listed name with no matching instance is skipped silently, and two instances of one
    /// type both pass. Example: with a pool of BoardPlugin, ExportPlugin, ViewPlugin, domain
    /// "Export" returns ExportPlugin then ViewPlugin.
    /// </summary>
    private object[] SelectPlugins(string domain)
    {
        // The switch on domain is ordinal and case-sensitive, unlike the OrdinalIgnoreCase sets it
        // produces. An unmatched key yields the empty set, so the sub-agent runs with no tools
        // instead of the call failing.
        var typeNames = domain switch
        {
            "Board" => new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "EditorPlugin", "BoardPlugin", "DrcPlugin", "DrcRuleManagementPlugin",
                "NetInspectorPlugin", "RoutingPlugin", "Ipc7351BPlugin", "CalculatorPlugin", "ViewPlugin",
                "TrackEditPlugin", "ViaEditPlugin", "ZonePlugin", "BoardDesignPlugin",
                "AdvancedRoutingPlugin", "LibraryPlugin"
            },
            "Schematic" => new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "EditorPlugin", "SchematicPlugin", "ErcPlugin", "AnnotationPlugin",
                "CrossReferencePlugin", "LibraryPlugin", "ViewPlugin",
                "SchLabelPlugin", "SchSymbolEditPlugin", "SchWireEditPlugin", "SchGraphicPlugin"
            },
            "Hierarchical" => new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "SchSheetPlugin", "SchBusPlugin", "SchLabelPlugin", "SchematicPlugin",
                "ErcPlugin", "ViewPlugin"
            },
            "SchematicAnalysis" => new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "SchAnalysisPlugin", "SchematicPlugin", "SchLabelPlugin",
                "CrossReferencePlugin", "ErcPlugin", "AnnotationPlugin", "ViewPlugin"
            },
            "ComponentCreation" => new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "ComponentCreationPlugin", "LibraryPlugin", "FileSystemPlugin"
            },
            "Export" => new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "ExportPlugin", "ViewPlugin"
            },
            "Analysis" => new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "BoardPlugin", "SchematicPlugin", "DrcPlugin", "ErcPlugin",
                "CrossReferencePlugin", "NetInspectorPlugin", "CalculatorPlugin",
                "Ipc7351BPlugin", "FileSystemPlugin", "ViewPlugin", "LibraryPlugin"
            },
            "Zone" => new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "ZonePlugin", "ViaEditPlugin", "BoardDesignPlugin", "BoardPlugin",
                "DrcPlugin", "NetInspectorPlugin", "CalculatorPlugin", "ViewPlugin"
            },
            "SI" => new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "AdvancedRoutingPlugin", "RoutingPlugin", "TrackEditPlugin",
                "BoardPlugin", "DrcPlugin", "NetInspectorPlugin",
                "CalculatorPlugin", "ViewPlugin"
            },
            "RoutingCleanup" => new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "BoardPlugin", "DrcPlugin", "NetInspectorPlugin", "ViewPlugin",
                "HistoryPlugin", "TrackEditPlugin", "RoutingPlugin", "AdvancedRoutingPlugin"
            },
            _ => new HashSet<string>()
        };

        // GetType() returns the runtime type, so a subclass whose name differs from a listed name
        // is excluded. The result is a new array on each call, but it holds the same plugin
        // instances as the pool, in pool order.
        return _allPlugins.Where(p => typeNames.Contains(p.GetType().Name)).ToArray();
    }
}
