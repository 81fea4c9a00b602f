using System.Diagnostics;
using System.Text.Json;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input.Platform;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using TorlaVo.KiCad;
using TorlaVo.KiCad.AI;
using TorlaVo.KiCad.Core;
using TorlaVo.KiCad.Core.Companion;
using TorlaVo.KiCad.Engineering;
using Xunit;

namespace TorlaVo.Tests.App;

/// <summary>
/// The window's own jobs (no cloud, no model) run through MainWindow as a user drives it: its
/// buttons, dialogs and settings, on the hand-written divider project in Data/Divider.
/// </summary>
[Collection(nameof(WindowJobTests))]
[CollectionDefinition(nameof(WindowJobTests), DisableParallelization = true)]
public sealed class WindowJobTests
{
    /// <summary>One headless session for these jobs; it ends with the test process.</summary>
    private static readonly Lazy<HeadlessUnitTestSession> Session = new(() => HeadlessUnitTestSession.StartNew(typeof(global::TorlaVo.KiCad.App)));

    /// <summary>
    /// The divider project sits beside the test binaries. Project copies it into each test's home,
    /// so the source files are never changed.
    /// </summary>
    private static readonly string Divider = Path.Combine(AppContext.BaseDirectory, "Data", "Divider");

    [Fact]
    public async Task Saved_local_settings_are_read_back_at_the_next_start_and_an_empty_workspace_is_refused()
    {
        var home = Home();
        await Run(async () =>
        {
            var window = Open(home, null);
            Navigate(window, "SidebarSettings");
            // Boxes lists the unnamed visible boxes in tree order. Index 0 is the workspace and
            // index 1 is the KiCad path, as the settings.json check and the reload assertions
            // below rely on.
            Boxes(window)[0].Text = Path.Combine(home, "designs");
            Boxes(window)[1].Text = "/opt/kicad/bin/kicad";
            Click(ButtonNamed(window, "Save local settings"));
            await Until(() => Status(window) == "Local settings saved.");
            using (var saved = JsonDocument.Parse(File.ReadAllText(Path.Combine(home, "settings.json"))))
                Assert.Equal(Path.Combine(home, "designs"), saved.RootElement.GetProperty("workspace").GetString());

            // An empty workspace is refused with the generic failure status, not saved.
            Boxes(window)[0].Text = "";
            Click(ButtonNamed(window, "Save local settings"));
            await Until(() => Status(window).StartsWith("The operation could not finish."));
            // Closing writes the boxes back into settings.json, as the window does.
            Boxes(window)[0].Text = Path.Combine(home, "designs");
            window.Close();

            // The next start (settings loaded, as Program does without --preview) shows them.
            var next = Open(home, null);
            Navigate(next, "SidebarSettings");
            Assert.Equal(Path.Combine(home, "designs"), Boxes(next)[0].Text);
            Assert.Equal("/opt/kicad/bin/kicad", Boxes(next)[1].Text);
            next.Close();

            // A truncated JSON document: the window still opens and reports the broken file in its
            // status line.
            File.WriteAllText(Path.Combine(home, "settings.json"), "{ \"workspace\": ");
            var broken = Open(home, null);
            Assert.Equal("Cannot read settings.json. Correct or rename it and reopen the plugin.", Status(broken));
            broken.Close();
        });
    }

    [Fact]
    public async Task Collapse_shows_the_icon_rail_whose_icons_open_their_pages_and_expanding_restores_the_layout()
    {
        var home = Home();
        await Run(async () =>
        {
            var window = Open(home, new Settings());
            // The dock-beside-KiCad toolbar needs the Windows window API.
            Assert.Equal(OperatingSystem.IsWindows(), Find<Control>(window, "WindowArrangementToolbar").IsVisible);
            var layout = Find<Grid>(window, "CompanionFullLayout");
            var rail = Find<Border>(window, "CompanionIconRail");

            Click(Find<Button>(window, "CollapseCompanion"));
            // Settled also waits out the resize, so the width checks read the final geometry.
            await Settled(() => window.IsRailCollapsed);
            Assert.True(rail.IsVisible);
            Assert.False(layout.IsVisible);
            Assert.True(window.Width < 100);

            Click(Find<Button>(window, "RailProjects"));
            await Settled(() => !window.IsRailCollapsed);
            Assert.Equal(CompanionPage.Projects, window.CurrentPage);
            Assert.True(layout.IsVisible);
            Assert.False(rail.IsVisible);
            // Expanding restores the full 1440 width.
            Assert.Equal(1440, window.Width);

            Click(Find<Button>(window, "CollapseCompanion"));
            await Settled(() => window.IsRailCollapsed);
            Click(Find<Button>(window, "RailSettings"));
            // Plain Until is enough here because no geometry is checked afterwards.
            await Until(() => !window.IsRailCollapsed);
            Assert.Equal(CompanionPage.Settings, window.CurrentPage);
            window.Close();
        });
    }

