// The library stand-in's package routes (Library.cs): a revision's placement package is made when
// the program asks to prepare it, from the KiCad symbol and footprint its catalogue entry names in
// Debian's kicad-symbols/kicad-footprints (<kicad-library>), and kept under
// <data>/library/materializations/<id>/ with its record in <data>/library/packages.json. Assets are
// served from those files as they are on disk, so a file changed there no longer matches the hash
// its package declares. Every decision is the organization's allow-all one; copy authorizations
// and offline receipts are given for the stored package only, the receipts signed with the
// stand-in's own P-256 key (<data>/library/offline-key.pem, made at first use).
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TorlaVo.CloudStub;

public sealed record StoredAsset(Guid AssetId, string Role, string ProjectRelativePath, long SizeBytes, string PlainSha256);

public sealed record StoredPackage(Guid ComponentId, Guid RevisionId, string ContentKey, Guid MaterializationId, string ManifestSha256, string ManifestJson,
    string ClipboardMetadataJson, string LibraryAlias, string SymbolLibraryPath, string FootprintLibraryPath, List<StoredAsset> Assets);

public static partial class Library
{
    /// <summary>The KiCad symbol and footprint each catalogue part is made from (LM358 is KiCad's alias of LM2904).</summary>
    private static readonly Dictionary<string, (string SymbolLibrary, string Symbol, string FootprintLibrary, string Footprint)> CadSources = new()
    {
        ["NE555P"] = ("Timer", "NE555P", "Package_DIP", "DIP-8_W7.62mm"),
        ["LM358P"] = ("Amplifier_Operational", "LM2904", "Package_DIP", "DIP-8_W7.62mm"),
        ["RC0805FR-0710KL"] = ("Device", "R", "Resistor_SMD", "R_0805_2012Metric"),
    };

    private const string RevisionRoute = "/v1/library/components/{componentId:guid}/revisions/{revisionId:guid}";

