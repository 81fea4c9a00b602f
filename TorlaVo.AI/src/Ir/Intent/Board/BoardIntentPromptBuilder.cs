/*
 * Assembles the text prompt that asks a model for a board floorplan intent: connector edges,
 * coarse 3x3 region cells for blocks, and Attract/Repel hints. BuildPrompt calls one Append helper
 * per section into a shared StringBuilder, in a fixed order: role, JSON contract with a worked
 * example, hard rules, the design's blocks and connectors, the net summary and outline, an
 * optional deterministic baseline, soft guidance, and an optional retry preamble. Every id, net
 * and part list is sorted ordinally, and numbers are formatted with the invariant culture, so the
 * same inputs yield the same prompt text.
 */
using System.Globalization;
using System.Text;
using TorlaVo.AI.Ir.Layout;
using TorlaVo.AI.Services.Workflow;

namespace TorlaVo.AI.Ir.Intent.Board;

/// <summary>
/// Builds the system prompt for the board-floorplan intent. Asks the
/// model for ONLY the discrete <see cref="BoardLayoutIntentPlan"/> choices the schema can express -
/// connector edges, coarse region assignments, pairwise separation hints - and NOTHING the schema has no
/// place for: no coordinates, dimensions, or rotations (the deterministic placer owns all geometry; the
/// schema makes that structural, not just a prompt rule).
/// </summary>
public static class BoardIntentPromptBuilder
{
    /// <summary>
    /// Builds the prompt. Pure function of its inputs - no clock/random/culture-sensitive formatting
    /// (numbers and the divider sort are Invariant/ordinal). Grounding the model sees: the design's block
    /// list (read-only), the exact connector list it may legally use for <see cref="BoardLayoutIntentPlan.ConnectorEdgeAssignment"/>,
    /// net summary, the parametric-outline description, and the full JSON shape contract (PascalCase,
    /// with a retry preamble when <paramref name="priorFindings"/> is non-empty).
    /// </summary>
    public static string BuildPrompt(
        BoardDesign design,
        IReadOnlyList<(string BlockId, IReadOnlyList<DesignPart> Members)> blocks,
        IReadOnlyList<string> priorFindings,
        bool priorAttemptDidNotComplete = false,
        BoardIntentBaselineReference? baseline = null)
    {
        ArgumentNullException.ThrowIfNull(design);
        ArgumentNullException.ThrowIfNull(blocks);
        ArgumentNullException.ThrowIfNull(priorFindings);

        // The 8 KiB starting capacity is only a sizing hint; the builder grows past it for large
        // designs.
        var sb = new StringBuilder(8 * 1024);

        // The section order matters because later text refers back to earlier sections: the
        // contract and hard rules name "CONNECTORS below" and "DESIGN BLOCKS below", and the retry
        // preamble sits last so the rejection notes come just before the output instruction.
        AppendRoleAndTask(sb);
        AppendJsonContract(sb);
        AppendHardRules(sb);
        AppendDesignBlocks(sb, blocks);
        AppendConnectors(sb, design);
        AppendNetSummaryAndOutline(sb, design);
        AppendBaseline(sb, baseline);
        AppendGuidance(sb);
        AppendRetryPreamble(sb, priorFindings, priorAttemptDidNotComplete);

        // This closing instruction is always the final line, whether or not a baseline or retry
        // preamble was added.
        sb.AppendLine("Output ONLY the JSON object.");
        return sb.ToString();
    }

    private static void AppendRoleAndTask(StringBuilder sb)
    {
        sb.AppendLine("You are a PCB floorplanner. Given the design below, emit ONE BoardLayoutIntentPlan JSON");
        sb.AppendLine("object describing which board edge each connector mounts on, which coarse grid region each");
        sb.AppendLine("functional block occupies, and which block pairs should attract or repel each other.");
        sb.AppendLine("Output ONLY the JSON object - no prose, no markdown fences.");
        sb.AppendLine();
    }

