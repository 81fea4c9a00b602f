using System.Text;

namespace TorlaVo.AI.Ir.Intent.Routing;

/// <summary>
/// Builds the "Extract" prompt for AI net-class strategy guidance: the spec's role + the
/// <see cref="RoutingIntentPlan"/> JSON contract (PascalCase, exactly as the catalog/realization
/// expect it) + HARD RULES + the closed set of NET CLASSES the classifier produced for THIS
/// design + the discrete <see cref="RoutingStrategyCatalog"/> + load-bearing guidance + an
/// optional retry preamble.
/// </summary>
/// <remarks>
/// <list type="bullet">
/// <item><description>Worked example inlined inside the CONTRACT section.</description></item>
/// <item><description>Hard rules live where the reader will look: the catalog and the guidance - not in a
/// footer.</description></item>
/// <item><description>NO per-net widths/layers/geometry are emittable - the contract has no place for them,
/// and this prompt never offers any. NET NAMES are not emittable either: assignments are per net
/// CLASS, never per individual net.</description></item>
/// <item><description>The BUILDER-side decision (this method) must stay byte-deterministic for a given
/// (input, catalog): classes are rendered in <see cref="CriticalNetKind"/> order with member nets sorted
/// by name, and the catalog is rendered sorted by profile name - no timestamps, no hash/dictionary
/// enumeration order, no random IDs.</description></item>
/// </list>
/// </remarks>
public static class RoutingIntentPromptBuilder
{
    /// <summary>Builds the extraction prompt for <paramref name="classified"/>'s net classes, with an optional retry preamble of <paramref name="priorFindings"/>. Deterministic.</summary>
    public static string BuildPrompt(
        IReadOnlyList<ClassifiedNet> classified,
        IReadOnlyList<string> priorFindings,
        bool priorAttemptDidNotComplete = false)
    {
        ArgumentNullException.ThrowIfNull(classified);
        ArgumentNullException.ThrowIfNull(priorFindings);

        // The initial capacity only avoids early regrowth; the prompt may grow past it without
        // harm.
        var sb = new StringBuilder(4096);
        // Section order is part of the prompt's byte-deterministic output: the rules must come
        // before the dynamic class and catalog lists they govern, and the retry preamble sits last
        // so it is the freshest text before the final instruction.
        AppendRoleAndTask(sb);
        AppendJsonContract(sb);
        AppendHardRules(sb);
        AppendNetClasses(sb, classified);
        AppendStrategyCatalog(sb);
        AppendGuidance(sb);
        AppendRetryPreamble(sb, priorFindings, priorAttemptDidNotComplete);
        // Appended after every section, including when the retry preamble is skipped, so the
        // prompt always ends with the output-format demand.
        sb.AppendLine("Output ONLY the JSON object.");
        return sb.ToString();
    }

    /// <summary>Section 1: role + task framing.</summary>
    private static void AppendRoleAndTask(StringBuilder sb)
    {
        sb.AppendLine("You are a PCB routing strategist. The design's nets have been deterministically classified");
        sb.AppendLine("into the NET CLASSES below. Emit ONE RoutingIntentPlan JSON object assigning a VALIDATED");
        sb.AppendLine("strategy profile (from STRATEGY CATALOG below) to each net class you want routed");
        sb.AppendLine("deliberately. Output ONLY the JSON object - no prose, no markdown fences.");
        sb.AppendLine();
    }

    /// <summary>Section 2: the JSON contract (exactly the <see cref="RoutingIntentPlan"/> field) + a
    /// worked example shaped EXACTLY as the catalog/realization expect RoutingIntentPlan JSON.</summary>
    private static void AppendJsonContract(StringBuilder sb)
    {
        sb.AppendLine("JSON CONTRACT (RoutingIntentPlan - PascalCase property names, exactly this field):");
        sb.AppendLine(
            "- Assignments: array of { NetClass, Strategy } - at most ONE entry per class. NetClass is");
        sb.AppendLine("  a class name copied verbatim from NET CLASSES below; Strategy is a profile name copied");
        sb.AppendLine("  verbatim from STRATEGY CATALOG below (and the profile must list that class as");
        sb.AppendLine("  applicable).");
        sb.AppendLine();
        sb.AppendLine("WORKED EXAMPLE (a board with power, a crystal, and a USB pair):");
        // Example class and strategy names must match the CriticalNetKind names and
        // RoutingStrategyCatalog keys; if either is renamed, the example teaches a value the
        // reconciler drops.
        sb.AppendLine(
            "{\"Assignments\":[{\"NetClass\":\"Crystal\",\"Strategy\":\"crystal-short\"},");
        sb.AppendLine(
            " {\"NetClass\":\"DifferentialPair\",\"Strategy\":\"pair-together\"},");
        sb.AppendLine(
            " {\"NetClass\":\"PowerRail\",\"Strategy\":\"route-power-first-wide\"}]}");
        sb.AppendLine();
    }

