/*
 * Searches the cloud catalogue by text and optional category and package facets, one page per run.
 * "Discover" resets the cursor so results replace the list; "More results" reuses the cloud's
 * cursor and appends the next page to what is shown. Facet lists are refilled from each page's
 * counts only for facets left unfiltered.
 */
using Avalonia.Controls;
using TorlaVo.KiCad.Core;

namespace TorlaVo.KiCad;

/// <summary>
/// Discovers components of the selected cloud context by text, category and package, page by
/// page, with the counts the cloud reports for each facet.
/// </summary>
public sealed class LibraryDiscoveryPanel : LibraryPanel
{
    private readonly Func<ILibraryDiscoveryClient?> _client;
    private readonly Func<Task<LibraryContext>> _ensure;
    private readonly TextBox _query = new() { Name = "LibraryDiscoveryQuery", PlaceholderText = "Describe the part you need" };
    private readonly ComboBox _category = new() { Name = "LibraryDiscoveryCategory", PlaceholderText = "Any category", MinWidth = 160 };
    private readonly ComboBox _package = new() { Name = "LibraryDiscoveryPackage", PlaceholderText = "Any package", MinWidth = 160 };
    private readonly ListBox _results = new() { Name = "LibraryDiscoveryResults", Height = 240 };
    /// <summary>
    /// Null means the next search starts at the first page, or that the cloud reported no further
    /// page.
    /// </summary>
    private string? _cursor;

    public LibraryDiscoveryPanel(Func<ILibraryDiscoveryClient?> client, LibraryContextSession context,
        Func<Task<LibraryContext>> ensure, Action<string> status)
        : base("LibraryDiscovery", context, status)
    {
        _client = client; _ensure = ensure;
        Body.Children.Add(Row(_query, _category, _package));
        Body.Children.Add(Row(
            ActionButton("Discover", "LibraryDiscoveryRun", () => { _cursor = null; return RunAsync("Discovering components…", SearchAsync, _ensure); }),
            ActionButton("More results", "LibraryDiscoveryNext", () => _cursor is null ? Task.CompletedTask : RunAsync("Reading more results…", SearchAsync, _ensure)),
            ActionButton("Clear filters", "LibraryDiscoveryClearFilters", () => { _category.SelectedItem = null; _package.SelectedItem = null; return Task.CompletedTask; })));
        Body.Children.Add(_results);
        Body.Children.Add(Result);
    }

    protected override void Clear()
    {
        _cursor = null; _results.ItemsSource = null; _category.ItemsSource = null; _package.ItemsSource = null;
    }

    private async Task<string> SearchAsync(LibraryContext context, CancellationToken token)
    {
        var client = _client() ?? throw new PluginException("Connect before discovering components.");
        var category = (_category.SelectedItem as LibraryDiscoveryFacet)?.Value;
        var package = (_package.SelectedItem as LibraryDiscoveryFacet)?.Value;
        // An empty query is sent as an empty string.
        var request = new LibraryDiscoveryRequest(Query: (_query.Text ?? "").Trim(),
            Categories: category is null ? null : [category], Packages: package is null ? null : [package], Cursor: _cursor);
        var page = await client.SearchAsync(context, request, token);
        token.ThrowIfCancellationRequested();
        // The earlier page is read back from the list's strings, only when paging.
        var earlier = _cursor is null ? [] : (_results.ItemsSource as IEnumerable<string> ?? []).ToArray();
        // An empty cursor counts as the last page.
        _cursor = string.IsNullOrEmpty(page.NextCursor) ? null : page.NextCursor;
        // Each result is two lines: identity and revision, then categories, packages, lifecycle
        // and any review.
        _results.ItemsSource = earlier.Concat(page.Results.Select(component =>
            $"{component.Name} · {component.Manufacturer} {component.ManufacturerPartNumber} · {component.Revision.Label}" +
            $"\n{string.Join(", ", component.Categories)} · {string.Join(", ", component.Packages)} · lifecycle {component.Lifecycle}" +
            (component.OrganizationReview is { } review ? $" · review {review}" : ""))).ToArray();
        // A chosen facet's list is not replaced, so the chosen item stays in it.
        if (category is null) _category.ItemsSource = page.Facets.Categories;
        if (package is null) _package.ItemsSource = page.Facets.Packages;
        // Total is the cloud's count over all pages, not the number shown.
        return $"{page.Total} components match.";
    }
}
