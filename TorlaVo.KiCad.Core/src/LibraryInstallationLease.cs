/*
 * Holds an exclusive, cross-process lock on one receiving project's directory while library files
 * are written there. AcquireAsync validates the saved editor binding and opens a lock file in a
 * private directory, retrying while another holder has it open. It then validates once and hands
 * the lease to the caller. Each write should go through BeforePublishAsync, which limits the
 * relative path and rechecks the editor session and the companion task roots just before returning
 * the absolute target. Disposing releases the lock, after which EnsureValidAsync throws
 * ObjectDisposedException.
 */
using System.Text;
using TorlaVo.KiCad.Core.Companion;

namespace TorlaVo.KiCad.Core;

/// <summary>Owns one receiving editor's project workspace for a setup or rollback.</summary>
public sealed partial class LibraryInstallationLease : IAsyncDisposable
{
    readonly KicadSessionContext _expected;
    readonly Func<CancellationToken, Task<KicadSessionContext>> _capture;
    readonly Func<CancellationToken, Task<IReadOnlyList<string>>> _taskRoots;
    /// <summary>
    /// Set to null by DisposeAsync, and EnsureValidAsync uses that null to detect a disposed lease.
    /// </summary>
    FileStream? _lock;

    public string ProjectDirectory { get; }
    public string EditorIdentity => _expected.Identity;

