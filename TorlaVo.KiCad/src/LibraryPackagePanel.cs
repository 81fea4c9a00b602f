/*
 * Takes one component revision from its placement decision to a verified local package, then
 * places it by clipboard copy or by project install. ReadAsync and PrepareAsync both fetch a
 * preparation response and hand it to BindAsync. BindAsync records the policy versions and shows
 * the decision. When a package exists, it takes the package from the local store or downloads and
 * stores it. The verified result feeds CopyAsync and InstallAsync, and the package itself feeds
 * OfflineAsync. Every cloud call goes through Client(), which rethrows a known denial, so one 403
 * seen elsewhere blocks the panel until a context change clears it.
 */
using Avalonia.Controls;
using TorlaVo.KiCad.Core;
using TorlaVo.KiCad.Core.Companion;

namespace TorlaVo.KiCad;

/// <summary>
/// Reads the placement decision of the selected revision, prepares and downloads its verified
/// package under the policy versions last seen, and copies one unit to the clipboard of the
/// receiving editor or installs the package into the receiving project. Offline placement
/// permission is obtained here too. Work is refused while a denial is known for the context.
/// </summary>
public sealed class LibraryPackagePanel : LibraryPanel
{
    private readonly Func<ILibraryPackageClient?> _client;
    private readonly Func<Task<LibraryContext>> _ensure;
    private readonly LibraryPackagePanelServices _services;
    /// <summary>
    /// Copying is allowed only when this is the schematic editor.
    /// </summary>
    private readonly EditorKind _editor;
    private readonly TextBlock _decision = Label("Select a component revision.");
    private readonly ComboBox _unit = new() { Name = "LibraryPackageUnit", PlaceholderText = "Unit", MinWidth = 100 };
    private CloudComponentRevisionResponse? _revision;
    private LibraryPlacementPackage? _package;
    private VerifiedLibraryPackage? _verified;
    /// <summary>
    /// This is set from outside through ObservePolicyVersions and overwritten by each decision
    /// BindAsync receives. Clear does not reset it.
    /// </summary>
    private LibraryPolicyVersions _versions;
    private PluginException? _denial;

    public LibraryPackagePanel(Func<ILibraryPackageClient?> client, LibraryContextSession context, Func<Task<LibraryContext>> ensure,
        LibraryPackagePanelServices services, EditorKind editor, Action<string> status)
        : base("LibraryPackage", context, status)
    {
        _client = client; _ensure = ensure; _services = services; _editor = editor;
        Body.Children.Add(_decision);
        Body.Children.Add(Row(
            ActionButton("Prepare package", "LibraryPackagePrepare", () => RunAsync("Preparing the package…", PrepareAsync, _ensure)),
            _unit,
            ActionButton("Copy to clipboard", "LibraryPackageCopy", CopyAsync),
            ActionButton("Install into project", "LibraryPackageInstall", InstallAsync),
            ActionButton("Allow offline placement", "LibraryPackageOffline", OfflineAsync)));
        Body.Children.Add(Result);
    }

    /// <summary>Keeps the policy versions that preparation and copy authorization must match.</summary>
    public void ObservePolicyVersions(LibraryPolicyVersions versions) => _versions = versions;

    /// <summary>Another panel saw this context refused; package work stays blocked until the context changes.</summary>
    public void KnownAuthorizationDenied(PluginException denial)
    {
        _denial = denial;
        // Report shows the denial right away without starting an operation.
        Report("Package work is unavailable: " + denial.Message);
    }

    public void SelectRevision(LibraryContext context, CloudComponentRevisionResponse revision)
    {
        // ContextChanged cancels running work and clears state, which resets IsBusy so the read
        // below can start. It must precede setting _revision, because Clear nulls it.
        ContextChanged();
        _revision = revision;
        _ = RunAsync("Reading the placement decision…", ReadAsync, _ensure);
    }

    protected override void Clear()
    {
        _revision = null; _package = null; _verified = null; _denial = null;
        _unit.ItemsSource = null;
        _decision.Text = "Select a component revision.";
    }

    private ILibraryPackageClient Client() =>
        _denial is not null ? throw _denial : _client() ?? throw new PluginException("Connect before preparing component packages.");

    private async Task<string> ReadAsync(LibraryContext context, CancellationToken token)
    {
        var revision = _revision ?? throw new PluginException("Select a component revision first.");
        var response = await Client().ReadPlacementPackageAsync(context, revision.Component.ComponentId, revision.Revision.RevisionId, revision.Revision.ContentKey, token);
        token.ThrowIfCancellationRequested();
        return await BindAsync(context, response, token);
    }

    private async Task<string> PrepareAsync(LibraryContext context, CancellationToken token)
    {
        var revision = _revision ?? throw new PluginException("Select a component revision first.");
        var client = Client();
        // Preparation is requested under the policy versions last seen, whether they came from
        // ObservePolicyVersions or from an earlier decision.
        var command = client.Prepare(context, revision.Component.ComponentId, revision.Revision.RevisionId, revision.Revision.ContentKey,
            _versions.OrganizationVersion, _versions.ProjectVersion);
        var response = await client.SubmitPrepareAsync(context, command, token);
        token.ThrowIfCancellationRequested();
        return await BindAsync(context, response, token);
    }

