using System;
using System.Threading;
using System.Threading.Tasks;
using TorlaVo.KiCad.Core;
using TorlaVo.KiCad.Core.Companion;

namespace TorlaVo.KiCad;

public sealed partial class CompanionView
{
    /// <summary>The live KiCad editor this companion was launched from, which receives library packages.</summary>
    public async Task<KicadSessionContext> CaptureLibraryReceivingEditorAsync(CancellationToken cancellationToken)
    {
        var native = _native ?? throw new PluginException("Launch TorlaVo from the KiCad editor that should receive the library package.");
        var context = await native.CaptureAsync(cancellationToken).ConfigureAwait(true);
        LibraryInstallationLease.RequireCompatibleEditor(context);
        return context;
    }

    /// <summary>Fails when the live editor is no longer the one captured for receiving, or now holds another project.</summary>
    private async Task ValidateLibraryReceivingEditorAsync(KicadSessionContext expected, CancellationToken cancellationToken)
    {
        var current = await CaptureLibraryReceivingEditorAsync(cancellationToken).ConfigureAwait(true);
        if (current.Identity != expected.Identity || current.Editor != expected.Editor ||
            !Files.SamePath(current.ProjectFile ?? "", expected.ProjectFile ?? ""))
            throw new PluginException("The receiving KiCad editor changed. Relaunch TorlaVo from the editor that should receive the library package.", errorCode: "editor_changed");
    }

    /// <summary>Fails when the work was cancelled or another task was selected since it started.</summary>
    private void RequireLibraryReceivingTask(Guid? selectedTask, int selectionVersion, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (_selected != selectedTask || _selectionVersion != selectionVersion)
            throw new PluginException("The selected task changed while the library package was being received. Select the task again and retry.", errorCode: "task_changed");
    }
}
