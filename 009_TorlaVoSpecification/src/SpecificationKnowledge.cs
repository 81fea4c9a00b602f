/*
 * Loads an embedded documentation bundle once, checks it against an embedded manifest's SHA-256
 * hash, approval gate and version, and caches its approved records and gate-1 checklist items as a
 * catalog. ForPreparation ranks the records against a free-text query and returns up to eight,
 * plus the checks whose referenced records were all selected. RequireExact rebuilds that context
 * for the same query and compares canonical JSON, so a context passes only if this catalog still
 * produces it. A load failure surfaces on whichever call first reads the catalog.
 */
using System.Collections.ObjectModel;
using System.Reflection;
using System.Text;
using System.Text.Json;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Specification;

public static class SpecificationKnowledge
{
    /// <summary>
    /// Lazy's default thread-safe mode runs Load at most once and rethrows a cached load exception
    /// on every later access.
    /// </summary>
    private static readonly Lazy<Catalog> Data = new(Load);

    public static SpecificationKnowledgeContext ForPreparation(string query)
    {
        ArgumentNullException.ThrowIfNull(query);
        var catalog = Data.Value;
        // These are the ids referenced by any check; they are ranked ahead of every other record.
        var mandatory = catalog.Checks.SelectMany(check => check.KnowledgeIds).ToHashSet(StringComparer.Ordinal);
        // Load guarantees each referenced id exists among the unique record ids, so with at most
        // eight of them all fit in Take(8) below, and every check is returned.
        if (mandatory.Count > 8) throw new InvalidDataException("The preparation control roster exceeds this context format's eight-record bound.");
        // For "Verify data-flow: API", the terms are "Verify", "data" and "flow"; "API" is dropped
        // for being under four characters.
        var terms = query.Split([' ', ',', '.', ':', ';', '\n', '\r', '\t', '/', '-'], StringSplitOptions.RemoveEmptyEntries)
            .Where(term => term.Length >= 4).Distinct(StringComparer.OrdinalIgnoreCase).Take(64).ToArray();
        // Within each group, a record scores one point per distinct term found anywhere in its
        // statement, case-insensitively. The final ordinal id tie-break keeps the order
        // deterministic, which RequireExact depends on.
        var records = catalog.Records.OrderByDescending(record => mandatory.Contains(record.Id))
            .ThenByDescending(record => terms.Count(term => record.Statement.Contains(term, StringComparison.OrdinalIgnoreCase)))
            .ThenBy(record => record.Id, StringComparer.Ordinal)
            .Take(8).ToArray();
        var ids = records.Select(record => record.Id).ToHashSet(StringComparer.Ordinal);
        // A check is included only when all of its knowledge ids survived the cut.
        var checks = catalog.Checks.Where(check => check.KnowledgeIds.All(ids.Contains)).ToArray();
        return new SpecificationKnowledgeContext(catalog.Version, catalog.Hash, Array.AsReadOnly(records), Array.AsReadOnly(checks));
    }

    internal static void RequireExact(SpecificationKnowledgeContext context, string query)
    {
        // Any difference in version, hash, records or checks throws. Each call repeats the full
        // ranking for the query.
        if (CanonicalDesignJson.Serialize(context) != CanonicalDesignJson.Serialize(ForPreparation(query)))
            throw new InvalidDataException("The documentation context changed or was not retrieved from this verified catalog. Ask again before accepting suggestions.");
    }

    private sealed record Catalog(string Version, ArtifactHash Hash, IReadOnlyList<SpecificationKnowledgeRecord> Records,
        IReadOnlyList<SpecificationKnowledgeCheck> Checks);