    /// <summary>Shows the decision and, once a package exists, loads it from the store or downloads and stores it.</summary>
    private async Task<string> BindAsync(LibraryContext context, LibraryPreparationResponse response, CancellationToken token)
    {
        var decision = response.Decision;
        // The versions are taken from the decision first, so later prepare and copy calls use them
        // even when no package comes back.
        _versions = decision.Versions;
        _decision.Text = $"{(decision.IsAllowed ? "Placement allowed" : "Placement not allowed")} · lifecycle {decision.LifecycleStatus}" +
            $" · review {decision.ReviewStatus?.ToString() ?? "none"}{(decision.ReviewAppliesToExactRevision ? "" : " (another revision)")}" +
            $"\nPolicy versions {decision.Versions.OrganizationVersion}/{decision.Versions.ProjectVersion} · package {response.State}";
        // When there is no package yet, the message depends only on whether placement is allowed.
        if (response.Package is not { } package) return decision.IsAllowed ? "Prepare the package to place this component." : "This component cannot be placed in the selected context.";
        var store = _services.Store();
        // A stored copy is used only if its description matches this package and its assets still
        // verify. Otherwise LoadAsync returns null and the assets are downloaded.
        var verified = await store.LoadAsync(package, token);
        if (verified is null)
        {
            // Each asset is buffered whole in memory and keyed by its AssetId, which is the key
            // SaveAsync verifies and writes it under.
            var assets = new Dictionary<Guid, byte[]>();
            foreach (var asset in package.Assets)
            {
                using var buffer = new MemoryStream();
                await Client().DownloadAssetAsync(context, package, asset, buffer, token);
                assets[asset.AssetId] = buffer.ToArray();
            }
            // SaveAsync verifies before writing, so a bad download fails here with a
            // PluginException and nothing is stored.
            verified = await store.SaveAsync(package, assets, token);
        }
        // The token is checked before the fields are set, so a cancelled bind does not put its
        // package into the panel state.
        token.ThrowIfCancellationRequested();
        _package = package; _verified = verified;
        _unit.ItemsSource = verified.Metadata.Units;
        // The first unit is preselected; with no units, the selection is cleared to index -1.
        _unit.SelectedIndex = verified.Metadata.Units.Count > 0 ? 0 : -1;
        return $"Package {verified.Metadata.SymbolName} is verified and ready.";
    }

    private Task CopyAsync() => RunAsync("Copying the component…", async (context, token) =>
    {
        if (_editor != EditorKind.Schematic) throw new PluginException("Open Companion from the schematic editor to place components.");
        var verified = _verified ?? throw new PluginException("Prepare the package first.");
        // A selection that is not an int, including no selection, falls back to unit 1.
        var unit = _unit.SelectedItem is int chosen ? chosen : 1;
        var receiving = await _services.CaptureReceivingEditor(token);
        // When a final-authorization copy is provided, the cloud authorization is passed to it as
        // a callback to invoke. The callback reads _versions when it runs. Otherwise the plain
        // copy runs without that callback.
        if (_services.CopyWithFinalAuthorization is { } copy)
            await copy(verified, unit, receiving, () => Client().AuthorizeCopyAsync(context, verified.Package, _versions.OrganizationVersion, _versions.ProjectVersion, token), token);
        else await _services.Copy(verified, unit, receiving, token);
        return $"Copied {verified.Metadata.SymbolName} unit {unit}. Paste it in the schematic and click to place.";
    }, _ensure);

    private Task InstallAsync() => RunAsync("Installing the package…", async (context, token) =>
    {
        var verified = _verified ?? throw new PluginException("Prepare the package first.");
        var receiving = await _services.CaptureReceivingEditor(token);
        var project = receiving.ProjectFile ?? throw new PluginException("Open a saved KiCad project in the receiving editor first.");
        var target = Path.GetDirectoryName(project)!;
        var installer = _services.Installer();
        // The target directory's current state is captured before planning and given to
        // PrepareAsync as the expected state.
        var expected = await ProjectLibraryInstaller.CaptureExpectedStateAsync(target, token);
        // The configured endpoint is normalized and hashed, and the hash is passed along with the
        // package to plan the install.
        var plan = await installer.PrepareAsync(verified, target, expected, Files.Hash(ServerUrl.Normalize(_services.Endpoint())!), token);
        var receipt = await _services.Install(installer, plan, receiving, token);
        return $"Installed {verified.Package.LibraryAlias} into {receipt.ProjectDirectory}.";
    }, _ensure);

    private Task OfflineAsync() => RunAsync("Obtaining offline placement permission…", async (context, token) =>
    {
        var package = _package ?? throw new PluginException("Prepare the package first.");
        var issue = _services.IssueOfflineAuthorization ?? throw new PluginException("Offline placement is unavailable here.");
        // The offline issuer is optional in the services, and only the record's key ID is
        // reported.
        var (verifier, record) = await issue(context, package, _versions, token);
        return $"Offline placement permitted (key {record.KeyId}).";
    }, _ensure);
}
