using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace TorlaVo.KiCad;

/// <summary>
/// The sidebar's page buttons, the auxiliary page host, the checklist workspace beside its
/// graphics, and draft attachment removal.
/// </summary>
public sealed partial class CompanionView
{
    /// <summary>New task, then one button per page other than Settings (which sits at the bottom).</summary>
    private Control BuildSidebarNavigation()
    {
        var panel = new StackPanel { Name = "SidebarNavigation", Spacing = 4, Margin = new(0, 0, 0, 10) };
        _sidebarNewTask.Name = "SidebarNewTask";
        _sidebarNewTask.HorizontalAlignment = HorizontalAlignment.Stretch;
        _sidebarNewTask.Click += async (_, _) =>
        {
            RequestPage(CompanionPage.Tasks);
            await SafeAsync(() => ChooseTaskKindAsync());
        };
        panel.Children.Add(_sidebarNewTask);
        panel.Children.Add(SidebarPageButton("Tasks", "SidebarTasks", UiIcon.Task, CompanionPage.Tasks));
        panel.Children.Add(SidebarPageButton("Projects", "SidebarProjects", UiIcon.Folder, CompanionPage.Projects));
        panel.Children.Add(SidebarPageButton("Components", "SidebarComponents", UiIcon.Board, CompanionPage.Components));
        return panel;
    }

    /// <summary>A sidebar button that asks the window for its page; ShowPage marks the current one.</summary>
    private Button SidebarPageButton(string label, string name, UiIcon icon, CompanionPage page)
    {
        var button = UiIcons.Button(label, icon);
        button.Name = name;
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.HorizontalContentAlignment = HorizontalAlignment.Left;
        button.Click += (_, _) => RequestPage(page);
        _pageButtons[page] = button;
        return button;
    }

    /// <summary>The host that covers the chat and review panes with another page: its title above its content.</summary>
    private void BuildAuxiliaryPageHost()
    {
        _pageTitle.FontWeight = FontWeight.SemiBold;
        _pageTitle.Margin = new(12, 0, 12, 8);
        _pageHost.Children.Add(_pageTitle);
        Grid.SetRow(_pageContent, 1);
        _pageHost.Children.Add(_pageContent);
    }

    /// <summary>The checklist (left) and the saved-design graphics of its findings (right).</summary>
    private Control BuildChecklist()
    {
        _checklistWorkspace.Children.Add(_checklistHost);
        var splitter = new GridSplitter { ResizeDirection = GridResizeDirection.Columns, HorizontalAlignment = HorizontalAlignment.Stretch };
        Grid.SetColumn(splitter, 1);
        _checklistWorkspace.Children.Add(splitter);
        Grid.SetColumn(_checklistGraphics, 2);
        _checklistWorkspace.Children.Add(_checklistGraphics);
        ResizeChecklistWorkspace();
        return _checklistWorkspace;
    }

    /// <summary>
    /// The graphics column takes half of the workspace only while it has content and the review is
    /// docked; a floating review window holds the checklist, so the graphics then fill the pane.
    /// </summary>
    private void ResizeChecklistWorkspace()
    {
        bool graphics = _checklistGraphics.Content is not null;
        var columns = _checklistWorkspace.ColumnDefinitions;
        columns[0].Width = _checklistWindow is null ? GridLength.Star : new GridLength(0);
        columns[1].Width = graphics && _checklistWindow is null ? new GridLength(6) : new GridLength(0);
        columns[2].Width = graphics ? GridLength.Star : new GridLength(0);
    }

    /// <summary>Takes an attachment off the task's unsent message; the stored copy stays with the task.</summary>
    private async Task RemoveAttachmentAsync(Guid taskId, Guid attachmentId)
    {
        EnsureAttachmentEditing(taskId);
        DraftAttachments(taskId).RemoveAll(attachment => attachment.Id == attachmentId);
        if (_selected == taskId) await RefreshAttachmentsAsync();
    }

    /// <summary>Shows the selected task's conversation (in the compact layout) with the panes its kind uses.</summary>
    private void ShowSelectedTaskWorkspace()
    {
        _refreshWorkspaceLayout?.Invoke();
        ShowCompactChat();
    }

    /// <summary>
    /// Wraps a design or changes page in a scroller; in the compact layout the page scrolls and its
    /// drawings keep a usable height, otherwise it fills the pane.
    /// </summary>
    private Control BuildResponsiveInspectorPage(Grid page, string name, params DesignReviewControl[] views)
    {
        var scroll = new ScrollViewer
        {
            Name = name, Content = page,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
        };
        _inspectorPages.Add((page, scroll, views));
        return scroll;
    }

    /// <summary>
    /// Lays the workspace out for its width and the selected task: below 900 px only one of the
    /// conversation and the review pane shows (chosen by the mode tabs) and the sidebar hides;
    /// design-review tasks show their checklist in place of the review tabs unless changes are open.
    /// </summary>
    private void ConfigureResponsiveWorkspace(Grid body, Control tasks, Control chat, GridSplitter leftSplitter,
        GridSplitter rightSplitter, Control composer)
    {
        void Refresh()
        {
            bool checklist = IsDesignReviewTask && !_reviewChangesOpen;
            _reviewTabs.IsVisible = !checklist;
            _checklistWorkspace.IsVisible = checklist;
            if (_reviewTaskHeader is not null) _reviewTaskHeader.IsVisible = IsDesignReviewTask;
            if (_reviewTaskModeLabel is not null) _reviewTaskModeLabel.Text = _reviewChangesOpen ? "Back to checklist" : "Review changes";
            _compactWorkspace = body.Bounds.Width > 0 && body.Bounds.Width < 900;
            _workspaceModes.IsVisible = _compactWorkspace;
            bool showChat = !_compactWorkspace || _workspaceModes.SelectedIndex != 1;
            bool showReview = !_compactWorkspace || _workspaceModes.SelectedIndex == 1;
            tasks.IsVisible = !_compactWorkspace;
            leftSplitter.IsVisible = rightSplitter.IsVisible = !_compactWorkspace;
            chat.IsVisible = showChat;
            _reviewContainer.IsVisible = showReview;
            var columns = body.ColumnDefinitions;
            columns[0].Width = _compactWorkspace ? new GridLength(0) : new GridLength(220);
            columns[1].Width = columns[3].Width = _compactWorkspace ? new GridLength(0) : new GridLength(6);
            columns[2].Width = showChat ? GridLength.Star : new GridLength(0);
            columns[4].Width = showReview ? new GridLength(1.3, GridUnitType.Star) : new GridLength(0);
            composer.MaxHeight = _compactWorkspace ? 180 : 320;
            foreach (var (_, scroll, views) in _inspectorPages)
            {
                scroll.VerticalScrollBarVisibility = _compactWorkspace
                    ? Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
                    : Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled;
                foreach (var view in views) view.MinHeight = _compactWorkspace ? 320 : 0;
            }
            ResizeChecklistWorkspace();
        }
        _refreshWorkspaceLayout = Refresh;
        body.SizeChanged += (_, _) => Refresh();
        _workspaceModes.SelectionChanged += (_, _) => Refresh();
        Refresh();
    }
}
