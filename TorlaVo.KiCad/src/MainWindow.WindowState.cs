using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using TorlaVo.KiCad.Core;

namespace TorlaVo.KiCad;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Writes the window's expanded size, position and state, and whether it was collapsed to the
    /// rail, to window-state.json beside settings.json. While collapsed, the geometry saved when it
    /// collapsed is written.
    /// </summary>
    private void SaveWindowState()
    {
        var expanded = _railCollapsed ? _expandedGeometry : null;
        var position = expanded?.Position ?? Position;
        Files.WriteJson(Path.Combine(Core.Settings.DirectoryPath, "window-state.json"), new
        {
            Width = expanded?.Width ?? Bounds.Width,
            Height = expanded?.Height ?? Bounds.Height,
            position.X,
            position.Y,
            State = (expanded?.State ?? WindowState).ToString(),
            RailCollapsed = _railCollapsed
        });
    }

    /// <summary>
    /// The companion has no task selected any more: the revision update and local where-used
    /// targets captured from the previous task are dropped.
    /// </summary>
    private Task ResetTaskStateAsync()
    {
        RevisionReceivingTaskChanged();
        LocalUsageTargetChanged();
        return Task.CompletedTask;
    }
}