    [Fact]
    public async Task New_tasks_of_each_kind_are_listed_and_still_there_after_a_restart()
    {
        var home = Home();
        var project = Project(home);
        await Run(async () =>
        {
            var window = Open(home, new Settings());
            var list = Find<CompanionProjectTaskList>(window, "CompanionTaskList");

            // A chat on the saved design, in its own worktree; an empty title is refused first.
            var form = await NewTask(window, "TaskKind_chat");
            Find<TextBox>(form, "NewTaskTitle").Text = "";
            // Source mode 0 is a saved design (TaskDesignSource); mode 1 is a new local design
            // (parent folder plus name).
            Find<ComboBox>(form, "TaskSourceMode").SelectedIndex = 0;
            Find<TextBox>(form, "TaskDesignSource").Text = project;
            Click(ButtonNamed(form, "Create task"));
            var error = Find<TextBlock>(form, "TaskCreationError");
            await Until(() => error.IsVisible);
            Assert.Equal("Enter a task title of at most 200 characters.", error.Text);
            Find<TextBox>(form, "NewTaskTitle").Text = "Divider questions";
            await Create(form);

            form = await NewTask(window, "TaskKind_design_review");
            Find<TextBox>(form, "NewTaskTitle").Text = "Divider review";
            Find<TextBox>(form, "TaskDesignSource").Text = project;
            await Create(form);

            // A new local design: a taken project folder is refused, a free one is created.
            Directory.CreateDirectory(Path.Combine(home, "designs", "Taken"));
            form = await NewTask(window, "TaskKind_chat");
            Find<TextBox>(form, "NewTaskTitle").Text = "Fresh design";
            Find<ComboBox>(form, "TaskSourceMode").SelectedIndex = 1;
            Find<TextBox>(form, "NewDesignParent").Text = Path.Combine(home, "designs");
            Find<TextBox>(form, "NewDesignName").Text = "Taken";
            Click(ButtonNamed(form, "Create task"));
            error = Find<TextBlock>(form, "TaskCreationError");
            await Until(() => error.IsVisible);
            Find<TextBox>(form, "NewDesignName").Text = "Fresh";
            await Create(form);
            Assert.True(File.Exists(Path.Combine(home, "designs", "Fresh", "Fresh.kicad_pro")));

            // A child chat under the selected design review.
            list.SelectedItem = list.Items.Single(task => task.Title == "Divider review");
            await Until(() => ButtonNamed(window, "New chat from this review").IsEffectivelyVisible);
            Click(ButtonNamed(window, "New chat from this review"));
            var chat = await Dialog(window, "New chat under design review");
            Find<TextBox>(chat, "NewReviewChatTitle").Text = "Review follow-up";
            Click(ButtonNamed(chat, "Create chat"));
            // Four tasks in all: the three created from the form plus the child chat.
            await Until(() => !chat.IsVisible && list.Items.Count == 4);
            window.Close();

            // The same home gives the same task store path, so the restarted window lists the
            // stored tasks.
            var restarted = Open(home, new Settings());
            var relisted = Find<CompanionProjectTaskList>(restarted, "CompanionTaskList");
            await Until(() => relisted.Items.Count == 4);
            var review = relisted.Items.Single(task => task.Title == "Divider review");
            Assert.Equal(CompanionTaskKinds.DesignReview, review.Kind);
            Assert.Equal(review.Id, relisted.Items.Single(task => task.Title == "Review follow-up").ParentTaskId);
            // The titles are sorted, so the test does not depend on the list's display order.
            Assert.Equal(["Divider questions", "Divider review", "Fresh design", "Review follow-up"],
                relisted.Items.Select(task => task.Title).Order());
            restarted.Close();
        });
    }

