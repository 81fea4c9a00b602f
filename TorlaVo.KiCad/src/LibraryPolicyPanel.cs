/*
 * Reads the organization library policy, and in a project context also the project's overrides,
 * through the governance client. It turns them into a text summary and a per-version change
 * history, and publishes the pair of versions it read through PolicySnapshotChanged. After each
 * successful read it refreshes the embedded reconciliation panel, and that panel's
 * ContextRefreshed event raises the stored Versions again. Clear resets Versions to default and
 * raises the event too, so listeners see zeros after a context change. The panel itself only
 * reads; editing is reached by opening the policies page in a browser.
 */
using Avalonia.Controls;
using TorlaVo.KiCad.Core;

namespace TorlaVo.KiCad;

/// <summary>
/// Shows the organization library policy and the selected project's overrides with their
/// versions and history, and hosts the review reconciliation of the same context. Policies are
/// edited on the website.
/// </summary>
public sealed class LibraryPolicyPanel : LibraryPanel
{
    /// <summary>
    /// Called again on each refresh, so a client connected or dropped later is picked up; a null
    /// result means not connected.
    /// </summary>
    private readonly Func<ILibraryGovernanceClient?> _client;
    private readonly Func<string> _webUrl;
    private readonly Action<string> _openBrowser;
    private readonly TextBlock _policy = Label("Refresh to read the policies of the selected context.");
    private readonly ListBox _history = new() { Name = "LibraryPolicyHistory", Height = 200 };
    private readonly LibraryReviewReconciliationPanel _reconciliation;

    public LibraryPolicyPanel(Func<ILibraryGovernanceClient?> client, LibraryContextSession context, Action<string> status,
        Func<string> webUrl, Action<string> openBrowser)
        : base("LibraryPolicy", context, status)
    {
        _client = client; _webUrl = webUrl; _openBrowser = openBrowser;
        // The reconciliation panel gets the same client cast to
        // ILibraryReviewReconciliationClient, so a client without that interface reaches it as
        // null.
        _reconciliation = new LibraryReviewReconciliationPanel(() => _client() as ILibraryReviewReconciliationClient, context, webUrl, openBrowser);
        // Re-raises the Versions already stored here; no policy is read again.
        _reconciliation.ContextRefreshed += () => PolicySnapshotChanged?.Invoke(Versions);
        Body.Children.Add(_policy);
        Body.Children.Add(Row(
            ActionButton("Refresh policies", "LibraryPolicyRefresh", RefreshAsync),
            ActionButton("Edit policies on the web", "LibraryPolicyOpenWeb", () =>
            {
                // Trimming the trailing slash keeps a web URL that ends in '/' from producing a
                // double slash before the policies path.
                _openBrowser(_webUrl().TrimEnd('/') + "/app/library/policies");
                return Task.CompletedTask;
            })));
        Body.Children.Add(Result);
        Body.Children.Add(Label("Policy history", 17));
        Body.Children.Add(_history);
        Body.Children.Add(_reconciliation);
    }

    /// <summary>The organization and project policy versions last read (0 where none applies).</summary>
    public LibraryPolicyVersions Versions { get; private set; }

    public event Action<LibraryPolicyVersions>? PolicySnapshotChanged;