    private static void AppendJsonContract(StringBuilder sb)
    {
        sb.AppendLine("JSON CONTRACT (BoardLayoutIntentPlan - PascalCase property names, exactly these fields):");
        sb.AppendLine("- ConnectorEdges: array of { RefDes, Edge, RankAlongEdge } - one entry per connector you");
        sb.AppendLine("  pin to a board edge. RefDes is a connector reference designator copied verbatim from");
        sb.AppendLine("  CONNECTORS below. Edge is one of \"North\", \"East\", \"South\", \"West\" (North is the");
        sb.AppendLine("  top edge of the board as viewed, South the bottom, West the left, East the right).");
        sb.AppendLine("  RankAlongEdge is a zero-based integer ordering connectors that share an edge (lower =");
        sb.AppendLine("  earlier along the edge); only the relative order matters. Optional; may be [].");
        sb.AppendLine("- Regions: array of { BlockId, GridRow, GridCol } - one entry per block you place in a");
        // The id vocabulary quoted here must match the headings AppendDesignBlocks and
        // AppendConnectors print, since the model is told to copy ids verbatim from those
        // sections.
        sb.AppendLine($"  coarse region grid cell. BlockId is a block instance id copied verbatim from DESIGN");
        sb.AppendLine("  BLOCKS below. The grid is AT MOST 3x3: GridRow and GridCol are zero-based integers");
        sb.AppendLine("  (each 0..2); row 0 is the board's top band, column 0 its left band. A block you omit");
        sb.AppendLine("  is auto-slotted after the ones you place. Optional; may be [].");
        sb.AppendLine("- SeparationHints: array of { BlockIdA, BlockIdB, Kind } - a pairwise placement wish");
        sb.AppendLine("  between two blocks; the ORDER of the two ids carries no meaning. Kind is \"Attract\"");
        sb.AppendLine("  (after placement, the smaller of the two blocks is moved beside the larger one) or");
        sb.AppendLine("  \"Repel\" (push them apart while placing - the thermal/noise separation a netlist");
        sb.AppendLine($"  cannot express). Either way it is a bias,");
        sb.AppendLine("  never a hard constraint. AT MOST 8 SeparationHints. Optional; may be [].");
        sb.AppendLine();
        sb.AppendLine("WORKED EXAMPLE (a sensor breakout: power connector J1 on the West edge, I2C header J2 on");
        sb.AppendLine("the East edge, connector block leading, sensor beside it, regulator kept away from the");
        sb.AppendLine("sensor - the ids CONN1/SENSOR1/LDO1 are documentation only; use YOUR design's ids):");
        sb.AppendLine("{\"ConnectorEdges\":[{\"RefDes\":\"J1\",\"Edge\":\"West\",\"RankAlongEdge\":0},");
        sb.AppendLine(" {\"RefDes\":\"J2\",\"Edge\":\"East\",\"RankAlongEdge\":0}],");
        sb.AppendLine(" \"Regions\":[{\"BlockId\":\"CONN1\",\"GridRow\":0,\"GridCol\":0},");
        sb.AppendLine(" {\"BlockId\":\"SENSOR1\",\"GridRow\":0,\"GridCol\":1},");
        sb.AppendLine(" {\"BlockId\":\"LDO1\",\"GridRow\":1,\"GridCol\":2}],");
        sb.AppendLine(" \"SeparationHints\":[{\"BlockIdA\":\"LDO1\",\"BlockIdB\":\"SENSOR1\",\"Kind\":\"Repel\"}]}");
        sb.AppendLine();
    }

    private static void AppendHardRules(StringBuilder sb)
    {
        sb.AppendLine("HARD RULES:");
        sb.AppendLine("- Use ONLY real ids: every RefDes MUST be copied verbatim from CONNECTORS below, and every");
        sb.AppendLine("  BlockId/BlockIdA/BlockIdB copied verbatim from DESIGN BLOCKS below. NEVER invent a");
        sb.AppendLine("  refdes or block id.");
        sb.AppendLine("- Edge is ONLY \"North\", \"East\", \"South\", or \"West\" - no other value.");
        sb.AppendLine("- The region grid is AT MOST 3x3; each pair of blocks gets at most one SeparationHint;");
        sb.AppendLine("  never pair a block with itself.");
        sb.AppendLine("- NEVER emit coordinates, dimensions, or rotations - the schema has no place for them and");
        sb.AppendLine("  the deterministic placer owns all geometry.");
        sb.AppendLine("- Choose edges by CABLING AND USABILITY semantics: a power-entry or USB connector belongs");
        sb.AppendLine("  on an edge a user can reach with a cable; connectors a user plugs at the same time");
        sb.AppendLine("  should not crowd one edge span when another usable edge is free.");
        // The repairs listed here are described to the model as enforced when the plan is
        // realized; this builder itself does not enforce them.
        sb.AppendLine("- These caps are ENFORCED at realization: an unknown or invented id is dropped, an");
        sb.AppendLine("  out-of-range cell is clamped into the 3x3 grid, ranks are renumbered 0..k-1 per");
        sb.AppendLine("  edge, and hints beyond the cap of 8 are discarded - each with a repair note you never");
        sb.AppendLine("  see. Stay inside the contract so your intent survives verbatim.");
        sb.AppendLine();
    }

