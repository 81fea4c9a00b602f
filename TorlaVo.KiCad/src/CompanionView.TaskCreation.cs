using Avalonia.Controls;
using Avalonia.Threading;
using TorlaVo.KiCad.Core;
using TorlaVo.KiCad.Core.Companion;

namespace TorlaVo.KiCad;

public sealed partial class CompanionView
{
    /// <summary>
    /// Creates the task the "New companion task" dialog describes (a new local design, or a task
    /// on a saved design in a worktree or in place), selects it, and closes the dialog once its
    /// busy state has been cleared. Failures propagate to the dialog, which shows them.
    /// </summary>
    private async Task CreateAndCloseAsync(Window dialog, string kind, string title, bool existingDesign,
        CompanionProjectChoice? choice, string? source, bool direct, string branch, string baseRef,
        string projectName, string parent, CancellationToken cancellationToken)
    {
        if (!existingDesign)
        {
            _status("Creating local design and its blank-project baseline…");
            var newDesign = new NewDesignTaskRequest(title, parent, projectName, kind);
            var created = await Task.Run(() => _tasks.CreateDesignAsync(newDesign, cancellationToken), cancellationToken);
            _source.Text = created.ProjectPath;
            await ReloadTasksAsync(created.Id);
            _status("New design ready · Ask for approval");
        }
        else
        {
            if (string.IsNullOrWhiteSpace(source))
                throw new PluginException("Choose a saved KiCad design for this project.", null, null, null);
            var sourcePath = Path.GetFullPath(source);
            // The chosen project's repository is used only when it holds the same saved project
            // as the typed path; otherwise the design file's own folder becomes the repository.
            var repository = choice is not null && SameSavedProject(choice.SourcePath, sourcePath)
                ? choice.RepositoryPath
                : Path.GetDirectoryName(sourcePath)!;
            var request = new TaskCreateRequest(
                title, repository,
                direct ? CompanionWorkspaceMode.InPlace : CompanionWorkspaceMode.Worktree,
                branch.Trim(),
                direct ? null : baseRef.Trim(),
                SameSavedProject(sourcePath, _nativeProjectFile) ? _native?.Identity : null,
                sourcePath,
                kind);
            _status("Creating task and capturing its Git baseline…");
            var task = await Task.Run(() => _tasks.CreateAsync(request, cancellationToken), cancellationToken);
            _source.Text = sourcePath;
            await ReloadTasksAsync(task.Id);
            _status($"Task ready · {task.Mode} · {task.Branch}");
        }
        // The dialog refuses to close while its create runs; the close is posted so it runs after
        // the dialog's handler has cleared that state.
        Dispatcher.UIThread.Post(() => dialog.Close(true));
    }

    /// <summary>The branch checked out in a repository (direct mode must use it); a detached HEAD fails.</summary>
    private async Task<string> ReadBranchAsync(string repository)
    {
        var result = await new WorkspaceGit(_tasks.RootDirectory)
            .RunAsync(repository, true, _closing.Token, ["symbolic-ref", "--short", "HEAD"]);
        return result.Output.Trim();
    }
}
