// Stand-in for the TorlaVo cloud API's governed library routes (/v1/library, /v2/library) that the
// Components page's compiled clients call (../shared/CLOUD.md section 3 "Library"), each answered in
// the JSON rules its client holds: camelCase names, every positional member present, exact enum
// names, the asked ids echoed. One account with a personal scope and one organization (id 1) that
// holds the stored cloud projects; the catalogue is kept in <data>/library/components.json, made at
// first start, and what the program sends (review requests) is stored beside it.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TorlaVo.CloudStub;

public sealed record StoredRevision(Guid RevisionId, string Label, string ContentKey, DateTime CreatedAtUtc);

public sealed record StoredComponent(Guid ComponentId, string Name, string Manufacturer, string ManufacturerPartNumber, string LicenseId, string LicenseUrl,
    string Attribution, List<StoredRevision> Revisions);

public static partial class Library
{
    /// <summary>The one organization the account belongs to.</summary>
    public const int OrganizationId = 1;

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private static readonly string[] Capabilities =
    [
        "library:read", "library:prepare", "library:review", "library:approve", "library:policy:organization",
        "library:policy:project", "library:reviewers:manage", "library:usage:read", "library:usage:index"
    ];

    public static void Map(WebApplication app)
    {
        // The selected scope: personal with no ids, the organization, or one of the stored projects
        // (with or without the organization); the account's id never changes.
        MapReview(app);
        MapPolicies(app);
        MapPublicSources(app);
        MapWhereUsed(app);
        MapPackages(app);
        MapFootprintSelection(app);
        MapLifecycle(app);
        MapNative(app);
        MapRevisionUpdates(app);
        MapPresentation(app);

        app.MapGet("/v1/library/context", (HttpContext context, CloudData data) =>
            Scoped(context, data, scope => Results.Json(new
            {
                schemaVersion = 1, accountId = AccountId(data), organizationId = scope.OrganizationId, projectId = scope.ProjectId,
                scope = scope.Name, projectRole = scope.ProjectId is null ? null : "owner",
                capabilities = scope.Name == "personal" ? Capabilities.Where(c => !c.Contains(":policy:") && c != "library:reviewers:manage").ToArray() : Capabilities
            })));

        // Governed catalogue: components whose name, maker or part number holds the query.
        app.MapGet("/v1/library/components", (string? query, int? limit, HttpContext context, CloudData data) => Scoped(context, data, scope =>
        {
            var text = query?.Trim() ?? "";
            var found = Components(data).Where(c => text.Length == 0 || new[] { c.Name, c.Manufacturer, c.ManufacturerPartNumber }
                .Any(v => v.Contains(text, StringComparison.OrdinalIgnoreCase))).ToList();
            return Results.Json(new { schemaVersion = 1, total = found.Count, results = found.Take(Math.Clamp(limit ?? 25, 1, 100)).Select(c => Summary(c, scope)) });
        }));

        app.MapGet("/v1/library/components/{componentId:guid}/revisions/{revisionId:guid}", (Guid componentId, Guid revisionId, HttpContext context, CloudData data) =>
            Scoped(context, data, scope => Find(data, componentId, revisionId) is not ({ } component, { } revision) ? Missing()
                : Results.Json(RevisionDetail(data, component, revision, scope))));

        // Which detail features this stand-in serves: v2 detail, v1 presentation reads and their preparation.
        app.MapGet("/v1/library/catalog-capabilities", (HttpContext context, CloudData data) => Scoped(context, data, _ => Results.Json(new
        {
            schemaVersion = 1, supportedVersions = new[] { 1 }, maximumCandidates = 1000, maximumParameterCriteria = 8, scopedLabels = false,
            completeFacets = false, method = "POST", componentDetailVersions = new[] { 2 }, revisionHistoryVersions = (int[]?)null,
            cadPresentationVersions = new[] { 1 }, prepareCadPresentationVersions = new[] { 1 }, scopedLabelReadVersions = (int[]?)null,
            scopedLabelWriteVersions = (int[]?)null
        })));

        // The v2 detail carries the discovery metadata read from the revision's KiCad symbol and footprint.
        app.MapGet("/v2/library/components/{componentId:guid}/revisions/{revisionId:guid}/detail", (Guid componentId, Guid revisionId, HttpContext context, CloudData data) =>
            Scoped(context, data, scope => Find(data, componentId, revisionId) is not ({ } component, { } revision) ? Missing()
                : Results.Json(new { schemaVersion = 2, revision = RevisionDetail(data, component, revision, scope), metadata = Metadata(data, component, revision) })));

        // The revision's CAD presentation (LibraryPresentation.cs): notPrepared until the program prepares it.
        app.MapGet(RevisionRoute + "/presentation", (Guid componentId, Guid revisionId, HttpContext context, CloudData data) =>
            Scoped(context, data, _ => Presentation(data, componentId, revisionId, false)));
    }

