/*
 * Manages native library connections: listing them, creating one, rotating its credential,
 * revoking it, and assembling and publishing its asset sets. Create and Rotate both build a
 * command and hand it to IssueAsync. IssueAsync issues the credential, checks compatibility,
 * writes the private configuration for the receiving project's directory and then refreshes the
 * list. AddRevisionAsync checks the package policy and merges the catalogue's selected revision
 * into the connection's active asset set. It keeps the submitted set in _lastSet, which
 * PublishAsync then publishes. Rotate, Revoke and AddRevision act on the connection chosen in the
 * list.
 */
using Avalonia.Controls;
using TorlaVo.KiCad.Core;

namespace TorlaVo.KiCad;

/// <summary>
/// Connects KiCad's own library tables to the cloud: lists, creates, rotates and revokes native
/// library connections, writes the private configuration for the receiving project, and builds
/// and publishes a connection's asset set from the revision selected in the catalogue.
/// </summary>
public sealed class LibraryNativeSetupPanel : LibraryPanel
{
    private readonly Func<ILibraryNativeConnectionClient?> _client;
    private readonly Func<ILibraryPackageClient?> _packages;
    private readonly Func<Task<LibraryContext>> _ensure;
    /// <summary>
    /// This reads the catalogue's current selection at the moment it is used rather than holding a
    /// revision.
    /// </summary>
    private readonly Func<CloudComponentRevisionResponse?> _selectedRevision;
    private readonly LibraryPackagePanelServices _services;
    private readonly Func<string> _configurationDirectory;
    private readonly ListBox _connections = new() { Name = "LibraryNativeConnections", Height = 140 };
    private readonly TextBox _name = new() { Name = "LibraryNativeConnectionName", PlaceholderText = "New connection name" };
    private readonly TextBlock _assetSet = Label("");
    /// <summary>
    /// This is the last asset set submitted or published from this panel. PublishAsync acts on it,
    /// and Clear forgets it.
    /// </summary>
    private LibraryNativeAssetSet? _lastSet;

    public LibraryNativeSetupPanel(Func<ILibraryNativeConnectionClient?> client, Func<ILibraryPackageClient?> packages,
        LibraryContextSession context, Func<Task<LibraryContext>> ensure, Func<CloudComponentRevisionResponse?> selectedRevision,
        LibraryPackagePanelServices services, Func<string> configurationDirectory, Action<string> status)
        : base("LibraryNativeSetup", context, status)
    {
        _client = client; _packages = packages; _ensure = ensure; _selectedRevision = selectedRevision;
        _services = services; _configurationDirectory = configurationDirectory;
        Body.Children.Add(Label("KiCad reads governed components through a native library connection. Its credential is stored privately, never in the project."));
        Body.Children.Add(_connections);
        // Refresh goes straight to ListAsync, and its connection count becomes the reported
        // message.
        Body.Children.Add(Row(
            ActionButton("Refresh connections", "LibraryNativeRefresh", () => RunAsync("Reading native connections…", ListAsync, _ensure)),
            _name,
            ActionButton("Create connection", "LibraryNativeCreate", CreateAsync),
            ActionButton("Rotate credential", "LibraryNativeRotate", RotateAsync),
            ActionButton("Revoke", "LibraryNativeRevoke", RevokeAsync)));
        Body.Children.Add(Row(
            ActionButton("Add selected revision", "LibraryNativeAddRevision", AddRevisionAsync),
            ActionButton("Publish installed set", "LibraryNativePublish", PublishAsync)));
        Body.Children.Add(_assetSet);
        Body.Children.Add(Result);
    }

    protected override void Clear()
    {
        _connections.ItemsSource = null; _lastSet = null; _assetSet.Text = "";
    }

    private ILibraryNativeConnectionClient Client() => _client() ?? throw new PluginException("Connect before setting up native library connections.");

    /// <summary>
    /// Fails with a prompt when nothing is selected, or when the selection is not a
    /// ConnectionChoice.
    /// </summary>
    private LibraryNativeConnection Selected() => (_connections.SelectedItem as ConnectionChoice)?.Connection
        ?? throw new PluginException("Choose a native connection first.");

    private async Task<string> ListAsync(LibraryContext context, CancellationToken token)
    {
        var connections = await Client().ListAsync(context, token);
        // The token is checked before the list is replaced, so a cancelled read keeps the current
        // items.
        token.ThrowIfCancellationRequested();
        _connections.ItemsSource = connections.Select(connection => new ConnectionChoice(connection)).ToArray();
        return $"{connections.Count} native connections.";
    }

