/*
 * Tests the program's library clients against CloudServer, started in process on a free loopback
 * port with its data under a fresh temporary folder, calling it through a CloudTransport that
 * carries the account key. xUnit builds a new instance per test, so InitializeAsync and
 * DisposeAsync give each test its own server and folder. Most tests chain prepare, submit and read
 * calls and check status codes on refusals. Two tests drive the MainWindow headlessly through
 * OnComponentsPage. Parallel runs are disabled because those tests set a process-wide environment
 * variable and use the headless dispatcher.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using TorlaVo.CloudStub;
using TorlaVo.KiCad;
using TorlaVo.KiCad.AI;
using TorlaVo.KiCad.Core.Companion;
using TorlaVo.KiCad.Core;
using Xunit;

namespace TorlaVo.Tests.Cloud;

/// <summary>
/// The Components page's jobs through the program's own library clients, against the cloud
/// stand-in started on a loopback port; run alone, as its window test holds Avalonia's headless
/// dispatcher and sets the settings folder.
/// </summary>
[Collection(nameof(LibraryJobTests))]
[CollectionDefinition(nameof(LibraryJobTests), DisableParallelization = true)]
public sealed class LibraryJobTests : IAsyncLifetime
{
    /// <summary>
    /// Per-test temporary root for the server data, settings folder, package store, projects,
    /// recovery files and locks; DisposeAsync deletes it.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("torlavo-library-").FullName;
    private WebApplication _cloud = null!;
    private CloudTransport _transport = null!;
    private string _url = "";

    public async Task InitializeAsync()
    {
        // Port 0 lets the operating system pick a free port, so the real address can only be read
        // after StartAsync.
        _cloud = CloudServer.Build(["--data", Path.Combine(_root, "data"), "--urls", "http://127.0.0.1:0"]);
        await _cloud.StartAsync();
        // The first bound address becomes both the transport's base and _url, under which the
        // window tests store the credential.
        var url = _url = _cloud.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        // Account.Key reads the key from the server's CloudData service, so the transport acts as
        // that account.
        _transport = new CloudTransport(url, Account.Key(_cloud.Services.GetRequiredService<CloudData>()));
    }

    public async Task DisposeAsync()
    {
        // The transport goes first, then the server, and the folder last, since the server's data
        // lives inside it.
        _transport.Dispose();
        await _cloud.DisposeAsync();
        Directory.Delete(_root, true);
    }

    [Fact]
    public async Task Personal_organization_and_project_scopes_are_validated_and_a_stranger_organization_is_refused()
    {
        // A project is created first so the third lookup has one to be scoped to.
        var project = await new ProjectClient(_transport).CreateAsync("Board", "");
        var reader = new LibraryContextClient(_transport);
        // With no arguments the personal scope is read; its AccountId is passed to the
        // organization and project lookups.
        var personal = await reader.GetAsync();
        var organization = await reader.GetAsync(1, null, personal.AccountId);
        var scoped = await reader.GetAsync(1, project.PublicId, personal.AccountId);
        Assert.Equal(("personal", "organization", "project", "owner"), (personal.Scope, organization.Scope, scoped.Scope, scoped.ProjectRole));
        Assert.True(organization.HasCapability("library:policy:organization"));
        // Organization 2 is refused with 403 while organization 1 is readable.
        Assert.Equal(403, (await Assert.ThrowsAsync<PluginException>(() => reader.GetAsync(2))).StatusCode);
    }

    [Fact]
    public async Task Catalogue_search_finds_a_component_whose_revision_and_detail_read_back()
    {
        var context = await new LibraryContextClient(_transport).GetAsync(1);
        var catalogue = new LibraryCatalogClient(_transport);
        // "ne555" matches exactly one component; its second revision is then read by id.
        var page = await catalogue.SearchAsync(context, "ne555");
        var component = Assert.Single(page.Results);
        var revision = await catalogue.GetRevisionAsync(context, component.ComponentId, component.Revisions[1].RevisionId);
        Assert.Equal("r2", revision.Revision.Label);
        var detail = await new LibraryComponentDetailClient(_transport).GetDetailAsync(context, component.ComponentId, revision.Revision.RevisionId, revision.Revision.ContentKey);
        Assert.Equal(revision.Revision.ContentKey, detail.Revision.Revision.ContentKey);
        // An unknown revision id gives 404.
        Assert.Equal(404, (await Assert.ThrowsAsync<PluginException>(() => catalogue.GetRevisionAsync(context, component.ComponentId, Guid.NewGuid()))).StatusCode);
    }

    [Fact]
    public async Task Detail_metadata_comes_from_the_KiCad_symbol_and_footprint_and_its_part_is_a_lifecycle_binding_candidate()
    {
        var context = await new LibraryContextClient(_transport).GetAsync(1);
        // The search is in upper case here and still finds a single component.
        var timer = (await new LibraryCatalogClient(_transport).SearchAsync(context, "NE555")).Results.Single();
        var (component, revision) = (timer.ComponentId, timer.Revisions[0]);
        var metadata = (await new LibraryComponentDetailClient(_transport).GetDetailAsync(context, component, revision.RevisionId, revision.ContentKey)).Metadata;
        Assert.Equal(["Timer", "single", "555"], metadata.Categories);
        Assert.Equal(("Package_DIP:DIP-8_W7.62mm", "http://www.ti.com/lit/ds/symlink/ne555.pdf"), (metadata.Packages.Single(), metadata.Documents.Single().SourceUrl));
        // The ordering code is asked for in lower case and comes back as NE555P, tied to the same
        // corpus part as the metadata.
        var found = await new LibraryLifecycleBindingCandidateClient(_transport).GetCandidatesAsync(context, component, revision.RevisionId, "ne555p");
        Assert.Equal((metadata.Identity.PartPublicId, "NE555P"), (found.Candidates.Single().CorpusPartPublicId, found.Candidates.Single().ExactOrderingCode));
    }

    [Fact]
    public async Task Load_drawing_prepares_the_NE555_symbol_and_footprint_and_reads_them_back_ready()
    {
        var context = await new LibraryContextClient(_transport).GetAsync(1);
        var timer = (await new LibraryCatalogClient(_transport).SearchAsync(context, "NE555")).Results.Single();
        var revision = timer.Revisions[1];
        var details = new LibraryComponentDetailClient(_transport);
        // Before any preparation the presentation reads notPrepared.
        Assert.Equal("notPrepared", (await details.GetPresentationAsync(context, timer.ComponentId, revision.RevisionId, revision.ContentKey)).State);
        // Prepare builds the command locally; SubmitAsync sends it.
        var prepared = await details.SubmitAsync(context, details.Prepare(context, timer.ComponentId, revision.RevisionId, revision.ContentKey));
        var read = await details.GetPresentationAsync(context, timer.ComponentId, revision.RevisionId, revision.ContentKey);
        // The read-back state is ready and its hash equals the one the submission returned.
        Assert.Equal(("ready", prepared.PresentationSha256), (read.State, read.PresentationSha256));
        // One symbol view for unit 1, pin 6 named THR, eight pads and a silkscreen arc show
        // content from both the symbol and the footprint.
        Assert.Equal(1, Assert.Single(read.Presentation.SymbolViews).Unit);
        Assert.Contains(read.Presentation.Pins, pin => (pin.Number, pin.Name) == ("6", "THR"));
        Assert.Equal(8, read.Presentation.Pads.Count);
        Assert.Contains(read.Presentation.FootprintView.Primitives, primitive => primitive.Kind == "arc" && primitive.Layer == "F.SilkS");
    }

    [Fact]
    public async Task Organization_review_reads_in_review_and_a_sent_review_request_is_stored_once()
    {
        var context = await new LibraryContextClient(_transport).GetAsync(1);
        var component = (await new LibraryCatalogClient(_transport).SearchAsync(context, "LM358")).Results.Single();
        var revision = component.Revisions[0];
        var review = await new LibraryReviewClient(_transport).GetAsync(context, component.ComponentId, revision.RevisionId, revision.ContentKey);
        Assert.Equal(LibraryReviewStatus.InReview, review.Review.Status);
        var requests = new LibraryReviewRequestClient(_transport);
        // The first read returns no request, and Prepare builds the new request on that empty
        // read.
        var none = await requests.GetAsync(context, component.ComponentId, revision.RevisionId, revision.ContentKey);
        Assert.Null(none.Request);
        var sent = await requests.SubmitAsync(context, requests.Prepare(context, review, none, "Please check the pinout"));
        Assert.Equal(("Please check the pinout", LibraryReviewRequestState.Pending), (sent.Request.Reason, sent.Request.State));
        // The stored request reads back by component and revision without the content key.
        Assert.Equal(sent.Request.RequestId, (await requests.GetAsync(context, component.ComponentId, revision.RevisionId)).Request.RequestId);
        // Preparing again from the same empty read is refused with 409, so the revision keeps the
        // one request already stored.
        Assert.Equal(409, (await Assert.ThrowsAsync<PluginException>(() => requests.SubmitAsync(context, requests.Prepare(context, review, none, "again")))).StatusCode);
    }

    [Fact]
    public async Task Policies_of_the_organization_and_project_read_with_their_history_and_reconciliation()
    {
        var project = await new ProjectClient(_transport).CreateAsync("Board", "");
        var reader = new LibraryContextClient(_transport);
        var organization = await reader.GetAsync(1);
        var scoped = await reader.GetAsync(1, project.PublicId);
        var governance = new LibraryGovernanceClient(_transport);
        var policy = await governance.GetOrganizationAsync(organization);
        Assert.Equal(LibraryOfflinePlacementPolicy.AllowCachedPolicy, policy.Policy.OfflineNewPlacement.Value);
        // The project view embeds the organization policy at the same version.
        Assert.Equal(policy.Policy.Version, (await governance.GetProjectAsync(scoped)).OrganizationPolicy.Version);
        var history = await governance.GetOrganizationHistoryAsync(organization);
        Assert.Equal(policy.Policy.Version, history.Entries.Single().AfterOrganization.Version);
        // A copy of the history whose only entry has no actor; Validate accepts it and keeps the
        // null.
        var system = history with { Entries = [history.Entries[0] with { ActorUserId = null }] };
        Assert.Null(LibraryPolicyHistoryClient.Validate(system, organization, project: false).Entries.Single().ActorUserId);
        Assert.Empty((await governance.GetProjectHistoryAsync(scoped)).Entries);
        // Reconciliation of the project context covers two scopes.
        Assert.Equal(2, (await governance.GetReconciliationAsync(scoped)).Scopes.Count);
    }

    [Fact]
    public Task Components_page_validates_the_personal_scope_searches_and_selects_a_revision() => OnComponentsPage(null, async window =>
    {
        var catalogue = window.GetLogicalDescendants().OfType<CloudComponentCataloguePanel>().First();
        // Polls up to 100 times, 50 ms apart, running queued UI jobs each round, until the
        // catalogue panel has a selected revision.
        for (var i = 0; i < 100 && catalogue.SelectedRevision is null; i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(50); }
        Assert.Equal("r2", catalogue.SelectedRevision?.Revision.Label);
    });

    [Fact]
    public Task Components_page_in_an_organization_reads_each_panel_of_a_selected_revision_and_prepares_its_package() => OnComponentsPage("1", async window =>
    {
        // Runs UI jobs and waits 50 ms per round, for at most 200 rounds, about ten seconds, until
        // the condition holds.
        async Task Until(Func<bool> done) { for (var i = 0; i < 200 && !done(); i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(50); } }
        var panels = window.GetLogicalDescendants().OfType<LibraryPanel>().ToArray();
        // Waits until a revision is selected and no library panel is busy, so every panel has
        // finished loading.
        await Until(() => window.GetLogicalDescendants().OfType<CloudComponentCataloguePanel>().First().SelectedRevision is not null && !panels.Any(panel => panel.IsBusy));
        // The visible account line must name organization 1, showing the ID typed into the box
        // took effect.
        Assert.Contains("Organization ID: 1", window.GetLogicalDescendants().OfType<TextBlock>().Single(text => text.Text?.StartsWith("Account ID:") == true && text.IsVisible).Text);
        // The detail text has moved past its loading message.
        Assert.NotEqual("Reading component details…", Find<TextBlock>(window, "LibraryComponentDetailResult").Text);
        Assert.Equal(("Review loaded.", "Cloud usage loaded."), (Find<TextBlock>(window, "LibraryReviewResult").Text, Find<TextBlock>(window, "LibraryWhereUsedResult").Text));
        // A click is simulated by raising the click event; the package result is read after the
        // panels go idle again.
        Find<Button>(window, "LibraryPackagePrepare").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Until(() => !panels.Any(panel => panel.IsBusy));
        Assert.Equal("Package NE555P is verified and ready.", Find<TextBlock>(window, "LibraryPackageResult").Text);
    });

    /// <summary>Signed in, opens the Components page (in the organization, if given), searches NE555 and selects its r2.</summary>
    private async Task OnComponentsPage(string? organization, Func<MainWindow, Task> job)
    {
        // The settings folder lives under the test root; the environment variable is process-wide,
        // which is why this collection runs alone.
        var home = Directory.CreateDirectory(Path.Combine(_root, "config")).FullName;
        Environment.SetEnvironmentVariable("TORLAVO_KICAD_CONFIG_HOME", home);
        // Stores the account key as the credential for this server's URL, so the window starts
        // signed in.
        new CredentialStore().Set(_url, Account.Key(_cloud.Services.GetRequiredService<CloudData>()));
        using var session = HeadlessUnitTestSession.StartNew(typeof(global::TorlaVo.KiCad.App));
        await session.Dispatch(async () =>
        {
            // The window gets the same URL for API and web, a task store under the settings
            // folder, and no editor connection on attach.
            var window = new MainWindow(EditorKind.Schematic, new Settings { ApiUrl = _url, WebUrl = _url }, true,
                taskStore: new CompanionTaskStore(Path.Combine(home, "companion")), connectEditorOnAttach: false);
            window.Show();
            // Opens the Components page, then waits up to 200 rounds for the results list to
            // exist.
            Find<Button>(window, "SidebarComponents").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            for (var i = 0; i < 200 && !window.GetLogicalDescendants().OfType<ListBox>().Any(c => c.Name == "CloudComponentResults"); i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(50); }
            if (organization is not null)
                window.GetLogicalDescendants().OfType<TextBox>().First(box => box.Watermark == "Cloud organisation ID").Text = organization;
            var results = Find<ListBox>(window, "CloudComponentResults");
            Find<TextBox>(window, "CloudComponentSearch").Text = "NE555";
            // Clicks search again each round, running UI jobs, until results arrive or 200 rounds
            // pass.
            for (var i = 0; i < 200 && results.ItemCount == 0; i++)
            {
                Find<Button>(window, "CloudComponentSearchRun").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                Dispatcher.UIThread.RunJobs();
                await Task.Delay(50);
            }
            // NE555 gives two results here; the second is selected and confirmed with the select
            // button before the job runs.
            Assert.Equal(2, results.ItemCount);
            results.SelectedIndex = 1;
            Find<Button>(window, "CloudComponentSelect").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await job(window);
            window.Close();
            return true;
        }, CancellationToken.None);
    }

    [Fact]
    public async Task Public_symbol_search_finds_a_KiCad_symbol_whose_download_holds_only_it()
    {
        var library = new LibraryClient(_transport);
        // Only the entry of kind symbol is taken, and Single requires exactly one.
        var found = (await library.SearchAsync("NE555P")).Single(c => c.Kind == "symbol");
        var file = await library.DownloadAsync(found);
        var text = System.Text.Encoding.UTF8.GetString(file.Content);
        Assert.StartsWith("(kicad_symbol_lib", text);
        Assert.Contains("(symbol \"NE555P\"", text);
        // The download is one symbol library holding NE555P but not NE555D, licensed CC-BY-SA-4.0.
        Assert.DoesNotContain("(symbol \"NE555D\"", text);
        Assert.Equal("CC-BY-SA-4.0", file.License);
    }

    [Fact]
    public async Task Where_used_reads_the_organization_usage_of_a_revision()
    {
        var context = await new LibraryContextClient(_transport).GetAsync(1);
        var component = (await new LibraryCatalogClient(_transport).SearchAsync(context, "10k")).Results.Single();
        var usage = await new LibraryWhereUsedClient(_transport).SearchAsync(context, ComponentUsageScope.Organization, component.ComponentId, component.Revisions[0].RevisionId);
        // No project uses the revision, so the organization count is 0.
        Assert.Equal((component.ComponentId, 0), (usage.ComponentId, usage.TotalProjects));
        // Project scope is refused from an organization context that names no project.
        await Assert.ThrowsAsync<PluginException>(() => new LibraryWhereUsedClient(_transport).SearchAsync(context, ComponentUsageScope.Project, component.ComponentId));
    }

    [Fact]
    public async Task A_prepared_package_installs_into_a_KiCad_project_copies_and_a_changed_asset_is_refused()
    {
        var context = await new LibraryContextClient(_transport).GetAsync(1);
        var component = (await new LibraryCatalogClient(_transport).SearchAsync(context, "NE555")).Results.Single();
        var packages = new LibraryPackageClient(_transport);
        // Prepares with policy versions 1 and 0; the returned package must not be null.
        async Task<LibraryPlacementPackage> PrepareAsync(CloudRevisionSummary revision) =>
            (await packages.SubmitPrepareAsync(context, packages.Prepare(context, component.ComponentId, revision.RevisionId, revision.ContentKey, 1, 0))).Package!;
        var package = await PrepareAsync(component.Revisions[1]);
        var assets = new Dictionary<Guid, byte[]>();
        // Each asset is downloaded into memory and kept by asset id for the store.
        foreach (var asset in package.Assets)
        {
            using var buffer = new MemoryStream();
            await packages.DownloadAssetAsync(context, package, asset, buffer);
            assets[asset.AssetId] = buffer.ToArray();
        }
        // SaveAsync yields the verified package that the installer and clipboard use.
        var verified = await new TorlaVo.KiCad.LibraryPackageStore(Path.Combine(_root, "packages")).SaveAsync(package, assets);
        // Preparing the same revision again with policy version 2 is refused with 409.
        Assert.Equal(409, (await Assert.ThrowsAsync<PluginException>(() => packages.SubmitPrepareAsync(context,
            packages.Prepare(context, component.ComponentId, component.Revisions[1].RevisionId, component.Revisions[1].ContentKey, 2, 0)))).StatusCode);

        var project = Directory.CreateDirectory(Path.Combine(_root, "receiving")).FullName;
        // A minimal project: an empty JSON project file and a schematic holding only a version.
        File.WriteAllText(Path.Combine(project, "r.kicad_pro"), "{}");
        File.WriteAllText(Path.Combine(project, "r.kicad_sch"), "(kicad_sch (version 20231120))");
        var editor = new KicadSessionContext("editor-1", EditorKind.Schematic, "10.0.4", Path.Combine(project, "r.kicad_pro"), Path.Combine(project, "r.kicad_sch"), [], false);
        var installer = new ProjectLibraryInstaller(Path.Combine(_root, "recovery"));
        // The plan is built against the project's captured current state and a hash of the server
        // URL.
        var plan = await installer.PrepareAsync(verified, project, await ProjectLibraryInstaller.CaptureExpectedStateAsync(project), Files.Hash(_url));
        // The lease is acquired with delegates returning this same session and an empty file list,
        // and is released when the using block ends after the install.
        await using (var lease = await LibraryInstallationLease.AcquireAsync(editor, _ => Task.FromResult(editor), _ => Task.FromResult<IReadOnlyList<string>>([]), Path.Combine(_root, "locks")))
            await installer.InstallAsync(plan, lease);
        // Installation adds the package's symbol and footprint libraries to the project's tables
        // and copies the footprint under torlavo-library.
        Assert.Contains("(name \"TorlaVo_NE555P_r2\")", File.ReadAllText(Path.Combine(project, "sym-lib-table")));
        Assert.Contains("TorlaVo_NE555P_r2.pretty", File.ReadAllText(Path.Combine(project, "fp-lib-table")));
        Assert.True(File.Exists(Path.Combine(project, "torlavo-library", "TorlaVo_NE555P_r2.pretty", "DIP-8_W7.62mm.kicad_mod")));
        // Copy authorization under policy versions 1 and 0 is allowed, and the clipboard text
        // refers to the installed symbol library.
        var copied = await packages.AuthorizeCopyAsync(context, verified.Package, 1, 0);
        Assert.True(copied.Decision.IsAllowed);
        Assert.Contains("(lib_id \"TorlaVo_NE555P_r2:NE555P\")", LibraryPackageClipboard.CreateSchematicText(verified, 1));

        // The stand-in serves the bytes on its disk: a changed footprint no longer has its declared SHA-256.
        var other = await PrepareAsync(component.Revisions[0]);
        var footprint = other.Assets.Single(a => a.Role == "footprint");
        // The stored footprint is the file named by its asset id in N format inside the package's
        // materialization folder in the server's data.
        var stored = Directory.GetFiles(Path.Combine(_root, "data", "library", "materializations", other.MaterializationId.ToString("N")), footprint.AssetId.ToString("N")).Single();
        // Reversing the bytes changes the file's content, so its SHA-256 no longer matches the
        // declared one and the download reports integrity_failure.
        File.WriteAllBytes(stored, File.ReadAllBytes(stored).Reverse().ToArray());
        var refused = await Assert.ThrowsAsync<PluginException>(() => packages.DownloadAssetAsync(context, other, footprint, new MemoryStream()));
        Assert.Equal("integrity_failure", refused.ErrorCode);
    }

    [Fact]
    public async Task An_offline_placement_receipt_is_signed_by_the_stand_in_key_and_verified_by_the_program()
    {
        var context = await new LibraryContextClient(_transport).GetAsync(1);
        var component = (await new LibraryCatalogClient(_transport).SearchAsync(context, "10k")).Results.Single();
        var packages = new LibraryPackageClient(_transport);
        var revision = component.Revisions[0];
        var package = (await packages.SubmitPrepareAsync(context, packages.Prepare(context, component.ComponentId, revision.RevisionId, revision.ContentKey, 1, 0))).Package!;
        var versions = new LibraryPolicyVersions(1, 0);
        // IssueAsync returns the verifier together with the receipt.
        var (verifier, receipt) = await new LibraryOfflineAuthorizationClient(_transport).IssueAsync(context, package, versions);
        var session = new LibraryOfflineAuthorizationSession();
        // Once the session holds the receipt, Require returns a decision for CopyForPlacement.
        session.RememberAuthenticatedResponse(verifier, receipt, context, package, versions);
        Assert.Equal(LibraryPolicyOperation.CopyForPlacement, session.Require(context, package, versions).Decision.Operation);
        // Replacing the payload's last two characters with "AA" alters the signed payload, so
        // verification throws.
        Assert.Throws<PluginException>(() => verifier.Verify(receipt with { Payload = receipt.Payload[..^2] + "AA" }, context, package, versions, DateTimeOffset.UtcNow));
        // Verifying at eight days ahead throws, so the receipt is no longer accepted that long
        // after issue.
        Assert.Throws<PluginException>(() => verifier.Verify(receipt, context, package, versions, DateTimeOffset.UtcNow.AddDays(8)));
    }

    [Fact]
    public async Task A_chosen_footprint_appends_a_revision_whose_package_carries_it()
    {
        var context = await new LibraryContextClient(_transport).GetAsync(1);
        var catalogue = new LibraryCatalogClient(_transport);
        var timer = (await catalogue.SearchAsync(context, "NE555")).Results.Single();
        var resistor = (await catalogue.SearchAsync(context, "10k")).Results.Single();
        var footprints = new LibraryFootprintSelectionClient(_transport);
        // Footprint options are read for the timer's first revision; the resistor's .kicad_mod
        // asset supplies the chosen footprint.
        var options = await footprints.GetOptionsAsync(context, timer.ComponentId, timer.Revisions[0].RevisionId);
        var source = await catalogue.GetRevisionAsync(context, resistor.ComponentId, resistor.Revisions[0].RevisionId);
        var asset = source.Assets.Single(a => a.Path.EndsWith(".kicad_mod", StringComparison.Ordinal));
        // The command targets the personal library, labelled "SMD build".
        var command = footprints.Prepare(context, options, resistor.ComponentId, resistor.Revisions[0].RevisionId, asset.AssetId, LibraryCadSelectionTarget.Personal, "SMD build");
        // Submitting raises the component version by one; the same command sent again is refused.
        Assert.Equal(options.ComponentVersion + 1, (await footprints.SubmitAsync(context, command)).ComponentVersion);
        await Assert.ThrowsAsync<PluginException>(() => footprints.SubmitAsync(context, command));

        // The new revision is appended last, labelled r3, and its package includes the 0805
        // footprint file.
        var appended = (await catalogue.SearchAsync(context, "NE555")).Results.Single().Revisions.Last();
        Assert.Equal("r3", appended.Label);
        var packages = new LibraryPackageClient(_transport);
        var package = (await packages.SubmitPrepareAsync(context, packages.Prepare(context, timer.ComponentId, appended.RevisionId, appended.ContentKey, 1, 0))).Package!;
        Assert.Contains(package.Assets, a => a.ProjectRelativePath.EndsWith("/R_0805_2012Metric.kicad_mod", StringComparison.Ordinal));
    }

    [Fact]
    public async Task A_native_connection_is_created_read_by_KiCad_with_its_token_rotated_and_revoked()
    {
        var context = await new LibraryContextClient(_transport).GetAsync(1);
        var native = new LibraryNativeConnectionClient(_transport);
        // Creating a connection and issuing its credential are separate calls; the credential is
        // disposed at the end of the test.
        using var first = await native.IssueCredentialAsync(context, native.CreateConnection(context, "Bench KiCad"));
        await native.CheckNativeCompatibilityAsync(context, first, CancellationToken.None);
        var private_ = Path.Combine(_root, "private");
        // Saving the private configuration writes one file that holds the token, and the returned
        // text names a .kicad_httplib file.
        Assert.Contains(".kicad_httplib", await native.SavePrivateConfigurationAsync(context, first, private_, Path.Combine(_root, "receiving")));
        Assert.Contains(first.Token!, File.ReadAllText(Directory.GetFiles(private_).Single()));

        // Rotation yields connection version 2; the first credential stops working and the rotated
        // one works.
        using var rotated = await native.IssueCredentialAsync(context, native.RotateCredential(context, first.Connection));
        Assert.Equal(2, rotated.Connection.Version);
        await Assert.ThrowsAsync<PluginException>(() => native.CheckNativeCompatibilityAsync(context, first, CancellationToken.None));
        await native.CheckNativeCompatibilityAsync(context, rotated, CancellationToken.None);

        // Revocation shows in the result and in the listing, and the rotated credential is then
        // refused too.
        var revoked = await native.RevokeAsync(context, native.RevokeConnection(context, rotated.Connection));
        Assert.True(revoked.IsRevoked);
        Assert.True((await native.ListAsync(context)).Single().IsRevoked);
        await Assert.ThrowsAsync<PluginException>(() => native.CheckNativeCompatibilityAsync(context, rotated, CancellationToken.None));
    }

    [Fact]
    public async Task A_placed_component_is_updated_to_a_newer_revision_and_the_committed_update_restored()
    {
        // A separate HTTPS server with its own folder; this test uses its transport, not the
        // shared one.
        await using var cloud = await HttpsCloud.StartAsync(Directory.CreateDirectory(Path.Combine(_root, "https")).FullName);
        using var transport = new CloudTransport(cloud.Url, cloud.Key);
        var project = await new ProjectClient(transport).CreateAsync("Timer board", "");
        var context = await new LibraryContextClient(transport).GetAsync(1, project.PublicId);
        var timer = (await new LibraryCatalogClient(transport).SearchAsync(context, "NE555")).Results.Single();
        var packages = new LibraryPackageClient(transport);
        var store = new TorlaVo.KiCad.LibraryPackageStore(Path.Combine(_root, "packages"));
        // Prepares a revision, downloads its assets and saves them, giving a verified package; old
        // is the first revision and @new the second.
        async Task<VerifiedLibraryPackage> PackageAsync(CloudRevisionSummary revision)
        {
            var package = (await packages.SubmitPrepareAsync(context, packages.Prepare(context, timer.ComponentId, revision.RevisionId, revision.ContentKey, 1, 0))).Package!;
            var assets = new Dictionary<Guid, byte[]>();
            foreach (var asset in package.Assets)
            {
                using var buffer = new MemoryStream();
                await packages.DownloadAssetAsync(context, package, asset, buffer);
                assets[asset.AssetId] = buffer.ToArray();
            }
            return await store.SaveAsync(package, assets);
        }
        var (old, @new) = (await PackageAsync(timer.Revisions[0]), await PackageAsync(timer.Revisions[1]));

        // The project as KiCad would save it: r1 installed, its symbol pasted and annotated U1, pushed to the cloud project.
        var folder = Directory.CreateDirectory(Path.Combine(_root, "Timer")).FullName;
        File.WriteAllText(Path.Combine(folder, "Timer.kicad_pro"), "{}");
        File.WriteAllText(Path.Combine(folder, "Timer.kicad_pcb"), "(kicad_pcb (version 20240108) (generator \"pcbnew\"))");
        // The clipboard text for the old package, with the U? reference replaced by U1.
        File.WriteAllText(Path.Combine(folder, "Timer.kicad_sch"), LibraryPackageClipboard.CreateSchematicText(old, 1).Replace("\"U?\"", "\"U1\""));
        var editor = new KicadSessionContext("editor-1", EditorKind.Schematic, "10.0.4", Path.Combine(folder, "Timer.kicad_pro"), Path.Combine(folder, "Timer.kicad_sch"), [], false);
        var installer = new ProjectLibraryInstaller(Path.Combine(_root, "recovery"));
        // Installs the old package into the project folder as the earlier install test does.
        var plan = await installer.PrepareAsync(old, folder, await ProjectLibraryInstaller.CaptureExpectedStateAsync(folder), Files.Hash(cloud.Url));
        await using (var lease = await LibraryInstallationLease.AcquireAsync(editor, _ => Task.FromResult(editor), _ => Task.FromResult<IReadOnlyList<string>>([]), Path.Combine(_root, "locks")))
            await installer.InstallAsync(plan, lease);
        // The server's bare repository for this project lives under its data folder, named by the
        // project id in N format.
        var bare = Path.Combine(_root, "https", "data", "git", project.PublicId.ToString("N") + ".git");
        // Commits the folder, pushes main into that bare repository, uses it as origin to fetch
        // and set its head, then points origin at the server's git URL.
        foreach (var arguments in new[] { "init -q -b main", "add -A", "-c user.name=Test -c user.email=test@example.invalid commit -qm timer",
                     $"push -q {bare} main", $"remote add origin {bare}", "fetch -q origin", "remote set-head origin main", $"remote set-url origin {cloud.Url}/git/{project.PublicId:N}.git" })
            using (var git = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("git", arguments) { WorkingDirectory = folder })!)
                await git.WaitForExitAsync();

        var tasks = new CompanionTaskStore(Path.Combine(_root, "companion"));
        // The task is a worktree on branch companion/timer started from HEAD, then switched to
        // AskForApproval.
        var task = await tasks.CreateAsync(new TaskCreateRequest("Timer update", folder, CompanionWorkspaceMode.Worktree, "companion/timer", "HEAD", null, Path.Combine(folder, "Timer.kicad_pro")));
        task = await tasks.ChangeAccessModeAsync(task.Id, CompanionAccessMode.AskForApproval);
        var bindings = new CompanionCloudProjectBindingStore(Path.Combine(_root, "bindings"));
        var source = new LibraryProjectSourceIdentityClient(transport);
        // The binding proposal points at main and the schematic file, and is confirmed before the
        // update service runs.
        var proposal = await bindings.ProposeAsync(task, context, cloud.Url, source);
        Assert.Equal(("refs/heads/main", "Timer.kicad_sch"), (proposal.Binding.Source.SourceReference, proposal.Binding.Source.DesignPath));
        await bindings.ConfirmAsync(task, context, proposal, source, true);

        var historical = new LibraryHistoricalIdentityClient(transport);
        // The update service gets packages, context and URL through delegates, and validates
        // historical identities and the project binding through the clients above.
        var service = new CompanionRevisionUpdateService(tasks, new TorlaVo.KiCad.Engineering.EngineeringReviewService(), new ProjectLibraryInstaller(Path.Combine(_root, "recovery")),
            Path.Combine(_root, "revision-recovery"), () => packages, () => context, () => cloud.Url, historical.ValidateAsync,
            (target, selected, token) => bindings.ValidateAsync(target, selected, cloud.Url, source, token));
        // U1 is located as a schematic component in the task's workspace; its key selects what the
        // update changes.
        var u1 = (await new TorlaVo.KiCad.Engineering.DesignNavigationService().LoadAsync(task.WorkspacePath, task.ProjectPath!)).Components
            .Single(c => c.Reference == "U1" && c.Kind == TorlaVo.KiCad.Engineering.DesignKind.Schematic);
        // Preparing gives a preview; applying it switches the schematic to the r2 library and adds
        // that library to the symbol table.
        var preview = await service.PrepareAsync(task.Id, context, old, @new, u1.Key, []);
        var schematic = Path.Combine(task.WorkspacePath, "Timer.kicad_sch");
        // The schematic text before applying is kept for comparison after recovery.
        var before = File.ReadAllText(schematic);
        var receipt = await service.ApplyAsync(preview.Id, true, false);
        Assert.Contains("(lib_id \"TorlaVo_NE555P_r2:NE555P\")", File.ReadAllText(schematic));
        Assert.Contains("TorlaVo_NE555P_r2", File.ReadAllText(Path.Combine(task.WorkspacePath, "sym-lib-table")));

        // The committed update is listed; it is restored only when the previous saved revision is chosen explicitly.
        Assert.Equal([receipt.TransactionId], await service.ListRecoveriesAsync(task.Id));
        var recovery = await service.InspectRecoveryAsync(task.Id, receipt.TransactionId);
        // Recovering without restoreCommittedRevision throws; with it, the schematic text returns
        // to what it was before the update.
        await Assert.ThrowsAsync<PluginException>(() => service.RecoverAsync(recovery.Id, true));
        await service.RecoverAsync(recovery.Id, true, restoreCommittedRevision: true);
        Assert.Equal(before, File.ReadAllText(schematic));
    }

    /// <summary>
    /// First throws when no control of that type has the name.
    /// </summary>
    private static T Find<T>(Window window, string name) where T : Control =>
        window.GetLogicalDescendants().OfType<T>().First(control => control.Name == name);
}