    /// <summary>The scope a request selects by its organizationId and projectId.</summary>
    public sealed record Scope(string Name, int? OrganizationId, Guid? ProjectId);

    /// <summary>
    /// Runs answer for the key's account in the scope the query selects: 401 without the key,
    /// 403 for another organization, 404 for a project that isn't stored.
    /// </summary>
    public static IResult Scoped(HttpContext context, CloudData data, Func<Scope, IResult> answer)
    {
        if (Account.Guard(context, data) is { } denied) return denied;
        var query = context.Request.Query;
        int? organization = null;
        Guid? project = null;
        if (query.TryGetValue("organizationId", out var o))
        {
            if (!int.TryParse(o, out var id) || id != OrganizationId) return Account.Error(403, "library_forbidden", "This account is not a member of that organization.");
            organization = id;
        }
        if (query.TryGetValue("projectId", out var p))
        {
            if (!Guid.TryParse(p, out var id) || Projects.Load(data).All(s => s.Id != id)) return Account.Error(404, "not_found", "No such cloud project.");
            project = id;
        }
        return answer(new Scope(project is not null ? "project" : organization is not null ? "organization" : "personal", organization, project));
    }

    public static string AccountId(CloudData data)
    {
        Account.Key(data);
        return JsonDocument.Parse(File.ReadAllText(Path.Combine(data.Root, "account.json"))).RootElement.GetProperty("account_id").GetString()!;
    }

    private static IResult Missing() => Account.Error(404, "not_found", "No such component revision.");

    private static object Summary(StoredComponent c, Scope scope) => new
    {
        componentId = c.ComponentId, name = c.Name, manufacturer = c.Manufacturer, manufacturerPartNumber = c.ManufacturerPartNumber,
        ownerScope = scope.OrganizationId is null ? "personal" : "organization",
        revisions = c.Revisions.Select(r => new { revisionId = r.RevisionId, label = r.Label, contentKey = r.ContentKey, cadReadiness = "ready" })
    };

    private static object RevisionDetail(CloudData data, StoredComponent c, StoredRevision r, Scope scope) => new
    {
        schemaVersion = 1,
        component = Summary(c, scope),
        revision = new { revisionId = r.RevisionId, label = r.Label, contentKey = r.ContentKey, cadReadiness = "ready" },
        sourceDigest = Sha256(c.ComponentId + "/" + r.Label),
        licenseId = c.LicenseId, licenseUrl = c.LicenseUrl, attribution = c.Attribution, requiresAttribution = true, isShareAlike = true,
        organizationReview = (object?)null, lifecycleStatus = "active", assets = SourceAssets(data, c, r)
    };