    [Fact]
    public async Task The_access_selector_persists_the_mode_and_review_resume_readies_a_stopped_task()
    {
        var home = Home();
        var store = new CompanionTaskStore(Path.Combine(home, "companion"));
        // The task is created in the store before the window opens. The window must pick it up
        // from disk.
        var task = await store.CreateAsync(new TaskCreateRequest("Divider", Path.GetDirectoryName(Project(home))!,
            CompanionWorkspaceMode.Worktree, "companion/access", "HEAD", null, Project(home)));
        await Run(async () =>
        {
            var window = Open(home, new Settings());
            await Select(window, task.Id);
            var access = Find<ComboBox>(window, "TaskAccess");
            // The order of modes matters: index 0 selects ReadOnly.
            Assert.Equal(["ReadOnly", "AskForApproval", "Automatic", "FullAccess"], access.Items.Cast<string>());
            access.SelectedIndex = 0;
            await Until(() => Status(window) == "'Divider' access is now ReadOnly.");
            Assert.Equal(CompanionAccessMode.ReadOnly, (await store.GetAsync(task.Id)).AccessMode);

            Click(ButtonNamed(window, "Stop AI"));
            // Stop AI leaves the task Cancelled. Accepting the current state in the review dialog
            // brings it back to Ready.
            await Until(() => store.GetAsync(task.Id).Result.Status == CompanionTaskStatus.Cancelled);
            Click(ButtonNamed(window, "Review / resume"));
            var review = await Dialog(window, "Review current workspace");
            Click(ButtonNamed(review, "Accept current state"));
            await Until(() => store.GetAsync(task.Id).Result.Status == CompanionTaskStatus.Ready);
            window.Close();
        });
    }

    [Fact]
    public async Task The_design_tab_loads_the_saved_design_and_a_picked_component_is_shown_in_the_schematic()
    {
        var home = Home();
        var store = new CompanionTaskStore(Path.Combine(home, "companion"));
        var task = await store.CreateAsync(new TaskCreateRequest("Divider", Path.GetDirectoryName(Project(home))!,
            CompanionWorkspaceMode.Worktree, "companion/design", "HEAD", null, Project(home)));
        await Run(async () =>
        {
            var window = Open(home, new Settings());
            await Select(window, task.Id);
            // More than one DesignReviewControl can exist (the checklist has its own viewer), so
            // only the visible one is used.
            var viewer = Descendants(window).OfType<DesignReviewControl>().First(control => control.IsEffectivelyVisible);
            await Until(() => viewer.Snapshot?.Kind == DesignKind.Board);
            Assert.Equal(3, viewer.Components.Count(component => component.Kind == DesignKind.Board));

            // A click on R1's footprint picks it and shows its details.
            var r1 = viewer.Components.Single(component => component.Reference == "R1" && component.Kind == DesignKind.Board);
            // The footprint is clicked at its design position, mapped through the viewer's fit
            // (see ClickAt).
            ClickAt(window, viewer, r1.XMillimeters, r1.YMillimeters);
            await Until(() => viewer.SelectedComponent == r1);
            Assert.Contains(Descendants(window).OfType<TextBlock>(), text => text.Text == "Board - \n120, 95 mm");
            Click(ButtonNamed(window, "Flip PCB"));
            Assert.True(viewer.IsFlipped);

            var layers = (Flyout)Find<DropDownButton>(window, "PcbLayersButton").Flyout!;
            // The check box is searched from the flyout's content, so the flyout need not be
            // opened.
            Click(Descendants((Control)layers.Content!).OfType<CheckBox>().Single(box => box.Name == "LayerFCu"));
            Assert.False(viewer.IsLayerVisible(global::TorlaVo.Core.Model.Layers.LayerId.FCu));
            Click(ButtonNamed(window, "Fit"));

            Click(ButtonNamed(window, "Copy component parameters"));
            await Until(() => Status(window) == "Component parameters copied.");

            Click(ButtonNamed(window, "Show in schematic"));
            // Show in schematic switches the document and keeps the same reference selected.
            await Until(() => viewer.Snapshot?.Kind == DesignKind.Schematic && viewer.SelectedComponent?.Reference == "R1");
            Assert.Equal("Schematic", Find<ComboBox>(window, "DesignDocument").SelectedItem);
            Assert.Equal("Divider (/)", Find<ComboBox>(window, "DesignSheets").SelectedItem?.ToString());

            var opened = new List<Window>();
            // The handler is removed when this block ends, so opened holds only the windows opened
            // by the click; Single then requires exactly one.
            using (Window.WindowOpenedEvent.AddClassHandler<Window>((floating, _) => opened.Add(floating)))
            {
                Click(ButtonNamed(window, "Float view"));
                await Until(() => opened.Any(floating => floating.Title == "TorlaVo - Schematic"));
            }
            opened.Single().Close();
            window.Close();
        });
    }