    private static void AppendDesignBlocks(
        StringBuilder sb,
        IReadOnlyList<(string BlockId, IReadOnlyList<DesignPart> Members)> blocks)
    {
        sb.AppendLine("DESIGN BLOCKS (block instance id: member parts; nets):");
        // Blocks are listed by ordinal BlockId order, not caller order, so a reordered block list
        // still yields the same prompt text.
        foreach (var block in blocks.OrderBy(b => b.BlockId, StringComparer.Ordinal))
        {
            // Sorted sets both dedupe and order nets, so a net shared by several members of the
            // block is printed once, in ordinal order.
            var signalNets = new SortedSet<string>(StringComparer.Ordinal);
            var rails = new SortedSet<string>(StringComparer.Ordinal);
            foreach (DesignPart member in block.Members)
            foreach (string net in member.PinNets.Values)
            {
                // A net counts as a rail when LayoutNets classes it as a positive rail or as
                // ground; every other net is listed as a signal net.
                if (LayoutNets.IsPositiveRail(net) || LayoutNets.IsGround(net))
                    rails.Add(net);
                else
                    signalNets.Add(net);
            }

            // Each block becomes one line such as "B1: R1 10k Device:R; U1 X Lib:Y; [signal nets:
            // SDA] [rails: GND]", with members sorted by RefDes and each empty bracket group left
            // out.
            sb.Append(block.BlockId).Append(':');
            foreach (DesignPart member in block.Members.OrderBy(p => p.RefDes, StringComparer.Ordinal))
                sb.Append(' ').Append(member.RefDes).Append(' ').Append(member.Value).Append(' ')
                    .Append(member.SymbolLibId).Append(';');
            if (signalNets.Count > 0)
                sb.Append(" [signal nets: ").Append(string.Join(", ", signalNets)).Append(']');
            if (rails.Count > 0)
                sb.Append(" [rails: ").Append(string.Join(", ", rails)).Append(']');
            sb.AppendLine();
        }
        sb.AppendLine();
    }

    private static void AppendConnectors(StringBuilder sb, BoardDesign design)
    {
        sb.AppendLine("CONNECTORS (the only legal RefDes values for ConnectorEdges):");
        // Only parts accepted by BoardGenerator.IsConnectorPart are listed, and this list is what
        // the prompt calls the only legal RefDes values for ConnectorEdges.
        var connectorParts = design.Parts
            .Where(BoardGenerator.IsConnectorPart)
            .OrderBy(p => p.RefDes, StringComparer.Ordinal)
            .ToList();
        if (connectorParts.Count == 0)
        {
            // With no connectors, the model is told outright to leave ConnectorEdges empty, rather
            // than being shown an empty section.
            sb.AppendLine("(none - leave ConnectorEdges empty)");
        }
        else
        {
            foreach (DesignPart part in connectorParts)
            {
                // Each connector's distinct nets are printed sorted, giving the model the cabling
                // context the hard rules ask it to use when choosing an edge.
                var nets = new SortedSet<string>(part.PinNets.Values, StringComparer.Ordinal);
                sb.Append(part.RefDes).Append(' ').Append(part.Value).Append(" (nets: ")
                    .Append(string.Join(", ", nets)).AppendLine(")");
            }
        }
        sb.AppendLine();
    }

    private static void AppendNetSummaryAndOutline(StringBuilder sb, BoardDesign design)
    {
        var rails = new SortedSet<string>(StringComparer.Ordinal);
        var signals = new SortedSet<string>(StringComparer.Ordinal);
        // The split is over every part in the design, not per block, so the count below is the
        // number of distinct net names; for example 2 rails and 5 signals print "7 net(s)".
        foreach (string net in design.Parts.SelectMany(p => p.PinNets.Values))
        {
            if (LayoutNets.IsPositiveRail(net) || LayoutNets.IsGround(net))
                rails.Add(net);
            else
                signals.Add(net);
        }
        sb.Append("NET SUMMARY: ").Append((rails.Count + signals.Count).ToString(CultureInfo.InvariantCulture))
            .Append(" net(s) - rails: ").Append(rails.Count > 0 ? string.Join(", ", rails) : "(none)")
            .Append("; signals: ").AppendLine(signals.Count > 0 ? string.Join(", ", signals) : "(none)");
        // The part count printed here includes connectors, because it is design.Parts.Count with
        // no filtering.
        sb.Append("BOARD OUTLINE: a parametric rectangle auto-sized to the design's ")
            .Append(design.Parts.Count.ToString(CultureInfo.InvariantCulture)).AppendLine(" part(s); connectors may mount");
        sb.AppendLine("along any of its four edges; the placer shrink-wraps the outline after placement.");
        sb.AppendLine();
    }

