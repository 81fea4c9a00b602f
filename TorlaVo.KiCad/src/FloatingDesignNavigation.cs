/*
 * Pairs a design viewer with a PCB layer selector and a schematic sheet picker, and keeps the
 * viewer in step with selections made in other views. Picking a sheet loads that sheet's snapshot
 * and components into the viewer and raises SheetChangedByUser. ReflectSelection maps a component
 * from another view onto this one, switching sheets as needed. CreateWindow hosts the picker above
 * the viewer and reports the viewer's selection whenever the window is activated.
 */
using System;
using System.Linq;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using TorlaVo.KiCad.Engineering;

namespace TorlaVo.KiCad;

public sealed class FloatingDesignNavigation : UserControl
{
    private readonly ComboBox _sheets;
    /// <summary>
    /// True while ShowSheet sets the picker itself, so the SelectionChanged handler can tell its
    /// own change from a user's pick.
    /// </summary>
    private bool _changingSheet;
    public DesignNavigationIndex Index { get; }
    public DesignReviewControl Viewer { get; }
    public bool IsChangingSheet => _changingSheet;
    public event Action SheetChangedByUser;
    /// <summary>Raised when the user brings this view's window forward with a component selected, so the other views follow it.</summary>
    public event Action<DesignComponent> SelectionRequested;

    public FloatingDesignNavigation(DesignNavigationIndex index, DesignReviewControl viewer)
    {
        Index = index;
        Viewer = viewer;
        var layers = new PcbLayerSelector(viewer);
        layers.SetBoardMode(viewer.Snapshot?.Kind == DesignKind.Board);
        var sheets = new ComboBox
        {
            Name = "FloatingSchematicSheets",
            ItemsSource = index.Sheets,
            ItemTemplate = new FuncDataTemplate<DesignSheet>((sheet, _) => new TextBlock{Text = sheet?.ToString()}),
            MinWidth = 200,
            MaxWidth = 600,
            IsVisible = viewer.Snapshot?.Kind == DesignKind.Schematic
        };
        _sheets = sheets;
        AutomationProperties.SetName(_sheets,"Schematic sheet");
        // This is set before the handler below is attached, so the initial selection neither
        // reloads the sheet nor raises SheetChangedByUser. If no sheet key matches the viewer's
        // path, the picker starts empty.
        _sheets.SelectedItem = index.Sheets.FirstOrDefault(sheet => sheet.Key == viewer.SheetInstancePath);
        _sheets.SelectionChanged += (_, _) =>
        {
            if (!_changingSheet && _sheets.SelectedItem is DesignSheet sheet)
            {
                ShowSheet(sheet);
                SheetChangedByUser?.Invoke();
            }
        };
        Content = new StackPanel { Children = { layers, _sheets } };
    }

    private void ShowSheet(DesignSheet sheet)
    {
        // The flag is cleared in finally, so an exception from the viewer cannot leave later user
        // picks ignored.
        _changingSheet = true;
        try
        {
            _sheets.SelectedItem = sheet;
            Viewer.Snapshot = sheet.Snapshot;
            Viewer.SheetInstancePath = sheet.Key;
            Viewer.Components = Index.Components
                .Where(item => item.Kind == DesignKind.Schematic && item.SheetKey == sheet.Key).ToArray();
            // The tooltip shows the sheet's problem text when it has one, otherwise its display
            // path.
            ToolTip.SetTip(_sheets, sheet.Problem ?? sheet.DisplayPath);
            Viewer.FitToView();
        }
        finally { _changingSheet = false; }
    }

    /// <summary>
    /// Returns true when the selection was mirrored or nothing matched (the selection is then
    /// cleared). Returns false when the matches stay ambiguous or the target sheet has no snapshot.
    /// </summary>
    public bool ReflectSelection(DesignComponent source, string pinNumber = null)
    {
        if (source == null)
        {
            Viewer.SelectComponent(null);
            return true;
        }
        // The sheet picker is visible only for schematics, so its visibility stands for this
        // view's kind.
        var kind = _sheets.IsVisible ? DesignKind.Schematic : DesignKind.Board;
        // A component of the same kind is matched by key; one of the other kind is cross-probed,
        // and only results of this view's kind are kept.
        var matches = source.Kind == kind
            ? Index.Components.Where(item => item.Key == source.Key).ToArray()
            : Index.CrossProbe(source).Where(item => item.Kind == kind).ToArray();
        // Example: a symbol placed on three sheet instances gives three matches. If exactly one
        // lies on the sheet now shown, it alone is kept; otherwise all three stay, and the
        // selection is cleared below.
        if (matches.Length > 1 && kind == DesignKind.Schematic)
        {
            var current = matches.Where(item => item.SheetKey == Viewer.SheetInstancePath).ToArray();
            if (current.Length == 1) matches = current;
        }
        if (matches.Length != 1)
        {
            Viewer.SelectComponent(null);
            return matches.Length == 0;
        }
        var target = matches[0];
        if (kind == DesignKind.Schematic && Viewer.SheetInstancePath != target.SheetKey)
        {
            var sheet = Index.Sheets.FirstOrDefault(item => item.Key == target.SheetKey);
            // A sheet without a snapshot cannot be shown, so the selection is not reflected.
            if (sheet?.Snapshot == null) return false;
            ShowSheet(sheet);
        }
        if (pinNumber == null) Viewer.FocusComponent(target);
        else Viewer.FocusPin(target, pinNumber);
        return true;
    }

    /// <summary>A window holding this selector above its viewer.</summary>
    public Window CreateWindow()
    {
        var title = Viewer.Snapshot?.Kind == DesignKind.Board ? "PCB" : "Schematic";
        var body = new DockPanel();
        // The selector docks at the top, and the viewer, added last, fills the remaining space as
        // the DockPanel's last child.
        DockPanel.SetDock(this, Dock.Top);
        body.Children.Add(this);
        body.Children.Add(Viewer);
        var window = new Window { Title = $"TorlaVo - {title}", Width = 900, Height = 700, Content = body };
        window.Activated += (_, _) =>
        {
            // Only a non-null selection is announced, so activating a window with nothing selected
            // leaves the other views unchanged.
            if (Viewer.SelectedComponent is { } component) SelectionRequested?.Invoke(component);
        };
        return window;
    }
}