    [Fact]
    public async Task Dqa_lists_a_finding_that_is_located_and_simulate_shows_the_divider_voltage()
    {
        var home = Home();
        var store = new CompanionTaskStore(Path.Combine(home, "companion"));
        var task = await store.CreateAsync(new TaskCreateRequest("Divider", Path.GetDirectoryName(Project(home))!,
            CompanionWorkspaceMode.Worktree, "companion/checks", "HEAD", null, Project(home)));
        await Run(async () =>
        {
            var window = Open(home, new Settings());
            await Select(window, task.Id);
            var viewer = Descendants(window).OfType<DesignReviewControl>().First(control => control.IsEffectivelyVisible);
            await Until(() => viewer.Snapshot?.Kind == DesignKind.Board);

            Click(ButtonNamed(window, "DQA / DRC / ERC"));
            var findings = Find<ListBox>(window, "Findings");
            await Until(() => findings.ItemCount > 0);
            var dangling = findings.Items.Cast<EngineeringFinding>().Single(finding => finding.RuleId == "track_dangling");
            findings.SelectedItem = dangling;
            Assert.True(viewer.IsFindingPositionOnly);

            // Index 1 is the schematic document. The wait also passes while no snapshot is loaded.
            Find<ComboBox>(window, "DesignDocument").SelectedIndex = 1;
            await Until(() => viewer.Snapshot is null || viewer.Snapshot.Kind == DesignKind.Schematic);
            Click(ButtonNamed(window, "Simulate"));
            TextBlock? report = null;
            // The assignment inside the condition keeps the report block that ended the wait.
            await Until(() => (report = Descendants(window).OfType<TextBlock>().FirstOrDefault(text => text.Text?.StartsWith("Simulation check") == true)) is not null);
            Assert.Contains("Operating point: VIN = 5, OUT = 2.5", report!.Text);
            Assert.Contains("Calculator agreement: resistor divider", report.Text);
            window.Close();
        });
    }

    [Fact]
    public async Task The_project_checklist_is_edited_and_saved_with_the_project_and_its_review_floats()
    {
        var home = Home();
        var store = new CompanionTaskStore(Path.Combine(home, "companion"));
        var task = await store.CreateAsync(new TaskCreateRequest("Divider review", Path.GetDirectoryName(Project(home))!,
            CompanionWorkspaceMode.Worktree, "companion/review", "HEAD", null, Project(home), CompanionTaskKinds.DesignReview));
        await Run(async () =>
        {
            var window = Open(home, new Settings());
            await Select(window, task.Id);
            var checks = Find<ListBox>(window, "ChecklistChecks");
            await Until(() => checks.ItemCount > 0);
            // The count is taken after loading, so adding and then removing a check must return to
            // it.
            var count = checks.ItemCount;

            Click(ButtonNamed(window, "Add static check"));
            Find<TextBox>(window, "ChecklistCheckTitle").Text = "Divider output is near 2.5 V";
            Click(ButtonNamed(window, "Save check to draft"));
            Assert.Equal(count + 1, checks.ItemCount);
            var added = Find<TextBox>(window, "ChecklistCheckId").Text;
            // The edit button for a row appears only once that row is brought into view, hence the
            // scroll followed by the wait.
            checks.ScrollIntoView(count);
            await Until(() => Descendants(window).OfType<Button>().Any(button => button.Name == "ChecklistEdit_" + added));
            Click(Find<Button>(window, "ChecklistEdit_" + added));
            Click(ButtonNamed(window, "Remove check"));
            Assert.Equal(count, checks.ItemCount);
            Click(ButtonNamed(window, "Add static check"));
            Find<TextBox>(window, "ChecklistCheckTitle").Text = "Divider output is near 2.5 V";
            Click(ButtonNamed(window, "Save check to draft"));
            Click(ButtonNamed(window, "Save"));
            var workspace = (await store.GetAsync(task.Id)).WorkspacePath;
            await Until(() => Directory.EnumerateFiles(workspace, "*.json", SearchOption.AllDirectories)
                .Any(file => File.ReadAllText(file).Contains("Divider output is near 2.5 V")));
            // A check edited after a reload keeps the limitations the editor does not show.
            var saved = Directory.EnumerateFiles(workspace, "*.json", SearchOption.AllDirectories)
                .Single(file => File.ReadAllText(file).Contains("Divider output is near 2.5 V"));
            // string.Replace changes every empty limitations list in the file, so the first check
            // carries one after the reload. If the saved formatting differs, nothing changes and
            // the wait below times out.
            File.WriteAllText(saved, File.ReadAllText(saved).Replace("\"limitations\": []", "\"limitations\": [\"Top sheet only\"]"));
            var panel = Find<ChecklistPanel>(window, "ChecklistPanel");
            // The wait for the save status comes first, so the reload reads the file as edited on
            // disk.
            await Until(() => panel.LastStatus == "Project checklist saved.");
            Click(Find<Button>(window, "ChecklistReload"));
            await Until(() => panel.CurrentDefinition!.Checks[0].Execution.Limitations.Count == 1);
            var first = "ChecklistEdit_" + panel.CurrentDefinition!.Checks[0].Id;
            checks.ScrollIntoView(0);
            await Until(() => Descendants(window).OfType<Button>().Any(button => button.Name == first));
            Click(Find<Button>(window, first));
            Find<TextBox>(window, "ChecklistCheckTitle").Text = "Schematic passes ERC";
            Click(ButtonNamed(window, "Save check to draft"));
            Assert.Equal("Schematic passes ERC", panel.CurrentDefinition!.Checks[0].Title);
            // Editing the title through the form must keep the limitation that the form does not
            // show.
            Assert.Equal(["Top sheet only"], panel.CurrentDefinition.Checks[0].Execution.Limitations);

            var opened = new List<Window>();
            using (Window.WindowOpenedEvent.AddClassHandler<Window>((floating, _) => opened.Add(floating)))
            {
                Click(Find<Button>(window, "ChecklistFloat"));
                await Until(() => opened.Any(floating => floating.Title == "TorlaVo · Design review"));
            }
            // Docking hides the floating review window instead of leaving a second copy.
            Click(ButtonNamed(opened.Single(), "Dock review"));
            await Until(() => !opened.Single().IsVisible);
            window.Close();
        });
    }

