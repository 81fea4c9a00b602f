/*
 * Each test gets its own temp root and a fresh HTTPS server from InitializeAsync, and DisposeAsync
 * removes both. The headless Avalonia session is static and shared by all tests. ReviewAsync turns
 * the divider data into a committed git repository and files a design-review task on it. Tests
 * then either call ChecklistRunner directly or build windows and steer them through named
 * controls. Until and UntilChildren poll for the expected state, and the static Describe adds UI
 * status to their timeout messages. The collection turns off parallel runs because the tests share
 * that session, Describe and a process-wide environment variable.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using TorlaVo.AI.Configuration;
using TorlaVo.CloudStub;
using TorlaVo.KiCad;
using TorlaVo.KiCad.AI;
using TorlaVo.KiCad.Core;
using TorlaVo.KiCad.Core.Checklists;
using TorlaVo.KiCad.Core.Companion;
using Xunit;

namespace TorlaVo.Tests.Cloud;

/// <summary>
/// A design review's checklist run, Prepare fixes and Fix now on the divider project (its schematic
/// holds V1 with no footprint, its board J1 with no symbol), with the AI checks sent to the cloud
/// stand-in's model route over https (a certificate trusted for the test's duration).
/// </summary>
[Collection(nameof(ChecklistRunTests))]
[CollectionDefinition(nameof(ChecklistRunTests), DisableParallelization = true)]
public sealed class ChecklistRunTests : IAsyncLifetime
{
    /// <summary>
    /// Started once for the class. All UI work runs inside Session.Dispatch.
    /// </summary>
    private static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.StartNew(typeof(global::TorlaVo.KiCad.App));
    /// <summary>
    /// The initializer runs for each test instance, so every test gets a separate root.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("torlavo-checklist-").FullName;
    /// <summary>
    /// Assigned in InitializeAsync before any test body runs, hence null!.
    /// </summary>
    private HttpsCloud _cloud = null!;
    private string _url = "";
    private string _key = "";

    public async Task InitializeAsync()
    {
        _cloud = await HttpsCloud.StartAsync(_root);
        (_url, _key) = (_cloud.Url, _cloud.Key);
    }

    public async Task DisposeAsync()
    {
        await _cloud.DisposeAsync();
        // An IOException is swallowed so that teardown never fails a test while files are still
        // held; the folder may then remain.
        try { Directory.Delete(_root, true); } catch (IOException) { }
    }

    /// <summary>The divider project in a git repository of its own and a design review task on it.</summary>
    private async Task<(CompanionTaskStore Store, CompanionTaskRecord Review)> ReviewAsync()
    {
        var folder = Path.Combine(_root, "Divider");
        Directory.CreateDirectory(folder);
        foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Data", "Divider"))) File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
        // The commands run in order, each awaited before the next: init on main, stage everything,
        // then commit with an inline identity so no global git config is needed. The worktree task
        // below branches from HEAD, which exists only after this commit.
        foreach (var arguments in new[] { "init -q -b main", "add -A", "-c user.name=Test -c user.email=test@example.invalid commit -qm divider" })
            using (var git = Process.Start(new ProcessStartInfo("git", arguments) { WorkingDirectory = folder })!)
                git.WaitForExit();
        var store = new CompanionTaskStore(Path.Combine(_root, "config", "companion"));
        var review = await store.CreateAsync(new TaskCreateRequest("Divider review", folder, CompanionWorkspaceMode.Worktree, "companion/review", "HEAD", null,
            Path.Combine(folder, "Divider.kicad_pro"), CompanionTaskKinds.DesignReview));
        // The record is read again after the access-mode change so that the returned record
        // includes it.
        await store.ChangeAccessModeAsync(review.Id, CompanionAccessMode.AskForApproval);
        return (store, await store.GetAsync(review.Id));
    }

    /// <summary>
    /// Report calls the lambda directly on the reporting thread. Unlike Progress&lt;T&gt;, it does
    /// not post to a context, so the cancel below takes effect right after the first result.
    /// </summary>
    private sealed class Steps(Action<ChecklistProgress> step) : IProgress<ChecklistProgress>
    {
        public void Report(ChecklistProgress value) => step(value);
    }

    [Fact]
    public async Task A_checklist_run_reports_every_check_and_a_stop_cancels_the_checks_not_yet_run()
    {
        var (store, review) = await ReviewAsync();
        var definition = GeneralChecklist.Create();
        var evaluator = new ChecklistAiEvaluator(new AiProviderSettings { Provider = AiProviderType.TorlaVoWeb, Endpoint = _url + "/v1", ModelId = "pcb-assist-lite", ApiKey = _key });
        var runner = new ChecklistRunner(store);
        var report = await runner.RunAsync(new ChecklistRunRequest { Task = review, Definition = definition }, evaluator);
        Assert.True(report.InputStable);
        Assert.False(report.Cancelled);
        // There is one result per enabled check, in definition order; disabled checks produce
        // none.
        Assert.Equal(definition.Checks.Where(c => c.Enabled).Select(c => c.Id), report.Results.Select(r => r.CheckId));
        var consistency = report.Results.Single(r => r.CheckId == "general.schematic-pcb-consistency");
        Assert.Equal("failed", consistency.Outcome);
        // Four findings: board-only J1, schematic-only V1, and footprint link mismatches on R1 and
        // R2. Sorting makes the comparison independent of the order the checker emits them.
        Assert.Equal(["J1 extra_footprint", "R1 footprint_link_mismatch", "R2 footprint_link_mismatch", "V1 missing_footprint"],
            consistency.Evidence.Select(e => e.Location + " " + e.RuleId).Order());
        // The model's answer is no checklist result: an AI check needs information, never passes.
        Assert.All(report.Results.Where(r => r.CheckId.StartsWith("general.power") || r.CheckId.StartsWith("general.interface")), r => Assert.Equal("needs_information", r.Outcome));
        // A report just produced against the unchanged task is not stale.
        Assert.False(await runner.IsStaleAsync(review.Id, definition, report, null));

        using var stop = new CancellationTokenSource();
        // The first progress step that carries a result cancels the token, so only the first check
        // completes.
        var stopped = await runner.RunAsync(new ChecklistRunRequest { Task = review, Definition = definition }, evaluator,
            new Steps(step => { if (step.Result is not null) stop.Cancel(); }), stop.Token);
        Assert.True(stopped.Cancelled);
        // Every result after the first collapses to the single outcome "cancelled".
        Assert.Equal(["cancelled"], stopped.Results.Skip(1).Select(r => r.Outcome).Distinct());
        Assert.True(await runner.IsStaleAsync(review.Id, definition, stopped, null));
    }

    [Fact]
    public async Task Prepare_fixes_and_Fix_now_open_chats_under_the_review_that_the_model_answers()
    {
        var (store, review) = await ReviewAsync();
        // Set before the window is created so the companion config resolves under the test root.
        // It is process-wide and is not reset afterwards.
        Environment.SetEnvironmentVariable("TORLAVO_KICAD_CONFIG_HOME", Path.Combine(_root, "config"));
        await Session.Dispatch(async () =>
        {
            // Both the API URL and the web URL point at the test server, and the in-memory
            // credentials hold its key for that URL.
            var window = new MainWindow(EditorKind.Pcb, new Settings { ApiUrl = _url, WebUrl = _url }, true,
                new ConnectionServices { Credentials = new MemoryCredentials(new Dictionary<string, string> { [_url] = _key }) }, false, store);
            window.Show();
            try
            {
                await Until(() => Avalonia.Automation.AutomationProperties.GetName(Find<Button>(window, "ConnectionIndicator")) == "Connected · TorlaVo");
                var list = Find<CompanionProjectTaskList>(window, "CompanionTaskList");
                await Until(() => list.Items.Any(task => task.Id == review.Id));
                list.SelectedItem = list.Items.Single(task => task.Id == review.Id);
                var panel = Find<ChecklistPanel>(window, "ChecklistPanel");
                // The status line is the TextBlock in row 2 of the CompanionFullLayout grid.
                // Single fails if that row gains another TextBlock.
                var statusText = window.GetLogicalDescendants().OfType<Grid>().First(g => g.Name == "CompanionFullLayout").Children.OfType<TextBlock>().Single(text => Grid.GetRow(text) == 2);
                var history = new List<string>();
                // Every text change is kept so that Describe can show the full sequence of status
                // lines on a timeout.
                statusText.PropertyChanged += (_, e) => { if (e.Property == TextBlock.TextProperty) history.Add(statusText.Text ?? ""); };
                Describe = () => panel.LastStatus + " | " + string.Join(" / ", history);
                await Until(() => panel.CurrentDefinition is not null && Find<Button>(window, "ChecklistRun").IsEnabled);
                Click(Find<Button>(window, "ChecklistRun"));
                // This allows 60 seconds because the run calls the model. The run button becomes
                // enabled again when the run ends.
                await Until(() => panel.CurrentResults.Count > 0 && Find<Button>(window, "ChecklistRun").IsEnabled, 60);
                var consistency = panel.CurrentResults.Single(r => r.CheckId == "general.schematic-pcb-consistency");
                Assert.Equal("failed", consistency.Outcome);
                Assert.False(panel.AreResultsStale, panel.LastStatus);

                var results = Find<ListBox>(window, "ChecklistResults");
                results.SelectedItem = consistency;
                // The per-check fix checkbox exists only after the result is selected and layout
                // has run, so every poll forces a layout pass.
                await Until(() => { window.UpdateLayout(); return window.GetLogicalDescendants().OfType<CheckBox>().Any(box => box.Name == "ChecklistFix_general.schematic-pcb-consistency"); });
                Find<CheckBox>(window, "ChecklistFix_general.schematic-pcb-consistency").IsChecked = true;
                await Until(() => Find<Button>(window, "ChecklistPrepareFixes").IsEnabled);
                Click(Find<Button>(window, "ChecklistPrepareFixes"));
                await UntilChildren(store, review.Id, 1);
                var fix = (await Children(store, review.Id)).Single();
                // The title starts with 4, the number of evidence items the consistency check
                // reported.
                Assert.StartsWith("Fix 4 ", fix.Title);

                list.SelectedItem = list.Items.Single(task => task.Id == review.Id);
                // The wait ensures the panel has rebound to the review and reloaded its results
                // before the Fix now button is looked up.
                await Until(() => panel.TaskId == review.Id && panel.CurrentResults.Count > 0, 60);
                results.SelectedItem = panel.CurrentResults.Single(r => r.CheckId == "general.schematic-pcb-consistency");
                // Fix now buttons are named by check id and evidence index; _0 is the first issue.
                await Until(() => { window.UpdateLayout(); return window.GetLogicalDescendants().OfType<Button>().Any(b => b.Name == "ChecklistIssueFixNow_general.schematic-pcb-consistency_0" && b.IsEnabled); });
                Click(window.GetLogicalDescendants().OfType<Button>().First(b => b.Name == "ChecklistIssueFixNow_general.schematic-pcb-consistency_0"));
                await UntilChildren(store, review.Id, 2);
                var issue = consistency.Evidence[0].Description;
                // The expected title is "Fix " plus the first 30 characters of the first issue, so
                // that description must have at least 30 characters.
                Assert.Contains(await Children(store, review.Id), task => task.Title.StartsWith("Fix " + issue[..30], StringComparison.Ordinal));
            }
            finally { window.Close(); }
            // The value is returned only to satisfy Dispatch's result type.
            return true;
        }, CancellationToken.None);
    }

    private sealed class MemoryCredentials(Dictionary<string, string> records) : ICredentialStore
    {
        /// <summary>
        /// Lookups and changes are locked because the window may use the credentials from several
        /// threads. An unknown endpoint yields an empty string.
        /// </summary>
        public string Get(string endpoint) { lock (records) return records.GetValueOrDefault(endpoint, ""); }
        public void Set(string endpoint, string secret) { lock (records) records[endpoint] = secret; }
        public void Delete(string endpoint) { lock (records) records.Remove(endpoint); }
    }

    /// <summary>
    /// Lists every task in the store and keeps only the direct children of the review.
    /// </summary>
    private static async Task<List<CompanionTaskRecord>> Children(CompanionTaskStore store, Guid review) =>
        (await store.ListAsync()).Where(task => task.ParentTaskId == review).ToList();

    [Fact]
    public async Task The_library_tab_saves_templates_imports_one_and_replaces_the_project_copy_with_a_reviewed_update()
    {
        var project = Directory.CreateDirectory(Path.Combine(_root, "project")).FullName;
        var organization = Directory.CreateDirectory(Path.Combine(_root, "organization")).FullName;
        await Session.Dispatch(async () =>
        {
            var panel = new ChecklistPanel(new ChecklistStore(Path.Combine(_root, "user"), [organization]));
            var window = new Window { Content = panel, Width = 900, Height = 900 };
            window.Show();
            try
            {
                // Binds the panel to a random task id and an empty project folder.
                await panel.BindTaskAsync(Guid.NewGuid(), project);
                Find<TextBox>(panel, "ChecklistTemplateId").Text = "team.general";
                Click(Find<Button>(panel, "ChecklistSaveUserTemplate"));
                await Until(() => panel.LastStatus.Contains("to the user library"));
                Click(Find<Button>(panel, "ChecklistSaveOrganizationTemplate"));
                // The first organization save fails because no organization folder is entered yet;
                // it succeeds once the folder is filled in.
                await Until(() => panel.LastStatus.StartsWith("Template was not saved"));
                Find<TextBox>(panel, "ChecklistOrganizationFolder").Text = organization;
                Click(Find<Button>(panel, "ChecklistSaveOrganizationTemplate"));
                await Until(() => panel.LastStatus.Contains("to the organization library"));

                var scopes = Find<TabControl>(panel, "ChecklistLibraryScopes");
                var libraries = Find<ListBox>(panel, "ChecklistLibraryList");
                scopes.SelectedIndex = 2;
                Click(Find<Button>(panel, "ChecklistLibraryRefresh"));
                await Until(() => libraries.ItemCount == 1);
                libraries.SelectedIndex = 0;
                Click(Find<Button>(panel, "ChecklistLibraryImport"));
                await Until(() => panel.CurrentDefinition?.Source?.Id == "team.general");
                // Organization templates are stored as <folder>/<id>/<version>.json.
                Assert.True(File.Exists(Path.Combine(organization, "team.general", "1.0.0.json")));

                // Saving under a new version adds a second file next to 1.0.0 rather than
                // replacing it.
                Find<TextBox>(panel, "ChecklistTemplateVersion").Text = "1.1.0";
                Click(Find<Button>(panel, "ChecklistSaveOrganizationTemplate"));
                await Until(() => panel.LastStatus.Contains("1.1.0 to the organization library"));
                scopes.SelectedIndex = 2;
                await Until(() => libraries.ItemCount == 2);
                libraries.SelectedItem = libraries.Items.OfType<StoredChecklist>().Single(item => item.Definition.Version == "1.1.0");
                Click(Find<Button>(panel, "ChecklistPreviewUpdate"));
                await Until(() => Find<Button>(panel, "ChecklistApplyUpdate").IsVisible);
                Click(Find<Button>(panel, "ChecklistInspectUpdate"));
                Click(Find<Button>(panel, "ChecklistApplyUpdate"));
                await Until(() => panel.LastStatus == "Project checklist replaced with 1.1.0.");
                // The project copy now reports the organization's newer version.
                Assert.Equal("1.1.0", panel.CurrentDefinition!.Source!.Version);
            }
            finally { window.Close(); }
            return true;
        }, CancellationToken.None);
    }

    /// <summary>Until the review has this many fix chats, each answered by the model.</summary>
    private static async Task UntilChildren(CompanionTaskStore store, Guid review, int count)
    {
        // Each pass re-reads the children. Polling continues every 50 ms while there are too few
        // children or any child lacks a user or an assistant event, and it throws after 60
        // seconds.
        for (var deadline = DateTime.UtcNow.AddSeconds(60); (await Children(store, review)) is var children
                && (children.Count < count || children.Any(child => !child.Events.Any(e => e.Kind == "user") || !child.Events.Any(e => e.Kind == "assistant"))); await Task.Delay(50))
            if (DateTime.UtcNow > deadline) throw new TimeoutException("No answered fix chat. " + Describe());
    }

    /// <summary>
    /// Static and mutable: a test replaces it to add panel status, and it is not reset afterwards.
    /// </summary>
    private static Func<string> Describe = () => "";

    /// <summary>
    /// Each poll runs the queued UI jobs so that bindings and async continuations on the UI thread
    /// move forward before the condition is checked again.
    /// </summary>
    private static async Task Until(Func<bool> condition, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("The window did not reach the expected state. " + Describe());
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }

    /// <summary>
    /// Raises the click event directly, without pointer input and without checking IsEnabled, so
    /// callers wait for the button to be enabled first.
    /// </summary>
    private static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Returns the first logical descendant with this name and type, and throws if none exists.
    /// </summary>
    private static T Find<T>(Control root, string name) where T : Control =>
        root.GetLogicalDescendants().OfType<T>().First(control => control.Name == name);
}
