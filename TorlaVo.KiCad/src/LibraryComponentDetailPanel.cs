/*
 * Shows one chosen revision's discovery metadata and lets the user load its drawing views.
 * SelectRevision stores the revision and starts ReadAsync through the base class's RunAsync,
 * passing _ensure, which supplies the library context. "Load drawing" runs LoadPresentationAsync,
 * which fills the view list; a change of selection there sends the chosen view to the preview.
 * Both tasks read _revision and call the client factory on each run, so a missing revision or
 * connection ends the run with a PluginException carrying a user-facing message.
 */
using Avalonia.Controls;
using TorlaVo.KiCad.Core;

namespace TorlaVo.KiCad;

/// <summary>
/// Shows the discovery metadata of the selected revision and its symbol and footprint drawings
/// (preparing the drawing on the cloud when it is not ready yet); documents open in the browser.
/// </summary>
public sealed class LibraryComponentDetailPanel : LibraryPanel
{
    /// <summary>
    /// Called on each operation; null means not connected.
    /// </summary>
    private readonly Func<ILibraryComponentDetailClient?> _client;
    private readonly Func<Task<LibraryContext>> _ensure;
    private readonly Action<string> _openBrowser;
    private readonly TextBlock _metadata = Label("Select a component revision.");
    private readonly ComboBox _documents = new() { Name = "LibraryDetailDocuments", PlaceholderText = "Documents", MinWidth = 220 };
    private readonly ComboBox _views = new() { Name = "LibraryDetailViews", PlaceholderText = "Drawing", MinWidth = 160 };
    private readonly LibraryCadPreview _preview = new() { Name = "LibraryDetailPreview", Height = 280 };
    private CloudComponentRevisionResponse? _revision;
    private LibraryCadPresentationDocument? _presentation;

    public LibraryComponentDetailPanel(Func<ILibraryComponentDetailClient?> client, LibraryContextSession context,
        Func<Task<LibraryContext>> ensure, Action<string> status, Action<string> openBrowser)
        : base("LibraryComponentDetail", context, status)
    {
        _client = client; _ensure = ensure; _openBrowser = openBrowser;
        // Also fires when LoadPresentationAsync selects index 0, so the first view shows without a
        // click.
        _views.SelectionChanged += (_, _) => ShowView();
        Body.Children.Add(_metadata);
        Body.Children.Add(Row(_documents, ActionButton("Open document", "LibraryDetailOpenDocument", OpenDocumentAsync)));
        Body.Children.Add(Row(_views, ActionButton("Load drawing", "LibraryDetailLoadDrawing", () => RunAsync("Loading the drawing…", LoadPresentationAsync, _ensure))));
        Body.Children.Add(_preview);
        Body.Children.Add(Result);
    }

    public void SelectRevision(LibraryContext context, CloudComponentRevisionResponse revision)
    {
        ContextChanged();
        _revision = revision;
        // The task is not awaited; SelectRevision returns at once.
        _ = RunAsync("Reading component details…", ReadAsync, _ensure);
    }

    protected override void Clear()
    {
        _revision = null; _presentation = null;
        _metadata.Text = "Select a component revision.";
        _documents.ItemsSource = null; _views.ItemsSource = null;
    }

    private async Task<string> ReadAsync(LibraryContext context, CancellationToken token)
    {
        // The revision is checked before the connection, so that message comes first.
        var revision = _revision ?? throw new PluginException("Select a component revision first.");
        var client = _client() ?? throw new PluginException("Connect before reading component details.");
        var detail = await client.GetDetailAsync(context, revision.Component.ComponentId, revision.Revision.RevisionId, revision.Revision.ContentKey, token);
        // Checked after the await and before any control changes, so a cancelled read leaves the
        // previous text in place.
        token.ThrowIfCancellationRequested();
        var metadata = detail.Metadata;
        // The document list keeps whatever it held before.
        if (metadata is null) return _metadata.Text = "This revision has no discovery metadata.";
        // Each parameter joins its present values. Example: Min 1, Max 5, unit V gives "Vout: 1 /
        // 5 V"; with no values and no unit, TrimEnd leaves "Vout:".
        _metadata.Text = $"Categories: {string.Join(", ", metadata.Categories)}\nPackages: {string.Join(", ", metadata.Packages)}\n" +
            string.Join("\n", metadata.Parameters.Select(parameter =>
                $"{parameter.Symbol}: {string.Join(" / ", new[] { parameter.Min, parameter.Typical, parameter.Max }.Where(value => value is not null))} {parameter.Unit}".TrimEnd()));
        _documents.ItemsSource = metadata.Documents.Select(document => new DocumentChoice(document)).ToArray();
        return "Component details loaded.";
    }

    private async Task<string> LoadPresentationAsync(LibraryContext context, CancellationToken token)
    {
        var revision = _revision ?? throw new PluginException("Select a component revision first.");
        var client = _client() ?? throw new PluginException("Connect before loading drawings.");
        var (component, id, key) = (revision.Component.ComponentId, revision.Revision.RevisionId, revision.Revision.ContentKey);
        var presentation = await client.GetPresentationAsync(context, component, id, key, token);
        // A drawing that is not ready is prepared once; the read after it shows its state.
        if (presentation.Presentation is null)
            presentation = await client.SubmitAsync(context, client.Prepare(context, component, id, key), token);
        // A cancelled load leaves the earlier views and presentation unchanged.
        token.ThrowIfCancellationRequested();
        // A non-empty failure code reports failure; otherwise the cloud's state is reported. Both
        // return normally and leave the view list untouched.
        if (presentation.Presentation is not { } document)
            return presentation.FailureCode is { Length: > 0 } failure
                ? $"The drawing could not be prepared ({failure})."
                : $"The drawing is {presentation.State}. Load it again shortly.";
        _presentation = document;
        // One entry per symbol unit (e.g. "Symbol unit 2"), with the footprint last.
        _views.ItemsSource = document.SymbolViews.Select(view => new ViewChoice($"Symbol unit {view.Unit}", view))
            .Append(new ViewChoice("Footprint", document.FootprintView)).ToArray();
        _views.SelectedIndex = 0;
        return "Drawing loaded.";
    }

    private void ShowView()
    {
        // Nothing happens until a presentation is loaded and a view is chosen.
        if (_presentation is { } document && _views.SelectedItem is ViewChoice choice) _preview.Show(document, choice.View);
    }

    private Task OpenDocumentAsync()
    {
        // A document whose source address is blank or whitespace is reported, not opened.
        if (_documents.SelectedItem is DocumentChoice choice && !string.IsNullOrWhiteSpace(choice.Document.SourceUrl)) _openBrowser(choice.Document.SourceUrl);
        else Report("Choose a document with a source address.");
        return Task.CompletedTask;
    }

    private sealed record DocumentChoice(LibraryDiscoveryDocument Document)
    {
        /// <summary>
        /// Trim drops the spaces left when Number or Revision is empty.
        /// </summary>
        public override string ToString() => $"{Document.Title} {Document.Number} {Document.Revision}".Trim();
    }

    private sealed record ViewChoice(string Label, LibraryCadView View)
    {
        public override string ToString() => Label;
    }
}