    [Fact]
    public async Task The_settings_organization_folder_takes_a_library_save_a_prepared_move_is_proposed_and_a_cleared_design_is_refused()
    {
        var home = Home();
        var store = new CompanionTaskStore(Path.Combine(home, "companion"));
        var task = await store.CreateAsync(new TaskCreateRequest("Divider review", Path.GetDirectoryName(Project(home))!,
            CompanionWorkspaceMode.Worktree, "companion/library", "HEAD", null, Project(home), CompanionTaskKinds.DesignReview));
        var organization = Directory.CreateDirectory(Path.Combine(home, "organization")).FullName;
        await Run(async () =>
        {
            var window = Open(home, new Settings());
            Navigate(window, "SidebarSettings");
            // The folder box has no name, so its placeholder identifies it.
            Descendants(window).OfType<TextBox>().Single(box => box.PlaceholderText == "Organization checklist folder (optional)").Text = organization;
            Click(ButtonNamed(window, "Save checklist library folder"));
            await Until(() => Status(window).StartsWith("Checklist library folder saved."));
            await Select(window, task.Id);
            await Until(() => Find<ListBox>(window, "ChecklistChecks").ItemCount > 0);
            // Tab index 2 holds the template fields.
            Find<TabControl>(window, "ChecklistTabs").SelectedIndex = 2;
            Find<TextBox>(window, "ChecklistTemplateId").Text = "divider.review";
            Click(ButtonNamed(window, "Save to Organization"));
            // An organization save lands at <folder>/<template id>/<version>.json, here
            // divider.review/1.0.0.json.
            await Until(() => File.Exists(Path.Combine(organization, "divider.review", "1.0.0.json")));

            Click(Find<Button>(window, "DesignReviewTaskMode"));
            var proposals = Find<ComboBox>(window, "Proposals");
            async Task PrepareMove(string x, string y)
            {
                Click(ButtonNamed(window, "Prepare a change…"));
                var change = await Dialog(window, "Prepare reviewed change");
                (Boxes(change)[0].Text, Boxes(change)[1].Text, Boxes(change)[2].Text) = ("J1", x, y);
                Click(ButtonNamed(change, "Prepare proposal"));
            }
            // "12,5mm" is refused. The window stays open and no proposal is added.
            await PrepareMove("12,5mm", "98");
            await Until(() => Status(window).StartsWith("The operation could not finish."));
            Assert.True(window.IsVisible);
            Assert.Empty(proposals.Items.OfType<CompanionProposal>());
            await PrepareMove("106", "100");
            await Until(() => proposals.Items.OfType<CompanionProposal>().Any(proposal => proposal.Summary == "Move J1 to (106, 100) mm"));

            var form = await NewTask(window, "TaskKind_chat");
            // Clearing the design source is refused with its own message before any task is
            // created.
            Find<TextBox>(form, "TaskDesignSource").Text = "";
            Click(ButtonNamed(form, "Create task"));
            var error = Find<TextBlock>(form, "TaskCreationError");
            await Until(() => error.IsVisible);
            Assert.Equal("Choose a saved KiCad design for this project.", error.Text);
            window.Close();
        });
    }

