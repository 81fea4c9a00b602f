/*
 * Searches the cloud projects that use the selected component, at organization scope or, in a
 * project context, project scope. It reads pages of 25 and follows a server cursor. A null cursor
 * means the next search starts over and replaces the rows. A set cursor means the next page is
 * appended to the rows already shown. Selecting a revision, toggling all revisions and Refresh all
 * start over. An optional local-usage panel is placed below and receives the same selection and
 * context notifications.
 */
using Avalonia.Controls;
using TorlaVo.KiCad.Core;

namespace TorlaVo.KiCad;

/// <summary>
/// Lists the cloud projects that use the selected component (this revision or all revisions),
/// page by page, beside the separate reader of saved local usage.
/// </summary>
public sealed class LibraryWhereUsedPanel : LibraryPanel
{
    private readonly Func<ILibraryWhereUsedClient?> _client;
    private readonly Func<Task<LibraryContext>> _ensure;
    private readonly LibraryLocalWhereUsedPanel? _local;
    private readonly Func<string> _cloudEndpoint;
    private readonly Action<string> _openBrowser;
    private readonly CheckBox _allRevisions = new() { Name = "LibraryWhereUsedAllRevisions", Content = "Include all revisions of this component", IsChecked = true };
    private readonly TextBlock _summary = Label("Select a component revision.");
    private readonly ListBox _rows = new() { Name = "LibraryWhereUsedRows", Height = 200 };
    private CloudComponentRevisionResponse? _revision;
    private string? _cursor;

    public LibraryWhereUsedPanel(Func<ILibraryWhereUsedClient?> client, LibraryContextSession context, Func<Task<LibraryContext>> ensure, Action<string> status,
        LibraryLocalWhereUsedPanel? localSource = null, Func<string>? cloudEndpoint = null, Action<string>? openBrowser = null)
        : base("LibraryWhereUsed", context, status)
    {
        // Without an endpoint the web link reports that a revision must be selected; without a
        // browser action opening does nothing.
        _client = client; _ensure = ensure; _local = localSource; _cloudEndpoint = cloudEndpoint ?? (() => ""); _openBrowser = openBrowser ?? (_ => { });
        // Changing the revision filter resets paging and starts a new search without awaiting it.
        _allRevisions.IsCheckedChanged += (_, _) => { _cursor = null; _ = RunAsync("Searching cloud usage…", SearchAsync, _ensure); };
        Body.Children.Add(Label("Cloud usage", 17));
        Body.Children.Add(_allRevisions);
        Body.Children.Add(_summary);
        Body.Children.Add(_rows);
        Body.Children.Add(Row(
            ActionButton("Refresh cloud usage", "LibraryWhereUsedRefresh", () => { _cursor = null; return RunAsync("Searching cloud usage…", SearchAsync, _ensure); }),
            ActionButton("Next projects", "LibraryWhereUsedNext", () => _cursor is null ? Task.CompletedTask : RunAsync("Reading more projects…", SearchAsync, _ensure)),
            ActionButton("Open usage on the web", "LibraryWhereUsedOpenWeb", OpenWebAsync)));
        Body.Children.Add(Result);
        if (_local is not null) Body.Children.Add(_local);
    }

    public void SelectRevision(LibraryContext context, CloudComponentRevisionResponse revision)
    {
        ContextChanged();
        _revision = revision;
        // The local panel gets the same component, revision and display names.
        _local?.SelectComponent(context, revision.Component.ComponentId, revision.Revision.RevisionId,
            revision.Component.Name, revision.Revision.Label);
        _ = RunAsync("Searching cloud usage…", SearchAsync, _ensure);
    }

    public override void ContextAuthorityChanged()
    {
        base.ContextAuthorityChanged();
        _local?.ContextAuthorityChanged();
    }

    protected override void Clear()
    {
        // Clearing the cursor makes the next search start from the first page.
        _revision = null; _cursor = null; _rows.ItemsSource = null;
        _summary.Text = "Select a component revision.";
        _local?.ContextChanged();
    }

    private async Task<string> SearchAsync(LibraryContext context, CancellationToken token)
    {
        var revision = _revision ?? throw new PluginException("Select a component revision first.");
        var client = _client() ?? throw new PluginException("Connect before searching where a component is used.");
        var scope = context.ProjectId is null ? ComponentUsageScope.Organization : ComponentUsageScope.Project;
        var page = await client.SearchAsync(context, scope, revision.Component.ComponentId,
            _allRevisions.IsChecked == true ? null : revision.Revision.RevisionId, 25, _cursor, cancellationToken: token);
        token.ThrowIfCancellationRequested();
        // Existing rows are kept only when continuing. Example: 25 rows plus a next page of 10
        // gives 35. Rows that are not strings count as none.
        var earlier = _cursor is null ? [] : (_rows.ItemsSource as IEnumerable<string> ?? []).ToArray();
        // Updated before the rows are written; a null NextCursor ends paging and disables Next.
        _cursor = page.NextCursor;
        _rows.ItemsSource = earlier.Concat(page.Results.Select(project =>
            $"{project.ProjectName} · {project.OccurrenceCount} occurrences · design {project.DesignQuantity} · populated {project.PopulatedQuantity}" +
            $"\n{project.SourceBranch} {project.SourceCommitSha[..Math.Min(8, project.SourceCommitSha.Length)]} · indexed {project.IndexedAtUtc:u} · {project.Freshness}")).ToArray();
        // The totals come from the latest page, not from summing the pages shown.
        _summary.Text = $"{page.TotalProjects} projects · {page.TotalOccurrences} occurrences · design quantity {page.DesignQuantity} · populated quantity {page.PopulatedQuantity}";
        return page.NextCursor is null ? "Cloud usage loaded." : "More projects are available.";
    }

    private Task OpenWebAsync()
    {
        // Needs both a selected revision and a non-empty endpoint. A missing endpoint gives the
        // same message as a missing revision.
        if (_revision is { } revision && _cloudEndpoint() is { Length: > 0 } web)
            _openBrowser($"{web.TrimEnd('/')}/app/library/components/{revision.Component.ComponentId:D}/usage");
        else Report("Select a component revision first.");
        return Task.CompletedTask;
    }
}
