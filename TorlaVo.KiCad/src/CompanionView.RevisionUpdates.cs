using System;
using System.Threading;
using System.Threading.Tasks;
using TorlaVo.KiCad.AI;
using TorlaVo.KiCad.Core;
using TorlaVo.KiCad.Core.Companion;

namespace TorlaVo.KiCad;

public sealed partial class CompanionView
{
    /// <summary>The component revision update service over this view's task store and design checks.</summary>
    public CompanionRevisionUpdateService CreateRevisionUpdateService(
        ProjectLibraryInstaller installer,
        string privateRecoveryDirectory,
        Func<ILibraryPackageClient> packages,
        Func<LibraryContext?> currentContext,
        Func<string> endpoint,
        Func<LibraryContext, VerifiedLibraryPackage, CancellationToken, Task> validateHistoricalIdentity,
        Func<CompanionTaskRecord, LibraryContext, CancellationToken, Task> validateTargetContext) =>
        new(_tasks, _engineering, installer, privateRecoveryDirectory, packages, currentContext, endpoint,
            validateHistoricalIdentity, validateTargetContext);

    /// <summary>After a revision update changed a task's saved design: its checklist results are invalidated and the tasks reloaded.</summary>
    public Task RefreshRevisionTaskAsync(Guid taskId) => SynchronizeChangedTasksAsync(taskId);
}