    [Fact]
    public async Task After_the_review_floats_and_docks_its_views_follow_the_next_selected_review_task()
    {
        var home = Home();
        var store = new CompanionTaskStore(Path.Combine(home, "companion"));
        var tasks = new List<CompanionTaskRecord>();
        // Two review tasks on one repository, each on its own branch. The docked views must follow
        // the second task's workspace.
        foreach (var branch in new[] { "companion/first", "companion/second" })
            tasks.Add(await store.CreateAsync(new TaskCreateRequest("Divider review", Path.GetDirectoryName(Project(home))!,
                CompanionWorkspaceMode.Worktree, branch, "HEAD", null, Project(home), CompanionTaskKinds.DesignReview)));
        await Run(async () =>
        {
            var window = Open(home, new Settings());
            await Select(window, tasks[0].Id);
            var opened = new List<Window>();
            using (Window.WindowOpenedEvent.AddClassHandler<Window>((floating, _) => opened.Add(floating)))
            {
                Click(Find<Button>(window, "ChecklistFloat"));
                await Until(() => opened.Any(floating => floating.Title == "TorlaVo · Design review"));
            }
            Click(ButtonNamed(opened.Single(), "Dock review"));
            await Until(() => !opened.Single().IsVisible);

            await Select(window, tasks[1].Id);
            await Until(() => Descendants(window).OfType<DesignReviewControl>().Any(viewer => viewer.Name == "ChecklistReviewPcbViewer"
                && viewer.Snapshot?.Path.StartsWith(tasks[1].WorkspacePath) == true));
            window.Close();
        });
    }

    [Fact]
    public async Task The_mcp_switch_serves_the_tasks_on_loopback_with_a_token_and_switching_off_stops_it()
    {
        var home = Home();
        var settings = new Settings();
        await Run(async () =>
        {
            var window = Open(home, settings);
            Navigate(window, "SidebarSettings");
            Find<ToggleSwitch>(window, "McpEnabled").IsChecked = true;
            await Until(() => ButtonNamed(window, "Copy MCP connection details").IsEnabled);
            Assert.True(settings.McpEnabled);
            var text = Descendants(window).OfType<TextBlock>().Single(block => block.Text?.StartsWith("MCP is on at ") == true).Text!;
            // The endpoint is cut out of the status text between its fixed prefix and ". Copy".
            var endpoint = new Uri(text["MCP is on at ".Length..text.IndexOf(". Copy", StringComparison.Ordinal)]);
            Assert.True(endpoint.IsLoopback);
            Click(ButtonNamed(window, "Copy MCP connection details"));
            await Until(() => Status(window).StartsWith("MCP connection details copied."));
            var details = await window.Clipboard!.TryGetTextAsync();
            using var json = JsonDocument.Parse(details!);
            // The Authorization header is read from the copied connection JSON, the same details a
            // user would paste into a client.
            var token = json.RootElement.GetProperty("headers").GetProperty("Authorization").GetString()!;

            // The MCP client runs on the thread pool rather than on the headless dispatcher thread
            // this job runs on.
            var tasks = await Task.Run(async () =>
            {
                await using var client = await McpClient.CreateAsync(new HttpClientTransport(new HttpClientTransportOptions
                { Endpoint = endpoint, AdditionalHeaders = new Dictionary<string, string> { ["Authorization"] = token } }));
                Assert.Equal(["engineering", "list_tasks"], (await client.ListToolsAsync()).Select(tool => tool.Name).Order());
                return ((TextContentBlock)(await client.CallToolAsync("list_tasks")).Content.Single()).Text;
            });
            // A fresh home has no tasks, so list_tasks returns an empty JSON array.
            Assert.Equal("[]", tasks);

            Find<ToggleSwitch>(window, "McpEnabled").IsChecked = false;
            await Until(() => !settings.McpEnabled);
            // Once the switch is off, any request to the old endpoint must fail.
            await Assert.ThrowsAnyAsync<Exception>(() => Task.Run(async () =>
            {
                using var http = new HttpClient();
                await http.GetAsync(endpoint);
            }));
            window.Close();
        });
    }

