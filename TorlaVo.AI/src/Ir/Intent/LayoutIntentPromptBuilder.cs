/*
 * Renders a layout-intent prompt for a language model as one string, appending fixed sections to a
 * single StringBuilder in a set order. BuildPrompt checks its arguments and then calls each Append
 * helper in turn, so every helper writes onto the end of the shared builder and relies on the text
 * written before it. Only the design-block, baseline-sheet and retry sections depend on the
 * inputs; the role, contract, sheet-title and guidance sections are constant text. Sorting with
 * ordinal comparers keeps the output identical for identical inputs, whatever order the blocks or
 * parts arrive in.
 */
using System.Text;
using TorlaVo.AI.Ir.Hierarchy;
using TorlaVo.AI.Ir.Layout;

namespace TorlaVo.AI.Ir.Intent;

/// <summary>
/// Composes the LLM layout-intent prompt as a pure static function (RFC 0005
/// / RFC 0014) — no DI, no chat client, no network. Callers supply the
/// design/block/baseline inputs directly; this builder only renders text.
/// </summary>
public static class LayoutIntentPromptBuilder
{
    /// <summary>
    /// Builds the full prompt: role line, <c>LayoutIntentPlan</c> JSON
    /// contract, sheet-title grounding clause, DESIGN BLOCKS (parts sorted
    /// by RefDes with value and symbol; signal nets and rails listed per
    /// block; block IDs in ordinal order), BASELINE SHEETS (parts sorted
    /// ordinally), GUIDANCE (soft), and the retry preamble (omitted when
    /// <paramref name="priorFindings"/> is empty).
    /// </summary>
    public static string BuildPrompt(
        BoardDesign design,
        IReadOnlyList<(string Id, IReadOnlyList<DesignPart> Parts)> blocks,
        SheetPartition baseline,
        IReadOnlyList<string> priorFindings,
        bool priorAttemptDidNotComplete = false)
    {
        // Null arguments throw before any text is built, so a partial prompt is never returned; an
        // empty priorFindings list is allowed and simply suppresses the retry section.
        ArgumentNullException.ThrowIfNull(design);
        ArgumentNullException.ThrowIfNull(blocks);
        ArgumentNullException.ThrowIfNull(baseline);
        ArgumentNullException.ThrowIfNull(priorFindings);

        // 8192 is only an initial capacity; the builder grows past it when a large design produces
        // a longer prompt.
        var sb = new StringBuilder(8192);
        // The order of these calls is part of the prompt's meaning: the contract and sheet-title
        // text say DESIGN BLOCKS and BASELINE SHEETS appear "below", and the guidance refers to
        // hard rules "above", so reordering would make those references point the wrong way.
        AppendRoleAndTask(sb);
        AppendJsonContract(sb);
        AppendSheetTitleRule(sb);
        AppendDesignBlocks(sb, blocks);
        AppendBaselineSheets(sb, baseline);
        AppendGuidance(sb);
        AppendRetryPreamble(sb, priorFindings, priorAttemptDidNotComplete);
        // Appended after the optional retry section, so this closing instruction is always the
        // last line whether or not a retry preamble was written.
        sb.AppendLine("Output ONLY the JSON object.");
        return sb.ToString();
    }

    private static void AppendRoleAndTask(StringBuilder sb)
    {
        sb.AppendLine("You are a schematic floorplanner. Given the design below, emit ONE LayoutIntentPlan JSON");
        sb.AppendLine("object describing how its blocks should be grouped into sheets and arranged on a grid.");
        sb.AppendLine("Output ONLY the JSON object — no prose, no markdown fences.");
        sb.AppendLine();
    }

