/*
 * Shows a component revision's lifecycle evidence and manufacturer part binding, and walks the
 * user through confirming a new binding. SelectRevision resets the panel and starts ReadAsync,
 * which fills the summary and keeps the binding response. FindAsync fills the candidate list from
 * an ordering code, and VerifyAsync opens a browser authorization session. ConfirmAsync needs the
 * binding, a chosen candidate and that session before it submits. Every action runs through the
 * base RunAsync, so only one runs at a time, and a context change cancels it and, through Clear,
 * drops the revision, binding and session.
 */
using Avalonia.Controls;
using TorlaVo.KiCad.Core;

namespace TorlaVo.KiCad;

/// <summary>
/// Shows the lifecycle evidence of the selected revision and its confirmed manufacturer part
/// binding, finds binding candidates for an ordering code, and confirms a binding after the user
/// has verified the request in the browser.
/// </summary>
public sealed class LibraryLifecyclePanel : LibraryPanel
{
    /// <summary>
    /// The providers are called on each use, so a client that is not connected shows up as null at
    /// that moment, and Client() turns it into a PluginException that RunAsync reports.
    /// </summary>
    private readonly Func<ILibraryLifecycleClient?> _client;
    private readonly Func<Task<LibraryContext>> _ensure;
    private readonly Func<string> _webUrl;
    private readonly Action<string> _openBrowser;
    private readonly Func<ILibraryLifecycleBindingCandidateClient?> _candidates;
    private readonly TextBlock _summary = Label("Select a component revision.");
    private readonly TextBox _orderingCode = new() { Name = "LibraryLifecycleOrderingCode", PlaceholderText = "Exact ordering code" };
    private readonly ListBox _candidateList = new() { Name = "LibraryLifecycleCandidates", Height = 140 };
    private readonly TextBox _reason = new() { Name = "LibraryLifecycleReason", PlaceholderText = "Reason for this binding" };
    private CloudComponentRevisionResponse? _revision;
    private LibraryLifecycleBindingResponse? _binding;
    /// <summary>
    /// This is the browser authorization session from VerifyAsync. ConfirmAsync reuses it, and it
    /// is disposed when it is replaced or cleared.
    /// </summary>
    private LibraryLifecycleSession? _session;

    public LibraryLifecyclePanel(Func<ILibraryLifecycleClient?> client, LibraryContextSession context, Func<Task<LibraryContext>> ensure,
        Func<string> webUrl, Action<string> openBrowser, Action<string> status, Func<ILibraryLifecycleBindingCandidateClient?> candidates)
        : base("LibraryLifecycle", context, status)
    {
        _client = client; _ensure = ensure; _webUrl = webUrl; _openBrowser = openBrowser; _candidates = candidates;
        Body.Children.Add(_summary);
        Body.Children.Add(Row(_orderingCode, ActionButton("Find candidates", "LibraryLifecycleFindCandidates", FindAsync)));
        Body.Children.Add(_candidateList);
        Body.Children.Add(_reason);
        Body.Children.Add(Row(
            ActionButton("Verify in browser", "LibraryLifecycleVerify", VerifyAsync),
            ActionButton("Confirm binding", "LibraryLifecycleConfirm", ConfirmAsync)));
        Body.Children.Add(Result);
    }

    /// <summary>Raised with the new binding once the cloud has confirmed it.</summary>
    public event Action<LibraryLifecycleBindingResponse>? BindingConfirmed;

    public void SelectRevision(LibraryContext context, CloudComponentRevisionResponse revision)
    {
        // ContextChanged cancels any running read and resets IsBusy, so the RunAsync below is not
        // refused. It must come before _revision is set, because Clear nulls it.
        ContextChanged();
        _revision = revision;
        // The read is started without awaiting it; RunAsync reports its outcome or failure itself.
        _ = RunAsync("Reading lifecycle evidence…", ReadAsync, _ensure);
    }

    protected override void Clear()
    {
        _revision = null; _binding = null;
        _session?.Dispose(); _session = null;
        _candidateList.ItemsSource = null; _orderingCode.Text = ""; _reason.Text = "";
        _summary.Text = "Select a component revision.";
    }

    private ILibraryLifecycleClient Client() => _client() ?? throw new PluginException("Connect before reading lifecycle evidence.");

    private CloudComponentRevisionResponse Revision() => _revision ?? throw new PluginException("Select a component revision first.");

