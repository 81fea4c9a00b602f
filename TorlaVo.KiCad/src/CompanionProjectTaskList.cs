using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using TorlaVo.KiCad.Core.Companion;

namespace TorlaVo.KiCad;

/// <summary>
/// The sidebar's task list, grouped by project: each group has a header with New task, its
/// tasks (child chats under their parent review) and, for a selected design review, New chat.
/// One task is selected across all groups.
/// </summary>
public sealed class CompanionProjectTaskList : UserControl
{
    private readonly StackPanel _groups = new() { Spacing = 10 };
    private readonly List<ListBox> _lists = [];
    private readonly List<(Button Button, CompanionTaskRecord[] Group)> _childChats = [];
    private IReadOnlyList<CompanionTaskRecord> _items = [];
    private CompanionTaskRecord? _selected;
    private bool _changing;

    public CompanionProjectTaskList()
    {
        Name = "CompanionTaskList";
        Content = new ScrollViewer { Content = _groups, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
    }

    public IReadOnlyList<CompanionTaskRecord> Items => _items;

    public IDataTemplate? ItemTemplate { get; set; }

    public CompanionTaskRecord? SelectedItem
    {
        get => _selected;
        set
        {
            var task = value is null ? null : _items.FirstOrDefault(item => item.Id == value.Id);
            if (ReferenceEquals(task, _selected)) return;
            _selected = task;
            _changing = true;
            try { foreach (var list in _lists) list.SelectedItem = task is not null && list.Items.Contains(task) ? task : null; }
            finally { _changing = false; }
            // New chat shows only under the group whose selected task is a design review.
            foreach (var (button, group) in _childChats) button.IsVisible = task is { Kind: CompanionTaskKinds.DesignReview } && group.Contains(task);
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public event EventHandler? SelectionChanged;

    /// <summary>Raised with a task of the project a new task is requested for.</summary>
    public event Action<CompanionTaskRecord>? NewTaskRequested;

    /// <summary>Raised with the design review a new child chat is requested for.</summary>
    public event Action<CompanionTaskRecord>? NewChildChatRequested;

    /// <summary>Raised when a task is clicked, also when it is already selected.</summary>
    public event Action<CompanionTaskRecord>? TaskActivated;

    /// <summary>Shows these tasks grouped by project, keeping the selection when its task is still listed.</summary>
    public void Bind(IReadOnlyList<CompanionTaskRecord> tasks)
    {
        _items = tasks;
        _groups.Children.Clear();
        _lists.Clear();
        _childChats.Clear();
        foreach (var group in tasks.GroupBy(CompanionProjectIdentity.Key))
        {
            var first = group.First();
            var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            header.Children.Add(new TextBlock { Text = CompanionProjectIdentity.Title(first), FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
            var add = UiIcons.Button("New task for this project", UiIcon.Plus, true, false);
            add.Click += (_, _) => NewTaskRequested?.Invoke(first);
            Grid.SetColumn(add, 1);
            header.Children.Add(add);
            // Children follow their parent; a child whose parent is not listed stays in place.
            var ordered = group.Where(task => task.ParentTaskId is null || group.All(parent => parent.Id != task.ParentTaskId))
                .SelectMany(parent => group.Where(child => child.ParentTaskId == parent.Id).Prepend(parent)).ToArray();
            var list = new ListBox { ItemsSource = ordered, ItemTemplate = ItemTemplate, Background = Brushes.Transparent };
            list.SelectionChanged += (_, _) =>
            {
                if (!_changing && list.SelectedItem is CompanionTaskRecord task) SelectedItem = task;
            };
            list.Tapped += (_, _) => { if (list.SelectedItem is CompanionTaskRecord task) TaskActivated?.Invoke(task); };
            var childChat = UiIcons.Button("New chat from this review", UiIcon.Plus, false, false);
            childChat.HorizontalAlignment = HorizontalAlignment.Left;
            childChat.IsVisible = false;
            childChat.Click += (_, _) =>
            {
                if (_selected is { Kind: CompanionTaskKinds.DesignReview } review && group.Contains(review)) NewChildChatRequested?.Invoke(review);
            };
            _lists.Add(list);
            _childChats.Add((childChat, group.ToArray()));
            _groups.Children.Add(new StackPanel { Spacing = 4, Children = { header, list, childChat } });
        }
        var selected = _selected;
        _selected = null;
        SelectedItem = selected;
    }
}