    [Fact]
    public async Task The_mcp_test_server_answers_a_stdio_client_and_is_added_as_an_external_server_and_removed()
    {
        // As Program runs it: this program with --mcp-test-server over stdio.
        var program = Path.Combine(AppContext.BaseDirectory, "TorlaVoKiCADPlugin.dll");
        // The stdio server is started through dotnet, the same way the external server is launched
        // below.
        await using (var client = await McpClient.CreateAsync(new StdioClientTransport(new StdioClientTransportOptions
                     { Command = "dotnet", Arguments = [program, "--mcp-test-server"] })))
        {
            Assert.Equal("echo", (await client.ListToolsAsync()).Single().Name);
            var echoed = await client.CallToolAsync("echo", new Dictionary<string, object?> { ["text"] = "divider" });
            Assert.Equal("divider", ((TextContentBlock)echoed.Content.Single()).Text);
        }

        var home = Home();
        var settings = new Settings();
        await Run(async () =>
        {
            var window = Open(home, settings);
            Navigate(window, "SidebarSettings");
            Click(Find<Button>(window, "AddMcpTestServer"));
            var editor = Descendants(window).OfType<CompanionExternalMcpSettingsView>().Single();
            // Under the test host the program is not the running process: point the launch at it.
            Find<TextBox>(editor, "ExternalMcpCommand").Text = "dotnet";
            // The arguments box takes one argument per line.
            Find<TextBox>(editor, "ExternalMcpArguments").Text = program + "\n--mcp-test-server";
            Click(Descendants(window).OfType<CheckBox>().Single(box => AutomationProperties.GetName(box) == "Trust this external MCP server"));
            Click(ButtonNamed(editor, "Save server"));
            await Until(() => settings.ExternalMcpServers.Count == 1);
            Assert.Equal("Companion test server", settings.ExternalMcpServers[0].Name);

            Click(ButtonNamed(editor, "Test MCP server Companion test server"));
            // A longer deadline covers starting a separate process.
            await Until(() => Descendants(editor).OfType<TextBlock>().Any(text => text.Text == "Connected - 1 tools"), 60);
            Assert.Contains(Descendants(editor).OfType<TextBlock>(), text => text.Text == "echo");

            // Removal takes two clicks: the per-server button, then the confirming Remove server.
            Click(ButtonNamed(editor, "Remove MCP server Companion test server"));
            Click(ButtonNamed(editor, "Remove server"));
            await Until(() => settings.ExternalMcpServers.Count == 0);
            using (var saved = JsonDocument.Parse(File.ReadAllText(Path.Combine(home, "settings.json"))))
                Assert.Equal(0, saved.RootElement.GetProperty("external_mcp_servers").GetArrayLength());
            window.Close();
        });
    }

    // --- driving the window -------------------------------------------------------------------

    private static string Home()
    {
        var home = Directory.CreateTempSubdirectory("torlavo-jobs-").FullName;
        Environment.SetEnvironmentVariable("TORLAVO_KICAD_CONFIG_HOME", home);
        return home;
    }

    /// <summary>The divider project copied into a git repository of its own, as a user keeps it.</summary>
    private static string Project(string home)
    {
        var folder = Path.Combine(home, "Divider");
        // Calling this again for the same home reuses the existing copy, so a test may call
        // Project more than once.
        if (!Directory.Exists(folder))
        {
            Directory.CreateDirectory(folder);
            foreach (var file in Directory.GetFiles(Divider)) File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            // The identity is passed on the command line, so the commit needs no git configuration
            // on the machine. The commit gives worktree tasks a HEAD to branch from.
            foreach (var arguments in new[] { "init -q -b main", "add -A", "-c user.name=Test -c user.email=test@example.invalid commit -qm divider" })
                using (var git = Process.Start(new ProcessStartInfo("git", arguments) { WorkingDirectory = folder })!)
                    git.WaitForExit();
        }
        return Path.Combine(folder, "Divider.kicad_pro");
    }

    private static async Task Run(Func<Task> job)
    {
        await Session.Value.Dispatch(async () =>
        {
            // Every window the job opens is closed, also when it fails, so the session can end.
            var opened = new List<Window>();
            // Every opened window is recorded for the whole job, dialogs and floating views
            // included.
            using var track = Window.WindowOpenedEvent.AddClassHandler<Window>((window, _) => opened.Add(window));
            try { await job(); }
            finally { foreach (var window in opened.AsEnumerable().Reverse().Where(window => window.IsVisible)) window.Close(); }
            return true;
        }, CancellationToken.None);
    }

