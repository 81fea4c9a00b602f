using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorlaVo.KiCad.Core;
using TorlaVo.KiCad.Core.Companion;
using TorlaVo.KiCad.Engineering;

namespace TorlaVo.KiCad;

public sealed partial class CompanionView
{
    /// <summary>
    /// Installs a planned package into the receiving editor's project. A project inside the selected
    /// task's workspace is written under that task's write lease and recorded as a task change;
    /// any other project under the receiving project's installation lease.
    /// </summary>
    public Task<LibraryInstallationReceipt> InstallLibraryPackageAsync(ProjectLibraryInstaller installer,
        ProjectLibraryInstallPlan plan, KicadSessionContext receiving, string lockDirectory, CancellationToken cancellationToken) =>
        WithLibraryReceivingTargetAsync(receiving, lockDirectory, plan.Package,
            $"Installed component library {plan.Package.Package.LibraryAlias}.", cancellationToken,
            (target, beforeCommit) => installer.InstallAsync(plan, target, cancellationToken, beforeCommit));

    /// <summary>Puts back the library tables saved before an interrupted installation of the receiving project.</summary>
    public Task RecoverLibraryInstallationAsync(ProjectLibraryInstaller installer, Guid installationId,
        KicadSessionContext receiving, string lockDirectory, CancellationToken cancellationToken) =>
        WithLibraryReceivingTargetAsync(receiving, lockDirectory, null,
            "Recovered the project library tables of an interrupted installation.", cancellationToken,
            async (target, _) => { await installer.RecoverAsync(installationId, target, cancellationToken).ConfigureAwait(true); return true; });

    /// <summary>
    /// Puts one unit (0 for all) of an installed package on the clipboard as KiCad schematic text,
    /// after checking under the receiving project's lease that the package is installed there.
    /// With finalCopy, the clipboard write is handed the last receiving-editor check to run first.
    /// </summary>
    public Task CopyLibraryPackageAsync(VerifiedLibraryPackage bundle, int unit, KicadSessionContext receiving,
        string lockDirectory, Func<string, Task> setClipboard, CancellationToken cancellationToken,
        Func<string, Func<Task>, Task>? finalCopy = null)
    {
        var text = SchematicClipboardText(bundle, unit);
        return WithLibraryReceivingTargetAsync(receiving, lockDirectory, bundle, null, cancellationToken,
            async (_, check) =>
            {
                if (finalCopy is null) await setClipboard(text).ConfigureAwait(true);
                else await finalCopy(text, () => check(cancellationToken)).ConfigureAwait(true);
                return true;
            });
    }

    /// <summary>
    /// Runs work against the receiving project with the check it must pass before committing, then
    /// verifies the package is installed there. In the selected task's workspace the task's write
    /// lease is the target and a completed change is recorded with summary; elsewhere the
    /// installation lease, which refuses any task workspace.
    /// </summary>
    private async Task<T> WithLibraryReceivingTargetAsync<T>(KicadSessionContext receiving, string lockDirectory,
        VerifiedLibraryPackage? verify, string? summary, CancellationToken cancellationToken,
        Func<ILibraryInstallationTarget, Func<CancellationToken, Task>, Task<T>> work)
    {
        var selectedTask = _selected;
        var selectionVersion = _selectionVersion;
        if (await ReceivingTaskAsync(receiving, cancellationToken).ConfigureAwait(true) is { } task)
        {
            await using var taskLease = await _tasks.AcquireWriteLeaseAsync(task.Id, cancellationToken).ConfigureAwait(true);
            RequireLibraryReceivingTask(selectedTask, selectionVersion, cancellationToken);
            await ValidateLibraryReceivingEditorAsync(receiving, cancellationToken).ConfigureAwait(true);
            var result = await work(taskLease, async token =>
            {
                await LibraryReceivingEditorCheck(receiving)(token).ConfigureAwait(true);
                RequireLibraryReceivingTask(selectedTask, selectionVersion, token);
                await taskLease.EnsureCurrentAccessAsync(token).ConfigureAwait(true);
            }).ConfigureAwait(true);
            if (verify is not null)
                await VerifyLibraryInstallationForTaskAsync(verify, taskLease.ProjectDirectory, selectedTask, selectionVersion,
                    taskLease, receiving, cancellationToken).ConfigureAwait(true);
            if (summary is not null)
            {
                await taskLease.CompleteAsync(summary, cancellationToken).ConfigureAwait(true);
                await taskLease.DisposeAsync().ConfigureAwait(true);
                await SynchronizeChangedTasksAsync(task.Id).ConfigureAwait(true);
            }
            return result;
        }
        await using var manual = await LibraryInstallationLease.AcquireAsync(receiving, CaptureLibraryReceivingEditorAsync,
            TaskWorkspaceRootsAsync, lockDirectory, cancellationToken).ConfigureAwait(true);
        var done = await work(manual, manual.EnsureValidAsync).ConfigureAwait(true);
        if (verify is not null)
            await VerifyManualLibraryInstallationAsync(verify, manual.ProjectDirectory, manual, cancellationToken).ConfigureAwait(true);
        return done;
    }

