/*
 * Reads the organization review of the selected revision and, when a request client is available,
 * its review request, and writes both into one summary. Selecting a revision starts that read
 * without awaiting it. Requesting a review builds its command from the review and request stored
 * by the last read, so a read must succeed first. After submitting it reads again to update the
 * summary. Sign-off itself happens on the website, which this panel only opens.
 */
using Avalonia.Controls;
using TorlaVo.KiCad.Core;

namespace TorlaVo.KiCad;

/// <summary>
/// Shows the organization review of the selected revision and its review request, asks for a
/// review with a reason, and opens the review on the website, where it is signed off.
/// </summary>
public sealed class LibraryReviewPanel : LibraryPanel
{
    private readonly Func<ILibraryReviewClient?> _client;
    private readonly Func<Task<LibraryContext>> _ensure;
    private readonly Func<string> _webUrl;
    private readonly Action<string> _openBrowser;
    /// <summary>
    /// May return null; then a read skips the request lookup and a review request cannot be made.
    /// </summary>
    private readonly Func<ILibraryReviewRequestClient?> _requests;
    private readonly TextBlock _summary = Label("Select a component revision in an organization context.");
    private readonly TextBox _reason = new() { Name = "LibraryReviewReason", PlaceholderText = "Reason for the review request", AcceptsReturn = true, Height = 60 };
    /// <summary>
    /// The review, request and revision are set only by a successful read or a revision selection,
    /// and are reset by Clear.
    /// </summary>
    private LibraryReviewResponse? _review;
    private LibraryReviewRequestResponse? _request;
    private CloudComponentRevisionResponse? _revision;

    public LibraryReviewPanel(Func<ILibraryReviewClient?> client, LibraryContextSession context, Func<Task<LibraryContext>> ensure, Func<string> webUrl,
        Action<string> openBrowser, Action<string> status, Func<ILibraryReviewRequestClient?> requests)
        : base("LibraryReview", context, status)
    {
        _client = client; _ensure = ensure; _webUrl = webUrl; _openBrowser = openBrowser; _requests = requests;
        Body.Children.Add(_summary);
        Body.Children.Add(_reason);
        Body.Children.Add(Row(
            ActionButton("Refresh review", "LibraryReviewRefresh", () => RunAsync("Reading the review…", ReadAsync, _ensure)),
            ActionButton("Request review", "LibraryReviewRequest", RequestAsync),
            ActionButton("Open review on the web", "LibraryReviewOpenWeb", OpenWebAsync)));
        Body.Children.Add(Result);
    }

    public void SelectRevision(LibraryContext context, CloudComponentRevisionResponse revision)
    {
        // The new revision is stored after ContextChanged, and the read is started without
        // awaiting it.
        ContextChanged();
        _revision = revision;
        _ = RunAsync("Reading the review…", ReadAsync, _ensure);
    }

    protected override void Clear()
    {
        _review = null; _request = null; _revision = null; _reason.Text = "";
        _summary.Text = "Select a component revision in an organization context.";
    }

    /// <summary>
    /// Preconditions are checked in order: a selected revision, an organization context, then a
    /// connected client. Each one fails with its own message.
    /// </summary>
    private async Task<string> ReadAsync(LibraryContext context, CancellationToken token)
    {
        var revision = _revision ?? throw new PluginException("Select a component revision first.");
        if (context.OrganizationId is null) throw new PluginException("Reviews exist only in an organization context. Enter an organization ID.");
        var client = _client() ?? throw new PluginException("Connect before reading reviews.");
        var review = await client.GetAsync(context, revision.Component.ComponentId, revision.Revision.RevisionId, revision.Revision.ContentKey, token);
        // The request is looked up with the IDs and content key returned in the review, not those
        // of the selection.
        var request = _requests() is { } requests
            ? await requests.GetAsync(context, review.ComponentId, review.RevisionId, review.ContentKey, token)
            : null;
        // Checked before the review and request are stored, so a cancelled read keeps the earlier
        // state.
        token.ThrowIfCancellationRequested();
        _review = review; _request = request;
        _summary.Text = $"Review {review.Review.Status} · version {review.Review.Version} · created by {review.Review.CreatedByDisplayName}" +
            $"\n{(review.ReviewMatchesCurrentReadiness ? "The review matches the current CAD readiness." : "The review does not match the current CAD readiness.")}" +
            $"\n{review.History.Count} review transitions" +
            (request?.Request is null ? "\nNo review request." : $"\nReview request {request.Request.State} · {request.Request.RequestedByDisplayName} · {request.Request.Reason}");
        return "Review loaded.";
    }

    /// <summary>
    /// Prepare receives the current request, which may be null, and the reason text, with an empty
    /// string when the box holds null.
    /// </summary>
    private Task RequestAsync() => RunAsync("Requesting a review…", async (context, token) =>
    {
        var review = _review ?? throw new PluginException("Refresh the review first.");
        var client = _requests() ?? throw new PluginException("Connect before requesting a review.");
        var command = client.Prepare(context, review, _request, _reason.Text ?? "");
        _request = await client.SubmitAsync(context, command, token);
        // Reading again refreshes the summary and replaces the request just submitted with the one
        // read back.
        await ReadAsync(context, token);
        return "Review requested.";
    }, _ensure);

    /// <summary>
    /// Uses only the stored revision and makes no network call. The IDs use the hyphenated D
    /// format.
    /// </summary>
    private Task OpenWebAsync()
    {
        if (_revision is { } revision)
            _openBrowser($"{_webUrl().TrimEnd('/')}/app/library/components/{revision.Component.ComponentId:D}/revisions/{revision.Revision.RevisionId:D}/review");
        else Report("Select a component revision first.");
        return Task.CompletedTask;
    }
}