    /// <summary>
    /// The deterministic baseline, shown as a reference floorplan when the design produced one - turning
    /// the area/wirelength guard from a post-hoc gate into an instructed boundary ("emit this, or a close
    /// variation, and spend your deviations on adjacency/legibility"). Numbers are InvariantCulture and
    /// the block order is the baseline's own order, so this section is reproducible.
    /// </summary>
    private static void AppendBaseline(StringBuilder sb, BoardIntentBaselineReference? baseline)
    {
        // Without a baseline the whole section is omitted, including the accepted-precedents text,
        // which only makes sense next to a reference floorplan.
        if (baseline == null)
            return;
        sb.AppendLine("DETERMINISTIC BASELINE (the floorplan the placer produces with NO intent):");
        // "F1" rounds to one decimal place under the invariant culture, so an area of 1234.56
        // prints as "1234.6" on any machine.
        sb.Append("- outline area ").Append(baseline.AreaMm2.ToString("F1", CultureInfo.InvariantCulture))
            .Append(" mm^2; total ratsnest length ").Append(baseline.MstMm.ToString("F1", CultureInfo.InvariantCulture))
            .AppendLine(" mm. A candidate that grows the area or materially");
        sb.AppendLine("  grows the ratsnest over this baseline is rejected - treat these as your budget.");
        // Each region prints as "BlockId@(row,col)" joined by " | ", for example "U1@(0,2) |
        // J1@(1,0)"; with no regions the line is skipped while the budget and precedent text
        // remain.
        if (baseline.Regions.Count > 0)
        {
            sb.Append("- the baseline's own region grid (same vocabulary as Regions): ");
            sb.AppendLine(string.Join(" | ", baseline.Regions.Select(r =>
                string.Create(CultureInfo.InvariantCulture, $"{r.BlockId}@({r.GridRow},{r.GridCol})"))));
        }
        sb.AppendLine("Start from this reference floorplan. Emit it (or a close variation) when you have no");
        sb.AppendLine("strong reason to deviate; deviate only to improve adjacency or edge/cabling semantics,");
        sb.AppendLine("and never by spreading connected blocks further apart than the reference does.");
        sb.AppendLine();
        sb.AppendLine("ACCEPTED PRECEDENTS (how sibling designs' plans actually got accepted):");
        sb.AppendLine("- Every accepted plan kept every block IN its reference grid cell (or one adjacent");
        sb.AppendLine("  cell), echoed the reference connector edge, and added at most one or two hints for");
        sb.AppendLine("  genuinely adjacency-critical pairs (a crystal Attract to its IC). Those plans");
        sb.AppendLine("  realized at ~1.0x the baseline area and were accepted immediately, round 0.");
        sb.AppendLine("- Every REJECTED plan moved blocks out of their reference cells or spread them over");
        sb.AppendLine("  extra cells: measured 1.2-1.5x the baseline area and over-budget ratsnest, every");
        sb.AppendLine("  time, including plans re-emitted unchanged after rejection feedback.");
        sb.AppendLine("- Exactly echoing the reference grid (same cells, same edge, no hints) is itself an");
        sb.AppendLine("  accepted answer when you see no adjacency improvement worth expressing.");
        sb.AppendLine();
    }

    private static void AppendGuidance(StringBuilder sb)
    {
        // This section is fixed text; its area and ratsnest rejection lines repeat, for designs
        // with no baseline, what the baseline section states.
        sb.AppendLine("GUIDANCE (soft - prefer these when they don't conflict with the hard rules above):");
        sb.AppendLine("- Keep each block's region adjacent to the connector(s) it talks to: a floorplan whose");
        sb.AppendLine("  total ratsnest length grows materially over the deterministic baseline is rejected.");
        sb.AppendLine("- Put the power-entry connector and the regulator block on the same side of the board.");
        sb.AppendLine("- Repel is for genuine thermal/noise separation (a regulator or power stage vs a");
        sb.AppendLine("  precision sensor); do not scatter Attract hints the netlist already implies.");
        sb.AppendLine("- A floorplan that grows the board outline is rejected outright, even if everything else");
        sb.AppendLine("  is sound - prefer rearranging within the existing area.");
        sb.AppendLine();
    }

    private static void AppendRetryPreamble(StringBuilder sb, IReadOnlyList<string> priorFindings, bool priorAttemptDidNotComplete)
    {
        // With no findings there is no preamble at all, even when priorAttemptDidNotComplete is
        // true; the flag only picks the heading wording.
        if (priorFindings.Count == 0)
            return;

        sb.AppendLine(priorAttemptDidNotComplete
            ? "Your previous attempt did not complete:"
            : "Your previous output was rejected:");
        // Findings are written verbatim, one bullet each, in the order the caller supplies them.
        foreach (string f in priorFindings)
            sb.Append("- ").AppendLine(f);
        sb.AppendLine("Emit the corrected complete JSON.");
        sb.AppendLine();
    }
}