    /// <summary>Issues the credential, checks KiCad's compatibility and writes the receiving project's private configuration.</summary>
    private async Task<string> IssueAsync(LibraryContext context, LibraryNativeCommand command, CancellationToken token)
    {
        // The credential is disposed when IssueAsync returns, after its connection name and expiry
        // have gone into the message.
        using var credential = await Client().IssueCredentialAsync(context, command, token);
        // This check runs before anything is written, so if it throws, no configuration is saved.
        await Client().CheckNativeCompatibilityAsync(context, credential, token);
        var receiving = await _services.CaptureReceivingEditor(token);
        // Configuration needs a saved project. Its directory is the target passed to
        // SavePrivateConfigurationAsync, along with the private configuration directory.
        var project = receiving.ProjectFile ?? throw new PluginException("Open a saved KiCad project in the receiving editor first.");
        var saved = await Client().SavePrivateConfigurationAsync(context, credential, _configurationDirectory(), Path.GetDirectoryName(project)!, token);
        // The list is refreshed so a new or rotated connection appears; the message of that call
        // is discarded.
        await ListAsync(context, token);
        return $"Connection {credential.Connection.Name} is configured until {credential.ExpiresAtUtc:u}. {saved}";
    }

    private Task CreateAsync() => RunAsync("Creating the native connection…", (context, token) =>
        IssueAsync(context, Client().CreateConnection(context, (_name.Text ?? "").Trim()), token), _ensure);

    private Task RotateAsync() => RunAsync("Rotating the credential…", (context, token) =>
        IssueAsync(context, Client().RotateCredential(context, Selected()), token), _ensure);

    private Task RevokeAsync() => RunAsync("Revoking the connection…", async (context, token) =>
    {
        // The revoke command is built from the selected connection and then submitted. The
        // returned connection supplies the name in the message.
        var revoked = await Client().RevokeAsync(context, Client().RevokeConnection(context, Selected()), token);
        await ListAsync(context, token);
        return $"Connection {revoked.Name} revoked.";
    }, _ensure);

    private Task AddRevisionAsync() => RunAsync("Adding the revision to the asset set…", async (context, token) =>
    {
        var connection = Selected();
        var revision = _selectedRevision() ?? throw new PluginException("Select a revision in the catalogue first.");
        // The HTTP library package is read first, so a revision the policy refuses is never added.
        var packages = _packages() ?? throw new PluginException("Connect before adding components to native libraries.");
        var package = await packages.ReadHttpLibraryPackageAsync(context, revision.Component.ComponentId, revision.Revision.RevisionId, revision.Revision.ContentKey, token);
        if (!package.Decision.IsAllowed) throw new PluginException("The library policy does not allow this revision in native libraries.");
        // The new set keeps the active set's other components and replaces this component's revision.
        var active = (await Client().ListAssetSetsAsync(context, connection.ConnectionId, cancellationToken: token)).Items.FirstOrDefault(item => item.IsActive);
        var current = active is null ? null : await Client().ReadAssetSetAsync(context, connection.ConnectionId, active.AssetSetId, token);
        // Example: an active set {A rev 1, B rev 2} with B rev 3 selected gives {A rev 1, B rev
        // 3}. Selecting C rev 1 instead gives {A rev 1, B rev 2, C rev 1}.
        var selection = (current?.Selection ?? []).Where(item => item.ComponentId != revision.Component.ComponentId)
            .Append(new LibraryNativeSelection(revision.Component.ComponentId, revision.Revision.RevisionId)).ToArray();
        _lastSet = await Client().SubmitAssetSetAsync(context, Client().CreateAssetSet(context, connection, selection), token);
        // The summary shows the version, component count and publish state the server returned for
        // the submitted set.
        _assetSet.Text = $"Asset set version {_lastSet.Version} · {_lastSet.Selection.Count} components · {(_lastSet.IsPublished ? "published" : "not published")}";
        return "Revision added. Publish the set once it is installed.";
    }, _ensure);

    private Task PublishAsync() => RunAsync("Publishing the installed asset set…", async (context, token) =>
    {
        var set = _lastSet ?? throw new PluginException("Add a revision to the asset set first.");
        // The published response replaces _lastSet, so a later publish works from the newest
        // version.
        _lastSet = await Client().PublishInstalledAsync(context, Client().PublishInstalled(context, set), token);
        _assetSet.Text = $"Asset set version {_lastSet.Version} · {_lastSet.Selection.Count} components · published";
        return "Asset set published.";
    }, _ensure);

    private sealed record ConnectionChoice(LibraryNativeConnection Connection)
    {
        /// <summary>
        /// The connection list shows each item through this text.
        /// </summary>
        public override string ToString() =>
            $"{Connection.Name} · created {Connection.CreatedAtUtc:u}{(Connection.IsRevoked ? " · revoked" : "")}";
    }
}
