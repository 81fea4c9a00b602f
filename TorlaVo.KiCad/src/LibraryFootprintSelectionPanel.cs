/*
 * Chooses a footprint for the selected component revision. SelectRevision loads that revision's
 * selection options, and the footprint search lists only ready revisions of catalogue components.
 * "Use this footprint" needs the options, a chosen row and both clients. It fetches the chosen
 * revision to find its ".kicad_mod" asset, then submits a prepared command for the personal or
 * project library with the typed reason.
 */
using Avalonia.Controls;
using TorlaVo.KiCad.Core;

namespace TorlaVo.KiCad;

/// <summary>
/// Chooses the footprint of the selected component revision from a footprint revision found in
/// the catalogue, for the personal or the project library, with a reason.
/// </summary>
public sealed class LibraryFootprintSelectionPanel : LibraryPanel
{
    private readonly Func<ILibraryFootprintSelectionClient?> _client;
    private readonly Func<ILibraryCatalogClient?> _catalog;
    private readonly Func<Task<LibraryContext>> _ensure;
    private readonly TextBlock _summary = Label("Select a component revision.");
    private readonly TextBox _query = new() { Name = "LibraryFootprintSearch", PlaceholderText = "Search footprints" };
    private readonly ListBox _footprints = new() { Name = "LibraryFootprintResults", Height = 160 };
    /// <summary>
    /// Index 1 means the project library; SelectAsync maps any other index to the personal library.
    /// </summary>
    private readonly ComboBox _target = new() { Name = "LibraryFootprintTarget", ItemsSource = new[] { "Personal library", "Project library" }, SelectedIndex = 0 };
    private readonly TextBox _reason = new() { Name = "LibraryFootprintReason", PlaceholderText = "Reason for this footprint" };
    private CloudComponentRevisionResponse? _revision;
    /// <summary>
    /// Set only once the options read completes; SelectAsync refuses to run until then.
    /// </summary>
    private LibraryFootprintSelectionOptions? _options;

    public LibraryFootprintSelectionPanel(Func<ILibraryFootprintSelectionClient?> client, Func<ILibraryCatalogClient?> catalog,
        LibraryContextSession context, Func<Task<LibraryContext>> ensure, Action<string> status)
        : base("LibraryFootprintSelection", context, status)
    {
        _client = client; _catalog = catalog; _ensure = ensure;
        Body.Children.Add(_summary);
        Body.Children.Add(Row(_query, ActionButton("Search footprints", "LibraryFootprintSearchRun", SearchAsync)));
        Body.Children.Add(_footprints);
        Body.Children.Add(Row(_target, _reason));
        Body.Children.Add(ActionButton("Use this footprint", "LibraryFootprintSelect", SelectAsync));
        Body.Children.Add(Result);
    }

    public void SelectRevision(LibraryContext context, CloudComponentRevisionResponse revision)
    {
        ContextChanged();
        _revision = revision;
        _ = RunAsync("Reading footprint options…", async (current, token) =>
        {
            var client = _client() ?? throw new PluginException("Connect before choosing footprints.");
            _options = await client.GetOptionsAsync(current, revision.Component.ComponentId, revision.Revision.RevisionId, token);
            // A revision that cannot take another only adds a note; selection is not blocked here.
            _summary.Text = $"{revision.Component.Name} · {revision.Revision.Label}" +
                (_options.CanAppendRevision ? "" : "\nA new revision cannot be added to this component.");
            return "Footprint options loaded.";
        }, _ensure);
    }

    protected override void Clear()
    {
        _revision = null; _options = null; _footprints.ItemsSource = null; _reason.Text = "";
        _summary.Text = "Select a component revision.";
    }

    private Task SearchAsync() => RunAsync("Searching footprints…", async (context, token) =>
    {
        var catalog = _catalog() ?? throw new PluginException("Connect before searching footprints.");
        // Asks for 25 components per search.
        var page = await catalog.SearchAsync(context, _query.Text ?? "", 25, token);
        token.ThrowIfCancellationRequested();
        // Only revisions whose CadReadiness is exactly "ready" become rows; a component with none
        // contributes nothing.
        _footprints.ItemsSource = page.Results.SelectMany(component => component.Revisions
            .Where(revision => revision.CadReadiness == "ready")
            .Select(revision => new FootprintChoice(component, revision))).ToArray();
        // Counts components, which can differ from the number of rows.
        return $"{page.Results.Count} components found.";
    }, _ensure);

    private Task SelectAsync() => RunAsync("Saving the footprint choice…", async (context, token) =>
    {
        var options = _options ?? throw new PluginException("Select a component revision first.");
        if (_footprints.SelectedItem is not FootprintChoice choice) throw new PluginException("Choose a footprint revision first.");
        var client = _client() ?? throw new PluginException("Connect before choosing footprints.");
        var catalog = _catalog() ?? throw new PluginException("Connect before choosing footprints.");
        // The full revision is fetched because the search rows do not carry its assets.
        var footprint = await catalog.GetRevisionAsync(context, choice.Component.ComponentId, choice.Revision.RevisionId, token);
        // Ordinal, case-sensitive match: the first asset whose path ends in ".kicad_mod".
        var asset = footprint.Assets.FirstOrDefault(asset => asset.Path.EndsWith(".kicad_mod", StringComparison.Ordinal))
            ?? throw new PluginException("The chosen revision has no footprint.");
        var target = _target.SelectedIndex == 1 ? LibraryCadSelectionTarget.Project : LibraryCadSelectionTarget.Personal;
        // The reason may be empty.
        var command = client.Prepare(context, options, choice.Component.ComponentId, choice.Revision.RevisionId, asset.AssetId, target, _reason.Text ?? "");
        await client.SubmitAsync(context, command, token);
        return $"Footprint {choice} chosen for {_revision?.Component.Name}.";
    }, _ensure);

    private sealed record FootprintChoice(CloudComponentSummary Component, CloudRevisionSummary Revision)
    {
        /// <summary>
        /// Without a label, the revision id is shown in hyphenated GUID form.
        /// </summary>
        public override string ToString() => $"{Component.Name} · {Revision.Label ?? Revision.RevisionId.ToString("D")}";
    }
}
