/*
 * Turns catalog search hits into per-task handles, then resolves those handles into verified
 * placement packages for inspection and proposals. SearchAsync fills the shared handle map.
 * InspectAsync and the proposal methods look a handle up through Require, which checks the task,
 * and then call VerifyAsync. On first use it downloads and verifies the package and caches the
 * result on the handle. A search must therefore come before any inspect or placement in the same
 * task, and a library scope must be selected for both searching and downloading.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using TorlaVo.KiCad.Core;
using TorlaVo.KiCad.Engineering;

namespace TorlaVo.KiCad.AI;

/// <summary>
/// The AI's way to the governed component library. A search hands out opaque asset handles bound
/// to the task (one per ready component revision, as a symbol or footprint); inspecting a handle
/// downloads and verifies the revision's package; placing one adds the verified package's symbol
/// or footprint to a saved document as a proposal. No handle works in another task.
/// </summary>
public sealed class CompanionLibraryTools(
    EngineeringReviewService engineering,
    ILibraryCatalogClient catalog,
    ILibraryPackageClient packages,
    Func<LibraryContext?> context)
{
    /// <summary>
    /// Each search hit gets a fresh Guid key. Nothing here removes entries, so a handle from an
    /// earlier search stays usable for its task.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Asset> _assets = new();

    private sealed record Asset(Guid TaskId, string Kind, Guid ComponentId, Guid RevisionId, string ContentKey, string Name)
    {
        /// <summary>
        /// Stays null until VerifyAsync first succeeds for this handle, then holds its package,
        /// footprint text and policy decision.
        /// </summary>
        public (VerifiedLibraryPackage Package, string? FootprintText, LibraryUseDecision Decision)? Verified { get; set; }
    }

    public async Task<string> SearchAsync(Guid taskId, string query, string kind, CancellationToken cancellationToken = default)
    {
        // The kind is not sent to the catalog. It only labels the handles, and placement later
        // checks it against the document kind.
        if (kind is not ("symbol" or "footprint")) throw new PluginException("Search kind must be 'symbol' or 'footprint'.");
        // At most 25 components are requested. Total is passed through from the catalog as is,
        // independent of how many revisions end up listed.
        var response = await catalog.SearchAsync(RequireContext(), query, 25, cancellationToken).ConfigureAwait(false);
        // Each component expands to one handle per revision whose CadReadiness is exactly "ready".
        // For example, three revisions with two ready yield two results. ToArray runs the
        // selection now, so every listed handle is registered before the JSON is returned.
        var results = response.Results.SelectMany(component => component.Revisions.Where(revision => revision.CadReadiness == "ready").Select(revision =>
        {
            var id = Guid.NewGuid();
            // A null component name is stored as empty, so later error messages built from
            // asset.Name still format.
            _assets[id] = new Asset(taskId, kind, component.ComponentId, revision.RevisionId, revision.ContentKey, component.Name ?? "");
            return new { AssetId = id, Kind = kind, component.Name, component.Manufacturer, component.ManufacturerPartNumber, Revision = revision.Label, component.OwnerScope };
        })).ToArray();
        return JsonSerializer.Serialize(new
        {
            Query = query,
            Kind = kind,
            response.Total,
            Results = results,
            Note = "Only CAD-ready revisions are listed. Call library_inspect with an assetId before placing it."
        }, JsonSerializerOptions.Web);
    }

    public async Task<string> InspectAsync(Guid taskId, Guid assetId, CancellationToken cancellationToken = default)
    {
        // Throws when the handle is unknown or was issued in another task.
        var asset = Require(taskId, assetId);
        // Inspecting runs the same download and verification that placement uses, so a later
        // placement reuses this cached result.
        var (package, footprint, decision) = await VerifyAsync(asset, cancellationToken).ConfigureAwait(false);
        var metadata = package.Metadata;
        return JsonSerializer.Serialize(new
        {
            AssetId = assetId,
            asset.Kind,
            asset.Name,
            metadata.SymbolId,
            metadata.SymbolName,
            metadata.ReferencePrefix,
            metadata.Units,
            Pins = metadata.Pins.Select(pin => new { pin.Unit, pin.Number, pin.Name }),
            metadata.FootprintId,
            HasFootprint = footprint is not null,
            metadata.NonPhysical,
            metadata.InBom,
            metadata.OnBoard,
            Fields = metadata.Fields.Select(field => new { field.Name, field.Value }),
            Provenance = new
            {
                package.Package.ComponentId,
                package.Package.RevisionId,
                package.Package.ContentKey,
                package.Manifest.LicenseId,
                package.Manifest.LicenseUrl,
                package.Manifest.Attribution,
                package.Manifest.RequiresAttribution
            },
            Policy = new { decision.IsAllowed, Lifecycle = decision.LifecycleStatus.ToString(), Review = decision.ReviewStatus?.ToString() }
        }, JsonSerializerOptions.Web);
    }

    /// <summary>
    /// A single placement is an assembly of one component with no edits.
    /// </summary>
    public Task<DesignProposal> ProposeAddAsync(Guid taskId, DesignSnapshot snapshot, Guid assetId, string reference, double xMm, double yMm,
        double rotation, int unit, string? value, string? sheetInstancePath, CancellationToken cancellationToken = default)
        => ProposeAssemblyAsync(taskId, snapshot, [new CompanionComponentPlacement(assetId, reference, xMm, yMm, rotation, unit, value, sheetInstancePath)],
            Array.Empty<DesignEditOperation>(), cancellationToken);

    /// <summary>
    /// Places every component (symbols on a schematic, footprints on a PCB; the handle's kind must
    /// match the document) and then applies the edits, as one proposal.
    /// </summary>
    public async Task<DesignProposal> ProposeAssemblyAsync(Guid taskId, DesignSnapshot snapshot, IReadOnlyList<CompanionComponentPlacement> components,
        IReadOnlyList<DesignEditOperation> edits, CancellationToken cancellationToken = default)
    {
        // Tuple fields are passed positionally: package, footprint text, reference, x, y,
        // rotation, unit, value and sheet instance path.
        var placements = new List<(VerifiedLibraryPackage, string?, string, double, double, double, int, string?, string?)>();
        foreach (var component in components)
        {
            var asset = Require(taskId, component.AssetId);
            // Footprint handles go only on Board snapshots and symbol handles only on other kinds.
            // Comparing the two booleans rejects either mismatch.
            if ((asset.Kind == "footprint") != (snapshot.Kind == DesignKind.Board))
                throw new PluginException($"Asset {component.AssetId} is a {asset.Kind}; place symbols on a schematic and footprints on the PCB.");
            // Every component is verified and checked against policy before anything is proposed,
            // so one refused component fails the whole call.
            var (package, footprint, decision) = await VerifyAsync(asset, cancellationToken).ConfigureAwait(false);
            if (!decision.IsAllowed) throw new PluginException($"Library policy does not allow placing {asset.Name}.");
            placements.Add((package, footprint, component.Reference, component.XMm, component.YMm, component.Rotation, component.Unit, component.Value, component.SheetInstancePath));
        }
        return await engineering.ProposeAddComponentsAsync(snapshot, placements, edits, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Unknown handles and handles from another task get the same message.
    /// </summary>
    private Asset Require(Guid taskId, Guid assetId) =>
        _assets.TryGetValue(assetId, out var asset) && asset.TaskId == taskId
            ? asset : throw new PluginException("This assetId is not from a library_search in this task. Search again.");

    private LibraryContext RequireContext() => context()
        ?? throw new PluginException("Select a library scope in the Companion before using the component library.");

    /// <summary>Downloads the revision's placement package once and verifies every asset against its declared hash.</summary>
    private async Task<(VerifiedLibraryPackage Package, string? FootprintText, LibraryUseDecision Decision)> VerifyAsync(Asset asset, CancellationToken cancellationToken)
    {
        // A handle verified earlier returns its cached result without contacting the library, even
        // if the selected scope has changed since.
        if (asset.Verified is { } verified) return verified;
        var scope = RequireContext();
        var response = await packages.ReadPlacementPackageAsync(scope, asset.ComponentId, asset.RevisionId, asset.ContentKey, cancellationToken).ConfigureAwait(false);
        // A missing package means nothing placeable, and the response state is put into the
        // message.
        var package = response.Package ?? throw new PluginException($"{asset.Name} has no placement package available ({response.State}).");
        var content = new Dictionary<Guid, byte[]>();
        // Each asset is read fully into memory and keyed by its asset id, which is the form Verify
        // takes.
        foreach (var item in package.Assets)
        {
            using var stream = new MemoryStream();
            await packages.DownloadAssetAsync(scope, package, item, stream, cancellationToken).ConfigureAwait(false);
            content[item.AssetId] = stream.ToArray();
        }
        var result = VerifiedLibraryPackage.Verify(package, content);
        // The footprint is the first asset under the package's footprint library folder ending in
        // .kicad_mod. The comparisons are ordinal, so case must match. With no match, the
        // footprint text is null and inspection reports HasFootprint false.
        var footprint = package.Assets.FirstOrDefault(item => item.ProjectRelativePath.StartsWith(package.FootprintLibraryPath + "/", StringComparison.Ordinal)
            && item.ProjectRelativePath.EndsWith(".kicad_mod", StringComparison.Ordinal));
        // The policy decision is cached with the package, so later calls reuse the decision from
        // the first verification.
        asset.Verified = (result, footprint is null ? null : Encoding.UTF8.GetString(content[footprint.AssetId]), response.Decision);
        return asset.Verified.Value;
    }
}
