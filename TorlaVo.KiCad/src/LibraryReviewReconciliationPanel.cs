/*
 * Reads required-review reconciliation status through a client obtained from a factory, shows one
 * line per returned scope, and can open an organization policy page in a browser. Each refresh
 * starts by resetting through ContextChanged, which bumps a generation counter and cancels any
 * in-flight request. After each await, RefreshAsync checks IsCurrent so that late results from an
 * older generation or context revision are dropped. A loaded response is tied to an authority
 * string built from account, organization, project, role and sorted capabilities, so a later
 * principal change can clear it. RefreshControls derives visibility and enabled state from the
 * busy flag, the response and the bound revision.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using TorlaVo.KiCad.Core;
namespace TorlaVo.KiCad {
/// <summary>Bounded required-review reconciliation status and permission-gated navigation. Server policy remains authoritative.</summary>
public sealed class LibraryReviewReconciliationPanel : UserControl, IDisposable {
    /// <summary>
    /// The factory is called on every check rather than cached, so RefreshControls hides the whole
    /// panel whenever it returns null.
    /// </summary>
    private readonly Func<ILibraryReviewReconciliationClient?> _client;
    private readonly LibraryContextSession _context;
    private readonly Func<string>? _webUrl;
    private readonly Action<string>? _openBrowser;
    private readonly TextBlock _message = Label("Refresh to read current reconciliation status.");
    private readonly StackPanel _scopes = new() { Spacing = 6 };
    private readonly Button _refresh; private readonly Button _organization;
    private LibraryReviewReconciliationStatusResponse? _response;
    /// <summary>
    /// Token source of the current refresh. ContextChanged cancels it, and finally clears the field
    /// only if it still holds this same instance.
    /// </summary>
    private CancellationTokenSource? _pending;
    /// <summary>
    /// Authority of the context the shown response was validated against. It is null while nothing
    /// is loaded, so ContextAuthorityChanged then skips the authority comparison.
    /// </summary>
    private string? _loadedAuthority;
    /// <summary>
    /// _generation increases on every reset. _boundRevision records the session revision at the
    /// last reset, so the organization button is disabled once the session revision moves on
    /// without a reset.
    /// </summary>
    private long _generation; private long _boundRevision; private bool _busy; private bool _disposed;
    /// <summary>Raised after missing principal/entitlement context has been refreshed and validated.</summary>
    public event Action? ContextRefreshed;
    public LibraryReviewReconciliationPanel(Func<ILibraryReviewReconciliationClient?> client, LibraryContextSession context, Func<string>? webUrl = null, Action<string>? openBrowser = null) {
        _client = client;
        _context = context;
        _webUrl = webUrl;
        _openBrowser = openBrowser;
        var root = new StackPanel { Spacing = 6, Margin = new Thickness(0, 8) };
        root.Children.Add(Label("Required review reconciliation"));
        root.Children.Add(Label("Background reconciliation creates missing Drafts for eligible saved designs. It does not sign off a component."));
        _message.Name = "LibraryReviewReconciliationMessage";
        root.Children.Add(_message); root.Children.Add(_scopes);
        _refresh = new Button { Name = "LibraryReviewReconciliationRefresh", Content = "Refresh reconciliation status" };
        AutomationProperties.SetName(_refresh, "Refresh reconciliation status");
        _refresh.Click += async (_, _) => await RefreshAsync().ConfigureAwait(true);
        root.Children.Add(_refresh);
        _organization = new Button { Name = "LibraryReviewReconciliationOrganization", Content = "Open organization reconciliation in Web" };
        _organization.Click += (_, _) => OpenOrganization();
        // Calling ContextChanged here sets the initial message, binds the current revision and
        // computes the first control state.
        root.Children.Add(_organization); Content = root; ContextChanged();
    }
    /// <summary>Invalidates queued/late status when the selected deployment, organization, or project changes.</summary>
    public void ContextChanged() {
        // Bumping the generation before cancelling makes every continuation of the cancelled
        // refresh fail IsCurrent. _busy is cleared here because that refresh's finally will then
        // skip RefreshControls.
        ++_generation; _pending?.Cancel(); _pending = null; _boundRevision = _context.Revision; _response = null; _loadedAuthority = null; _busy = false;
        _scopes.Children.Clear();
        _message.Text = "Refresh to read current reconciliation status.";
        RefreshControls();
    }
    /// <summary>Hides stale status and navigation when only the authenticated principal/capability authority changed.</summary>
    public void ContextAuthorityChanged() {
        var context = _context.Current;
        // Resets if the revision moved, the context is gone or lacks library:read, or a loaded
        // response belongs to a different authority. Otherwise it only recomputes control state
        // and keeps the response.
        if (_boundRevision != _context.Revision || context is null || !context.HasCapability("library:read") || (_loadedAuthority is not null && _loadedAuthority != Authority(context))) ContextChanged();
        else RefreshControls();
    }
    public async Task RefreshAsync() {
        // Resetting first cancels an earlier refresh and clears shown scopes, so overlapping
        // clicks never both write results.
        if (_disposed) return; ContextChanged();
        var client = _client(); if (client is null) return;
        // Generation and revision are captured after the reset, so later IsCurrent checks compare
        // against this refresh's own values.
        var cancel = new CancellationTokenSource(); _pending = cancel; var generation = _generation; var revision = _context.Revision;
        _busy = true; _message.Text = "Loading current reconciliation status…"; RefreshControls();
        try {
            var context = await _context.RefreshAsync(cancel.Token).ConfigureAwait(true);
            // ContextRefreshed handlers can change the context, so the same check is repeated
            // after invoking them.
            if (!IsCurrent(generation, revision) || cancel.IsCancellationRequested) return; ContextRefreshed?.Invoke();
            if (!IsCurrent(generation, revision) || cancel.IsCancellationRequested) return;
            if (context is null || !context.HasCapability("library:read")) { _message.Text = "Reconciliation status is unavailable in this context."; return; }
            var raw = await client.GetReconciliationAsync(context, cancel.Token).ConfigureAwait(true);
            if (!IsCurrent(generation, revision) || cancel.IsCancellationRequested) return;
            var selected = _context.Current;
            // If the selected context no longer has the same authority as the one just queried,
            // the result is discarded rather than shown under a different principal.
            if (selected is null || Authority(selected) != Authority(context)) { _message.Text = "The cloud context changed. Refresh the selected reconciliation status."; return; }
            _response = LibraryReviewReconciliationClient.Validate(raw, context); _loadedAuthority = Authority(context);
            // The project-specific wording is used only when both a project id and an organization
            // id are present.
            _message.Text = context.ProjectId is null || context.OrganizationId is null
                ? "Current reconciliation status. Refreshing status does not schedule work."
                : "Project status reports work queued for this project. Organization-wide reconciliation is visible only to organization policy administrators.";
            foreach (var scope in _response.Scopes) {
                // Any scope other than "organization" is labelled as project work. The failure
                // suffix is empty for null or unrecognised codes.
                var text = Label((scope.Scope == "organization" ? "Organization-wide reconciliation" : "This project's queued work") + " · " + StateText(scope.State) + FailureText(scope.FailureCode));
                text.Name = scope.Scope == "organization" ? "LibraryReviewReconciliationOrganizationState" : "LibraryReviewReconciliationProjectState"; _scopes.Children.Add(text);
            }
        } catch (OperationCanceledException) when (cancel.IsCancellationRequested) { return; }
        catch (Exception) {
            // Errors from a superseded refresh are ignored so they cannot wipe the newer state.
            if (IsCurrent(generation, revision)) { _response = null; _scopes.Children.Clear(); _message.Text = "Reconciliation status is unavailable. Check the connection and selected context, then refresh."; }
        } finally { if (ReferenceEquals(_pending, cancel)) _pending = null; if (IsCurrent(generation, revision)) { _busy = false; RefreshControls(); } cancel.Dispose(); }
    }
    private bool IsCurrent(long generation, long revision) => !_disposed && _generation == generation && _context.Revision == revision;
    private void RefreshControls() {
        IsVisible = !_disposed && _client() is not null;
        _refresh.IsEnabled = !_disposed && !_busy && _context.Selection is not null;
        // The organization button needs both browser delegates, a project-scoped response, and an
        // organization scope within it.
        _organization.IsVisible = _webUrl is not null && _openBrowser is not null && _response?.ProjectId is not null && _response.Scopes.Any(scope => scope.Scope == "organization");
        _organization.IsEnabled = _organization.IsVisible && !_busy && _boundRevision == _context.Revision;
    }
    private void OpenOrganization() {
        // The visibility conditions are checked again at click time, since state may have moved
        // since controls were last computed. An organization id is also required.
        if (_disposed || _busy || _webUrl is null || _openBrowser is null || _boundRevision != _context.Revision || _response?.OrganizationId is not { } organizationId || !_response.Scopes.Any(scope => scope.Scope == "organization")) return;
        // The web base URL is normalized with insecure loopback disallowed before the team policy
        // path is appended.
        _openBrowser(TorlaVo.KiCad.Core.ServerUrl.Normalize(_webUrl(), allowInsecureLoopback: false) + $"/app/team/{organizationId}/library-policies");
    }
    /// <summary>
    /// Capabilities are sorted ordinally so the same set always yields the same string. For
    /// example, {"library:write","library:read"} becomes "library:read,library:write" whatever
    /// order the context lists them in.
    /// </summary>
    private static string Authority(LibraryContext context) => context.AccountId + ":" + context.OrganizationId + ":" + context.ProjectId + ":" + context.ProjectRole + ":" + string.Join(',', context.Capabilities.Order(StringComparer.Ordinal));
    private static TextBlock Label(string text) => new() { Text = text, HorizontalAlignment = HorizontalAlignment.Left, TextWrapping = TextWrapping.Wrap };
    private static string StateText(LibraryReviewReconciliationState state) => state switch {
        LibraryReviewReconciliationState.Pending => "Pending. Existing reviews are preserved.",
        LibraryReviewReconciliationState.Failed => "Failed. Existing reviews are preserved.",
        LibraryReviewReconciliationState.Paused => "Paused by deployment settings. Pending work is retained.",
        LibraryReviewReconciliationState.NotApplicable => "Organization review reconciliation does not apply to personal projects.",
        _ => "No pending reconciliation in this scope."
    };
    /// <summary>
    /// Each known code maps to a sentence with a leading space, so it reads directly after the
    /// state text.
    /// </summary>
    private static string FailureText(string? code) => code switch {
        "InvalidStoredPolicy" => " Policy settings need attention before reconciliation can finish.",
        "LeaseAttemptsExceeded" => " The automatic retry limit was reached.",
        "ReconciliationUnavailable" => " Reconciliation is currently unavailable. Refresh to check its progress.",
        _ => ""
    };
    /// <summary>
    /// _disposed is set before the reset, so any pending refresh fails IsCurrent and
    /// RefreshControls hides the panel. Later calls return at once.
    /// </summary>
    public void Dispose() { if (_disposed) return; _disposed = true; ContextChanged(); }
}
}