    /// <summary>Section 3: HARD RULES - enforced at realization regardless.</summary>
    private static void AppendHardRules(StringBuilder sb)
    {
        sb.AppendLine("HARD RULES:");
        sb.AppendLine(
            "- Use ONLY the class names listed under NET CLASSES and ONLY the strategy names listed");
        sb.AppendLine(
            "  under STRATEGY CATALOG. NEVER invent a class, a strategy, or reference an individual");
        sb.AppendLine("  net by name.");
        sb.AppendLine(
            "- A strategy may only be assigned to a class its catalog entry lists as applicable.");
        // Matches the reconciler's first-wins rule: a later duplicate is dropped, not merged.
        sb.AppendLine("- At most one assignment per class; a later duplicate is dropped.");
        sb.AppendLine(
            "- NEVER emit net names, widths, layers, coordinates, or any geometry - the schema has no");
        sb.AppendLine(
            "  place for them and the deterministic router owns all copper.");
        sb.AppendLine(
            "- These rules are ENFORCED at realization: an unknown or inapplicable entry is dropped");
        sb.AppendLine(
            "  with a repair note you never see. Stay inside the contract so your intent survives.");
        sb.AppendLine();
    }

    /// <summary>Section 4 (DYNAMIC): the closed set of classes with their member nets, exactly as
    /// produced. Grouped by <see cref="CriticalNetKind"/> (numeric order), then a per-class listing
    /// sorted by net name (Ordinal) and joined by ", "; protocol-hinted nets carry their hint in
    /// parentheses.</summary>
    private static void AppendNetClasses(StringBuilder sb, IReadOnlyList<ClassifiedNet> classified)
    {
        sb.AppendLine("NET CLASSES (the only legal NetClass values, with this design's member nets):");

        // GroupBy keeps first-seen order, so the explicit sort by the enum's numeric value is what
        // makes the output independent of the input list's order.
        foreach (var group in classified.GroupBy(c => c.Kind).OrderBy(g => (int)g.Key))
        {
            // Ordinal comparison keeps the net order independent of the current culture, so the
            // same nets always render the same bytes.
            var members = group
                .OrderBy(c => c.NetName, StringComparer.Ordinal)
                .Select(c => c.ProtocolHint is null ? c.NetName : $"{c.NetName} ({c.ProtocolHint})");

            // Appending the enum writes its name, which is exactly the NetClass string the
            // reconciler parses back.
            sb.Append(group.Key)
              .Append(": ")
              .AppendLine(string.Join(", ", members));
        }

        sb.AppendLine();
    }

    /// <summary>Section 5 (DYNAMIC): the discrete <see cref="RoutingStrategyCatalog"/>, profiles sorted
    /// by name (Ordinal).</summary>
    private static void AppendStrategyCatalog(StringBuilder sb)
    {
        sb.AppendLine("STRATEGY CATALOG (the only legal Strategy values):");

        // The catalog is enumerated as a dictionary, so sorting by name is required; dictionary
        // order would make the prompt vary between runs.
        foreach (var profile in RoutingStrategyCatalog.All.Values
                     .OrderBy(p => p.Name, StringComparer.Ordinal))
        {
            sb.Append(profile.Name)
              .Append(" [applies to: ")
              .Append(string.Join(", ", profile.ApplicableKinds.OrderBy(k => (int)k)))
              .Append("] - ")
              .AppendLine(profile.Description);
        }

        sb.AppendLine();
    }

    /// <summary>Section 6: load-bearing guidance - soft preferences + the empty-is-legitimate nudge.</summary>
    private static void AppendGuidance(StringBuilder sb)
    {
        sb.AppendLine("GUIDANCE (soft - prefer these when they don't conflict with the hard rules above):");
        sb.AppendLine(
            "- Crystal loops want to route FIRST, before congestion - assign crystal-short whenever a");
        sb.AppendLine("  Crystal class exists.");
        sb.AppendLine(
            "- Differential pairs want both sides routed back to back - assign pair-together whenever");
        sb.AppendLine("  a DifferentialPair class exists.");
        sb.AppendLine(
            "- Wide early power helps boards whose rails feed several loads, but wide copper on a");
        sb.AppendLine(
            "  cramped board can crowd signal corridors - the post-route guard rejects a strategy run");
        // "default" is quoted as a catalog profile name, so it must stay a real catalog entry or
        // the model is steered toward a value the reconciler drops.
        sb.AppendLine(
            "  that worsens connectivity, DRC, return paths, or copper economy, so prefer \"default\"");
        sb.AppendLine("  for a class you judge better left to the router.");
        sb.AppendLine(
            "- An EMPTY Assignments array is a legitimate answer when nothing needs deliberate");
        sb.AppendLine(
            "  treatment - but then the run changes nothing by construction.");
        sb.AppendLine();
    }

    /// <summary>Section 7 (DYNAMIC, OPTIONAL): a corrective preamble built from the previous attempt's
    /// findings - suppressed entirely when there are none.</summary>
    private static void AppendRetryPreamble(
        StringBuilder sb,
        IReadOnlyList<string> priorFindings,
        bool priorAttemptDidNotComplete)
    {
        // With no findings the section is left out entirely, and priorAttemptDidNotComplete is
        // then ignored.
        if (priorFindings.Count == 0)
        {
            return;
        }

        // The flag only picks the heading; the same findings list follows either way.
        sb.AppendLine(priorAttemptDidNotComplete
            ? "Your previous attempt did not complete:"
            : "Your previous output was rejected:");

        foreach (var finding in priorFindings)
        {
            sb.Append("- ").AppendLine(finding);
        }

        sb.AppendLine("Emit the corrected complete JSON.");
        sb.AppendLine();
    }
}