    /// <summary>The selected task, when the receiving editor's project lies in its workspace.</summary>
    private async Task<CompanionTaskRecord?> ReceivingTaskAsync(KicadSessionContext receiving, CancellationToken cancellationToken)
    {
        if (_selected is not { } id || receiving.ProjectFile is not { } project) return null;
        var task = await _tasks.GetAsync(id, cancellationToken).ConfigureAwait(true);
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(task.WorkspacePath));
        var directory = Path.GetDirectoryName(Path.GetFullPath(project))!;
        return Files.SamePath(root, directory) || directory.StartsWith(root + Path.DirectorySeparatorChar,
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal) ? task : null;
    }

    private async Task<IReadOnlyList<string>> TaskWorkspaceRootsAsync(CancellationToken cancellationToken) =>
        (await _tasks.ListAsync(cancellationToken).ConfigureAwait(false)).Select(task => task.WorkspacePath).ToArray();

    /// <summary>
    /// The saved project a where-used read looks at: the selected task's saved project, or the one
    /// open in the KiCad editor Companion was launched from.
    /// </summary>
    public async Task<LibraryLocalUsageTarget> CaptureLocalUsageTargetAsync(LibraryLocalUsageSource source, CancellationToken cancellationToken)
    {
        if (source == LibraryLocalUsageSource.SelectedSavedTask)
        {
            var task = await _tasks.GetAsync(SelectedId(), cancellationToken).ConfigureAwait(true);
            var project = task.ProjectPath ?? throw new PluginException("Select a task with a saved KiCad project first.");
            return new(source, new LocalComponentUsageTarget(Path.GetFullPath(project)), $"Task '{task.Title}'");
        }
        var editor = await CaptureLibraryReceivingEditorAsync(cancellationToken).ConfigureAwait(true);
        var saved = editor.ProjectFile ?? throw new PluginException("Open a saved KiCad project in the launching editor first.");
        return new(source, new LocalComponentUsageTarget(Path.GetFullPath(saved)), $"KiCad {editor.Editor} editor");
    }

    /// <summary>Fails when the source now names another saved project than the captured one.</summary>
    public async Task ValidateLocalUsageTargetAsync(LibraryLocalUsageTarget target, CancellationToken cancellationToken)
    {
        var current = await CaptureLocalUsageTargetAsync(target.Source, cancellationToken).ConfigureAwait(true);
        if (!Files.SamePath(current.SavedSource.SavedProjectPath, target.SavedSource.SavedProjectPath))
            throw new PluginException("The saved local source changed. Select it again.", errorCode: "local_usage_target_changed");
    }

    /// <summary>
    /// The schematic component selected in the task's saved design, with the cloud revision its
    /// library alias is pinned to in the project's torlavo-library.lock.json.
    /// </summary>
    public async Task<LibraryRevisionTaskTarget> CaptureRevisionTaskAsync(CancellationToken cancellationToken)
    {
        var id = SelectedId();
        var component = _viewer.SelectedComponent is { Kind: DesignKind.Schematic } selected
            ? selected : throw new PluginException("Select one schematic component in the task's saved design first.");
        var task = await _tasks.GetAsync(id, cancellationToken).ConfigureAwait(true);
        var project = task.ProjectPath ?? throw new PluginException("Task has no saved design.");
        var index = await GetNavigationAsync(task).ConfigureAwait(true);
        var symbol = index.GetSnapshot(component)?.Schematic?.Symbols.FirstOrDefault(item => item.Id == component.ItemId)
            ?? throw new PluginException("The selected component's saved sheet is unavailable.");
        var alias = symbol.LibId.IndexOf(':') is var colon and > 0 ? symbol.LibId[..colon] : "";
        var locked = await LibraryPinnedProjectLibraries.ReadLockAsync(
            LibraryProjectFiles.Root(Path.GetDirectoryName(Path.GetFullPath(project))!), cancellationToken).ConfigureAwait(true);
        var package = locked?.Packages.SingleOrDefault(item => item.LibraryAlias == alias)
            ?? throw new PluginException($"{component.Reference} does not use a pinned cloud library component.");
        if (_selected != id) throw new PluginException("The selected task changed. Capture the component again.", errorCode: "task_changed");
        return new(id, component.Key, component.Reference, package.ComponentId, package.RevisionId, package.ContentKey, task);
    }
}