    /// <summary>
    /// A revision's discovery metadata from its KiCad symbol and footprint: the part's identity, the
    /// symbol's library and keywords as categories, the footprint as the package, and the symbol's
    /// datasheet, where it is a web address, as the one document; none when either file is missing.
    /// </summary>
    private static object? Metadata(CloudData data, StoredComponent component, StoredRevision revision)
    {
        if (Source(data, component, revision) is not { } source
            || SymbolLibrary(Path.Combine(data.KicadLibrary, "symbols", source.SymbolLibrary + ".kicad_sym"), source.Symbol) is not { } symbol) return null;
        var footprint = Path.Combine(data.KicadLibrary, "footprints", source.FootprintLibrary + ".pretty", source.Footprint + ".kicad_mod");
        if (!File.Exists(footprint)) return null;
        string Property(string name) => Regex.Match(symbol, $"\\(property \"{name}\" \"([^\"]*)\"").Groups[1].Value;
        var datasheet = Property("Datasheet");
        return new
        {
            identity = new { partPublicId = PartId(component), manufacturerSlug = Slug(component), manufacturer = component.Manufacturer, orderingCode = component.ManufacturerPartNumber },
            categories = Property("ki_keywords").Split(' ', StringSplitOptions.RemoveEmptyEntries).Prepend(source.SymbolLibrary).Distinct(StringComparer.OrdinalIgnoreCase),
            packages = new[] { source.FootprintLibrary + ":" + Regex.Match(File.ReadAllText(footprint), "^\\((?:footprint|module) \"?([^\"\\s]+)").Groups[1].Value },
            parameters = Array.Empty<object>(),
            documents = Uri.TryCreate(datasheet, UriKind.Absolute, out var url) && url.Scheme is "http" or "https"
                ? new[] { new { publicId = Guid.Parse(Sha256("document/" + datasheet)[..32]), title = "Datasheet", number = Path.GetFileNameWithoutExtension(url.AbsolutePath), revision = "", sourceUrl = datasheet } }
                : []
        };
    }

    /// <summary>The corpus part a catalogue component names (its maker and part number), and its maker's slug.</summary>
    private static Guid PartId(StoredComponent c) => Guid.Parse(Sha256($"part/{c.Manufacturer}/{c.ManufacturerPartNumber}")[..32]);

    private static string Slug(StoredComponent c) => Regex.Replace(c.Manufacturer.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');

    private static (StoredComponent, StoredRevision)? Find(CloudData data, Guid componentId, Guid revisionId) =>
        Components(data).FirstOrDefault(c => c.ComponentId == componentId) is { } component
            && component.Revisions.FirstOrDefault(r => r.RevisionId == revisionId) is { } revision ? (component, revision) : null;

    /// <summary>
    /// The stored catalogue, made at first start: a few parts from KiCad's own libraries, two
    /// revisions of the first.
    /// </summary>
    public static List<StoredComponent> Components(CloudData data)
    {
        var path = Path.Combine(data.Root, "library", "components.json");
        lock (data.Gate)
        {
            if (File.Exists(path)) return JsonSerializer.Deserialize<List<StoredComponent>>(File.ReadAllText(path), Json) ?? [];
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            const string licence = "CC-BY-SA-4.0", url = "https://creativecommons.org/licenses/by-sa/4.0/", attribution = "KiCad Libraries Team (kicad-symbols, kicad-footprints)";
            StoredComponent Make(string name, string maker, string mpn, params string[] labels)
            {
                var id = Guid.NewGuid();
                return new StoredComponent(id, name, maker, mpn, licence, url, attribution,
                    labels.Select(label => new StoredRevision(Guid.NewGuid(), label, Sha256($"{id}/{label}/{name}"), DateTime.UtcNow)).ToList());
            }
            List<StoredComponent> components =
            [
                Make("NE555 timer", "Texas Instruments", "NE555P", "r1", "r2"),
                Make("LM358 dual op-amp", "Texas Instruments", "LM358P", "r1"),
                Make("Resistor 10k 0805", "Yageo", "RC0805FR-0710KL", "r1")
            ];
            File.WriteAllText(path, JsonSerializer.Serialize(components, Json));
            return components;
        }
    }

    public static string Sha256(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
}