    private static void MapPackages(WebApplication app)
    {
        app.MapGet(RevisionRoute + "/placement-package", (Guid componentId, Guid revisionId, HttpContext context, CloudData data) =>
            Scoped(context, data, scope => Find(data, componentId, revisionId) is not ({ } component, { } revision) ? Missing()
                : Package(data, revision.RevisionId) is { } package
                    ? Preparation("ready", Decision(component, revision, "preparePlacement", scope), package)
                    : Preparation("pending", Decision(component, revision, "preparePlacement", scope), null)));

        // Prepares (once) the revision's package under the policy versions the program last read.
        app.MapPost(RevisionRoute + "/prepare", async (Guid componentId, Guid revisionId, HttpContext context, CloudData data) =>
        {
            var body = await Body(context);
            return Scoped(context, data, scope =>
            {
                if (Find(data, componentId, revisionId) is not ({ } component, { } revision)) return Missing();
                if (body is not { } sent) return Account.Error(400, "invalid_request", "The body is not JSON.");
                if (VersionConflict(sent, scope) is { } conflict) return conflict;
                var package = Package(data, revision.RevisionId) ?? Materialize(data, component, revision);
                return package is null ? Account.Error(422, "cad_unavailable", "The component's KiCad symbol or footprint is not installed on this server.")
                    : Preparation("ready", Decision(component, revision, "preparePlacement", scope), package);
            });
        });

        // The last check before a copy: the binding must name the stored package exactly.
        app.MapPost(RevisionRoute + "/authorize-copy", async (Guid componentId, Guid revisionId, HttpContext context, CloudData data) =>
        {
            var body = await Body(context);
            return Scoped(context, data, scope => Bound(data, componentId, revisionId, body, scope, (component, revision, package) =>
                Preparation("ready", Decision(component, revision, "copyForPlacement", scope), package)));
        });

        app.MapGet(RevisionRoute + "/materializations/{materializationId:guid}/assets/{assetId:guid}",
            (Guid componentId, Guid revisionId, Guid materializationId, Guid assetId, HttpContext context, CloudData data) =>
                Scoped(context, data, _ => Package(data, revisionId) is not { } package || package.ComponentId != componentId || package.MaterializationId != materializationId
                    || package.Assets.All(a => a.AssetId != assetId) ? Account.Error(404, "not_found", "No such package asset.")
                    : Results.Bytes(File.ReadAllBytes(AssetPath(data, materializationId, assetId)), "application/octet-stream")));

        app.MapGet("/v1/library/offline-verification-key", (HttpContext context, CloudData data) =>
        {
            if (Account.Guard(context, data) is { } denied) return denied;
            using var key = OfflineKey(data);
            var spki = key.ExportSubjectPublicKeyInfo();
            return Results.Json(new
            {
                schemaVersion = 1, issuer = Issuer(context), algorithm = "ES256", keyId = Convert.ToHexStringLower(SHA256.HashData(spki)), publicKeySpki = Base64Url(spki)
            });
        });

        // A receipt for cached offline placement of the stored package: the copy decision signed
        // over "torlavo.library.offline.v1\0" + payload, valid for the policy's maximum age.
        app.MapPost(RevisionRoute + "/offline-authorization", async (Guid componentId, Guid revisionId, HttpContext context, CloudData data) =>
        {
            var body = await Body(context);
            return Scoped(context, data, scope => Bound(data, componentId, revisionId, body, scope, (component, revision, package) =>
            {
                var issued = DateTimeOffset.UtcNow;
                const int maximumAge = 604800;
                var payload = JsonSerializer.SerializeToUtf8Bytes(new
                {
                    schemaVersion = 1, issuer = Issuer(context), audience = "torlavo-kicad", accountId = AccountId(data), organizationId = scope.OrganizationId,
                    projectId = scope.ProjectId, componentId, revisionId, binding = Binding(package), issuedAt = issued, validUntil = issued.AddSeconds(maximumAge),
                    maximumAgeSeconds = maximumAge, decision = Decision(component, revision, "copyForPlacement", scope)
                });
                using var key = OfflineKey(data);
                var signature = key.SignData([.. Encoding.UTF8.GetBytes("torlavo.library.offline.v1\0"), .. payload], HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
                return Results.Json(new
                {
                    schemaVersion = 1, algorithm = "ES256", keyId = Convert.ToHexStringLower(SHA256.HashData(key.ExportSubjectPublicKeyInfo())),
                    payload = Base64Url(payload), signature = Base64Url(signature)
                });
            }));
        });
    }

    private static async Task<JsonElement?> Body(HttpContext context)
    {
        try { return await JsonSerializer.DeserializeAsync<JsonElement>(context.Request.Body); }
        catch (JsonException) { return null; }
    }

    /// <summary>Refuses versions other than the scope's current ones (organization 1 where one is selected, project 0).</summary>
    private static IResult? VersionConflict(JsonElement body, Scope scope) =>
        body.TryGetProperty("expectedOrganizationVersion", out var organization) && organization.TryGetInt64(out var o) && o == (scope.OrganizationId is null ? 0 : 1)
        && body.TryGetProperty("expectedProjectVersion", out var project) && project.TryGetInt64(out var p) && p == 0
            ? null : Account.Error(409, "policy_version_conflict", "The library policy changed; read the policies again.");

    /// <summary>Answers for a request whose versions are current and whose binding names the stored package.</summary>
    private static IResult Bound(CloudData data, Guid componentId, Guid revisionId, JsonElement? body, Scope scope, Func<StoredComponent, StoredRevision, StoredPackage, IResult> answer)
    {
        if (Find(data, componentId, revisionId) is not ({ } component, { } revision)) return Missing();
        if (body is not { } sent) return Account.Error(400, "invalid_request", "The body is not JSON.");
        if (VersionConflict(sent, scope) is { } conflict) return conflict;
        if (Package(data, revisionId) is not { } package || !sent.TryGetProperty("binding", out var binding) || binding.ValueKind != JsonValueKind.Object
            || JsonSerializer.SerializeToElement(Binding(package)).EnumerateObject().Any(p => !binding.TryGetProperty(p.Name, out var value) || value.ToString() != p.Value.ToString()))
            return Account.Error(409, "library_preparation_conflict", "The package named is not this revision's prepared package.");
        return answer(component, revision, package);
    }

    private static object Binding(StoredPackage package) => new
    {
        contentKey = package.ContentKey, materializationId = package.MaterializationId, validatorVersion = ValidatorVersion,
        engineeringFingerprint = Sha256(ValidatorVersion + "/" + package.ContentKey), manifestSha256 = package.ManifestSha256
    };

    private static IResult Preparation(string state, object decision, StoredPackage? package) => Results.Json(new
    {
        schemaVersion = 1, state, jobId = (Guid?)null, decision,
        package = package is null ? null : new
        {
            componentId = package.ComponentId, revisionId = package.RevisionId, contentKey = package.ContentKey, materializationId = package.MaterializationId,
            validatorVersion = ValidatorVersion, engineeringFingerprint = Sha256(ValidatorVersion + "/" + package.ContentKey), manifestSha256 = package.ManifestSha256,
            manifestJson = package.ManifestJson, clipboardMetadataJson = package.ClipboardMetadataJson, libraryAlias = package.LibraryAlias,
            symbolLibraryPath = package.SymbolLibraryPath, footprintLibraryPath = package.FootprintLibraryPath,
            assets = package.Assets.Select(a => new { assetId = a.AssetId, role = a.Role, projectRelativePath = a.ProjectRelativePath, sizeBytes = a.SizeBytes, plainSha256 = a.PlainSha256 })
        }
    });

    /// <summary>The allow-all decision of one operation: every rule of the organization policy, disabled, with no finding.</summary>
    private static object Decision(StoredComponent component, StoredRevision revision, string operation, Scope scope) => new
    {
        schemaVersion = 1, componentId = component.ComponentId, revisionId = revision.RevisionId, contentKey = revision.ContentKey, operation,
        versions = new { organizationVersion = scope.OrganizationId is null ? 0L : 1L, projectVersion = 0L },
        isAllowed = true, requiresDraftReviewRecord = false, lifecycleStatus = "active", reviewStatus = (string?)null, reviewAppliesToExactRevision = false,
        rules = new (string Rule, string[] Values)[]
        {
            ("reviewFieldRequirement", ["optional"]), ("placementReviewMinimum", ["any"]), ("releaseReviewMinimum", ["any"]), ("separationOfDuties", ["allow"]),
            ("offlineNewPlacement", ["allowCachedPolicy"]), ("placementLifecycleRestrictions", []), ("releaseLifecycleRestrictions", [])
        }.Select(r => new { rule = r.Rule, mode = "disabled", organizationMode = "disabled", source = "organization", values = r.Values, hasInactiveOverride = false }),
        findings = Array.Empty<object>(), errors = Array.Empty<object>()
    };

    private static StoredPackage? Package(CloudData data, Guid revisionId) => Load<StoredPackage>(data, "packages.json").FirstOrDefault(p => p.RevisionId == revisionId);

    private static string AssetPath(CloudData data, Guid materializationId, Guid assetId) =>
        Path.Combine(data.Root, "library", "materializations", materializationId.ToString("N"), assetId.ToString("N"));

    /// <summary>
    /// Makes the revision's package: its symbol (the one symbol of a symbol library) and footprint
    /// under torlavo-library/ with an alias of its own, the manifest naming both, and the
    /// clipboard metadata read from the symbol's units, pins and fields.
    /// </summary>
    private static StoredPackage? Materialize(CloudData data, StoredComponent component, StoredRevision revision)
    {
        if (Source(data, component, revision) is not { } source) return null;
        var symbolPath = Path.Combine(data.KicadLibrary, "symbols", source.SymbolLibrary + ".kicad_sym");
        var footprintPath = Path.Combine(data.KicadLibrary, "footprints", source.FootprintLibrary + ".pretty", source.Footprint + ".kicad_mod");
        if (!File.Exists(symbolPath) || !File.Exists(footprintPath) || SymbolLibrary(symbolPath, source.Symbol) is not { } symbolText) return null;
        var alias = "TorlaVo_" + Regex.Replace(component.ManufacturerPartNumber, "[^A-Za-z0-9]", "_") + "_" + revision.Label;
        var symbolLibraryPath = $"torlavo-library/{alias}.kicad_sym";
        var footprintLibraryPath = $"torlavo-library/{alias}.pretty";
        var files = new (string Role, string Path, string ContentType, byte[] Bytes)[]
        {
            ("symbolLibrary", symbolLibraryPath, "application/x-kicad-symbol", Encoding.UTF8.GetBytes(symbolText)),
            ("footprint", $"{footprintLibraryPath}/{source.Footprint}.kicad_mod", "application/x-kicad-footprint", File.ReadAllBytes(footprintPath))
        };
        var materialization = Guid.NewGuid();
        var assets = files.Select(f => new StoredAsset(Guid.NewGuid(), f.Role, f.Path, f.Bytes.LongLength, Convert.ToHexStringLower(SHA256.HashData(f.Bytes)))).ToList();
        var units = Regex.Matches(symbolText, $"\\(symbol \"{Regex.Escape(source.Symbol)}_(\\d+)_\\d+\"").Select(m => int.Parse(m.Groups[1].Value)).Where(u => u > 0).Distinct().Order().ToList();
        if (units.Count == 0) units.Add(1);
        var symbolId = alias + ":" + source.Symbol;
        var footprintId = alias + ":" + source.Footprint;
        var manifest = JsonSerializer.Serialize(new
        {
            formatVersion = 1, componentId = component.ComponentId, revisionId = revision.RevisionId, contentKey = revision.ContentKey, validatorVersion = ValidatorVersion,
            engineeringFingerprint = Fingerprint(revision), fingerprintDomain = "torlavo.library.engineering.v1",
            frozenSourceManifestDigest = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n", assets.Select(a => a.ProjectRelativePath + "\t" + a.PlainSha256))))),
            symbolId, footprintId, nonPhysical = false, units, licenseId = component.LicenseId, licenseUrl = component.LicenseUrl, attribution = component.Attribution,
            requiresAttribution = true, isShareAlike = true, isRedistributable = true, optionalMissingModels = Array.Empty<string>(),
            assets = files.Zip(assets).Select(p => new { role = p.First.Role, path = p.First.Path, contentType = p.First.ContentType, sizeBytes = p.Second.SizeBytes, plainSha256 = p.Second.PlainSha256, sourceSha256 = p.Second.PlainSha256 })
        });
        var metadata = JsonSerializer.Serialize(new
        {
            formatVersion = 1, symbolId, symbolName = source.Symbol, footprintId, nonPhysical = false, units, pins = Pins(symbolText, source.Symbol),
            inBom = true, onBoard = true, excludeFromSim = false,
            referencePrefix = Regex.Match(symbolText, "\\(property \"Reference\" \"([^\"]*)\"").Groups[1].Value,
            fields = Regex.Matches(symbolText, "\\(property \"(Datasheet|Description|ki_description)\" \"([^\"]*)\"").Select(m => new { name = m.Groups[1].Value, value = m.Groups[2].Value, visible = false }),
            regenerateInstanceUuids = true, regeneratePinUuids = true, nativeClipboardFormat = "kicad_sch"
        });
        var package = new StoredPackage(component.ComponentId, revision.RevisionId, revision.ContentKey, materialization, Sha256(manifest), manifest, metadata, alias,
            symbolLibraryPath, footprintLibraryPath, assets);
        lock (data.Gate)
        {
            foreach (var (file, asset) in files.Zip(assets))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(AssetPath(data, materialization, asset.AssetId))!);
                File.WriteAllBytes(AssetPath(data, materialization, asset.AssetId), file.Bytes);
            }
            var stored = Load<StoredPackage>(data, "packages.json");
            if (stored.FirstOrDefault(p => p.RevisionId == revision.RevisionId) is { } earlier) return earlier;
            stored.Add(package);
            Save(data, "packages.json", stored);
        }
        return package;
    }

    /// <summary>The unit sections ("NAME_unit_bodyStyle") of a KiCad 6 symbol, each with its text.</summary>
    private static IEnumerable<(int Unit, int BodyStyle, string Body)> UnitSections(string symbolText, string name)
    {
        var units = Regex.Matches(symbolText, $"\\(symbol \"{Regex.Escape(name)}_(\\d+)_(\\d+)\"");
        for (var i = 0; i < units.Count; i++)
            yield return (int.Parse(units[i].Groups[1].Value), int.Parse(units[i].Groups[2].Value), symbolText[units[i].Index..(i + 1 < units.Count ? units[i + 1].Index : symbolText.Length)]);
    }

    /// <summary>A KiCad 6 pin: electrical type, shape, x, y, angle, length, hide, name, number.</summary>
    private static readonly Regex PinPattern = new("\\(pin (\\S+) (\\S+) \\(at (\\S+) (\\S+) (\\S+)\\) \\(length (\\S+)\\)( hide)?[\\s\\S]*?\\(name \"([^\"]*)\"[\\s\\S]*?\\(number \"([^\"]*)\"");

    /// <summary>The pins of each unit of a KiCad 6 symbol, as the clipboard metadata names them.</summary>
    private static IEnumerable<object> Pins(string symbolText, string name) =>
        UnitSections(symbolText, name).SelectMany(section => PinPattern.Matches(section.Body).Select(pin => (object)new
        {
            unit = section.Unit, bodyStyle = Math.Max(1, section.BodyStyle), number = pin.Groups[9].Value,
            name = pin.Groups[8].Value, at = new[] { pin.Groups[3].Value, pin.Groups[4].Value, pin.Groups[5].Value }, length = pin.Groups[6].Value
        }));

    /// <summary>The stand-in's own P-256 signing key, made at first use and kept in its data folder.</summary>
    private static ECDsa OfflineKey(CloudData data)
    {
        var path = Path.Combine(data.Root, "library", "offline-key.pem");
        var key = ECDsa.Create();
        lock (data.Gate)
        {
            if (File.Exists(path)) key.ImportFromPem(File.ReadAllText(path));
            else
            {
                key.GenerateKey(ECCurve.NamedCurves.nistP256);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, key.ExportPkcs8PrivateKeyPem());
            }
        }
        return key;
    }

    /// <summary>The api_url the program reached this stand-in at, as it normalizes it.</summary>
    private static string Issuer(HttpContext context) => $"{context.Request.Scheme}://{context.Request.Host.Value}".ToLowerInvariant();

    private static string Base64Url(byte[] bytes) => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