    /// <summary>
    /// The SheetRole, FlowDirection and annotation Kind numbers are written out as literal text,
    /// not read from any enum, so the prompt will not follow a change to those numberings unless
    /// these lines are edited too.
    /// </summary>
    private static void AppendJsonContract(StringBuilder sb)
    {
        sb.AppendLine("JSON CONTRACT (LayoutIntentPlan — PascalCase property names, exactly these fields):");
        sb.AppendLine("- Sheets: array of { Role, Title, BlockIds } — the sheet plan. Role is a SheetRole number:");
        sb.AppendLine("  0=Overview, 1=Power, 2=Mcu, 3=ConnectorsIo, 4=Interface, 5=Analog. Title is a string.");
        sb.AppendLine("  BlockIds is an array of block instance id strings.");
        sb.AppendLine("- Regions: array of { BlockId, Role, GridRow, GridCol } — one entry per block id. Role is the");
        sb.AppendLine("  same SheetRole number as above. GridRow/GridCol are zero-based integers; row-major reading");
        sb.AppendLine("  order (row 0 realizes first, left to right within a row).");
        sb.AppendLine("- Flow: a FlowDirection number: 0=LeftToRight, 1=TopToBottom.");
        sb.AppendLine("- FlowRanks: object mapping block id -> integer rank (lower = earlier). Optional; may be {}.");
        sb.AppendLine("- GroupingHints: array of { \"BlockIds\": [<block id>, ...], \"Heading\": <short heading");
        sb.AppendLine("  text> } — a visual grouping for a region spanning MULTIPLE blocks. At most 3 hints;");
        sb.AppendLine("  each needs at least 2 real block ids from DESIGN BLOCKS; Heading obeys the same");
        sb.AppendLine("  60-character cap and never-invent-a-number rule as Annotations. Optional; may be [].");
        sb.AppendLine("- SupportOwnershipHints: array of { \"SupportRef\": <part refdes>, \"OwnerBlockId\": <block");
        sb.AppendLine("  id> } — co-locate a support passive INTO its owner's block. LEGAL only when the owner");
        sb.AppendLine("  block contains a transistor or crystal (a locally-WIRED channel) AND the support shares a");
        sb.AppendLine("  net with that owner while its every other net is a rail, ground, or also on the owner —");
        sb.AppendLine("  an ineligible pairing is dropped with a repair note, never realized. Optional; may be [].");
        sb.AppendLine("- ChannelGroups: array of { \"BlockIds\": [<block id>, ...] } — blocks that are REPEATED");
        sb.AppendLine("  COPIES of one channel (e.g. two identical level-shifters). ONLY group blocks that are");
        sb.AppendLine("  structurally identical (isomorphic): same part types AND same internal connectivity, on");
        sb.AppendLine("  the same supply rails. Members realize with identical internal geometry and stay adjacent");
        sb.AppendLine("  in reading order (unless your Sheets plan separates them — sheets win). A member that is");
        sb.AppendLine("  not isomorphic to the group's first member is dropped with a repair note, never forced;");
        sb.AppendLine("  never group merely similar blocks. At least 2 distinct block ids per group; a block may");
        sb.AppendLine("  appear in at most one group. Optional; may be [].");
        sb.AppendLine("- Templates: array of { \"Signature\": <block id from DESIGN BLOCKS — the exemplar channel");
        sb.AppendLine("  the template describes>, \"SupportPlacements\": [{ \"SupportRef\": <refdes inside that");
        sb.AppendLine("  block>, \"OwnerPin\": <pin name on the block's main part>, \"Side\": \"Left\"|\"Right\"|");
        sb.AppendLine("  \"Above\"|\"Below\" }, ...], \"InternalWires\": [{ \"FromRef\", \"FromPin\", \"ToRef\",");
        sb.AppendLine("  \"ToPin\" }, ...] } — a coordinate-free intra-block layout template. It applies to EVERY");
        sb.AppendLine("  block structurally identical to the exemplar (so one template covers a whole repeated");
        sb.AppendLine("  channel). NEVER give coordinates — placements are symbolic (a side of an owner pin) and");
        sb.AppendLine("  are resolved geometrically at realization. Wires may only join two pins INSIDE the block");
        sb.AppendLine("  that already share a net. A placement's support must CARRY the named OwnerPin's net —");
        sb.AppendLine("  at least one of the support's own pins is on that net. At most 2 templates; at most 8");
        sb.AppendLine("  placements+wires per template; at most one template per channel shape.");
        sb.AppendLine("  Example (a level-shifter channel LS1 = FET Q1 plus pull-up R1, where R1 pin 1 and Q1");
        sb.AppendLine("  pin 2 share the low-side net): { \"Signature\": \"LS1\", \"SupportPlacements\":");
        sb.AppendLine("  [{ \"SupportRef\": \"R1\", \"OwnerPin\": \"2\", \"Side\": \"Left\" }], \"InternalWires\":");
        sb.AppendLine("  [{ \"FromRef\": \"R1\", \"FromPin\": \"1\", \"ToRef\": \"Q1\", \"ToPin\": \"2\" }] } —");
        sb.AppendLine("  R1 sits just left of Q1's pin 2, and R1.1 wires to Q1.2 in-block (both on that net).");
        sb.AppendLine("  Optional; may be [].");
        sb.AppendLine("- Annotations: array of { \"Anchor\": <block id or refdes from DESIGN BLOCKS>, \"Kind\":");
        sb.AppendLine("  0|1|2|3 (0=Heading, 1=Note, 2=ConnectorPurpose, 3=ConfigState), \"Text\": <short engineering");
        sb.AppendLine("  text> } — short engineering callouts. Optional; may be [].");
        // Worked case of the rule this text states: 3 GroupingHints plus 5 Annotations is 8 items,
        // 2 over the cap of 6, so the last 2 Annotations in authored order would be dropped.
        sb.AppendLine("- COMBINED CAP: GroupingHints and Annotations together realize AT MOST 6 items TOTAL, not");
        sb.AppendLine("  3 + 6 as two separate budgets — group headings realize first, so if the combined count");
        sb.AppendLine("  exceeds 6, the LAST Annotations (in authored order) are silently dropped at realization.");
        sb.AppendLine("  Keep (GroupingHints count) + (Annotations count) at or under 6.");
        sb.AppendLine("- Paper: either null, or { Size, PreferPortrait } where Size is one of A5, A4, A3, A2, A1, A0");
        sb.AppendLine("  and PreferPortrait is a boolean. Optional.");
        sb.AppendLine();
        // These hard rules restate the limits from the contract above as imperatives; the two
        // lists must be kept in agreement when either is edited.
        sb.AppendLine("HARD RULES:");
        sb.AppendLine("- Author Sheets FIRST, and cover EVERY block id listed under DESIGN BLOCKS below — every");
        sb.AppendLine("  block must appear in exactly one sheet's BlockIds.");
        sb.AppendLine("- Then author Regions: exactly one entry per block id, no more, no fewer.");
        sb.AppendLine("- FlowRanks is optional.");
        sb.AppendLine("- GroupingHints: at most 3 hints; each needs at least 2 real block ids; Heading is 60");
        sb.AppendLine("  characters or fewer and states no number the design doesn't back. A block already");
        sb.AppendLine("  covered by a GroupingHint should NOT also get its own per-block Heading — use a");
        sb.AppendLine("  GroupingHint INSTEAD OF a per-block Heading whenever the region you want to name");
        sb.AppendLine("  spans more than one block.");
        sb.AppendLine("- SupportOwnershipHints: only pair a support with an owner block that contains a transistor");
        sb.AppendLine("  or crystal (a wired channel), sharing a net with it; every other support net must be a");
        sb.AppendLine("  rail, ground, or also on that owner. Ineligible hints are dropped with a repair note.");
        sb.AppendLine("- ChannelGroups: only group structurally identical (isomorphic) blocks — same part types,");
        sb.AppendLine("  same internal connectivity, same rails; at least 2 distinct members, each block in at");
        sb.AppendLine("  most one group. Non-isomorphic members are dropped with a repair note.");
        sb.AppendLine("- Templates: Signature MUST be a block id copied from DESIGN BLOCKS (a real channel);");
        sb.AppendLine("  placements/wires may reference ONLY refdes/pins INSIDE that block; a wire may only join");
        sb.AppendLine("  two pins that already share a net; never emit coordinates — a template with unknown");
        sb.AppendLine("  refs, out-of-block refs, a cross-net wire, or a support that does not carry its OwnerPin's net");
        sb.AppendLine("  is dropped with a repair note. (Example shape: place pull-up R1 Left of owner Q1's pin 2");
        sb.AppendLine("  and wire R1.1 to Q1.2 — placements and wires stay inside the exemplar block, on nets the");
        sb.AppendLine("  named parts already share.)");
        sb.AppendLine("- Annotations: at most one Heading per block; at most 6 annotations total; Text must be");
        sb.AppendLine("  60 characters or fewer.");
        sb.AppendLine("- COMBINED CAP: (GroupingHints count) + (Annotations count) must be 6 OR FEWER, TOTAL — the");
        sb.AppendLine("  3-hint and 6-annotation limits above are individual ceilings, not an additive budget. A");
        sb.AppendLine("  plan with 3 GroupingHints already uses half the combined budget; keep Annotations to 3 or");
        sb.AppendLine("  fewer in that case, since realization drops the overflow silently.");
        sb.AppendLine("- Never state a number (voltage, resistance, capacitance, current) in an annotation's Text");
        sb.AppendLine("  that does not appear in DESIGN BLOCKS below — the reconciler drops annotations that do.");
        sb.AppendLine("- Every annotation's Anchor MUST be copied verbatim from DESIGN BLOCKS below (a block id or");
        sb.AppendLine("  a part refdes).");
        sb.AppendLine("- Paper is optional; when present its Size must be one of A5, A4, A3, A2, A1, A0.");
        sb.AppendLine();
    }

