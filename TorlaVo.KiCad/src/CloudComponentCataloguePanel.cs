/*
 * Searches the governed catalogue of the current cloud context, lists one row per revision of each
 * component found, and reads one chosen revision in full. SearchAsync and SelectAsync both run
 * through the base RunAsync, with _ensure supplying the context. A read revision is stored in
 * SelectedRevision, handed to seven hosted revision panels and then raised through
 * RevisionSelected. Clear resets the selection and the list and tells the same seven panels that
 * the context changed. The discovery panel is only shown in a tab and takes part in neither step.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using TorlaVo.KiCad.Core;

namespace TorlaVo.KiCad;

/// <summary>
/// Searches the governed component catalogue of the selected cloud context and reads one exact
/// revision; the chosen revision is handed to every revision panel it hosts in its tabs.
/// </summary>
public sealed class CloudComponentCataloguePanel : LibraryPanel
{
    /// <summary>
    /// Pairs a component with one of its revisions, so SelectAsync has both ids for the exact read.
    /// </summary>
    private sealed record RevisionChoice(CloudComponentSummary Component, CloudRevisionSummary Revision)
    {
        /// <summary>
        /// Example row: "Regulator · B · CAD pending". The revision id is used when there is no
        /// label, the manufacturer and part number appear only when the part number is non-empty,
        /// and any CadReadiness other than exactly "ready", null included, adds the pending note.
        /// </summary>
        public override string ToString() =>
            $"{Component.Name ?? "Unnamed component"} · {Revision.Label ?? Revision.RevisionId.ToString("D")}" +
            (Component.ManufacturerPartNumber is { Length: > 0 } mpn ? $" · {Component.Manufacturer} {mpn}" : "") +
            (Revision.CadReadiness == "ready" ? "" : " · CAD pending");
    }

    /// <summary>
    /// Called at each action rather than once, so a connection made after construction is seen. A
    /// null result means not connected, and the action throws.
    /// </summary>
    private readonly Func<ILibraryCatalogClient?> _client;
    /// <summary>
    /// Passed to each RunAsync call as the source of the context the action runs in.
    /// </summary>
    private readonly Func<Task<LibraryContext>> _ensure;
    private readonly LibraryReviewPanel _review;
    private readonly LibraryPackagePanel _package;
    private readonly LibraryWhereUsedPanel _whereUsed;
    private readonly LibraryFootprintSelectionPanel _footprint;
    private readonly LibraryLifecyclePanel _lifecycle;
    private readonly LibraryRevisionUpdatePanel _revisionUpdate;
    private readonly LibraryComponentDetailPanel _detail;
    private readonly TextBox _query = new() { Name = "CloudComponentSearch", PlaceholderText = "Search by name, manufacturer or part number" };
    private readonly ListBox _results = new() { Name = "CloudComponentResults", Height = 220 };
    private readonly TextBlock _selection = Label("Search the catalogue, then choose a revision.");

    public CloudComponentCataloguePanel(Func<ILibraryCatalogClient?> client, LibraryContextSession context,
        LibraryReviewPanel review, Action<string> status, Func<Task<LibraryContext>> ensure,
        LibraryPackagePanel package, LibraryWhereUsedPanel whereUsed, LibraryFootprintSelectionPanel footprint,
        LibraryLifecyclePanel lifecycle, LibraryRevisionUpdatePanel revisionUpdate, LibraryComponentDetailPanel detail,
        LibraryDiscoveryPanel discovery)
        : base("CloudComponentCatalogue", context, status)
    {
        _client = client; _ensure = ensure; _review = review; _package = package; _whereUsed = whereUsed;
        _footprint = footprint; _lifecycle = lifecycle; _revisionUpdate = revisionUpdate; _detail = detail;
        // Forwards the lifecycle panel's confirmations so outside code only needs to subscribe to
        // this panel.
        _lifecycle.BindingConfirmed += binding => LifecycleBindingConfirmed?.Invoke(binding);
        AutomationProperties.SetName(_query, "Search governed components");
        AutomationProperties.SetName(_results, "Governed component revisions");
        // Enter in the search box does the same as the Search button.
        _query.KeyDown += async (_, args) => { if (args.Key == Avalonia.Input.Key.Enter) await SearchAsync(); };
        _results.DoubleTapped += async (_, _) => await SelectAsync();
        Body.Children.Add(Row(_query, ActionButton("Search", "CloudComponentSearchRun", SearchAsync),
            ActionButton("Select revision", "CloudComponentSelect", SelectAsync)));
        Body.Children.Add(_results);
        Body.Children.Add(_selection);
        Body.Children.Add(Result);
        // Discovery has a tab but is left out of both Clear and SelectAsync.
        Body.Children.Add(new TabControl
        {
            Name = "CloudComponentRevisionTabs",
            ItemsSource = new[]
            {
                new TabItem { Header = "Details", Content = detail },
                new TabItem { Header = "Review", Content = review },
                new TabItem { Header = "Package", Content = package },
                new TabItem { Header = "Where used", Content = whereUsed },
                new TabItem { Header = "Footprint", Content = footprint },
                new TabItem { Header = "Lifecycle", Content = lifecycle },
                new TabItem { Header = "Revision updates", Content = revisionUpdate },
                new TabItem { Header = "Discovery", Content = discovery }
            }
        });
    }

    /// <summary>The exact revision last read in the current context, or null.</summary>
    public CloudComponentRevisionResponse? SelectedRevision { get; private set; }

    public event EventHandler<CloudComponentRevisionResponse>? RevisionSelected;

    public event Action<LibraryLifecycleBindingResponse>? LifecycleBindingConfirmed;

    /// <summary>
    /// Drops the stored revision and the result rows, so a revision from the previous context can't
    /// be selected or passed on.
    /// </summary>
    protected override void Clear()
    {
        SelectedRevision = null;
        _results.ItemsSource = null;
        _selection.Text = "Search the catalogue, then choose a revision.";
        foreach (var panel in new LibraryPanel[] { _review, _package, _whereUsed, _footprint, _lifecycle, _revisionUpdate, _detail })
            panel.ContextChanged();
    }

    /// <summary>
    /// Asks for at most 25 components. Empty query text is sent as an empty string.
    /// </summary>
    private Task SearchAsync() => RunAsync("Searching the governed catalogue…", async (context, token) =>
    {
        var client = _client() ?? throw new PluginException("Connect before searching the governed catalogue.");
        var page = await client.SearchAsync(context, _query.Text ?? "", 25, token);
        // A cancelled search leaves the current rows unchanged.
        token.ThrowIfCancellationRequested();
        // One row per revision. Two components with 3 and 1 revisions give 4 rows, and a component
        // with no revisions gives none.
        _results.ItemsSource = page.Results.SelectMany(component => component.Revisions.Select(revision => new RevisionChoice(component, revision))).ToArray();
        // Counts components, not rows. The example above reports "2 of 40 components." when 40
        // match in total.
        return $"{page.Results.Count} of {page.Total} components.";
    }, _ensure);

    private Task SelectAsync() => RunAsync("Reading the selected revision…", async (context, token) =>
    {
        // Checked before the client, so with nothing chosen this message appears even when
        // disconnected.
        if (_results.SelectedItem is not RevisionChoice choice) throw new PluginException("Choose a component revision first.");
        var client = _client() ?? throw new PluginException("Connect before reading a component revision.");
        var revision = await client.GetRevisionAsync(context, choice.Component.ComponentId, choice.Revision.RevisionId, token);
        // A cancelled read leaves SelectedRevision and every panel on the previous revision.
        token.ThrowIfCancellationRequested();
        SelectedRevision = revision;
        // Attribution text is added only when the revision requires it. A missing organisation
        // review shows as "none".
        _selection.Text = $"{choice}\nLicence {revision.LicenseId}{(revision.RequiresAttribution ? " · " + revision.Attribution : "")}" +
            $"\nLifecycle {revision.LifecycleStatus} · review {revision.OrganizationReview?.Status.ToString() ?? "none"}";
        // The panels are updated before RevisionSelected is raised, so event handlers find them
        // already on this revision.
        _detail.SelectRevision(context, revision);
        _review.SelectRevision(context, revision);
        _package.SelectRevision(context, revision);
        _whereUsed.SelectRevision(context, revision);
        _footprint.SelectRevision(context, revision);
        _lifecycle.SelectRevision(context, revision);
        _revisionUpdate.SelectRevision(context, revision);
        RevisionSelected?.Invoke(this, revision);
        return "Revision selected.";
    }, _ensure);
}
