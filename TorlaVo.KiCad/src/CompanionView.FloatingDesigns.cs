using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using TorlaVo.KiCad.Engineering;

namespace TorlaVo.KiCad;

public sealed partial class CompanionView
{
    /// <summary>Set while a floating selection is mirrored into the other views, so their echoes are ignored.</summary>
    private bool _synchronizingFloating;

    /// <summary>Opens the selected task's saved design, as the main viewer shows it, in its own window.</summary>
    private async Task FloatDesignAsync()
    {
        var task = await _tasks.GetAsync(SelectedId(), _closing.Token).ConfigureAwait(true);
        await ShowDesignNavigationAsync(task.Id, await GetNavigationAsync(task).ConfigureAwait(true)).ConfigureAwait(true);
    }

    /// <summary>A viewer showing the drawing, sheet and components the main viewer shows now.</summary>
    private DesignReviewControl CreateFloatingViewer() => new()
    {
        Snapshot = _viewer.Snapshot,
        SheetInstancePath = _viewer.SheetInstancePath,
        Components = _viewer.Components,
        IsFlipped = _viewer.IsFlipped,
    };

    /// <summary>Mirrors a pick in one floating view into the other views of the task and the inspector.</summary>
    private void SynchronizeFloatingSelection(Guid taskId, FloatingDesignNavigation source, DesignComponent component)
    {
        if (_synchronizingFloating || source.IsChangingSheet) return;
        _synchronizingFloating = true;
        try
        {
            foreach (var (_, other, _) in _floatingDesigns.Where(item => item.Item1 == taskId && !ReferenceEquals(item.Item2, source)).ToArray())
                other.ReflectSelection(component);
            if (_selected == taskId) InspectComponent(component);
        }
        finally { _synchronizingFloating = false; }
    }

    /// <summary>Brings a floating window forward and frames its selected component once it is laid out.</summary>
    private async Task FocusFloatingDesignSelectionAsync(FloatingDesignNavigation floating, Window window)
    {
        window.Activate();
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (floating.Viewer.SelectedComponent is { } component) floating.Viewer.FocusComponent(component);
        }, DispatcherPriority.Loaded);
    }

    /// <summary>The sheet bar of the design page: the sheet list and a button up to the parent sheet.</summary>
    private Control BuildSheetNavigation()
    {
        _parentSheet = UiIcons.Button("Parent sheet");
        _parentSheet.IsEnabled = false;
        _sheets.SelectionChanged += (_, _) =>
        {
            if (!_changingNavigation && _selected is { } id && _navigation.TryGetValue(id, out var index) && _sheets.SelectedItem is DesignSheet sheet)
                ShowNavigation(index, DesignKind.Schematic, sheet.Key);
        };
        _parentSheet.Click += (_, _) =>
        {
            if (_selected is { } id && _navigation.TryGetValue(id, out var index) && _sheets.SelectedItem is DesignSheet { ParentKey: { } parent })
                ShowNavigation(index, DesignKind.Schematic, parent);
        };
        var bar = new WrapPanel { IsVisible = false };
        bar.Children.Add(_sheets);
        bar.Children.Add(_parentSheet);
        _sheetBar = bar;
        return new StackPanel { Children = { bar, _navigationNote } };
    }
}