    private static void AppendSheetTitleRule(StringBuilder sb)
    {
        // This clause points the model at the titles that AppendBaselineSheets prints, so it only
        // holds if the baseline names are written out verbatim there.
        sb.AppendLine("Every SheetPlanEntry.Title MUST be copied verbatim from BASELINE SHEETS below — do not");
        sb.AppendLine("invent, reword, or retranslate a sheet name.");
        sb.AppendLine();
    }

    /// <summary>
    /// Writes one line per block giving its ID, its parts, and the distinct nets its part pins
    /// touch, split into signal nets and rails.
    /// </summary>
    private static void AppendDesignBlocks(
        StringBuilder sb,
        IReadOnlyList<(string Id, IReadOnlyList<DesignPart> Parts)> blocks)
    {
        sb.AppendLine("DESIGN BLOCKS:");
        // Ordinal ordering compares raw characters, so "B10" sorts before "B2" and uppercase
        // before lowercase; this fixes the block order independently of how the caller listed
        // them.
        foreach (var block in blocks.OrderBy(b => b.Id, StringComparer.Ordinal))
        {
            // SortedSet drops duplicates, so a net reached by several pins or parts is listed
            // once, and its ordinal order keeps each list stable.
            var signalNets = new SortedSet<string>(StringComparer.Ordinal);
            var rails = new SortedSet<string>(StringComparer.Ordinal);
            foreach (var p in block.Parts)
            {
                foreach (var n in p.PinNets.Values)
                {
                    // Each net name goes to exactly one list: anything LayoutNets classes as a
                    // positive rail or ground is a rail, everything else counts as a signal net.
                    if (LayoutNets.IsPositiveRail(n) || LayoutNets.IsGround(n))
                    {
                        rails.Add(n);
                    }
                    else
                    {
                        signalNets.Add(n);
                    }
                }
            }

            // Example line for a block "LS1" holding Q1 and R1 (value "10k", symbol "R") with nets
            // N1 and GND: "LS1: Q1 <value> <symbol>; R1 10k R; [signal nets: N1] [rails: GND]".
            sb.Append(block.Id).Append(':');
            // Parts are re-sorted by RefDes with the ordinal comparer, so "R10" is printed before
            // "R2"; the block's own part order is ignored.
            foreach (var p in block.Parts.OrderBy(p => p.RefDes, StringComparer.Ordinal))
            {
                sb.Append(' ').Append(p.RefDes).Append(' ').Append(p.Value).Append(' ').Append(p.SymbolLibId).Append(';');
            }

            // An empty set prints no bracket at all, so a block with no parts renders as just its
            // ID and a colon.
            if (signalNets.Count > 0)
            {
                sb.Append(" [signal nets: ").Append(string.Join(", ", signalNets)).Append(']');
            }

            if (rails.Count > 0)
            {
                sb.Append(" [rails: ").Append(string.Join(", ", rails)).Append(']');
            }

            // Ends the block's line; each block occupies exactly one line of the section.
            sb.AppendLine();
        }

        sb.AppendLine();
    }

