/*
 * Builds the companion workspace as a control tree and wires its events. The root stacks a top
 * bar, the workspace-mode strip and a five-column body. The body holds the task sidebar, the
 * conversation, and a review panel with Design and Changes tabs, split by resizable splitters.
 * Task-list events drive page requests, selection and async task creation, each wrapped in
 * SafeAsync. Helper methods match saved design files to tasks by path with the extension dropped.
 * They also build the project choices offered for a task from the task list plus one saved source.
 */
using System.Diagnostics.CodeAnalysis;
using System.Collections.Concurrent;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using LiveMarkdown.Avalonia;
using TorlaVo.AI;
using TorlaVo.KiCad.AI;
using TorlaVo.KiCad.Core.Companion;
using TorlaVo.KiCad.Core;
using TorlaVo.KiCad.Engineering;

namespace TorlaVo.KiCad;

public sealed partial class CompanionView : UserControl, IAsyncDisposable
{
    /// <summary>
    /// Collects one choice per project among the listed tasks, plus the saved design source when no
    /// task project already points at it. For example, a saved "C:\a\board.kicad_pcb" on Windows
    /// with no matching task adds key "source\0C:\A\BOARD", title "board" and folder "C:\a".
    /// </summary>
    private List<CompanionProjectChoice> TaskProjectChoices(
        CompanionTaskRecord? preferred, string? source)
    {
        IEnumerable<CompanionTaskRecord> records = _taskList.Items;
        // Prepending makes the preferred task the first member of its group, so group.First()
        // below takes its title and paths even if the list also holds that task.
        if (preferred is not null) records = records.Prepend(preferred);
        var choices = records.GroupBy(CompanionProjectIdentity.Key).Select(group =>
        {
            var task = group.First();
            return new CompanionProjectChoice(
                group.Key,
                CompanionProjectIdentity.Title(task),
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(task.RepositoryPath)),
                CompanionProjectIdentity.SourcePath(task));
        }).ToList();
        // A null canonical source adds nothing, and the list holds only task-derived choices.
        var saved = CanonicalDesignSource(source);
        if (saved is not null && !choices.Any(choice => SameSavedProject(
            choice.SourcePath, saved)))
        {
            var key = Path.ChangeExtension(saved, null);
            // Windows paths are upper-cased so that the same file written with different letter
            // case produces one key.
            if (OperatingSystem.IsWindows()) key = key.ToUpperInvariant();
            choices.Add(new CompanionProjectChoice(
                "source\0" + key,
                Path.GetFileNameWithoutExtension(saved), Path.GetDirectoryName(saved)!,
                saved));
        }
        return choices;
    }

    /// <summary>
    /// Maps a source path that lies inside a Changes task's workspace back to the matching source
    /// in that task's repository. The first Changes task that matches wins. Any other path,
    /// including one from a non-Changes task, comes back unchanged.
    /// </summary>
    private string OriginalTaskSource(string source)
    {
        foreach (var task in _taskList.Items.Where(task =>
            task.Mode == CompanionWorkspaceMode.Changes))
        {
            // Recomputes the task's source with the workspace standing in as repository, giving
            // the path the review copy of the design would have.
            var review = CompanionProjectIdentity.SourcePath(
                task with { RepositoryPath = task.WorkspacePath });
            if (SameSavedProject(source, review))
                return CompanionProjectIdentity.SourcePath(task);
        }
        return source;
    }

    /// <summary>
    /// Compares two design paths after canonicalising them and dropping the extension, so
    /// "board.kicad_sch" and "board.kicad_pcb" in one folder count as the same project. A null or
    /// uncanonicalisable value on either side gives false.
    /// </summary>
    private static bool SameSavedProject(string? first, string? second)
    {
        var a = CanonicalDesignSource(first);
        if (a is null) return false;
        var b = CanonicalDesignSource(second);
        return b is not null &&
            Files.SamePath(
                Path.ChangeExtension(a, null), Path.ChangeExtension(b, null));
    }

    /// <summary>
    /// Assembles the whole workspace once and returns its root grid. Several controls are kept in
    /// fields, such as _taskHeader, _sendMessage, _resumeTask and _reviewTaskHeader, so later code
    /// can reach them.
    /// </summary>
    private Control Build()
    {
        Name = "CompanionWorkspace";
        var root = new Grid { RowDefinitions = new("Auto,Auto,*"), Margin = new(0, 12, 0, 0) };
        var top = new Grid { ColumnDefinitions = new("*,Auto,Auto"), Margin = new(0, 0, 0, 12) };
        top.Children.Add(_binding); Add(top, Button("Connect KiCad", () => ConnectEditorAsync(true)), 1, 0);
        Add(top, Button("Refresh tasks", () => ReloadTasksAsync(_selected)), 2, 0); root.Children.Add(top);
        _taskHeader = top;
        Grid.SetRow(_workspaceModes, 1);
        root.Children.Add(_workspaceModes);

        // The sidebar is fixed at 220 pixels and each splitter at 6. The conversation and review
        // columns share the rest 1 to 1.3, so on 1000 remaining pixels that is about 435 and 565.
        var body = new Grid { ColumnDefinitions = new("220,6,*,6,1.3*") };
        Grid.SetRow(body, 2); root.Children.Add(body);
        var tasks = new DockPanel
        {
            Name = "CompanionSidebar",
            LastChildFill = true,
            Margin = new(0, 0, 10, 0)
        };
        var navigation = BuildSidebarNavigation();
        DockPanel.SetDock(navigation, Dock.Top);
        tasks.Children.Add(navigation);

        var settings = SidebarPageButton(
            "Settings", "SidebarSettings", UiIcon.Settings, CompanionPage.Settings);
        settings.Margin = new(0, 10, 0, 0);
        DockPanel.SetDock(settings, Dock.Bottom);
        tasks.Children.Add(settings);
        _taskList.ItemTemplate = new FuncDataTemplate<CompanionTaskRecord>(
            (task, _) => BuildTaskRow(task),
            supportsRecycling: false);
        // A new-task request first switches to the Tasks page, then creates the task. A failure
        // there is handled by SafeAsync and never reaches the event source.
        _taskList.NewTaskRequested += async task =>
        {
            RequestPage(CompanionPage.Tasks);
            await SafeAsync(() => CreateTaskForProjectAsync(task));
        };
        _taskList.NewChildChatRequested += async review =>
            await SafeAsync(() => CreateReviewChildChatAsync(review));
        _taskList.TaskActivated += task =>
        {
            // Assigning only when the id differs avoids raising SelectionChanged again for a task
            // that is already selected.
            if (_taskList.SelectedItem?.Id != task.Id) _taskList.SelectedItem = task;
            RequestPage(CompanionPage.Tasks);
            ShowSelectedTaskWorkspace();
        };
        _taskList.SelectionChanged += async (_, _) =>
        {
            // _suppressTaskSelection lets code set the selected item without starting
            // SelectTaskAsync. A cleared selection (null) is ignored.
            if (!_suppressTaskSelection && _taskList.SelectedItem is { } task)
                await SafeAsync(() => SelectTaskAsync(task, true));
        };
        tasks.Children.Add(_taskList); body.Children.Add(tasks);
        var leftSplitter = new GridSplitter { ResizeDirection = GridResizeDirection.Columns, HorizontalAlignment = HorizontalAlignment.Stretch };
        Add(body, leftSplitter, 1, 0);

        var chat = new Grid
        {
            Name = "CompanionConversation",
            RowDefinitions = new("Auto,*,Auto,Auto"),
            Margin = new(12, 0)
        };
        chat.Children.Add(BuildTaskAccess());
        Add(chat, _messages, 0, 1);
        var composer = new ScrollViewer
        {
            Name = "CompanionComposerScroll",
            Content = BuildQuestionComposer(),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        Add(chat, composer, 0, 2);
        var actions = new WrapPanel { Margin = new(0, 8, 0, 0) };
        _sendMessage = Button("Send to TorlaVo", SendAsync);
        actions.Children.Add(_sendMessage);
        actions.Children.Add(Button("Stop AI", CancelAsync));
        _resumeTask = Button("Review / resume", ResumeAsync);
        actions.Children.Add(_resumeTask);
        Add(chat, actions, 0, 3); Add(body, chat, 2, 0);

        var rightSplitter = new GridSplitter { ResizeDirection = GridResizeDirection.Columns, HorizontalAlignment = HorizontalAlignment.Stretch };
        Add(body, rightSplitter, 3, 0);
        var reviewTabs = _reviewTabs;
        // The review panel has two tabs. Design holds the viewer and findings, and Changes holds
        // proposal review.
        reviewTabs.ItemsSource = new[]
        {
            new TabItem { Header = "Design", Content = BuildDesign() },
            new TabItem { Header = "Changes", Content = BuildChanges() }
        };
        _reviewTaskHeader = BuildReviewTaskHeader();
        _reviewContainer.Children.Add(_reviewTaskHeader);
        Add(_reviewContainer, reviewTabs, 0, 1);
        // The checklist is placed in the same row as the tabs, so both occupy row 1 of the review
        // container.
        Add(_reviewContainer, BuildChecklist(), 0, 1);
        Add(_reviewContainer, _reviewChatDrawer, 0, 2);
        Add(body, _reviewContainer, 4, 0);
        BuildAuxiliaryPageHost();
        // The page host sits in column 2 and spans three columns, covering the conversation, the
        // right splitter and the review panel. The sidebar stays visible beside it.
        Add(body, _pageHost, 2, 0);
        Grid.SetColumnSpan(_pageHost, 3);
        // Receives the body parts that change with width, so their layout can be adjusted as the
        // window resizes.
        ConfigureResponsiveWorkspace(body, tasks, chat, leftSplitter, rightSplitter, composer);
        return root;
    }

    /// <summary>
    /// Builds the Design tab. It stacks a toolbar, sheet navigation, the design viewer, a row
    /// splitter and a lower tab area with the component inspector and findings.
    /// </summary>
    private Control BuildDesign()
    {
        var g = new Grid { RowDefinitions = new("Auto,Auto,*,6,0.8*"), Margin = new(8) };
        var actions = new WrapPanel();
        actions.Children.Add(_document); actions.Children.Add(Button("Load", LoadDesignAsync));
        actions.Children.Add(Button("DQA / DRC / ERC", () => RunEngineeringAsync("analyze")));
        actions.Children.Add(Button("Simulate", () => RunEngineeringAsync("simulate")));
        actions.Children.Add(Button("Open in KiCad", OpenInKiCadAsync));
        actions.Children.Add(Button("Fit", () => { _viewer.FitToView(); return Task.CompletedTask; }));
        actions.Children.Add(Button("Float view", FloatDesignAsync));
        actions.Children.Add(Button("Flip PCB", () =>
        { _viewer.IsFlipped = !_viewer.IsFlipped; return Task.CompletedTask; }));
        _pcbLayers = new(_viewer);
        // The layer control starts in board mode only when the first document entry is selected at
        // build time.
        _pcbLayers.SetBoardMode(_document.SelectedIndex == 0);
        actions.Children.Add(_pcbLayers); g.Children.Add(actions);
        Add(g, BuildSheetNavigation(), 0, 1);
        // Clicking a component in the viewer sends it to InspectComponent.
        _viewer.ComponentSelected += InspectComponent;
        Add(g, _viewer, 0, 2);
        var splitter = new GridSplitter
        {
            ResizeDirection = GridResizeDirection.Rows,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        Add(g, splitter, 0, 3);
        var lower = new Grid { Margin = new(0, 10), RowDefinitions = new("Auto,*") };
        lower.Children.Add(new ScrollViewer { Content = _findings, MaxHeight = 170, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled });
        _findingList.ItemTemplate = new FuncDataTemplate<EngineeringFinding>((f, _) =>
        { var p = new StackPanel { Spacing = 3, Margin = new(4, 7) }; if (f is null) return p;
            p.Children.Add(new TextBlock { Text = $"{f.Severity} · {f.RuleId}{(f.IsExcluded ? " · excluded" : "")}", FontWeight = FontWeight.SemiBold });
            p.Children.Add(Label(f.Description, 12));
            // Coordinates print with at most three decimals, so 12.5 shows as "12.5" and 3.14159
            // as "3.142".
            p.Children.Add(Label($"{f.Source} · {f.Confidence} · {f.XMillimeters:0.###}, {f.YMillimeters:0.###} mm", 11));
            return p; }, supportsRecycling: false);
        // Selecting a finding makes the viewer focus on that finding's location. Clearing the
        // selection does nothing.
        _findingList.SelectionChanged += (_, _) => { if (_findingList.SelectedItem is EngineeringFinding f) _viewer.FocusFinding(f); };
        ScrollViewer.SetHorizontalScrollBarVisibility(_findingList, ScrollBarVisibility.Disabled);
        Add(lower, _findingList, 0, 1);
        _designDetails.ItemsSource = new[]
        {
            new TabItem
            {
                Header = "Component",
                FontSize = 13,
                Content = BuildComponentInspector()
            },
            new TabItem
            {
                Header = "Findings",
                FontSize = 13,
                Content = lower
            }
        };
        Add(g, _designDetails, 0, 4);
        // The grid goes into a responsive wrapper named "CompactDesignScroll", which also receives
        // the viewer.
        return BuildResponsiveInspectorPage(g, "CompactDesignScroll", _viewer);
    }

    /// <summary>
    /// Builds the Changes tab. It stacks the proposal list and summary, pin focus, before and after
    /// views side by side, and a footer with the proposal actions and approval reason.
    /// </summary>
    private Control BuildChanges()
    {
        var g = new Grid { RowDefinitions = new("Auto,Auto,Auto,*,Auto"), Margin = new(8) };
        // Each proposal row shows its title with action count, its summary and its risk
        // highlights. A null item gives an empty panel.
        _proposalList.ItemTemplate = new FuncDataTemplate<CompanionProposal>((p, _) =>
        { var panel = new StackPanel { Spacing = 3, Margin = new(4, 6) }; if (p is null) return panel;
            panel.Children.Add(new TextBlock { Text = $"{p.Title} · {p.ActionCount} action(s)", FontWeight = FontWeight.SemiBold });
            panel.Children.Add(Label(p.Summary, 12)); panel.Children.Add(Label(p.RiskHighlights, 11)); return panel; }, supportsRecycling: false);
        // Every selection change, including clearing it, calls ShowProposal to refresh the summary
        // and the before and after views.
        _proposalList.SelectionChanged += (_, _) => ShowProposal();
        g.Children.Add(_proposalList);
        Add(g, _proposalSummary, 0, 1);
        Add(g, BuildProposalPinFocus(), 0, 2);

        var cols = new Grid { ColumnDefinitions = new("*,*"), RowDefinitions = new("Auto,*"), Margin = new(0, 8) };
        cols.Children.Add(Label("Before · saved snapshot", 12)); Add(cols, Label("Proposed · not applied", 12), 1, 0);
        Add(cols, _before, 0, 1); Add(cols, _after, 1, 1); Add(g, cols, 0, 3);
        var actions = new WrapPanel();
        actions.Children.Add(Button("Prepare a change…", PrepareChangeAsync));
        actions.Children.Add(Button("Compare findings", CompareFindingsAsync));
        _reviewSelectedProposal = Button(
            "Review selected change", ReviewSelectedProposalAsync);
        _reviewSelectedProposal.Name = "ProposalApprovalReview";
        actions.Children.Add(_reviewSelectedProposal);
        _applyReviewedProposal = Button("Apply reviewed change…", ApplyAsync);
        _applyReviewedProposal.Name = "ProposalApprovalApply";
        actions.Children.Add(_applyReviewedProposal);
        actions.Children.Add(Button("Clear proposals", async () =>
        {
            // The selected id is read once and used for both calls, so the reload keeps the same
            // task selected after its proposals are cleared.
            var id = SelectedId(); _tools.ClearProposals(id); await ReloadTasksAsync(id);
        }));
        _proposalApprovalReason.Name = "ProposalApprovalReason";
        var footer = new StackPanel { Spacing = 6 };
        footer.Children.Add(actions);
        footer.Children.Add(_proposalApprovalReason);
        Add(g, footer, 0, 4);
        // Runs once after the review and apply buttons and the reason control exist, so their
        // first state reflects the current proposals.
        RefreshProposalApprovalControls();
        return BuildResponsiveInspectorPage(
            g, "CompactChangesScroll", _before, _after);
    }
}
