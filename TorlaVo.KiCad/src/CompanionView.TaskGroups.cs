using Avalonia.Controls;
using TorlaVo.KiCad.Core.Companion;

namespace TorlaVo.KiCad;

public sealed partial class CompanionView : UserControl
{
    /// <summary>Rebinds the sidebar's task list, grouped by project, to these tasks.</summary>
    private void BindTaskGroups(IReadOnlyList<CompanionTaskRecord> tasks) => _taskList.Bind(tasks);
}