    /// <summary>
    /// Lists each baseline sheet with its part references, giving the model the exact titles that
    /// the sheet-title rule requires it to copy.
    /// </summary>
    private static void AppendBaselineSheets(StringBuilder sb, SheetPartition baseline)
    {
        sb.AppendLine("BASELINE SHEETS (deterministic partition — sheet titles MUST be copied verbatim):");
        // Sheets are printed in the order SheetNames yields them, with no sorting here, unlike the
        // blocks and the parts within each sheet.
        foreach (var sheet in baseline.SheetNames)
        {
            var refs = baseline.PartsOn(sheet).OrderBy(r => r, StringComparer.Ordinal);
            // Example output line: "Power: C1, R2, U1"; a sheet whose PartsOn result is empty
            // still gets a line, ending after the colon and space.
            sb.Append(sheet).Append(": ").AppendLine(string.Join(", ", refs));
        }

        sb.AppendLine();
    }

    private static void AppendGuidance(StringBuilder sb)
    {
        // Unlike the hard rules, these points are framed as preferences, so a plan that ignores
        // them still satisfies the contract as written.
        sb.AppendLine("GUIDANCE (soft — prefer these when they don't conflict with the hard rules above):");
        sb.AppendLine("- Keep the connector block FIRST in reading order (GridRow 0, GridCol 0): it anchors the");
        sb.AppendLine("  layout, and its boundary labels fragment when it moves off the leading position.");
        sb.AppendLine("- After the connector, order blocks: interface/level-shift channels, then MCU/sensor/IC");
        sb.AppendLine("  blocks, then power regulation LAST — the engine's region convention reads");
        sb.AppendLine("  connector -> signal conditioning -> devices -> supply, and deviating fragments labels;");
        sb.AppendLine("  any leftover passive block goes after regulation.");
        sb.AppendLine("- Keep row widths balanced — avoid one very wide row alongside several narrow ones.");
        sb.AppendLine("- A good heading names the block's function (e.g. '3.3 V rail', 'I2C level shift'). A good");
        sb.AppendLine("  ConnectorPurpose note says what plugs in. Prefer fewer, higher-value notes.");
        sb.AppendLine("- Keep annotations FEW and SHORT: every annotation enlarges the drawing, and enough of");
        sb.AppendLine("  them can push the schematic onto a larger sheet than the deterministic baseline needed —");
        sb.AppendLine("  a candidate that grows the page is rejected outright, even if everything else is sound.");
        sb.AppendLine("  Prefer 3-4 high-value callouts over one annotation per block.");
        sb.AppendLine();
    }

    private static void AppendRetryPreamble(
        StringBuilder sb,
        IReadOnlyList<string> priorFindings,
        bool priorAttemptDidNotComplete)
    {
        // With no findings nothing is written, even when priorAttemptDidNotComplete is true; the
        // flag only selects the header wording once there is something to report.
        if (priorFindings.Count == 0)
        {
            return;
        }

        // The flag chooses between reporting an attempt that did not complete and an output that
        // was rejected; the findings list below is the same in both cases.
        sb.AppendLine(priorAttemptDidNotComplete
            ? "Your previous attempt did not complete:"
            : "Your previous output was rejected:");
        foreach (var finding in priorFindings)
        {
            // Each finding is copied verbatim as a "- " bullet on its own line, in the order
            // given.
            sb.Append("- ").AppendLine(finding);
        }

        // A blank line follows this request so that BuildPrompt's closing instruction stands apart
        // as the last line.
        sb.AppendLine("Emit the corrected complete JSON.");
        sb.AppendLine();
    }
}
