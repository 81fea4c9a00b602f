/*
 * Keeps each task as one JSON record file and derives workspace state from Git output plus SHA-256
 * hashes of the listed files. The three creation paths validate their input and prepare a
 * workspace. The Git-backed ones capture a snapshot as the task's baseline, and all three store
 * the new record through SaveNewAsync. Later record changes go through UpdateAsync, which rereads
 * the stored record under _gate, applies a change function and writes the result. File changes go
 * through AcquireWriteLeaseAsync, whose per-task semaphore stays held by the returned
 * WorkspaceWriteLease until it is disposed. The lease compares the record's access revision and
 * expected-state fingerprint with the live state, and CompleteAsync stores the new state.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TorlaVo.KiCad.Core.Companion;

/// <summary>
/// Keeps the companion tasks: one JSON record per task under RootDirectory/tasks, the task's Git
/// workspace (the repository itself, or a worktree under RootDirectory/worktrees), its baseline
/// and expected workspace state, and its event history. Record updates are serialized; writes to a
/// task's files go through a WorkspaceWriteLease.
/// </summary>
public sealed partial class CompanionTaskStore
{
    /// <summary>
    /// Serializes record read-modify-write across all tasks of this store instance; GetAsync,
    /// UpdateAsync and SaveNewAsync wait on it, while ReadSnapshotAsync and ListAsync read without
    /// it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// One writer semaphore per task id, created on the first lease request; a lease that is handed
    /// out owns the wait until its DisposeAsync releases it.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, SemaphoreSlim> _writers = new();
    private readonly WorkspaceGit _git;

    public CompanionTaskStore(string? rootDirectory = null)
    {
        // Without an argument the root is the "companion" folder under Settings.DirectoryPath;
        // GetFullPath makes a relative root absolute.
        RootDirectory = Path.GetFullPath(rootDirectory ?? Path.Combine(Settings.DirectoryPath, "companion"));
        // Creates the root and its tasks folder up front, so ListAsync can enumerate them without
        // an existence check.
        Directory.CreateDirectory(TaskDirectory);
        _git = new WorkspaceGit(RootDirectory);
    }

    public string RootDirectory { get; }

    public string PendingProposalDirectory => Path.Combine(RootDirectory, "pending-proposals");

    public string AttachmentDirectory => Path.Combine(RootDirectory, "attachments");

    private string TaskDirectory => Path.Combine(RootDirectory, "tasks");

    private string WorktreeDirectory => Path.Combine(RootDirectory, "worktrees");

    /// <summary>
    /// Every task, most recently updated first.
    /// </summary>
    public async Task<IReadOnlyList<CompanionTaskRecord>> ListAsync(CancellationToken cancellationToken = default)
    {
        var tasks = new List<CompanionTaskRecord>();
        foreach (var file in Directory.EnumerateFiles(TaskDirectory, "*.json"))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Only names that are exactly 32 hex digits, matching RecordPath's "N" naming, count
            // as task records; other JSON files in the folder are skipped.
            if (Guid.TryParseExact(Path.GetFileNameWithoutExtension(file), "N", out var id))
                tasks.Add(await ReadSnapshotAsync(id, cancellationToken).ConfigureAwait(false));
        }
        // UpdatedAt is stamped by every UpdateAsync, so the most recently changed task comes
        // first.
        return tasks.OrderByDescending(task => task.UpdatedAt).ToList();
    }

    public async Task<CompanionTaskRecord> GetAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // Waiting on the gate means a read never lands between another caller's read and write
        // inside UpdateAsync.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { return await ReadSnapshotAsync(id, cancellationToken).ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// The stored record as it is now, read without waiting for pending updates.
    /// </summary>
    public async Task<CompanionTaskRecord> ReadSnapshotAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var path = RecordPath(id);
        if (!File.Exists(path)) throw new PluginException("This task no longer exists. Reload the task list.");
        try
        {
            var task = JsonSerializer.Deserialize<CompanionTaskRecord>(
                await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false), CloudTransport.Json);
            // The stored Id must equal the id in the file name, so a record file copied or renamed
            // under another id is rejected.
            return task is not null && task.Id == id ? task : throw new PluginException("The saved task record is invalid.");
        }
        catch (JsonException) { throw new PluginException("The saved task record is invalid."); }
    }

    /// <summary>
    /// A task on an existing saved design. In place, the task works in the repository on its
    /// current branch; as a worktree, it gets TargetBranch, started at BaseRef (or HEAD), checked
    /// out under the store.
    /// </summary>
    public async Task<CompanionTaskRecord> CreateAsync(TaskCreateRequest request, CancellationToken cancellationToken = default)
    {
        RequireTitleAndKind(request.Title, request.Kind);
        // The top level is asked of Git from RepositoryPath, so a file or subfolder inside the
        // repository also resolves to its root; a failing command yields null.
        var toplevel = await TextAsync(request.RepositoryPath, cancellationToken, "rev-parse", "--show-toplevel")
            ?? throw new PluginException("Choose a saved design inside a Git repository.");
        var repository = Path.GetFullPath(toplevel);
        // The project file is kept relative to the repository root, with '/' separators.
        string? projectFile = request.ProjectFile is null ? null : Relative(repository, request.ProjectFile);
        var id = Guid.NewGuid();
        string workspace, branch, baseCommit;
        if (request.Mode == CompanionWorkspaceMode.Worktree)
        {
            branch = request.TargetBranch.Trim();
            // The exit code of check-ref-format decides validity; a whitespace-only name is
            // trimmed to empty and refused before Git is asked.
            if (branch.Length == 0 || (await _git.RunAsync(repository, false, cancellationToken, ["check-ref-format", "--branch", branch])).ExitCode != 0)
                throw new PluginException("Enter a valid new branch name for the task.");
            // Appending "^{commit}" resolves tags and other references to a commit; an empty
            // BaseRef resolves "HEAD^{commit}", and an unknown one makes rev-parse fail quietly so
            // TextAsync returns null.
            baseCommit = await TextAsync(repository, cancellationToken, "rev-parse", "--verify", "--quiet", (request.BaseRef is { Length: > 0 } reference ? reference : "HEAD") + "^{commit}")
                ?? throw new PluginException("The base reference does not name a commit. Commit the saved design first.");
            // Each worktree gets its own folder named by the new task id, so two tasks never share
            // a worktree path.
            workspace = Path.Combine(WorktreeDirectory, id.ToString("N"));
            Directory.CreateDirectory(WorktreeDirectory);
            // "worktree add -b" creates TargetBranch at baseCommit and checks it out in the new
            // folder; Git refuses if the branch already exists.
            await _git.RunAsync(repository, true, cancellationToken, ["worktree", "add", "-b", branch, workspace, baseCommit]).ConfigureAwait(false);
        }
        else
        {
            workspace = repository;
            // In place, the baseline commit is the repository's current HEAD; a repository without
            // commits makes rev-parse fail and the task is refused.
            baseCommit = await TextAsync(repository, cancellationToken, "rev-parse", "--verify", "--quiet", "HEAD")
                ?? throw new PluginException("Commit the saved design to Git before creating a task.");
            // On a detached HEAD, symbolic-ref exits nonzero, so the stored branch is empty.
            branch = await TextAsync(repository, cancellationToken, "symbolic-ref", "--short", "-q", "HEAD") ?? "";
        }
        // Captured after any worktree checkout, so a worktree task's baseline is the checked-out
        // base commit.
        var baseline = await CaptureAsync(workspace, cancellationToken).ConfigureAwait(false);
        var now = DateTimeOffset.UtcNow;
        // Baseline and ExpectedState start as the same snapshot, and AccessRevision starts at 1,
        // which leases compare against.
        return await SaveNewAsync(new CompanionTaskRecord
        {
            Id = id,
            Title = request.Title.Trim(),
            Kind = request.Kind,
            Mode = request.Mode,
            RepositoryPath = repository,
            WorkspacePath = workspace,
            Branch = branch,
            BaseCommit = baseCommit,
            ProjectFile = projectFile,
            SessionBinding = request.SessionBinding,
            Status = CompanionTaskStatus.Idle,
            AccessRevision = 1,
            Baseline = baseline,
            ExpectedState = baseline,
            CreatedAt = now,
            UpdatedAt = now,
            Events = [new CompanionTaskEvent(now, "created", $"Task created on {branch} at {baseCommit}.")],
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Creates ParentDirectory/ProjectName as a new repository holding a blank KiCad project,
    /// commits it as the baseline and opens an in-place task on it.
    /// </summary>
    public async Task<CompanionTaskRecord> CreateDesignAsync(NewDesignTaskRequest request, CancellationToken cancellationToken = default)
    {
        RequireTitleAndKind(request.Title, request.Kind);
        var name = request.ProjectName.Trim();
        // The name must be 1 to 100 characters, a single path segment, free of invalid file-name
        // characters and not start with '.'; for "boards/amp", GetFileName gives "amp", so it is
        // refused.
        if (name.Length is 0 or > 100 || name != Path.GetFileName(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.StartsWith('.'))
            throw new PluginException("Enter a project name that is a single valid folder name.");
        if (!Path.IsPathFullyQualified(request.ParentDirectory) || !Directory.Exists(request.ParentDirectory))
            throw new PluginException("Choose an existing folder for the new design.");
        var folder = Path.Combine(Path.GetFullPath(request.ParentDirectory), name);
        // Any existing file or folder with that name stops creation before anything is written.
        if (Path.Exists(folder)) throw new PluginException("A file or folder with this project name already exists. Existing files were preserved.");
        Directory.CreateDirectory(folder);
        // Starter files whose key starts with "design." take the project name: with name "amp",
        // "design.kicad_sch" becomes "amp.kicad_sch". The quoted "design.kicad_pro" inside file
        // text becomes the JSON-serialized new name, so quotes and escaping stay valid.
        var files = Workspace.StarterFiles().ToDictionary(
            pair => pair.Key.StartsWith("design.", StringComparison.Ordinal) ? name + pair.Key["design".Length..] : pair.Key,
            pair => pair.Value.Replace("\"design.kicad_pro\"", JsonSerializer.Serialize(name + ".kicad_pro"), StringComparison.Ordinal));
        foreach (var (file, text) in files)
            await File.WriteAllTextAsync(Path.Combine(folder, file), text, cancellationToken).ConfigureAwait(false);
        // Init, add exactly the starter files and commit, so the CreateAsync call below finds a
        // HEAD commit to use as baseline.
        await _git.RunAsync(folder, true, cancellationToken, ["init", "--quiet"]).ConfigureAwait(false);
        await _git.RunAsync(folder, true, cancellationToken, ["add", "--", .. files.Keys]).ConfigureAwait(false);
        await _git.RunAsync(folder, true, cancellationToken, ["commit", "--quiet", "-m", "Create KiCad project with TorlaVo Companion"]).ConfigureAwait(false);
        // The new repository is used in place, with no target branch.
        return await CreateAsync(new TaskCreateRequest(request.Title, folder, CompanionWorkspaceMode.Direct, "",
            ProjectFile: Path.Combine(folder, name + ".kicad_pro"), Kind: request.Kind), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A chat task beside a parent task, working in the same workspace from the parent's expected
    /// state.
    /// </summary>
    public async Task<CompanionTaskRecord> CreateChildChatAsync(Guid parentId, string title, CancellationToken cancellationToken = default)
    {
        RequireTitleAndKind(title, CompanionTaskKinds.Chat);
        // Read under the gate, then saved separately; the child copies every other parent field,
        // including repository, workspace, branch and ExpectedState.
        var parent = await GetAsync(parentId, cancellationToken).ConfigureAwait(false);
        var now = DateTimeOffset.UtcNow;
        // Access is reset to AskForApproval with revision 1, and the child's baseline is the
        // parent's expected state, or its baseline when none was recorded.
        return await SaveNewAsync(parent with
        {
            Id = Guid.NewGuid(),
            Title = title.Trim(),
            Kind = CompanionTaskKinds.Chat,
            ParentTaskId = parent.Id,
            Status = CompanionTaskStatus.Idle,
            AccessMode = CompanionAccessMode.AskForApproval,
            AccessRevision = 1,
            Baseline = parent.ExpectedState ?? parent.Baseline,
            RemovedAt = null,
            CreatedAt = now,
            UpdatedAt = now,
            Events = [new CompanionTaskEvent(now, "created", $"Chat created from task {parent.Id:D}.")],
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Appends one event; UpdateAsync stamps UpdatedAt.
    /// </summary>
    public Task<CompanionTaskRecord> RecordEventAsync(Guid id, string kind, string message, CancellationToken cancellationToken = default) =>
        UpdateAsync(id, task => task with { Events = [.. task.Events, new CompanionTaskEvent(DateTimeOffset.UtcNow, kind, message)] },
            cancellationToken);

    /// <summary>
    /// Empty attachment or mention lists are stored as null, so plain messages carry neither.
    /// </summary>
    public Task<CompanionTaskRecord> RecordUserInputAsync(Guid id, string message, IReadOnlyList<CompanionAttachment>? attachments,
        IReadOnlyList<CompanionMentionReference>? mentions, CancellationToken cancellationToken = default) =>
        UpdateAsync(id, task => task with
        {
            Events = [.. task.Events, new CompanionTaskEvent(DateTimeOffset.UtcNow, "user", message,
                attachments is { Count: > 0 } ? attachments : null, mentions is { Count: > 0 } ? mentions : null)]
        }, cancellationToken);

    /// <summary>
    /// Stops the task; it must be reviewed (AcceptCurrentStateAsync) before another AI turn.
    /// </summary>
    public Task<CompanionTaskRecord> CancelAsync(Guid id, CancellationToken cancellationToken = default) =>
        UpdateAsync(id, task => task with
        {
            Status = CompanionTaskStatus.Canceled,
            Events = [.. task.Events, new CompanionTaskEvent(DateTimeOffset.UtcNow, "cancelled", "Task cancelled by the user.")]
        }, cancellationToken);

    /// <summary>
    /// The workspace's Git head, branch, index and file hashes as they are now.
    /// </summary>
    public async Task<WorkspaceSnapshot> ReadCurrentStateAsync(Guid id, CancellationToken cancellationToken = default) =>
        await CaptureAsync((await ReadSnapshotAsync(id, cancellationToken).ConfigureAwait(false)).WorkspacePath, cancellationToken)
            .ConfigureAwait(false);

    /// <summary>
    /// Makes the current workspace state the expected one and returns the task to Idle; the
    /// original baseline is kept. With expectedFingerprint, a state other than the reviewed one is
    /// refused.
    /// </summary>
    public async Task<CompanionTaskRecord> AcceptCurrentStateAsync(Guid id, CancellationToken cancellationToken = default,
        string? expectedFingerprint = null)
    {
        // Captured before the gate is taken; the fingerprint comparison is what ties acceptance to
        // the state that was reviewed.
        var state = await ReadCurrentStateAsync(id, cancellationToken).ConfigureAwait(false);
        if (expectedFingerprint is not null && state.Fingerprint != expectedFingerprint)
            throw new PluginException("The workspace changed after it was reviewed. Review it again.");
        // Only ExpectedState, Status and the event list change; Baseline stays as it was.
        return await UpdateAsync(id, task => task with
        {
            ExpectedState = state,
            Status = CompanionTaskStatus.Idle,
            Events = [.. task.Events, new CompanionTaskEvent(DateTimeOffset.UtcNow, "state_accepted",
                $"Current workspace state accepted ({state.Head}, {state.FileHashes.Count} files).")]
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// One writer per task at a time. With expectedAccessRevision, a task whose access changed
    /// since then is refused; a read-only task always is.
    /// </summary>
    public async Task<WorkspaceWriteLease> AcquireWriteLeaseAsync(Guid id, CancellationToken cancellationToken = default,
        long? expectedAccessRevision = null)
    {
        // The semaphore allows one holder, so a second lease request for the same task waits until
        // the first lease is disposed.
        var writer = _writers.GetOrAdd(id, _ => new SemaphoreSlim(1, 1));
        await writer.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var task = await ReadSnapshotAsync(id, cancellationToken).ConfigureAwait(false);
            // Without expectedAccessRevision the lease takes the current revision, so it only
            // fails for a removed task or a mode that allows no changes. The project directory is
            // the folder of ProjectPath when set, otherwise the workspace root.
            var lease = new WorkspaceWriteLease(this, id, expectedAccessRevision ?? task.AccessRevision, writer,
                task.ProjectPath is { } project ? Path.GetDirectoryName(project)! : task.WorkspacePath);
            lease.RequireAccess(task);
            return lease;
        }
        catch
        {
            writer.Release();
            throw;
        }
    }

    internal async Task<CompanionTaskRecord> UpdateAsync(Guid id, Func<CompanionTaskRecord, CompanionTaskRecord> change,
        CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The change function receives the freshly read record, and the UpdatedAt set
            // afterwards overrides any value the change set.
            var task = change(await ReadSnapshotAsync(id, cancellationToken).ConfigureAwait(false)) with { UpdatedAt = DateTimeOffset.UtcNow };
            Files.WriteJson(RecordPath(id), task);
            return task;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Head, branch, a hash of the index and the SHA-256 of every tracked or unignored file, with
    /// one fingerprint over all of them.
    /// </summary>
    internal async Task<WorkspaceSnapshot> CaptureAsync(string workspace, CancellationToken cancellationToken)
    {
        // Head is empty in a repository without commits, and branch is empty on a detached HEAD.
        var head = await TextAsync(workspace, cancellationToken, "rev-parse", "--verify", "--quiet", "HEAD") ?? "";
        var branch = await TextAsync(workspace, cancellationToken, "symbolic-ref", "--short", "-q", "HEAD") ?? "";
        // The raw staged listing (mode, object id, stage, path) is hashed whole, so staging or
        // unstaging alone changes the fingerprint.
        var index = (await _git.RunAsync(workspace, true, cancellationToken, ["ls-files", "--stage", "-z"]).ConfigureAwait(false)).Output;
        // Tracked plus untracked-but-not-ignored files, NUL-separated so names with spaces or
        // newlines split correctly.
        var listed = (await _git.RunAsync(workspace, true, cancellationToken, ["ls-files", "-z", "--cached", "--others", "--exclude-standard"])
            .ConfigureAwait(false)).Output.Split('\0', StringSplitOptions.RemoveEmptyEntries);
        var hashes = new Dictionary<string, string>(StringComparer.Ordinal);
        // Duplicates are removed and paths sorted ordinally, so the fingerprint does not depend on
        // Git's output order.
        foreach (var relative in listed.Distinct().Order(StringComparer.Ordinal))
        {
            var path = Files.Within(workspace, relative);
            // A tracked file deleted from disk, or a link, gets no hash, so the deletion still
            // shows as a missing entry.
            if (File.Exists(path) && !Files.IsLink(path))
                hashes[relative] = Convert.ToHexStringLower(SHA256.HashData(await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false)));
        }
        var indexHash = Files.Hash(index);
        // Lines of head, branch and index hash, then one "path\0hash\n" per file; a file
        // "a.kicad_sch" with hash h adds "a.kicad_sch\0h\n", so any content, set, head, branch or
        // staging difference changes the result.
        var fingerprint = Files.Hash(head + "\n" + branch + "\n" + indexHash + "\n" +
            string.Concat(hashes.Select(pair => pair.Key + "\0" + pair.Value + "\n")));
        return new WorkspaceSnapshot(head, branch, indexHash, hashes, fingerprint, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Writes without rereading, since the record is new; the gate keeps it from overlapping an
    /// UpdateAsync.
    /// </summary>
    private async Task<CompanionTaskRecord> SaveNewAsync(CompanionTaskRecord task, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            Files.WriteJson(RecordPath(task.Id), task);
            return task;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Git failure becomes null instead of an exception; success output is trimmed of its trailing
    /// newline.
    /// </summary>
    private async Task<string?> TextAsync(string directory, CancellationToken cancellationToken, params string[] arguments)
    {
        var result = await _git.RunAsync(directory, false, cancellationToken, arguments).ConfigureAwait(false);
        return result.ExitCode == 0 ? result.Output.Trim() : null;
    }

    /// <summary>
    /// The "N" form matches the names ListAsync accepts.
    /// </summary>
    private string RecordPath(Guid id) => Path.Combine(TaskDirectory, id.ToString("N") + ".json");

    private static string Relative(string repository, string file)
    {
        var relative = Path.GetRelativePath(repository, Path.GetFullPath(file));
        Files.Within(repository, relative);
        // Stored with '/' separators whatever the platform's separator is.
        return relative.Replace('\\', '/');
    }

    private static void RequireTitleAndKind(string title, string kind)
    {
        // The title counts after trimming, so it must be 1 to 200 non-blank characters.
        if (string.IsNullOrWhiteSpace(title) || title.Trim().Length > 200)
            throw new PluginException("Enter a task title of at most 200 characters.");
        if (!CompanionTaskKinds.IsAvailable(kind)) throw new PluginException("Choose a supported task kind.");
    }
}

/// <summary>
/// The right to change one task's saved files, held until disposed. It checks that the task's
/// access has not changed and that the workspace is still in its expected state, and records the
/// completed change as the new expected state. Library installations publish into the task's
/// project folder through it.
/// </summary>
public sealed class WorkspaceWriteLease : IAsyncDisposable, ILibraryInstallationTarget
{
    private readonly CompanionTaskStore _store;
    private readonly Guid _id;
    /// <summary>
    /// Fixed when the lease is made; every access check compares the stored revision with this
    /// value.
    /// </summary>
    private readonly long _accessRevision;
    /// <summary>
    /// Set to null on dispose, so the task's semaphore is released only once.
    /// </summary>
    private SemaphoreSlim? _writer;

    internal WorkspaceWriteLease(CompanionTaskStore store, Guid id, long accessRevision, SemaphoreSlim writer, string projectDirectory)
    {
        _store = store;
        _id = id;
        _accessRevision = accessRevision;
        _writer = writer;
        ProjectDirectory = projectDirectory;
    }

    public string ProjectDirectory { get; }

    /// <summary>
    /// Rechecks access before each file is published and returns its path inside the project.
    /// </summary>
    public async Task<string> BeforePublishAsync(string relativePath, CancellationToken cancellationToken)
    {
        // Access is reread from the stored record before each file, so an access change part-way
        // through an installation stops the files after it.
        await EnsureCurrentAccessAsync(cancellationToken).ConfigureAwait(false);
        return Files.Within(ProjectDirectory, relativePath);
    }

    /// <summary>
    /// Reads the record without the store gate.
    /// </summary>
    public async Task EnsureCurrentAccessAsync(CancellationToken cancellationToken = default) =>
        RequireAccess(await _store.ReadSnapshotAsync(_id, cancellationToken).ConfigureAwait(false));

    /// <summary>
    /// Access as above, and the workspace exactly in the task's expected state.
    /// </summary>
    public async Task EnsureValidAsync(CancellationToken cancellationToken = default)
    {
        var task = await _store.ReadSnapshotAsync(_id, cancellationToken).ConfigureAwait(false);
        RequireAccess(task);
        // A task with no expected state skips the fingerprint comparison; otherwise the full
        // workspace is hashed again and must match exactly.
        if (task.ExpectedState is { } expected &&
            (await _store.CaptureAsync(task.WorkspacePath, cancellationToken).ConfigureAwait(false)).Fingerprint != expected.Fingerprint)
            throw new PluginException("The task's saved files or Git state changed outside Companion. Review / resume the task first.");
    }

    /// <summary>
    /// Records the change with its summary and makes the resulting workspace the expected state.
    /// </summary>
    public async Task<CompanionTaskRecord> CompleteAsync(string summary, CancellationToken cancellationToken = default)
    {
        var task = await _store.ReadSnapshotAsync(_id, cancellationToken).ConfigureAwait(false);
        // Captured before the gate is taken; UpdateAsync then applies to the current record, so
        // events added meanwhile are kept.
        var state = await _store.CaptureAsync(task.WorkspacePath, cancellationToken).ConfigureAwait(false);
        return await _store.UpdateAsync(_id, current => current with
        {
            ExpectedState = state,
            Events = [.. current.Events, new CompanionTaskEvent(DateTimeOffset.UtcNow, "change_applied", summary)]
        }, cancellationToken).ConfigureAwait(false);
    }

    public ValueTask DisposeAsync()
    {
        // Exchange hands the semaphore to only one caller, so repeated disposal is harmless and
        // the next waiting lease for the task proceeds.
        Interlocked.Exchange(ref _writer, null)?.Release();
        return ValueTask.CompletedTask;
    }

    internal void RequireAccess(CompanionTaskRecord task)
    {
        // Any one of a changed revision, a removed task or a mode that allows no changes refuses
        // the lease.
        if (task.AccessRevision != _accessRevision || task.RemovedAt is not null || !CompanionAccessPolicy.AllowsChanges(task.AccessMode))
            throw new PluginException("Task access changed after this change was prepared. Prepare it again.");
    }
}