    /// <summary>The window as Program opens it: loaded settings (null) or --preview's new ones, no automatic connection.</summary>
    private static MainWindow Open(string home, Settings? settings)
    {
        var window = new MainWindow(EditorKind.Pcb, settings, false,
            taskStore: new CompanionTaskStore(Path.Combine(home, "companion")));
        window.Show();
        // RunJobs processes the work queued by Show before the caller reads the tree.
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    private static async Task Until(Func<bool> condition, int seconds = 30)
    {
        // Polling runs every 20 ms up to the deadline; the default is 30 seconds. A timeout throws
        // rather than returning false.
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("The window did not reach the expected state.");
            // Awaiting the delay hands control back to the dispatcher, so the window keeps
            // processing while the condition is polled.
            await Task.Delay(20);
        }
    }

    /// <summary>Until the state is reached and the window's geometry change has finished.</summary>
    private static async Task Settled(Func<bool> condition)
    {
        await Until(condition);
        // A fixed 500 ms after the condition holds, so an animated resize can finish.
        var settle = DateTime.UtcNow.AddMilliseconds(500);
        while (DateTime.UtcNow < settle) await Task.Delay(20);
    }

    private static async Task<Window> Dialog(Window owner, string title)
    {
        await Until(() => owner.OwnedWindows.Any(window => window.Title == title));
        // Last picks the newest dialog when an earlier one with the same title is still owned.
        return owner.OwnedWindows.Last(window => window.Title == title);
    }

    private static async Task<Window> NewTask(MainWindow window, string kind)
    {
        Click(ButtonNamed(window, "New task"));
        var chooser = await Dialog(window, "Start a task");
        Click(Find<Button>(chooser, kind));
        return await Dialog(window, "New companion task");
    }

    private static async Task Create(Window form)
    {
        Click(ButtonNamed(form, "Create task"));
        var error = Find<TextBlock>(form, "TaskCreationError");
        // Success closes the form, while failure shows the error. Waiting for either keeps a
        // refused form from costing the full timeout.
        await Until(() => !form.IsVisible || error.IsVisible);
        // On failure the assertion message carries the form's error text.
        Assert.False(form.IsVisible, error.Text);
    }

    private static async Task Select(MainWindow window, Guid id)
    {
        var list = Find<CompanionProjectTaskList>(window, "CompanionTaskList");
        await Until(() => list.Items.Any(task => task.Id == id));
        list.SelectedItem = list.Items.Single(task => task.Id == id);
        Dispatcher.UIThread.RunJobs();
    }

    private static void Navigate(MainWindow window, string sidebar) => Click(Find<Button>(window, sidebar));

    private static string Status(MainWindow window) =>
        Find<Grid>(window, "CompanionFullLayout").Children.OfType<TextBlock>().Single(text => Grid.GetRow(text) == 2).Text ?? "";

    private static List<TextBox> Boxes(Control root) => Descendants(root).OfType<TextBox>().Where(box => box.IsEffectivelyVisible && box.Name is null).ToList();

    private static void Click(Control control)
    {
        // A raised Click does not go through the button's own click handling, so toggles are
        // flipped through IsChecked.
        if (control is ToggleButton toggle) toggle.IsChecked = !toggle.IsChecked;
        else control.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    /// <summary>A press and release over the design point, through the window's input.</summary>
    private static void ClickAt(Window window, DesignReviewControl viewer, double xMillimetres, double yMillimetres)
    {
        // Design coordinates are in millionths of a millimetre: 12.5 mm is 12,500,000 units. The
        // view is inflated by 2 mm a side, and this must match the viewer's own fit.
        var view = DesignReviewControl.CalculateBounds(viewer.Snapshot)!.Value.Inflate(2_000_000);
        // This is a uniform fit. A 100×50 mm view in a 400×400 viewer scales at 4 px/mm and leaves
        // 100 px above and below.
        var scale = Math.Min(viewer.Bounds.Width / view.Width, viewer.Bounds.Height / view.Height);
        var x = (viewer.Bounds.Width - view.Width * scale) / 2 + (xMillimetres * 1_000_000 - view.Left) * scale;
        var y = (viewer.Bounds.Height - view.Height * scale) / 2 + (yMillimetres * 1_000_000 - view.Top) * scale;
        var point = viewer.TranslatePoint(new Point(x, y), window)!.Value;
        window.MouseDown(point, MouseButton.Left);
        window.MouseUp(point, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }

    private static Button ButtonNamed(Control root, string label) =>
        Descendants(root).OfType<Button>().First(button => AutomationProperties.GetName(button) == label && button.IsEffectivelyVisible);

    /// <summary>The logical tree once each: the review tabs list their selected content twice.</summary>
    private static IEnumerable<ILogical> Descendants(ILogical root) => root.GetLogicalDescendants().Distinct();

    private static T Find<T>(Control root, string name) where T : Control =>
        Descendants(root).OfType<T>().Single(control => control.Name == name);
}