    public Task RefreshAsync() => RunAsync("Reading library policies…", async (context, token) =>
    {
        var client = _client() ?? throw new PluginException("Connect before reading library policies.");
        OrganizationLibraryPolicyDocument? organization = null;
        ProjectLibraryPolicyDocument? project = null;
        // A project context takes precedence and one call returns both the organization policy and
        // the overrides. With neither ID, both documents stay null, which the summary treats as
        // personal libraries.
        if (context.ProjectId is not null)
        {
            var response = await client.GetProjectAsync(context, token);
            (organization, project) = (response.OrganizationPolicy, response.Overrides);
        }
        else if (context.OrganizationId is not null)
            organization = (await client.GetOrganizationAsync(context, token)).Policy;
        LibraryPolicyHistoryPage? history = null;
        // History is read only when the client also implements ILibraryPolicyHistoryClient and
        // some policy was found. Project history is chosen whenever overrides exist.
        if (client is ILibraryPolicyHistoryClient histories && (organization is not null || project is not null))
            history = project is not null
                ? await histories.GetProjectHistoryAsync(context, cancellationToken: token)
                : await histories.GetOrganizationHistoryAsync(context, cancellationToken: token);
        // Checked before any field or control is written, so a cancelled read leaves the previous
        // display intact.
        token.ThrowIfCancellationRequested();
        // A missing document maps to 0, e.g. organization version 4 with no project gives (4, 0).
        Versions = new LibraryPolicyVersions(organization?.Version ?? 0, project?.Version ?? 0);
        _policy.Text = organization is null
            ? "Personal libraries have no organization policy."
            : Describe(organization, project);
        // A null history sets ItemsSource to null and empties the list.
        _history.ItemsSource = history?.Entries.Select(entry =>
        {
            // An entry with no earlier document is compared against its own after-state. Project
            // comparison is used when the entry has a project before-state or the current context
            // has overrides.
            var changes = entry.BeforeProject is not null || project is not null
                ? LibraryPolicyHistoryPresentation.ProjectChanges(entry.BeforeProject ?? entry.AfterProject, entry.AfterProject)
                : LibraryPolicyHistoryPresentation.OrganizationChanges(entry.BeforeOrganization ?? entry.AfterOrganization, entry.AfterOrganization);
            // Each item is a header line, the reason line, then one line per changed rule, showing
            // old value and mode → new value and mode.
            return $"Version {entry.Version} · {entry.ActorDisplayName} · {entry.CreatedAtUtc:u}\n{entry.Reason}" +
                string.Concat(changes.Select(change => $"\n{change.Rule}: {change.BeforeValue} ({change.BeforeMode}) → {change.AfterValue} ({change.AfterMode})"));
        }).ToArray();
        // Raised before the reconciliation refresh is awaited, so listeners get the new versions
        // even if that refresh fails.
        PolicySnapshotChanged?.Invoke(Versions);
        await _reconciliation.RefreshAsync();
        return "Library policies loaded.";
    });

    public override void ContextAuthorityChanged()
    {
        base.ContextAuthorityChanged();
        _reconciliation.ContextAuthorityChanged();
    }

    /// <summary>
    /// The reconciliation panel is told its context changed rather than cleared directly. The event
    /// then reports the zeroed versions.
    /// </summary>
    protected override void Clear()
    {
        Versions = default;
        _policy.Text = "Refresh to read the policies of the selected context.";
        _history.ItemsSource = null;
        _reconciliation.ContextChanged();
        PolicySnapshotChanged?.Invoke(Versions);
    }

    /// <summary>
    /// Builds one header line followed by one line for each of the seven rules, in a fixed order.
    /// </summary>
    private static string Describe(OrganizationLibraryPolicyDocument organization, ProjectLibraryPolicyDocument? project)
    {
        // A missing override adds nothing, a disabled one adds a disabled note, and otherwise the
        // project's value is appended after the organization value and mode.
        string Line<T>(string rule, LibraryPolicySetting<T> setting, LibraryProjectPolicyValue<T>? overridden) =>
            $"\n{rule}: {Format(setting.Value)} ({setting.Mode})" +
            (overridden is null ? "" : overridden.IsDisabled ? " · disabled in this project" : $" · project override {Format(overridden.Value)}");
        // Arrays are joined with ", " (two fields print as "A, B"); a null value prints as empty
        // text; strings are not arrays and print as they are.
        static string Format(object? value) => value is Array values ? string.Join(", ", values.Cast<object>()) : value?.ToString() ?? "";
        return $"Organization policy version {organization.Version}" + (project is null ? "" : $" · project overrides version {project.Version}") +
            Line("Review fields", organization.ReviewFieldRequirement, project?.ReviewFieldRequirement) +
            Line("Placement review minimum", organization.PlacementReviewMinimum, project?.PlacementReviewMinimum) +
            Line("Release review minimum", organization.ReleaseReviewMinimum, project?.ReleaseReviewMinimum) +
            Line("Separation of duties", organization.SeparationOfDuties, project?.SeparationOfDuties) +
            Line("Offline new placement", organization.OfflineNewPlacement, project?.OfflineNewPlacement) +
            Line("Placement lifecycle restrictions", organization.PlacementLifecycleRestrictions, project?.PlacementLifecycleRestrictions) +
            Line("Release lifecycle restrictions", organization.ReleaseLifecycleRestrictions, project?.ReleaseLifecycleRestrictions);
    }
}