    LibraryInstallationLease(
        KicadSessionContext expected,
        Func<CancellationToken, Task<KicadSessionContext>> capture,
        Func<CancellationToken, Task<IReadOnlyList<string>>> taskRoots,
        FileStream rootLock, string projectDirectory)
    {
        _expected = expected;
        _capture = capture;
        _taskRoots = taskRoots;
        _lock = rootLock;
        ProjectDirectory = projectDirectory;
    }
    /// <summary>Acquires before writing and verifies once more before mutation.</summary>
    public static async Task<LibraryInstallationLease> AcquireAsync(
        KicadSessionContext expected,
        Func<CancellationToken, Task<KicadSessionContext>> captureCurrent,
        Func<CancellationToken, Task<IReadOnlyList<string>>> taskWorkspaceRoots,
        string privateLockDirectory, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(expected);
        ArgumentNullException.ThrowIfNull(captureCurrent);
        ArgumentNullException.ThrowIfNull(taskWorkspaceRoots);
        ValidateSavedBinding(expected);
        // The project root comes from the expected project file's directory, and EnsureValidAsync
        // later requires the current session to resolve to the same root.
        var root = LibraryProjectFiles.Root(Path.GetDirectoryName(expected.ProjectFile));
        if (!Path.IsPathFullyQualified(privateLockDirectory))
            throw LibraryProjectFiles.Unsafe();
        var lockRoot = Path.GetFullPath(privateLockDirectory);
        // CheckLinks runs both before and after CreateDirectory, so the directory is examined
        // again once it exists.
        LibraryProjectFiles.CheckLinks(lockRoot);
        Directory.CreateDirectory(lockRoot);
        LibraryProjectFiles.CheckLinks(lockRoot);
        // The lock file name is a hash of the project root's UTF-8 bytes; on Windows the root is
        // upper-cased first, so spellings that differ only in case share one lock.
        var lockPath = LibraryProjectFiles.Within(lockRoot,
            LibraryProjectFiles.Hash(LibraryCadSyntax.StrictUtf8.GetBytes(
                OperatingSystem.IsWindows() ? root.ToUpperInvariant() : root)) + ".lock");
        var attempts = 0;
        FileStream rootLock;
        // Opening with FileShare.None throws IOException while another holder has the file open.
        // 200 failures end in the busy error after 199 waits of 50 ms, roughly 10 seconds, and
        // cancellation is checked before every attempt.
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                rootLock = new FileStream(lockPath, FileMode.OpenOrCreate,
                    FileAccess.ReadWrite, FileShare.None);
                break;
            }
            catch (IOException)
            {
                if (++attempts >= 200)
                    throw new PluginException(
                        "Another library setup owns this receiving project. Retry after it finishes.",
                        errorCode: "library_installation_busy");
                await Task.Delay(50, cancellationToken).ConfigureAwait(false);
            }
        }
        var lease = new LibraryInstallationLease(expected, captureCurrent,
            taskWorkspaceRoots, rootLock, root);
        // If the first validation fails, the lease is disposed so the lock file is released before
        // the exception propagates.
        try { await lease.EnsureValidAsync(cancellationToken).ConfigureAwait(false); return lease; }
        catch { await lease.DisposeAsync().ConfigureAwait(false); throw; }
    }
    /// <summary>Rechecks the exact editor/document and refuses a visible task owner.</summary>
    public async Task EnsureValidAsync(CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_lock is null, this);
        var current = await _capture(cancellationToken).ConfigureAwait(false);
        ValidateSavedBinding(current);
        // The freshly captured session must name the same identity, editor kind, project file and
        // document file as the one the lease was created for.
        if (current.Identity != _expected.Identity
            || current.Editor != _expected.Editor
            || !Files.SamePath(current.ProjectFile, _expected.ProjectFile)
            || !Files.SamePath(current.DocumentFile, _expected.DocumentFile))
            throw new PluginException(
                "The receiving KiCad document changed. Prepare installation again from its editor.",
                errorCode: "library_receiving_editor_changed");
        if (!Files.SamePath(LibraryProjectFiles.Root(Path.GetDirectoryName(current.ProjectFile)), ProjectDirectory))
            throw LibraryProjectFiles.Unsafe();
        // A task root blocks the lease when it equals the project directory or is an ancestor of
        // it. For example, task root /work and project /work/board give the prefix "/work/", so
        // the lease is refused. Trailing separators are trimmed so the appended separator isn't
        // doubled.
        foreach (var owned in await _taskRoots(cancellationToken).ConfigureAwait(false))
        {
            var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(owned));
            if (Files.SamePath(root, ProjectDirectory)
                || ProjectDirectory.StartsWith(root + Path.DirectorySeparatorChar,
                    OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase
                    : StringComparison.Ordinal))
                throw new PluginException(
                    "This receiving project belongs to a companion task. Use that task's current Access and workspace write lease.",
                    errorCode: "library_task_write_lease_required");
        }
    }
    /// <summary>
    /// Only the two library tables, the lock JSON and paths under "torlavo-library/" are accepted.
    /// Validation is repeated immediately before the absolute path is returned, so a change of
    /// editor or task ownership since acquisition is caught at write time.
    /// </summary>
    internal async Task<string> BeforePublishAsync(string relativePath, CancellationToken cancellationToken)
    {
        // Only the two library tables, the lock file and paths under the torlavo-library folder
        // may be published through this lease.
        if (relativePath is not ("sym-lib-table" or "fp-lib-table" or "torlavo-library.lock.json")
            && !relativePath.StartsWith("torlavo-library/", StringComparison.Ordinal))
            throw LibraryProjectFiles.Unsafe();
        await EnsureValidAsync(cancellationToken).ConfigureAwait(false);
        return LibraryProjectFiles.Within(ProjectDirectory, relativePath);
    }
    /// <summary>
    /// Requires a compatible KiCad version and a non-blank identity of at most 256 characters. The
    /// editor must be schematic or PCB. Both paths must be fully qualified existing files with
    /// extensions matching the editor and must sit in the same directory. After that, both files
    /// are passed to CheckLinks.
    /// </summary>
    static void ValidateSavedBinding(KicadSessionContext context)
    {
        RequireCompatibleEditor(context);
        if (string.IsNullOrWhiteSpace(context.Identity) || context.Identity.Length > 256
            || context.Editor is not (EditorKind.Schematic or EditorKind.Pcb)
            || !Path.IsPathFullyQualified(context.ProjectFile)
            || !Path.IsPathFullyQualified(context.DocumentFile)
            || !string.Equals(Path.GetExtension(context.ProjectFile), ".kicad_pro",
                StringComparison.OrdinalIgnoreCase)
            || !string.Equals(Path.GetExtension(context.DocumentFile),
                context.Editor == EditorKind.Schematic ? ".kicad_sch" : ".kicad_pcb",
                StringComparison.OrdinalIgnoreCase)
            || !File.Exists(context.ProjectFile) || !File.Exists(context.DocumentFile)
            || !Files.SamePath(
                Path.GetDirectoryName(context.ProjectFile), Path.GetDirectoryName(context.DocumentFile)))
            throw new PluginException(
                "Save the receiving project and launch Companion from its exact KiCad editor before installing libraries.",
                errorCode: "library_receiving_project_required");
        LibraryProjectFiles.CheckLinks(context.ProjectFile);
        LibraryProjectFiles.CheckLinks(context.DocumentFile);
    }
    /// <summary>Rejects unsupported KiCad project-table semantics at an authorization boundary.</summary>
    public static void RequireCompatibleEditor(KicadSessionContext? context)
    {
        // A null context, a version string that Version.TryParse rejects (such as "10.0.4-rc1") or
        // a version below 10.0.4 is refused; "10.1" parses to 10.1 and passes.
        if (context is not { } capturedContext
            || !Version.TryParse(capturedContext.Version, out var version)
            || version < new Version(10, 0, 4))
            throw new PluginException(
                "Cloud library insertion and native setup require KiCad 10.0.4 or newer. Launch Companion from a compatible saved editor.",
                errorCode: "library_editor_unsupported");
    }
    public async ValueTask DisposeAsync()
    {
        // Interlocked.Exchange lets only the first of several DisposeAsync calls obtain the stream
        // and close it, and later calls do nothing.
        var rootLock = Interlocked.Exchange(ref _lock, null);
        if (rootLock is not null) await rootLock.DisposeAsync().ConfigureAwait(false);
    }
}
