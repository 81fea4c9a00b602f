using System;
using TorlaVo.KiCad.Core;
using TorlaVo.KiCad.Core.Companion;

namespace TorlaVo.KiCad;

public sealed partial class CompanionView
{
    /// <summary>
    /// As the main constructor; taskStateReset runs whenever the task list is left with no task
    /// selected, so the host can drop what it keeps for the previously selected task.
    /// </summary>
    public CompanionView(EditorKind editor, Func<Settings> settings, Func<string?> key, Action<string> status,
        Action saveSettings, CompanionTaskStore? tasks, bool connectEditorOnAttach, Action taskStateReset,
        Func<CloudTransport>? cloudTransport = null)
        : this(editor, settings, key, status, saveSettings, tasks, connectEditorOnAttach, cloudTransport) =>
        _taskList.SelectionChanged += (_, _) => { if (_taskList.SelectedItem is null) taskStateReset(); };
}
