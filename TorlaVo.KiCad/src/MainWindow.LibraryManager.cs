/*
 * Builds the cloud component library workspace: a scope picker (organization ID and registered
 * project), a context summary, and four tabs of library panels. The panels get the cloud clients
 * through getter lambdas, so they always see whichever clients the last connect or reset left in
 * the window's fields. BuildLibrary also links the panels: authorization denials go to the package
 * panel, state changes refresh the summary, and the Policies tab reloads when it is selected.
 * SetLibraryCloudConnection fills the client fields from the current transport, and
 * ResetLibraryCloudConnection nulls them, clears the shared context and resets the picker.
 * Clipboard writes run on the UI thread, with cancellation and closing checks before and after an
 * optional final authorization step.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Threading;
using TorlaVo.KiCad.AI;
using TorlaVo.KiCad.Core;
using TorlaVo.KiCad.Core.Companion;

namespace TorlaVo.KiCad;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Builds the whole tree once. The client fields it reads through lambdas are null until
    /// SetLibraryCloudConnection runs, and they become null again after
    /// ResetLibraryCloudConnection.
    /// </summary>
    private Control BuildLibrary()
    {
        // Row 0 holds the context picker and summary at their natural height, and row 1 gives the
        // tabs the remaining space.
        var panel = new Grid
        {
            Name = "CloudComponentWorkspace",
            RowDefinitions = new RowDefinitions("Auto,*"),
            RowSpacing = 10
        };
        var filterPanel = new StackPanel { Spacing = 6 };
        filterPanel.Children.Add(new TextBlock
        {
            Text = "Choose an organization explicitly and optionally a registered cloud project. The cloud verifies project ownership and your access.",
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        });
        // Two equal columns put the organization ID and the project choice side by side.
        var scopeInputs = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            ColumnSpacing = 10
        };
        var organizationColumn = new StackPanel { Spacing = 4 };
        Field(organizationColumn, "Organization ID (optional)", _libraryOrganization);
        scopeInputs.Children.Add(organizationColumn);
        var projectColumn = new StackPanel { Spacing = 4 };
        Field(projectColumn, "Registered project (optional)", _libraryProject);
        Grid.SetColumn(projectColumn, 1);
        scopeInputs.Children.Add(projectColumn);
        filterPanel.Children.Add(scopeInputs);
        filterPanel.Children.Add(new TextBlock
        {
            Text = "For an organization-owned project, enter its organization ID. A blank ID selects personal ownership.",
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            FontSize = 12
        });
        filterPanel.Children.Add(_libraryContextRefresh);
        AutomationProperties.SetName(_libraryOrganization, "Cloud library organization ID");
        AutomationProperties.SetName(_libraryProject, "Registered cloud project for library policy");
        AutomationProperties.SetName(_libraryContextRefresh, "Refresh cloud library context");
        _libraryProject.DisplayMemberBinding = null; // Avalonia refuses both a DisplayMemberBinding and an ItemTemplate.
        // The template shows each choice's Name with wrapping, and a null item gives an empty
        // TextBlock instead of throwing.
        _libraryProject.ItemTemplate = new FuncDataTemplate<CloudLibraryProjectChoice>(
            (choice, _) => new TextBlock { Text = choice?.Name, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        // Starts with only NoCloudProject, so the picker has a defined selection before any
        // connection exists.
        _libraryProject.ItemsSource = new[] { NoCloudProject };
        _libraryProject.SelectedItem = NoCloudProject;
        // Only changes to Text trigger reselection, so focus, layout and other property
        // notifications on the box are ignored.
        _libraryOrganization.PropertyChanged += (_, args) =>
        {
            if (args.Property == Avalonia.Controls.TextBox.TextProperty) LibrarySelectionChanged();
        };
        _libraryProject.SelectionChanged += (_, _) => LibrarySelectionChanged();
        // The click handler awaits the refresh, so an exception from RefreshLibraryContextAsync
        // surfaces on the UI thread.
        _libraryContextRefresh.Click += async (_, _) => await RefreshLibraryContextAsync();
        _libraryContextTechnicalDetails.Content = _libraryContextTechnicalText;
        filterPanel.Children.Add(_libraryContextTechnicalDetails);
        _libraryContextPicker.Content = filterPanel;

        var context = new StackPanel { Spacing = 6 };
        context.Children.Add(_libraryContextPicker);
        context.Children.Add(_libraryContextSummary);
        panel.Children.Add(context);

        _libraryPolicyPanel = new LibraryPolicyPanel(
            () => _libraryGovernance,
            _libraryContext,
            LibraryPolicyStatus,
            () => _settings.WebUrl,
            _libraryOpenBrowser);
        _libraryPolicyPanel.StateChanged += () => UpdateLibraryContextSummary();

        var libraryReviewPanel = new LibraryReviewPanel(
            () => _libraryReview, _libraryContext, EnsureLibraryContextAsync, () => _settings.WebUrl, _libraryOpenBrowser, LibraryPolicyStatus,
            () => _libraryReviewRequests);
        // One services object is shared by the package panel and the native setup panel. Install,
        // recover and copy all pass the same lock directory to the companion, so the two panels
        // use one lock.
        var packageServices = new LibraryPackagePanelServices
        {
            Endpoint = () => _settings.ApiUrl,
            Store = _connections.CreateLibraryPackageStore,
            Installer = _connections.CreateLibraryInstaller,
            CaptureReceivingEditor = token => _connections.CaptureLibraryReceivingEditor?.Invoke(token)
                ?? _companion.CaptureLibraryReceivingEditorAsync(token),
            Install = (installer, plan, receiving, token) => _companion.InstallLibraryPackageAsync(
                installer, plan, receiving, _connections.LibraryInstallationLockDirectory(), token),
            Recover = (installer, transaction, receiving, token) => _companion.RecoverLibraryInstallationAsync(
                installer, transaction, receiving, _connections.LibraryInstallationLockDirectory(), token),
            Copy = (bundle, unit, receiving, token) => _companion.CopyLibraryPackageAsync(
                bundle, unit, receiving, _connections.LibraryInstallationLockDirectory(),
                text => SetLibraryClipboardAsync(text, token), token),
            CopyWithFinalAuthorization = (bundle, unit, receiving, finalAuthorization, token) =>
            {
                // The context revision and normalized API endpoint are captured when the copy
                // starts, so the final check can detect a context or server switch made during the
                // copy.
                var contextRevision = _libraryContext.Revision;
                var endpoint = ServerUrl.Normalize(_settings.ApiUrl)!;
                return _companion.CopyLibraryPackageAsync(
                    bundle, unit, receiving, _connections.LibraryInstallationLockDirectory(),
                    text => SetLibraryClipboardAsync(text, token), token,
                    async (text, finalReceivingValidation) => await SetLibraryClipboardAsync(
                        text,
                        token,
                        async () =>
                        {
                            // The order is final authorization, then receiving validation, then
                            // the context check, with a cancellation check after each await. All
                            // of this runs inside SetLibraryClipboardAsync before the text is
                            // written, and any throw prevents the write.
                            await finalAuthorization();
                            token.ThrowIfCancellationRequested();
                            await finalReceivingValidation();
                            token.ThrowIfCancellationRequested();
                            var current = _libraryContext.Current;
                            // For example, if the user picks another project while the copy is
                            // pending, Revision no longer matches contextRevision, context_changed
                            // is thrown and the clipboard is left unchanged. A context that lost
                            // either library capability is rejected the same way.
                            if (_libraryContext.Revision != contextRevision
                                || ServerUrl.Normalize(_settings.ApiUrl) != endpoint
                                || current is null
                                || current.AccountId != bundle.Package.AccountId
                                || current.OrganizationId != bundle.Package.OrganizationId
                                || current.ProjectId != bundle.Package.ProjectId
                                || !current.HasCapability("library:read")
                                || !current.HasCapability("library:prepare"))
                            {
                                throw new PluginException("The selected cloud context changed before copying.", errorCode: "context_changed");
                            }
                        }));
            },
            IssueOfflineAuthorization = (context, package, versions, token) =>
                _libraryOfflineClient is null
                    ? throw new PluginException("Connect before obtaining offline placement permission.")
                    : _libraryOfflineClient.IssueAsync(context, package, versions, token)
        };
        _libraryPackagePanel = new LibraryPackagePanel(
            () => _libraryPackage, _libraryContext, EnsureLibraryContextAsync,
            packageServices, _editor,
            LibraryPolicyStatus);
        // Policy snapshots from the policy panel are forwarded so the package panel can compare
        // the versions it holds against them.
        _libraryPolicyPanel.PolicySnapshotChanged += _libraryPackagePanel.ObservePolicyVersions;
        _libraryLocalUsagePanel = new LibraryLocalWhereUsedPanel(
            _libraryContext, () => _settings.ApiUrl,
            _companion.CaptureLocalUsageTargetAsync,
            _companion.ValidateLocalUsageTargetAsync,
            null, LibraryPolicyStatus);
        // Both the local usage panel and the revision panel follow the companion's receiving
        // target, and each subscribes its own handler to RevisionTargetChanged.
        _companion.RevisionTargetChanged += LocalUsageTargetChanged;
        var libraryWhereUsedPanel = new LibraryWhereUsedPanel(
            () => _libraryUsage,
            _libraryContext,
            EnsureLibraryContextAsync,
            LibraryPolicyStatus,
            localSource: _libraryLocalUsagePanel,
            cloudEndpoint: () => _settings.WebUrl,
            openBrowser: _libraryOpenBrowser);
        var libraryFootprintPanel = new LibraryFootprintSelectionPanel(
            () => _libraryFootprint, () => _libraryCatalog, _libraryContext,
            EnsureLibraryContextAsync, LibraryPolicyStatus);
        var libraryLifecyclePanel = new LibraryLifecyclePanel(
            () => _libraryLifecycle, _libraryContext, EnsureLibraryContextAsync,
            () => _settings.WebUrl, _libraryOpenBrowser, LibraryPolicyStatus,
            () => _libraryLifecycleCandidates);
        var libraryDetailPanel = new LibraryComponentDetailPanel(
            () => _libraryDetail, _libraryContext, EnsureLibraryContextAsync,
            LibraryPolicyStatus, _libraryOpenBrowser);
        var libraryDiscoveryPanel = new LibraryDiscoveryPanel(
            () => _libraryDiscovery, _libraryContext, EnsureLibraryContextAsync, LibraryPolicyStatus);
        _libraryRevisionPanel = new LibraryRevisionUpdatePanel(
            _libraryContext, EnsureLibraryContextAsync, new LibraryRevisionUpdatePanelServices
            {
                CaptureTask = _companion.CaptureRevisionTaskAsync,
                Coordinator = LibraryRevisionCoordinator,
                Bindings = _connections.CreateLibraryTaskBindingStore,
                SourceClient = () => _librarySourceIdentity
                    ?? throw new PluginException("Connect before verifying registered saved source identity."),
                Packages = () => _libraryPackage ?? throw new PluginException("Connect before reviewing component revision updates."),
                PackageStore = _connections.CreateLibraryPackageStore,
                Endpoint = () => _settings.ApiUrl,
                RefreshTask = _companion.RefreshRevisionTaskAsync,
                DiscardProposal = id => _libraryRevisionService?.DiscardProposal(id)
            }, LibraryPolicyStatus);
        _companion.RevisionTargetChanged += RevisionReceivingTaskChanged;
        _libraryCataloguePanel = new CloudComponentCataloguePanel(
            () => _libraryCatalog, _libraryContext, libraryReviewPanel, LibraryPolicyStatus,
            EnsureLibraryContextAsync, _libraryPackagePanel, libraryWhereUsedPanel,
            libraryFootprintPanel, libraryLifecyclePanel, _libraryRevisionPanel, libraryDetailPanel, libraryDiscoveryPanel);
        _libraryNativePanel = new LibraryNativeSetupPanel(
            () => _libraryNative,
            () => _libraryPackage,
            _libraryContext,
            EnsureLibraryContextAsync,
            () => _libraryCataloguePanel?.SelectedRevision,
            packageServices,
            _connections.LibraryNativeConfigurationDirectory,
            LibraryPolicyStatus);
        _libraryNativePanel.StateChanged += () => UpdateLibraryContextSummary();
        // These eight panels report authorization denials to the package panel, which keeps the
        // known denials. The detail and discovery panels are not subscribed here.
        _libraryPolicyPanel.AuthorizationDenied += _libraryPackagePanel.KnownAuthorizationDenied;
        libraryReviewPanel.AuthorizationDenied += _libraryPackagePanel.KnownAuthorizationDenied;
        libraryWhereUsedPanel.AuthorizationDenied += _libraryPackagePanel.KnownAuthorizationDenied;
        libraryFootprintPanel.AuthorizationDenied += _libraryPackagePanel.KnownAuthorizationDenied;
        libraryLifecyclePanel.AuthorizationDenied += _libraryPackagePanel.KnownAuthorizationDenied;
        _libraryRevisionPanel.AuthorizationDenied += _libraryPackagePanel.KnownAuthorizationDenied;
        _libraryCataloguePanel.AuthorizationDenied += _libraryPackagePanel.KnownAuthorizationDenied;
        _libraryNativePanel.AuthorizationDenied += _libraryPackagePanel.KnownAuthorizationDenied;
        _libraryCataloguePanel.StateChanged += () => UpdateLibraryContextSummary();
        // A confirmed lifecycle binding changes what native setup may use, so that panel is told
        // before the summary is redrawn.
        _libraryCataloguePanel.LifecycleBindingConfirmed += _ =>
        {
            _libraryNativePanel.ContextChanged();
            UpdateLibraryContextSummary();
        };
        // In windows narrower than 900 pixels the picker collapses after a revision is chosen, to
        // leave room for the catalogue.
        _libraryCataloguePanel.RevisionSelected += (_, _) =>
        {
            _libraryNativePanel.ContextAuthorityChanged();
            if (Bounds.Width < 900) _libraryContextPicker.IsExpanded = false;
        };
        _libraryTabs = new TabControl
        {
            Name = "LibraryWorkspaceTabs",
            ItemsSource = new[]
            {
                new TabItem { Header = "Catalogue", Content = _libraryCataloguePanel },
                new TabItem { Header = "Policies", Content = _libraryPolicyPanel },
                new TabItem { Header = "Public source assets", Content = BuildLibraryCatalogue() },
                new TabItem { Header = "Native KiCad setup", Content = _libraryNativePanel }
            },
            SelectedIndex = 0
        };
        // SelectionChanged also bubbles up from selectors inside the tab content, so only the tab
        // control's own change is handled. Index 1 is Policies, and it reloads only when a context
        // reader exists, which means a connection is present.
        _libraryTabs.SelectionChanged += async (_, args) =>
        {
            if (args.Source == _libraryTabs && _libraryTabs.SelectedIndex == 1 && _libraryContextReader is not null)
            {
                if (Bounds.Width < 900) _libraryContextPicker.IsExpanded = false;
                await RefreshLibraryPoliciesAsync();
            }
        };
        Grid.SetRow(_libraryTabs, 1);
        panel.Children.Add(_libraryTabs);
        UpdateLibraryContextSummary();
        return panel;
    }

    /// <summary>
    /// The revision service is cleared before it is dropped, and the scope is cancelled before the
    /// context is cleared. The panels are notified only after every client field is null, so any
    /// reload they start sees no clients.
    /// </summary>
    private void ResetLibraryCloudConnection()
    {
        _libraryRevisionService?.Clear();
        _libraryRevisionService = null;
        CancelLibraryScope();
        _libraryContext.Clear();
        _libraryAccountId = null;
        _libraryContextError = null;
        _libraryLastContextFailure = null;
        _libraryContextReader = null;
        _libraryGovernance = null;
        _libraryCatalog = null;
        _libraryDetail = null;
        _libraryDiscovery = null;
        _libraryReview = null;
        _libraryReviewRequests = null;
        _libraryLifecycle = null;
        _libraryLifecycleCandidates = null;
        _libraryPackage = null;
        _libraryHistorical = null;
        _librarySourceIdentity = null;
        _libraryNative = null;
        _libraryUsage = null;
        _libraryFootprint = null;
        _libraryOfflineClient = null;
        // The null-conditionals allow a reset before BuildLibrary has created these panels.
        _libraryPolicyPanel?.ContextChanged();
        _libraryCataloguePanel?.ContextChanged();
        _libraryNativePanel?.ContextChanged();
        ClearLibrary();
        // The flag is held while the picker is reset in code, around the text and selection
        // changes that would otherwise call LibrarySelectionChanged. The finally clears it even if
        // a setter throws.
        _suppressLibrarySelection = true;
        try
        { _libraryOrganization.Text = ""; _libraryProject.ItemsSource = new[] { NoCloudProject }; _libraryProject.SelectedItem = NoCloudProject; }
        finally { _suppressLibrarySelection = false; }
        UpdateLibraryContextSummary();
    }

    /// <summary>
    /// When the connection is unavailable or there is no transport, only the summary is redrawn and
    /// the existing client fields are left as they are.
    /// </summary>
    private void SetLibraryCloudConnection(bool available)
    {
        if (!available || _transport is null) { UpdateLibraryContextSummary(); return; }
        // Every client is created from the same transport, so all panels talk to one connection.
        _libraryContextReader = _connections.CreateLibraryContextClient(_transport);
        _libraryGovernance = _connections.CreateLibraryGovernanceClient(_transport);
        _libraryCatalog = _connections.CreateLibraryCatalogClient(_transport);
        _libraryDetail = _connections.CreateLibraryComponentDetailClient(_transport);
        _libraryDiscovery = _connections.CreateLibraryDiscoveryClient(_transport);
        _libraryReview = _connections.CreateLibraryReviewClient(_transport);
        _libraryReviewRequests = _connections.CreateLibraryReviewRequestClient(_transport);
        _libraryLifecycle = _connections.CreateLibraryLifecycleClient(_transport);
        _libraryLifecycleCandidates = _connections.CreateLibraryLifecycleBindingCandidateClient(_transport);
        _libraryPackage = _connections.CreateLibraryPackageClient(_transport);
        _libraryHistorical = _connections.CreateLibraryHistoricalIdentityClient(_transport);
        _librarySourceIdentity = _connections.CreateLibraryProjectSourceIdentityClient(_transport);
        _libraryNative = _connections.CreateLibraryNativeConnectionClient(_transport);
        _libraryUsage = _connections.CreateLibraryWhereUsedClient(_transport);
        _libraryFootprint = _connections.CreateLibraryFootprintSelectionClient(_transport);
        _libraryOfflineClient = new LibraryOfflineAuthorizationClient(_transport);
        // Project choices are loaded before a context is selected, so that selection can use the
        // refreshed list.
        RefreshLibraryProjectChoices();
        SelectLibraryCloudContext();
    }

    /// <summary>
    /// The whole sequence is marshalled onto the UI thread with InvokeAsync, and the returned task
    /// completes only after the clipboard write or the first exception.
    /// </summary>
    private Task SetLibraryClipboardAsync(
        string text,
        CancellationToken cancellationToken,
        Func<Task>? finalAuthorization = null)
        => Dispatcher.UIThread.InvokeAsync(async () =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Throws if the token is cancelled, if the window is closing or if no clipboard is
            // available. Each check runs before any text is written.
            if (_closing.IsCancellationRequested || Clipboard is null)
                throw new PluginException("The clipboard is unavailable. Reopen Companion from the receiving schematic editor.");
            if (finalAuthorization is not null) await finalAuthorization();
            // The checks repeat after finalAuthorization, because the window may have started
            // closing or the token may have been cancelled while it was awaited.
            cancellationToken.ThrowIfCancellationRequested();
            if (_closing.IsCancellationRequested || Clipboard is null)
                throw new PluginException("The clipboard is unavailable. Reopen Companion from the receiving schematic editor.");
            await Clipboard.SetTextAsync(text);
        });
}
