/*
 * Loads three embedded JSON resources (a knowledge bundle, its manifest and a DQA binding map) and
 * cross-checks them by SHA-256, version, approval status and binding coverage before exposing any
 * of their data. Every query reads the shared state through s_state, so the first access to any
 * member runs Load, and a failed check surfaces as an exception there. The filter and lookup
 * methods return ordinal-compared ID lists. BuildSpecialistSection turns records and checklist
 * items into a prompt section, marking each record's applicability from context tokens derived
 * from the evidence.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TorlaVo.AI.Knowledge;

/// <summary>
/// Immutable, verified runtime view of the approved knowledge library.
/// </summary>
internal static class KnowledgeCatalog
{
    /// <summary>
    /// Snake-case naming with case-insensitive matching, so a property such as KnowledgeVersion
    /// binds to the JSON key knowledge_version.
    /// </summary>
    private static readonly JsonSerializerOptions s_json = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
    };

    /// <summary>
    /// Load runs at most once and concurrent first callers wait for the same result; Lazy&lt;T&gt;
    /// caches an exception thrown by Load and rethrows it on every later access.
    /// </summary>
    private static readonly Lazy<CatalogState> s_state = new(Load, LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>
    /// Specialists missing from this table get no checklist controls, and an ID here that no bundle
    /// checklist carries simply matches nothing.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> s_checklistsBySpecialist =
        new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            ["power_integrity"] = ["CL-GATE-02-LIBRARY-SCHEMATIC", "CL-OVERLAY-POWER-INTEGRITY"],
            ["signal_wiring"] = ["CL-GATE-02-LIBRARY-SCHEMATIC", "CL-OVERLAY-SIGNAL-INTEGRITY"],
            ["schematic_readability"] = ["CL-GATE-02-LIBRARY-SCHEMATIC"],
            ["placement_review"] = ["CL-GATE-03-STACKUP-FLOORPLAN", "CL-OVERLAY-THERMAL-HIGH-CURRENT"],
            ["routing_review"] = ["CL-GATE-04-ROUTING-DOMAINS", "CL-OVERLAY-SIGNAL-INTEGRITY", "CL-OVERLAY-EMC", "CL-OVERLAY-ESD-SURGE"],
            ["manufacturability"] = ["CL-GATE-05-PROTOTYPE-RELEASE", "CL-OVERLAY-DFM-DFA-DFT"]
        };

    internal static string KnowledgeVersion => s_state.Value.Bundle.KnowledgeVersion;
    internal static string BundleSha256 => s_state.Value.VerifiedBundleSha256;
    internal static IReadOnlyList<DqaBinding> DqaBindings => s_state.Value.Bindings.Bindings;

    /// <summary>
    /// Builds a fresh set on each call from records whose downstream specialist list contains the
    /// exact ID.
    /// </summary>
    internal static IReadOnlySet<string> ApprovedIdsForSpecialist(string specialistId)
        => s_state.Value.Bundle.Records.Where(record => record.Downstream.SpecialistIds.Contains(specialistId, StringComparer.Ordinal))
            .Select(record => record.KnowledgeId)
            .ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// The method group is bound once, so the approved set is built once per call; a null list
    /// yields an empty result, and the first-seen order of proposed IDs is kept with duplicates
    /// removed.
    /// </summary>
    internal static IReadOnlyList<string> FilterApprovedIds(string specialistId, IReadOnlyList<string>? proposed)
        => proposed?.Where(ApprovedIdsForSpecialist(specialistId).Contains).Distinct(StringComparer.Ordinal).ToList()
           ?? [];

    /// <summary>
    /// Checks against every record in the bundle rather than one specialist's, and sorts the result
    /// ordinally.
    /// </summary>
    internal static IReadOnlyList<string> FilterApprovedIds(IEnumerable<string> proposed)
    {
        HashSet<string> approved = s_state.Value.Bundle.Records.Select(record => record.KnowledgeId)
            .ToHashSet(StringComparer.Ordinal);
        return proposed.Where(approved.Contains).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// IDs that match no record add nothing; the result is the distinct, sorted source IDs of the
    /// matching records.
    /// </summary>
    internal static IReadOnlyList<string> SourceIdsForKnowledgeIds(IEnumerable<string> knowledgeIds)
    {
        HashSet<string> selected = knowledgeIds.ToHashSet(StringComparer.Ordinal);
        return s_state.Value.Bundle.Records
            .Where(record => selected.Contains(record.KnowledgeId))
            .SelectMany(record => record.Sources)
            .Select(source => source.SourceId)
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)
            .ToList();
    }

    internal static string BuildSpecialistSection(
        string specialistId,
        string domain,
        TorlaVo.AI.Quality.Orchestration.EvidenceBundle evidence)
    {
        // Domain "schematic" selects the schematic stage and any other value selects routing,
        // while prototype_release records qualify in both; the highest priority comes first, ties
        // break by ID so the choice is stable, and at most 8 records are kept.
        List<KnowledgeRecord> records = s_state.Value.Bundle.Records
            .Where(record => record.Downstream.SpecialistIds.Contains(specialistId, StringComparer.Ordinal))
            .Where(record => record.LifecycleStages.Contains(domain == "schematic" ? "schematic" : "routing", StringComparer.Ordinal)
                             || record.LifecycleStages.Contains("prototype_release", StringComparer.Ordinal))
            .OrderByDescending(record => record.RetrievalPriority)
            .ThenBy(record => record.KnowledgeId, StringComparer.Ordinal)
            .Take(8)
            .ToList();

        if (records.Count == 0)
            return "APPROVED KNOWLEDGE: none selected. Request project evidence; do not invent a rule.";

        HashSet<string> knownContext = KnownContext(domain, evidence);
        StringBuilder sb = new StringBuilder();
        sb.Append("APPROVED KNOWLEDGE (bundle ")
            .Append(KnowledgeVersion)
            .Append(", SHA-256 ")
            .Append(BundleSha256)
            .AppendLine("):");
        sb.AppendLine("Only the records and checklist controls below may be cited as knowledge. Unknown applicability is a request for evidence, not a defect.");
        foreach (KnowledgeRecord record in records)
        {
            // Required context counts as missing when no token in the case-insensitive known set
            // matches it.
            string[] missingContext = record.Applicability.RequiredContext
                .Where(item => !knownContext.Contains(item))
                .ToArray();
            string applicability = record.Applicability.Conditions.Count > 0
                ? "conditional"
                : "applies";
            // Missing context overrides the other labels: a record with one condition that
            // requires board_context, reviewed in the schematic domain, is labelled unknown rather
            // than conditional.
            if (missingContext.Length > 0) applicability = "unknown";
            sb.Append("- [").Append(record.KnowledgeId).Append("] [")
                .Append(record.Severity).Append("; ").Append(applicability).Append("] ")
                .AppendLine(record.Statement);
            sb.Append("  Sources: ")
                .AppendLine(record.Sources.Count == 0
                    ? "none"
                    : string.Join("; ", record.Sources.Select(source => source.SourceId + " — " + source.Locator)));
            sb.Append("  Missing context: ")
                .AppendLine(missingContext.Length == 0 ? "none identified" : string.Join(", ", missingContext));
            if (record.Applicability.Conditions.Count > 0)
                sb.Append("  Conditions: ")
                    .AppendLine(string.Join("; ", record.Applicability.Conditions));
        }

        // Checklist items are kept only if they cite at least one record listed above, so no
        // control is shown without its backing knowledge.
        HashSet<string> recordIds = records.Select(record => record.KnowledgeId).ToHashSet(StringComparer.Ordinal);
        // An unmapped specialist gets an empty array and no checklist items, though the heading
        // below is still written.
        string[] selectedChecklistIds = s_checklistsBySpecialist.GetValueOrDefault(specialistId) ?? [];
        List<KnowledgeChecklistItem> checklist = s_state.Value.Bundle.Checklists
            .Where(checklist => selectedChecklistIds.Contains(checklist.ChecklistId, StringComparer.Ordinal))
            .SelectMany(checklist => checklist.Items)
            .Where(item => item.KnowledgeIds.Any(recordIds.Contains))
            .OrderBy(item => SeverityOrder(item.BlockingLevel))
            .ThenBy(item => item.ItemId, StringComparer.Ordinal)
            .Take(6)
            .ToList();
        sb.AppendLine("CHECKLIST CONTROLS:");
        foreach (KnowledgeChecklistItem item in checklist)
            sb.Append("- [").Append(item.ItemId).Append("] [")
                .Append(item.BlockingLevel).Append("] ")
                .AppendLine(item.Question);
        sb.AppendLine("FINDING DISCIPLINE:");
        sb.AppendLine("- Separate observedEvidence, inferredConcern, recommendation, missingContext, findingKind, and knowledgeIds.");
        sb.AppendLine("- findingKind must be deterministic or heuristic. Do not turn a heuristic into a deterministic finding.");
        sb.AppendLine("- If required context is absent, use ReportOnly and recommend obtaining the evidence; do not invent a threshold.");
        // AppendLine emits CRLF on Windows, so line endings are normalized to keep the text
        // identical on every platform, and the trailing newline is trimmed.
        return sb.ToString().Replace("\r\n", "\n", StringComparison.Ordinal).TrimEnd();
    }

    private static HashSet<string> KnownContext(
        string domain,
        TorlaVo.AI.Quality.Orchestration.EvidenceBundle evidence)
    {
        // parsed_design_model is known for every call; the remaining tokens depend on what the
        // evidence carries.
        HashSet<string> known = new(StringComparer.OrdinalIgnoreCase)
        {
            "parsed_design_model"
        };
        // Any violation line marks both observed_evidence and review_evidence as known.
        if (evidence.WorstViolationLines.Count > 0)
        {
            known.Add("observed_evidence");
            known.Add("review_evidence");
        }
        // A digest counts only when it matches the domain, so a board digest adds nothing in the
        // schematic domain.
        if (domain == "schematic" && !string.IsNullOrWhiteSpace(evidence.SchematicDigest))
            known.Add("schematic_context");
        if (domain == "board" && !string.IsNullOrWhiteSpace(evidence.BoardDigest))
            known.Add("board_context");
        // Either report alone marks both tokens known.
        if (evidence.Erc is not null || evidence.Drc is not null)
        {
            known.Add("erc_or_drc_report");
            known.Add("project_rules");
        }
        return known;
    }

    /// <summary>
    /// Lower numbers sort first; unrecognized levels, including differently cased ones, sort after
    /// warnings.
    /// </summary>
    private static int SeverityOrder(string severity) => severity switch
    {
        "blocker" => 0,
        "error" => 1,
        "warning" => 2,
        _ => 3
    };

    private static CatalogState Load()
    {
        Assembly assembly = Assembly.GetExecutingAssembly();
        // Resource names follow the pattern assembly name, ".Knowledge.", then file name.
        string prefix = assembly.GetName().Name + ".Knowledge.";
        byte[] bundleBytes = ReadResource(assembly, prefix + "knowledge.bundle.json");
        byte[] manifestBytes = ReadResource(assembly, prefix + "knowledge.manifest.json");
        KnowledgeManifest manifest = JsonSerializer.Deserialize<KnowledgeManifest>(manifestBytes, s_json)
            ?? throw new InvalidOperationException("Embedded knowledge manifest is invalid.");
        // The hash covers the raw embedded bytes before deserialization, in lowercase hex, so the
        // manifest must store the hash in lowercase for the ordinal comparison to pass.
        string actualSha = Convert.ToHexStringLower(SHA256.HashData(bundleBytes));
        if (!string.Equals(actualSha, manifest.BundleSha256, StringComparison.Ordinal))
            throw new InvalidOperationException($"Knowledge checksum mismatch: expected {manifest.BundleSha256}, got {actualSha}.");

        KnowledgeBundle bundle = JsonSerializer.Deserialize<KnowledgeBundle>(bundleBytes, s_json)
            ?? throw new InvalidOperationException("Embedded knowledge bundle is invalid.");
        // A single record without the exact status "approved" rejects the whole bundle.
        if (!string.Equals(bundle.KnowledgeVersion, manifest.KnowledgeVersion, StringComparison.Ordinal)
            || bundle.Records.Any(record => record.Approval.Status != "approved"))
        {
            throw new InvalidOperationException("Embedded bundle version/approval gate is invalid.");
        }

        byte[] mapBytes = ReadResource(assembly, prefix + "dqa-binding-map.json");
        DqaBindingMap map = JsonSerializer.Deserialize<DqaBindingMap>(mapBytes, s_json)
            ?? throw new InvalidOperationException("Embedded DQA binding map is invalid.");
        // The map must name the same bundle hash, and both its binding count and its distinct
        // rule-ID count must equal the expected count, so a duplicate rule ID fails even when the
        // total count matches.
        if (!string.Equals(map.BundleSha256, actualSha, StringComparison.Ordinal)
            || map.Bindings.Count != map.ExpectedEnabledCount
            || map.Bindings.Select(binding => binding.DqaRuleId).Distinct(StringComparer.Ordinal).Count()
               != map.ExpectedEnabledCount)
        {
            throw new InvalidOperationException("DQA binding map coverage or bundle identity is invalid.");
        }

        HashSet<string> approved = bundle.Records.Select(record => record.KnowledgeId)
            .ToHashSet(StringComparer.Ordinal);
        // Every binding needs at least one knowledge ID, and each ID must exist in the bundle,
        // whose records were all confirmed approved above.
        if (map.Bindings.Any(binding => binding.KnowledgeIds.Count == 0
                                        || binding.KnowledgeIds.Any(id => !approved.Contains(id))))
        {
            throw new InvalidOperationException("DQA binding map references missing or non-approved knowledge.");
        }
        // The state stores the hash computed here rather than the one copied from the manifest.
        return new CatalogState(bundle, actualSha, map);
    }

    private static byte[] ReadResource(Assembly assembly, string resourceName)
    {
        using Stream stream = assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException($"Embedded resource {resourceName} is missing.");
        using MemoryStream buffer = new();
        // The whole resource is buffered so the hash and the deserializer see exactly the same
        // bytes.
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }
    private sealed record CatalogState(
        KnowledgeBundle Bundle,
        string VerifiedBundleSha256,
        DqaBindingMap Bindings);
}
