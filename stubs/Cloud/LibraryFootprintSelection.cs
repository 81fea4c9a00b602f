// The library stand-in's footprint choices (Library.cs): a revision's source assets are the KiCad
// symbol and footprint its catalogue entry is made from; choosing another revision's footprint
// asset appends a revision to the component that takes that footprint (its package is made from
// it), stored in <data>/library/footprint-selections.json. The component's version counts its choices.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TorlaVo.CloudStub;

public sealed record StoredFootprintSelection(Guid ComponentId, Guid RevisionId, Guid FootprintComponentId, Guid FootprintRevisionId, Guid FootprintAssetId,
    string Target, Guid? ProjectId, string Reason, DateTime SelectedAtUtc);

public static partial class Library
{
    private static void MapFootprintSelection(WebApplication app)
    {
        app.MapGet(RevisionRoute + "/footprint-selection", (Guid componentId, Guid revisionId, HttpContext context, CloudData data) =>
            Scoped(context, data, _ => Find(data, componentId, revisionId) is not ({ } component, _) ? Missing()
                : Results.Json(new { componentId, revisionId, componentVersion = ComponentVersion(data, component), canAppendRevision = true })));

        app.MapPut(RevisionRoute + "/footprint-selection", async (Guid componentId, Guid revisionId, HttpContext context, CloudData data) =>
        {
            var body = await Body(context);
            return Scoped(context, data, scope =>
            {
                if (Find(data, componentId, revisionId) is not ({ } component, _)) return Missing();
                if (body is not { } sent || !sent.TryGetProperty("footprintComponentId", out var fc) || !fc.TryGetGuid(out var footprintComponentId)
                    || !sent.TryGetProperty("footprintRevisionId", out var fr) || !fr.TryGetGuid(out var footprintRevisionId)
                    || !sent.TryGetProperty("footprintAssetId", out var fa) || !fa.TryGetGuid(out var footprintAssetId)
                    || !sent.TryGetProperty("target", out var t) || t.GetString() is not ("personal" or "project") || !sent.TryGetProperty("reason", out var reason))
                    return Account.Error(400, "invalid_request", "Name a footprint asset, a target library and a reason.");
                var version = ComponentVersion(data, component);
                if (!sent.TryGetProperty("expectedComponentVersion", out var expected) || expected.GetInt64() != version
                    || context.Request.Headers.IfMatch.ToString() != $"\"{version}\"")
                    return Account.Error(412, "version_conflict", "The component changed; read its footprint options again.");
                if (t.GetString() == "project" && scope.ProjectId is null) return Account.Error(400, "invalid_request", "A project library needs a selected project.");
                if (Find(data, footprintComponentId, footprintRevisionId) is not ({ } footprintComponent, { } footprintRevision)
                    || SourceAssets(data, footprintComponent, footprintRevision).All(a => a.AssetId != footprintAssetId || !a.Path.EndsWith(".kicad_mod")))
                    return Account.Error(404, "not_found", "No such footprint asset.");
                lock (data.Gate)
                {
                    var components = Components(data);
                    var stored = components.Single(c => c.ComponentId == componentId);
                    var appended = new StoredRevision(Guid.NewGuid(), "r" + (stored.Revisions.Count + 1), Sha256($"{componentId}/{footprintAssetId}/{Guid.NewGuid()}"), DateTime.UtcNow);
                    stored.Revisions.Add(appended);
                    File.WriteAllText(Path.Combine(data.Root, "library", "components.json"), JsonSerializer.Serialize(components, Json));
                    var selections = Load<StoredFootprintSelection>(data, "footprint-selections.json");
                    selections.Add(new StoredFootprintSelection(componentId, appended.RevisionId, footprintComponentId, footprintRevisionId, footprintAssetId,
                        t.GetString()!, scope.ProjectId, reason.GetString() ?? "", DateTime.UtcNow));
                    Save(data, "footprint-selections.json", selections);
                }
                return Results.Json(new { componentId, revisionId, componentVersion = version + 1, canAppendRevision = true });
            });
        });
    }

    private static long ComponentVersion(CloudData data, StoredComponent component) =>
        1 + Load<StoredFootprintSelection>(data, "footprint-selections.json").Count(s => s.ComponentId == component.ComponentId);

    /// <summary>The symbol and footprint a revision is made from: its part's own, or the footprint chosen for it.</summary>
    private static (string SymbolLibrary, string Symbol, string FootprintLibrary, string Footprint)? Source(CloudData data, StoredComponent component, StoredRevision revision)
    {
        if (!CadSources.TryGetValue(component.ManufacturerPartNumber, out var source)) return null;
        if (Load<StoredFootprintSelection>(data, "footprint-selections.json").FirstOrDefault(s => s.RevisionId == revision.RevisionId) is { } chosen
            && Components(data).FirstOrDefault(c => c.ComponentId == chosen.FootprintComponentId) is { } footprint
            && CadSources.TryGetValue(footprint.ManufacturerPartNumber, out var other))
            source = source with { FootprintLibrary = other.FootprintLibrary, Footprint = other.Footprint };
        return source;
    }

    public sealed record SourceAsset(Guid AssetId, string Role, string Path, string PlainSha256, long SizeBytes, string? ContentType);

    /// <summary>The revision's source files as the detail page lists them, each with an id of its own.</summary>
    private static List<SourceAsset> SourceAssets(CloudData data, StoredComponent component, StoredRevision revision)
    {
        if (Source(data, component, revision) is not { } source) return [];
        var symbol = SymbolLibrary(Path.Combine(data.KicadLibrary, "symbols", source.SymbolLibrary + ".kicad_sym"), source.Symbol);
        var footprint = Path.Combine(data.KicadLibrary, "footprints", source.FootprintLibrary + ".pretty", source.Footprint + ".kicad_mod");
        if (symbol is null || !File.Exists(footprint)) return [];
        SourceAsset Asset(string role, string path, byte[] bytes, string type) =>
            new(Guid.Parse(Sha256($"asset/{revision.RevisionId}/{role}")[..32]), role, path, Convert.ToHexStringLower(SHA256.HashData(bytes)), bytes.LongLength, type);
        return
        [
            Asset("symbol", $"symbols/{source.SymbolLibrary}/{source.Symbol}.kicad_sym", Encoding.UTF8.GetBytes(symbol), "application/x-kicad-symbol"),
            Asset("footprint", $"footprints/{source.FootprintLibrary}.pretty/{source.Footprint}.kicad_mod", File.ReadAllBytes(footprint), "application/x-kicad-footprint")
        ];
    }
}