    private async Task<string> ReadAsync(LibraryContext context, CancellationToken token)
    {
        var revision = Revision();
        var (component, id) = (revision.Component.ComponentId, revision.Revision.RevisionId);
        // The two reads run one after the other. The token is checked after both, so a cancelled
        // read leaves _binding and the summary unchanged.
        var lifecycle = await Client().GetAsync(context, component, id, token);
        var binding = await Client().GetBindingAsync(context, component, id, token);
        token.ThrowIfCancellationRequested();
        _binding = binding;
        var evidence = lifecycle.Evidence;
        // Optional parts are added only when present. With no observation time and no
        // last-time-buy date, the first line holds only status, source status and source. The
        // second line shows the binding response's own manufacturer and part number.
        _summary.Text = $"Lifecycle {evidence.Status} ({evidence.SourceStatus}) · {evidence.Source}" +
            (evidence.ObservedAtUtc is { } observed ? $" · observed {observed:u}" : "") +
            (evidence.LastTimeBuyDate is { } lastBuy ? $" · last time buy {lastBuy:yyyy-MM-dd}" : "") +
            $"\n{binding.Manufacturer} {binding.ManufacturerPartNumber}" +
            (binding.Binding is { } confirmed
                ? $"\nBound to {confirmed.Identity.ExactManufacturer} {confirmed.Identity.ExactManufacturerPartNumber} by {confirmed.ConfirmedByDisplayName} {confirmed.ConfirmedAtUtc:u}"
                : "\nNo confirmed part binding.");
        return binding.CanConfirm ? "Lifecycle loaded. A binding can be confirmed." : "Lifecycle loaded.";
    }

    private Task FindAsync() => RunAsync("Finding binding candidates…", async (context, token) =>
    {
        var revision = Revision();
        var client = _candidates() ?? throw new PluginException("Connect before finding binding candidates.");
        var response = await client.GetCandidatesAsync(context, revision.Component.ComponentId, revision.Revision.RevisionId,
            (_orderingCode.Text ?? "").Trim(), token);
        token.ThrowIfCancellationRequested();
        _candidateList.ItemsSource = response.Candidates.Select(candidate => new CandidateChoice(candidate)).ToArray();
        // The count comes from the response, and the code echoed back is the one the server
        // reports as requested.
        return $"{response.Candidates.Count} candidates for {response.RequestedOrderingCode}.";
    }, _ensure);

    private Task VerifyAsync() => RunAsync("Requesting browser verification…", async (context, token) =>
    {
        var revision = Revision();
        var session = await Client().RequestAuthorizationAsync(context, revision.Component.ComponentId, revision.Revision.RevisionId, token);
        // A repeated verification replaces the earlier session, and the earlier one is disposed
        // first.
        _session?.Dispose();
        _session = session;
        // TrimEnd leaves exactly one slash between the configured web address and the path. The
        // authorization ID is written in the hyphenated D form.
        _openBrowser($"{_webUrl().TrimEnd('/')}/app/library/lifecycle-authorizations/{session.AuthorizationId:D}");
        return "Finish the verification in your browser, then confirm the binding.";
    }, _ensure);

    private Task ConfirmAsync() => RunAsync("Confirming the binding…", async (context, token) =>
    {
        // The checks run in this order: a loaded binding, then a chosen candidate, then a session
        // from VerifyAsync.
        var binding = _binding ?? throw new PluginException("Select a component revision first.");
        if (_candidateList.SelectedItem is not CandidateChoice choice) throw new PluginException("Choose a binding candidate first.");
        var session = _session ?? throw new PluginException("Verify in the browser first.");
        // The session is refreshed right before IsAuthorized is read, so a verification finished
        // in the browser after VerifyAsync is seen here.
        await Client().RefreshAuthorizationAsync(context, session, token);
        if (!session.IsAuthorized) throw new PluginException("Finish the verification in your browser first.");
        var candidate = choice.Candidate;
        // The part identity comes from the candidate, but the manufacturer part number is taken
        // from the loaded binding.
        var identity = new LibraryLifecycleBindingQuery(candidate.CorpusPartPublicId, candidate.CorpusManufacturerSlug,
            candidate.ExactManufacturer, binding.ManufacturerPartNumber, candidate.ExactOrderingCode);
        var command = Client().Prepare(context, binding, identity, _reason.Text ?? "");
        var confirmed = await Client().ConfirmAsync(context, command, session, token);
        token.ThrowIfCancellationRequested();
        _binding = confirmed;
        // Listeners get the confirmed response before the panel reads again, so they receive it
        // even if the following read fails.
        BindingConfirmed?.Invoke(confirmed);
        // Reading again refreshes the summary with the new binding. That read's own message is
        // dropped in favour of the confirmation.
        await ReadAsync(context, token);
        return "Binding confirmed.";
    }, _ensure);

    private sealed record CandidateChoice(LibraryLifecycleBindingCandidate Candidate)
    {
        /// <summary>
        /// The candidate list shows each item through this text.
        /// </summary>
        public override string ToString() => $"{Candidate.ExactManufacturer} {Candidate.ExactOrderingCode}";
    }
}
