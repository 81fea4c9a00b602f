using System.Reflection;
using System.Text.Json;
using TorlaVo.AI.Vision;

namespace TorlaVo.AI.Vision;

/// <summary>
/// Loads the committed exemplar corpus — a manifest plus paired bad/good PNG renders, all
/// embedded under the <c>TorlaVo.AI.Vision.ExemplarCorpus.*</c> subtree — as the reusable
/// prompt-engineering and parser-validation set for the vision reviewer. Pure read: no image
/// is rendered, classified, or decoded beyond its raw embedded bytes.
/// </summary>
public static class ExemplarCorpus
{
    private const string ResourceSegment = ".Vision.ExemplarCorpus.";
    private const string ManifestLeaf = "manifest.json";
    private const string PngExtension = ".png";

    private static readonly JsonSerializerOptions ManifestOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Reads and deserializes the committed manifest resource (camelCase schema). A missing or
    /// ambiguous resource, an unreadable stream, or a payload that is not valid manifest JSON
    /// throws — the corpus is a contract artifact, so a partial load must never be silent.
    /// </summary>
    public static ExemplarManifest LoadManifest()
    {
        var assembly = typeof(ExemplarCorpus).Assembly;
        // DefaultIfEmpty turns zero matches into a null name that the ?? rejects; two or more
        // matches make Single throw, so an ambiguous manifest fails loudly.
        string resourceName = assembly.GetManifestResourceNames()
                                      .Where(n => n.EndsWith(ResourceSegment + ManifestLeaf, StringComparison.Ordinal))
                                      .OrderBy(n => n, StringComparer.Ordinal)
                                      .DefaultIfEmpty()
                                      .Single()
                              ?? throw new InvalidOperationException(
                                  "The exemplar-corpus manifest resource is not embedded in TorlaVo.AI.");

        using Stream stream = assembly.GetManifestResourceStream(resourceName)
                              ?? throw new InvalidOperationException($"Could not open embedded manifest resource '{resourceName}'.");
        // A JSON literal null deserializes to null and is rejected here; syntax errors throw
        // JsonException from Deserialize itself.
        return JsonSerializer.Deserialize<ExemplarManifest>(stream, ManifestOptions)
               ?? throw new InvalidOperationException($"Embedded manifest resource '{resourceName}' is empty or malformed.");
    }

    /// <summary>
    /// Enumerates every embedded bad/good image of the committed corpus as an
    /// <see cref="ExemplarImage"/>, deriving each identity from its resource name rather than any
    /// single hard-coded filename. Independent of the manifest; ordered by id, then variant.
    /// </summary>
    public static IReadOnlyList<ExemplarImage> LoadEmbeddedImages()
    {
        var assembly = typeof(ExemplarCorpus).Assembly;
        var images = new List<ExemplarImage>();
        foreach (string resourceName in assembly.GetManifestResourceNames())
        {
            int segment = resourceName.IndexOf(ResourceSegment, StringComparison.Ordinal);
            if (segment < 0) continue;
            // Everything after the first ExemplarCorpus segment is the relative name, for example
            // "case1.bad.png" with id "case1" and variant "bad".
            string relative = resourceName[(segment + ResourceSegment.Length)..];
            if (!relative.EndsWith(PngExtension, StringComparison.Ordinal)) continue;

            string leaf = relative[..^PngExtension.Length];
            // The split uses the last dot, so an id may itself contain dots: "a.b.good" gives id
            // "a.b" and variant "good".
            int boundary = leaf.LastIndexOf('.');
            // A leading dot (empty id), a trailing dot (empty variant) or no dot at all throws
            // instead of skipping the resource.
            if (boundary <= 0 || boundary == leaf.Length - 1)
                throw new InvalidOperationException(
                    $"Malformed exemplar image resource '{resourceName}': expected '<id>.<variant>.png'.");

            string id = leaf[..boundary];
            string variant = leaf[(boundary + 1)..];
            // A missing stream is impossible (the name came from GetManifestResourceNames), but
            // throw rather than ever pass silently over it.
            using Stream stream = assembly.GetManifestResourceStream(resourceName)
                                  ?? throw new InvalidOperationException($"Could not open embedded image resource '{resourceName}'.");
            using var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            images.Add(new ExemplarImage(id, variant, buffer.ToArray()));
        }

        // Resource enumeration order is not relied on; sorting by id then variant gives a stable
        // order.
        return images.OrderBy(i => i.Id, StringComparer.Ordinal)
                     .ThenBy(i => i.Variant, StringComparer.Ordinal)
                     .ToList();
    }

    /// <summary>
    /// The consumable corpus contract: one <see cref="ExemplarPair"/> per manifest entry whose
    /// <see cref="ExemplarEntry.Role"/> is <c>exemplar</c>, ordered by id, each carrying its
    /// raw <c>.bad</c> bytes and, when the entry has real good evidence (<c>goodPending</c> false),
    /// its raw <c>.good</c> bytes. Pure read — no interpretation, no rendering, no vision call.
    ///
    /// <para>Every exemplar entry's <c>.bad</c> image must exist; a <c>goodPending = false</c>
    /// entry's <c>.good</c> image must also exist, while a <c>goodPending = true</c> entry carries
    /// <c>Good = null</c> rather than a substituted placeholder. An exemplar whose slot must exist
    /// but is missing throws.</para>
    /// </summary>
    public static IReadOnlyList<ExemplarPair> LoadExemplars()
    {
        ExemplarManifest manifest = LoadManifest();
        // ToDictionary throws on a duplicate (id, variant) key, so two resources resolving to the
        // same pair stop the load.
        Dictionary<(string Id, string Variant), byte[]> bytes = LoadEmbeddedImages()
            .ToDictionary(i => (i.Id, i.Variant), i => i.Content);

        var pairs = new List<ExemplarPair>();
        // Role matching is ordinal and case-sensitive; entries with any other role, such as
        // "Exemplar", are left out.
        foreach (var entry in manifest.Entries
                     .Where(e => string.Equals(e.Role, "exemplar", StringComparison.Ordinal))
                     .OrderBy(e => e.Id, StringComparer.Ordinal))
        {
            // The bad image is required for every exemplar whatever its goodPending flag.
            if (!bytes.TryGetValue((entry.Id, "bad"), out byte[]? bad))
                throw new InvalidOperationException($"Exemplar '{entry.Id}' has no embedded 'bad' image.");

            byte[]? good = null;
            // Only goodPending=false demands the good image; an embedded good image for a pending
            // entry is ignored and Good stays null.
            if (!entry.GoodPending)
            {
                if (!bytes.TryGetValue((entry.Id, "good"), out good))
                    throw new InvalidOperationException(
                        $"Exemplar '{entry.Id}' declares a good image (goodPending=false) but none is embedded.");
            }
            // goodPending=true → Good stays null: its declared .good evidence does not exist yet,
            // so no substitute placeholder is ever handed out.

            pairs.Add(new ExemplarPair(entry, bad, good));
        }
        return pairs;
    }
}