    private static Catalog Load()
    {
        var assembly = typeof(SpecificationKnowledge).Assembly;
        using var bundleStream = assembly.GetManifestResourceStream("TorlaVo.Specification.Knowledge.bundle.json")
            ?? throw new InvalidDataException("The specification documentation bundle is missing.");
        // The bundle is buffered so the exact bytes that are hashed are also the bytes parsed
        // below.
        using var copy = new MemoryStream();
        bundleStream.CopyTo(copy);
        var bytes = copy.ToArray();
        using var manifestStream = assembly.GetManifestResourceStream("TorlaVo.Specification.Knowledge.manifest.json")
            ?? throw new InvalidDataException("The specification documentation manifest is missing.");
        using var manifestDocument = JsonDocument.Parse(manifestStream);
        var hash = ArtifactHash.Compute(bytes);
        // The hash string must equal "sha256:" plus the manifest value exactly, and the manifest
        // must declare the "approved_only" gate.
        if (hash.ToString() != "sha256:" + Text(manifestDocument.RootElement, "bundle_sha256") ||
            Text(manifestDocument.RootElement, "approval_gate") != "approved_only")
            throw new InvalidDataException("The specification documentation bundle failed its hash or approval gate.");
        using var document = JsonDocument.Parse(bytes);
        var root = document.RootElement;
        var version = Text(root, "knowledge_version");
        if (version != Text(manifestDocument.RootElement, "knowledge_version")) throw new InvalidDataException("Documentation bundle version mismatch.");
        // ToDictionary throws if two sources share a source_id.
        var sources = root.GetProperty("sources").EnumerateArray().ToDictionary(source => Text(source, "source_id"), StringComparer.Ordinal);
        // These ids come from every gate-1 checklist, collected before any approval check runs.
        var releaseGates = root.GetProperty("checklists").EnumerateArray().Where(checklist => checklist.GetProperty("gate").GetInt32() == 1)
            .SelectMany(checklist => checklist.GetProperty("items").EnumerateArray()).SelectMany(item => Strings(item, "knowledge_ids")).ToHashSet(StringComparer.Ordinal);
        var records = new List<SpecificationKnowledgeRecord>();
        foreach (var element in root.GetProperty("records").EnumerateArray())
        {
            // Approval is checked before the filter, so one unapproved record fails the whole load
            // even if it would be skipped.
            RequireApproved(element);
            // A record is kept if it belongs to the requirements stage or is referenced by a
            // gate-1 checklist item.
            if (!Strings(element, "lifecycle_stages").Contains("requirements", StringComparer.Ordinal) && !releaseGates.Contains(Text(element, "knowledge_id"))) continue;
            var condition = element.GetProperty("applicability");
            var citations = new List<SpecificationKnowledgeSource>();
            foreach (var citation in element.GetProperty("sources").EnumerateArray())
            {
                var sourceId = Text(citation, "source_id");
                if (!sources.TryGetValue(sourceId, out var source)) throw new InvalidDataException("A documentation citation has no source record.");
                var url = Optional(source, "official_url");
                // A source link is optional, but when present it must be an absolute HTTPS URI
                // with no user info.
                if (url is not null && (!Uri.TryCreate(url, UriKind.Absolute, out var parsed) || parsed.Scheme != Uri.UriSchemeHttps || parsed.UserInfo.Length != 0))
                    throw new InvalidDataException("Documentation source links must be HTTPS without credentials.");
                citations.Add(new SpecificationKnowledgeSource(sourceId, Text(source, "title"), Text(source, "publisher"), Text(source, "revision"),
                    Text(source, "verified_on"), url, Optional(source, "local_artifact"), Text(citation, "locator"), Text(citation, "support")));
            }
            records.Add(new SpecificationKnowledgeRecord(Text(element, "knowledge_id"), Text(element, "statement"),
                Strings(condition, "conditions"), Strings(condition, "required_context"), citations.AsReadOnly()));
        }
        var recordIds = records.Select(record => record.Id).ToHashSet(StringComparer.Ordinal);
        var checks = new List<SpecificationKnowledgeCheck>();
        foreach (var checklist in root.GetProperty("checklists").EnumerateArray())
        {
            RequireApproved(checklist);
            // Checklists of every gate must be approved, but only gate-1 items become checks.
            if (checklist.GetProperty("gate").GetInt32() != 1) continue;
            foreach (var item in checklist.GetProperty("items").EnumerateArray())
            {
                var ids = Strings(item, "knowledge_ids");
                // Each item needs at least one id, and every id must name a record kept above.
                if (ids.Count == 0 || !ids.All(recordIds.Contains)) throw new InvalidDataException("A preparation control has unsupported documentation references.");
                checks.Add(new SpecificationKnowledgeCheck(Text(item, "item_id"), Text(checklist, "title"), Text(item, "question"),
                    Text(item, "blocking_level"), Strings(item, "required_evidence"), Text(item, "verification_method"), ids));
            }
        }
        // Checks are tested for duplicate ids only after all records and checks are built.
        if (records.Count == 0 || checks.Count == 0 || records.Select(record => record.Id).Distinct(StringComparer.Ordinal).Count() != records.Count ||
            checks.Select(check => check.Id).Distinct(StringComparer.Ordinal).Count() != checks.Count)
            throw new InvalidDataException("Preparation knowledge identities must be nonempty and unique.");
        return new Catalog(version, hash, records.AsReadOnly(), checks.AsReadOnly());
    }

    private static void RequireApproved(JsonElement record)
    {
        if (Text(record.GetProperty("approval"), "status") != "approved") throw new InvalidDataException("Unapproved documentation cannot enter preparation context.");
    }
    /// <summary>
    /// A missing property throws from GetProperty and a non-string value throws from GetString;
    /// only a JSON null reaches the custom message.
    /// </summary>
    private static string Text(JsonElement element, string name) => element.GetProperty(name).GetString() ?? throw new InvalidDataException($"Documentation field '{name}' is missing.");
    /// <summary>
    /// Both an absent property and a JSON null yield null.
    /// </summary>
    private static string? Optional(JsonElement element, string name) => element.TryGetProperty(name, out var value) ? value.GetString() : null;
    /// <summary>
    /// A null entry in the array throws, and a missing property throws from GetProperty.
    /// </summary>
    private static ReadOnlyCollection<string> Strings(JsonElement element, string name) =>
        Array.AsReadOnly(element.GetProperty(name).EnumerateArray().Select(item => item.GetString() ?? throw new InvalidDataException("Documentation list entry is empty.")).ToArray());
}
