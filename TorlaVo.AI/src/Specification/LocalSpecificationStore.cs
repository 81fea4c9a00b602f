/*
 * Keeps one design workflow's specification draft as a directory of files under the project's
 * .torlavo/design-workflows folder, and changes it through publishes that can be recovered after a
 * crash. Every mutating path takes an exclusive lock file and runs RecoverPending to settle any
 * earlier interrupted write. It then writes a small journal holding tree hashes of the before and
 * after states, stages the new files under a pending directory, and moves directories or a single
 * file into place before deleting the pending files and the journal. If a process stops midway,
 * PlanRecovery compares the live tree with the journaled hashes to decide whether to keep the
 * published save, keep the old draft or restore a backup, and RecoverPending archives the
 * leftovers. Edits go through a design transaction coordinator using nested precondition, verifier
 * and participant classes, while the continue, fork and transfer paths build the local draft from
 * a Git repository for the same workflow.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Changes;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Serialization;
using TorlaVo.AI.Design.Transactions;
using TorlaVo.Specification;
using TorlaVo.Specification.Transport;

namespace TorlaVo.AI.Specification;

/// <summary>
/// An instance holds only paths and an observer, so every method re-reads the disk; separate
/// instances for one workflow are kept apart by the lock file, not by shared memory.
/// </summary>
public sealed class LocalSpecificationStore
{
    private readonly string _projectDirectory;
    private readonly string _workflowPath;
    /// <summary>
    /// These are dot-prefixed siblings of the live directory: the pending directory holds the
    /// staged after files and the before backup, the lock file is the write lease, and the journal
    /// names the transaction being published.
    /// </summary>
    private readonly string _pendingPath;
    private readonly string _lockPath;
    private readonly string _workflowId;
    private readonly string _journalPath;
    /// <summary>
    /// Called at each storage boundary, for example after the stage is written or the live tree is
    /// published; null disables it, and every call site uses ?. so nothing else depends on it.
    /// </summary>
    private readonly Action<SpecificationStorageBoundary>? _observe;
    /// <summary>
    /// Creates the local draft from a frozen baseline held in Git and can be repeated per
    /// operationId: a receipt recorded for the same baseline and operation is reused instead of
    /// continuing again. The lease is taken with createContainer because the design-workflows
    /// folder may not exist yet.
    /// </summary>
    public TorlaVo.Git.Specification.SpecificationCheckpoint ContinueBaseline(
        SpecificationBaselineIdentity baseline,
        Guid operationId)
    {
        // The project root is two levels above the design-workflows directory. For example,
        // project/.torlavo/design-workflows/id resolves to project.
        TorlaVo.Git.Specification.SpecificationGitRepository gitRepository = new(
            Directory.GetParent(Path.GetDirectoryName(_workflowPath)!)!.Parent!.FullName,
            _workflowId);
        using FileStream? writeLease = AcquireLease(createContainer: true);
        // Settles any interrupted publish first, so the existence check below sees the live
        // directory in its settled state.
        RecoverPending();
        TorlaVo.Git.Specification.SpecificationCheckpoint? existing =
            gitRepository.ReadContinuationReceipt(baseline, operationId);
        // An existing live draft is accepted only when this exact operation already ran; the
        // earlier checkpoint is then returned without touching any files, so a retried call
        // succeeds.
        if (Directory.Exists(_workflowPath))
        {
            return existing ?? throw new InvalidOperationException(
                "A local draft already exists. Open it before continuing this design.");
        }

        // Reusing an existing receipt covers a run that advanced Git but stopped before publishing
        // the local directory; the files are then rebuilt below from the draft tip.
        TorlaVo.Git.Specification.SpecificationCheckpoint checkpoint = existing
            ?? gitRepository.ContinueBaseline(baseline, operationId);
        _observe?.Invoke(SpecificationStorageBoundary.DraftRefContinued);
        // The draft tip is read back rather than taken from the checkpoint, so the local directory
        // matches whatever the draft ref points at now.
        string draftTip = gitRepository.GetDraftTip()
            ?? throw new InvalidOperationException(
                "The continued draft was removed. Refresh the project catalogue.");
        CreateRecovered(gitRepository.Read(draftTip));
        return checkpoint;
    }
    /// <summary>
    /// Serialized to the journal file before any staged file exists. BeforeTree and AfterTree are
    /// TreeHash values, and BeforeTree is null exactly when Kind is create, which PlanRecovery
    /// enforces.
    /// </summary>
    private sealed record StorageJournal(
        string Schema,
        string WorkflowId,
        string TransactionId,
        string Kind,
        string? BeforeTree,
        string AfterTree);

    /// <summary>
    /// Outcome is one of retained-save, retained-draft, restored-draft or cancelled-create;
    /// RestoreBackup is true only for restored-draft, where the pending before directory is moved
    /// back to the live path.
    /// </summary>
    private sealed record RecoveryPlan(
        StorageJournal Journal,
        string Outcome,
        bool RestoreBackup);

    /// <summary>
    /// Strict settings for reading the journal: unknown properties and missing constructor
    /// parameters fail deserialization, and MaxDepth 8, together with PlanRecovery's 8192-byte cap,
    /// bounds the input the parser accepts.
    /// </summary>
    private static readonly JsonSerializerOptions JournalOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true,
        MaxDepth = 8
    };

    /// <summary>
    /// Only computes paths; nothing on disk is touched until a method takes the lease.
    /// </summary>
    public LocalSpecificationStore(
        string projectDirectory,
        string workflowId,
        Action<SpecificationStorageBoundary>? observe = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectDirectory);
        ArgumentException.ThrowIfNullOrWhiteSpace(workflowId);
        // The earlier null-or-whitespace check rules out the empty string, so valid IDs have 1 to
        // 80 characters. Restricting them to ASCII letters, digits, hyphens and underscores keeps
        // separators and dots out of the paths built below.
        if (workflowId.Length > 80 || !workflowId.All(character =>
                char.IsAsciiLetterOrDigit(character) || character is '-' or '_'))
        {
            throw new ArgumentException(
                "Workflow ID must use 1–80 ASCII letters, digits, hyphens or underscores.",
                nameof(workflowId));
        }
        // For example, project directory /work/p and workflow ID abc give the live path
        // /work/p/.torlavo/design-workflows/abc, with .abc.pending, .abc.lock and
        // .abc.journal.json beside it.
        _projectDirectory = Path.GetFullPath(projectDirectory);
        string designDirectory = Path.Combine(
            _projectDirectory,
            ".torlavo",
            "design-workflows");
        _workflowPath = Path.Combine(designDirectory, workflowId);
        _pendingPath = Path.Combine(
            designDirectory,
            "." + workflowId + ".pending");
        _lockPath = Path.Combine(
            designDirectory,
            "." + workflowId + ".lock");
        _workflowId = workflowId;
        _journalPath = Path.Combine(
            designDirectory,
            "." + workflowId + ".journal.json");
        _observe = observe;
    }

    public string WorkflowPath => _workflowPath;

    /// <summary>
    /// Opening normally recovers first, which may move directories and set LastRecovery.
    /// </summary>
    public SpecificationSnapshot Open() => Open(recover: true);

    public SpecificationSnapshot Open(bool recover)
    {
        using FileStream lease = AcquireLease();
        // With recover false the method moves nothing and instead refuses to read while a journal
        // or pending directory exists, because the live tree may not be in its settled state yet.
        if (recover)
        {
            RecoverPending();
        }
        else if (File.Exists(_journalPath) || Directory.Exists(_pendingPath))
        {
            throw new InvalidOperationException(
                "A pending save is retained. Enable specification editing to recover it, or inspect a saved Git version.");
        }
        // ReadSnapshot throws DirectoryNotFoundException when no draft exists yet.
        return ReadSnapshot(_workflowPath);
    }

    /// <summary>
    /// Creates a new local draft. Inside a Git repository, creation is refused when this workflow
    /// has no draft ref yet but Git still holds tracked drafts or frozen baselines for it, and the
    /// error messages direct the user to continue from one of those instead.
    /// </summary>
    public void Create(SpecificationSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        using FileStream lease = AcquireLease(createContainer: true);
        RecoverPending();
        // This is the same project root the Git-backed methods use: two levels above the
        // design-workflows folder.
        string localProjectPath = Directory.GetParent(Path.GetDirectoryName(_workflowPath)!)!.Parent!.FullName;
        if (LibGit2Sharp.Repository.Discover(localProjectPath) is not null)
        {
            var repository = new TorlaVo.Git.Specification.SpecificationGitRepository(
                localProjectPath,
                _workflowId);
            if (repository.GetDraftTip() is null && repository.TrackedDrafts().Count != 0)
            {
                throw new InvalidOperationException(
                    "Cloned drafts remain. Choose a saved source to continue, or create a different workflow.");
            }
            if (repository.GetDraftTip() is null && repository.Baselines().Count != 0)
            {
                throw new InvalidOperationException(
                    "Frozen specifications remain. Choose a baseline to continue, or create a different workflow.");
            }
        }
        CreateRecovered(snapshot);
    }

    /// <summary>
    /// Shared by Create and by the continue and fork paths, once the lease is held and recovery has
    /// run. The journal is written first, then the whole tree is staged under pending/after and
    /// checked byte for byte before a single directory move publishes it.
    /// </summary>
    private void CreateRecovered(SpecificationSnapshot snapshot)
    {
        // Refusing an existing live directory stops this from replacing a draft; the
        // Directory.Move below would also throw on an existing destination.
        if (Directory.Exists(_workflowPath)) throw new IOException("The workflow already exists.");
        // The journal is written before the pending directory is created, so this method never
        // leaves a pending directory without a journal naming it, a state PlanRecovery refuses to
        // handle.
        BeginJournal("create", null, snapshot);
        string stage = Path.Combine(_pendingPath, "after");
        Directory.CreateDirectory(stage);
        try
        {
            WriteFiles(stage, snapshot.ExportFiles(), CancellationToken.None);
            // Reading the stage back and comparing every file catches a write that did not land
            // exactly as exported, before anything is published.
            RequireExactBase(ReadSnapshot(stage), snapshot);
            _observe?.Invoke(SpecificationStorageBoundary.StageWritten);
            // The whole draft appears in one move. A crash before this line leaves no live
            // directory and recovery reports cancelled-create; a crash after it leaves a live tree
            // matching AfterTree, which recovery keeps.
            Directory.Move(stage, _workflowPath);
            _observe?.Invoke(SpecificationStorageBoundary.LivePublished);
        }
        finally
        {
            // Runs on success and on failure alike, so the stage and journal do not outlive this
            // call unless cleanup itself throws.
            CompleteJournal();
        }
    }

    /// <summary>
    /// Applies a prepared edit through the design transaction coordinator. The edit's Before
    /// snapshot must match the live draft exactly, the participant stages the After files, and on
    /// acceptance the live directory is moved to pending/before and the stage takes its place.
    /// </summary>
    public async Task SaveAsync(
        SpecificationEdit edit,
        IDesignTransactionFaultInjector? faultInjector = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(edit);
        using FileStream lease = AcquireLease();
        RecoverPending();
        // This first comparison rejects a stale edit before any journal is written;
        // DraftPreconditions and the participant's accept step compare again later under the same
        // lease.
        SpecificationSnapshot current = ReadSnapshot(_workflowPath);
        RequireExactBase(current, edit);
        // Because the before hash is recorded, recovery can reverse an interruption after the live
        // tree has been moved to the backup, using pending/before.
        BeginJournal("edit", current, edit.After);
        string stage = Path.Combine(_pendingPath, "after");
        string backupPath = Path.Combine(_pendingPath, "before");
        Directory.CreateDirectory(stage);
        // accepted marks that all transaction steps returned; retainPending marks a failure whose
        // rollback itself failed, when the pending files must be left exactly as they are.
        bool accepted = false;
        bool retainPending = false;
        try
        {
            // The stage starts as a copy of the current draft's files that the edit keeps. The
            // participant writes the edited files over it, and a later publish swaps the whole tree.
            IReadOnlyDictionary<string, byte[]> afterFiles = edit.After.ExportFiles();
            // Files the edit removes are left out here, so once the participant writes the After
            // set, the stage holds exactly After's paths, which DraftVerifier's hash comparison
            // relies on.
            WriteFiles(
                stage,
                current.ExportFiles()
                    .Where(pair => afterFiles.ContainsKey(pair.Key))
                    .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal),
                cancellationToken);
            var participant = new DraftParticipant(
                _workflowPath,
                stage,
                backupPath,
                edit,
                _observe);
            // Builds one executor registration per distinct catalog entry used by the change set;
            // for example, three operations of the same kind yield a single registration.
            DesignOperationExecutorRegistry executorRegistry = new(
                edit.ChangeSet.Operations.Select(static operation =>
                    OperationCatalogV5.GetRequired(operation.OperationKind)).Distinct().Select(static operation =>
                        new DesignOperationExecutorRegistration(
                            operation.OperationKind,
                            operation.OperationVersion,
                            operation.PayloadSchemaId,
                            operation.ExecutorId)).ToArray());
            // The request's root delegate re-reads the live directory on each call rather than
            // returning the snapshot read above, so anything that uses it later sees the current
            // disk.
            var coordinator = new DesignTransactionCoordinator(
                [new ParticipantSnapshotIsolationProvider()]);
            using DesignTransaction transaction = await coordinator.PrepareAsync(
                new DesignTransactionRequest(
                    edit.ChangeSet,
                    () => ReadSnapshot(_workflowPath).Root,
                    executorRegistry,
                    new DraftPreconditions(this, edit),
                    [participant],
                    [
                        new DraftVerifier(stage, edit)
                    ],
                    null,
                    faultInjector,
                    current.GetPredecessorHistory()),
                cancellationToken).ConfigureAwait(false);
            // accepted is set only after all three steps return, so a failure in any of them
            // leaves it false for the cleanup decision below.
            await transaction.PreviewAsync(cancellationToken).ConfigureAwait(false);
            await transaction.VerifyAsync(cancellationToken).ConfigureAwait(false);
            await transaction.AcceptAsync(cancellationToken).ConfigureAwait(false);
            accepted = true;
        }
        catch (AggregateException exception)
        {
            // An AggregateException keeps the pending directory and the journal, and the caller
            // gets an IOException, so the next RecoverPending can judge the state from the
            // journal.
            retainPending = true;
            throw new IOException(
                "The interrupted specification save could not restore its exact previous contents. Preserve the pending files and inspect recovery before continuing.",
                exception);
        }
        finally
        {
            // The journal is cleared when acceptance finished or when no backup exists, because
            // then the live tree is one of the two journaled states. A failure after the live tree
            // moved to pending/before but before acceptance keeps the journal, so recovery can
            // restore that backup.
            if (!retainPending && (!Directory.Exists(backupPath) || accepted))
            {
                CompleteJournal();
            }
        }
    }

    /// <summary>
    /// Goes through Open, so it also recovers an interrupted save before reading.
    /// </summary>
    public IReadOnlyList<DesignRevisionRoot> ReadPredecessorHistory() => Open().GetPredecessorHistory();

    /// <summary>
    /// Replaces only presentation/flow-arrangement.json in place instead of swapping the whole
    /// tree. The returned snapshot is computed before the lease is taken, from the caller's
    /// expected snapshot rather than from disk.
    /// </summary>
    public SpecificationSnapshot SaveArrangement(
        SpecificationSnapshot expected,
        SpecificationFlowArrangement arrangement,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(expected);
        ArgumentNullException.ThrowIfNull(arrangement);
        SpecificationSnapshot after = arrangement.Apply(expected);
        byte[] arrangementBytes = after.ExportFiles()["presentation/flow-arrangement.json"];
        using FileStream lease = AcquireLease();
        RecoverPending();
        RequireExactBase(ReadSnapshot(_workflowPath), expected);
        BeginJournal("arrangement", expected, after);
        // The single file is staged directly under the pending directory at its own relative path,
        // not under pending/after, since no directory swap follows.
        Directory.CreateDirectory(_pendingPath);
        try
        {
            WriteFiles(
                _pendingPath,
                new Dictionary<string, byte[]>
                {
                    ["presentation/flow-arrangement.json"] = arrangementBytes
                },
                cancellationToken);
            _observe?.Invoke(SpecificationStorageBoundary.StageWritten);
            string destination = Path.Combine(_workflowPath, "presentation/flow-arrangement.json");
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            // Checks the live tree and its ancestors for links after the destination folder exists
            // and before the file is moved into it.
            RejectReparsePoints(_workflowPath);
            cancellationToken.ThrowIfCancellationRequested();
            // The base is checked a second time just before publishing, after the staging write
            // and the cancellation check.
            RequireExactBase(ReadSnapshot(_workflowPath), expected);
            // An overwriting move replaces the one file; an interruption before it leaves the live
            // tree at BeforeTree, which recovery keeps as retained-draft.
            File.Move(
                Path.Combine(_pendingPath, "presentation/flow-arrangement.json"),
                destination,
                overwrite: true);
            _observe?.Invoke(SpecificationStorageBoundary.LivePublished);
            return after;
        }
        finally
        {
            CompleteJournal();
        }
    }

    /// <summary>
    /// Returns an open lock file that the caller must dispose to release the lease; FileShare.None
    /// makes another open of the same lock fail while it is held. Working-copy setup runs while the
    /// lock is held, and the stream is closed again if that setup throws.
    /// </summary>
    private FileStream AcquireLease(bool createContainer = false)
    {
        string? leaseDirectory = Path.GetDirectoryName(_lockPath);
        // Before creating missing folders, the walk climbs to the nearest existing ancestor and
        // rejects any link from there up to the root, so new folders are not created through a
        // link.
        if (createContainer)
        {
            var created = new DirectoryInfo(leaseDirectory!);
            while (created is not null && !created.Exists) created = created.Parent;
            for (DirectoryInfo? link = created; link is not null; link = link.Parent)
            {
                if ((link.Attributes & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Specification storage cannot traverse symbolic links or junctions.");
            }
            Directory.CreateDirectory(leaseDirectory!);
        }
        long start = Stopwatch.GetTimestamp();
        // On Windows, an IOException with the HResult matched below is retried every 10 ms until
        // one second has passed since the first attempt; any other failure, on any platform,
        // propagates at once.
        while (true)
        {
            // The folder and the lock file itself are rechecked for links on every attempt, before
            // the file is opened.
            RejectReparsePoints(leaseDirectory!);
            if (File.Exists(_lockPath) && (File.GetAttributes(_lockPath) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Workflow lock cannot be a symbolic link.");
            try
            {
                FileStream lease = new(
                    _lockPath,
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.None);
                try
                {
                    TorlaVo.Git.Specification.SpecificationGitAttributes.EnsureWorkingCopy(_projectDirectory);
                    return lease;
                }
                catch
                {
                    lease.Dispose();
                    throw;
                }
            }
            catch (IOException exception) when (
                OperatingSystem.IsWindows() &&
                exception.HResult == unchecked((int)0x80070020) &&
                Stopwatch.GetElapsedTime(start) < TimeSpan.FromSeconds(1))
            {
                Thread.Sleep(10);
            }
        }
    }

    /// <summary>
    /// Checks for links before the recursive delete, so the delete does not follow a link out of
    /// the pending directory.
    /// </summary>
    private void DeletePending()
    {
        if (Directory.Exists(_pendingPath))
        {
            RejectReparsePoints(_pendingPath);
            Directory.Delete(_pendingPath, recursive: true);
        }
    }

    private static void RequireExactBase(SpecificationSnapshot current, SpecificationEdit edit)
    {
        RequireExactBase(current, edit.Before);
    }

    /// <summary>
    /// Cheap identity checks come first: package ID and revision hash. Then the file counts must
    /// match and every expected file must exist on the current side with identical bytes, so an
    /// extra, missing or altered file all fail.
    /// </summary>
    private static void RequireExactBase(SpecificationSnapshot current, SpecificationSnapshot before)
    {
        if (current.Root.PackageId != before.Root.PackageId ||
            current.RevisionHash != before.RevisionHash)
        {
            throw new InvalidOperationException(
                "The specification changed after this edit was prepared. Refresh and review the change again.");
        }
        IReadOnlyDictionary<string, byte[]> expected = before.ExportFiles();
        IReadOnlyDictionary<string, byte[]> actual = current.ExportFiles();
        if (expected.Count != actual.Count || expected.Any(pair =>
                !actual.TryGetValue(pair.Key, out byte[]? bytes) || !bytes.AsSpan().SequenceEqual(pair.Value)))
            throw new InvalidOperationException("Workflow artifacts changed after this edit was prepared.");
    }

    /// <summary>
    /// Builds a snapshot from every file under path, keyed by its relative path with forward
    /// slashes; for example, sub\a.json becomes sub/a.json on Windows. A missing path throws
    /// DirectoryNotFoundException through RejectReparsePoints.
    /// </summary>
    private static SpecificationSnapshot ReadSnapshot(string path)
    {
        RejectReparsePoints(path);
        return SpecificationSnapshot.Open(
            Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories)
                .ToDictionary(
                    file => Path.GetRelativePath(path, file).Replace('\\', '/'),
                    File.ReadAllBytes,
                    StringComparer.Ordinal));
    }

    /// <summary>
    /// Writes each file with create-or-truncate and flushes it to disk before moving on to the
    /// next, checking for cancellation between files.
    /// </summary>
    private static void WriteFiles(string root, IReadOnlyDictionary<string, byte[]> files, CancellationToken cancellationToken)
    {
        foreach ((string relativePath, byte[] bytes) in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Rejects any path resolving outside root: with root /s, the relative path ../x
            // resolves to /x, which does not start with /s/ and throws. The trailing separator
            // also rejects a sibling such as /s2/x.
            string destination = Path.GetFullPath(Path.Combine(root, relativePath));
            if (!destination.StartsWith(Path.GetFullPath(root) + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Workflow artifact escapes the transaction directory.");
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            using FileStream stream = new(
                destination,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None);
            stream.Write(bytes);
            stream.Flush(flushToDisk: true);
        }
    }

    /// <summary>
    /// Throws if path is missing, if it or any ancestor is a reparse point, or if any entry below
    /// it at any depth is one; directories are descended recursively, while files are only checked.
    /// </summary>
    private static void RejectReparsePoints(string path)
    {
        if (!Directory.Exists(path))
            throw new DirectoryNotFoundException("Specification directory does not exist: " + path);
        for (DirectoryInfo? directory = new(path); directory is not null; directory = directory.Parent)
        {
            if ((directory.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Specification storage cannot traverse symbolic links or junctions.");
        }
        foreach (string entry in Directory.EnumerateFileSystemEntries(path))
        {
            FileAttributes attributes = File.GetAttributes(entry);
            if ((attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Specification storage cannot traverse symbolic links or junctions.");
            if ((attributes & FileAttributes.Directory) != 0)
                RejectReparsePoints(entry);
        }
    }

    /// <summary>
    /// The journal JSON goes to a .tmp file, is flushed, and is then renamed into place, so the
    /// journal path holds only a complete document. The rename does not overwrite and throws if a
    /// journal already exists; callers run RecoverPending first.
    /// </summary>
    private void BeginJournal(string kind, SpecificationSnapshot? before, SpecificationSnapshot after)
    {
        // These predecessor-history calls discard their results; they run before anything is
        // written, so if either throws, no journal or stage is left behind.
        before?.GetPredecessorHistory();
        after.GetPredecessorHistory();
        var journal = new StorageJournal(
            "torlavo.specification.storage-journal/v1",
            _workflowId,
            Guid.NewGuid().ToString("N"),
            kind,
            before is null ? null : TreeHash(before),
            TreeHash(after));
        string temporaryPath = _journalPath + ".tmp";
        using (FileStream stream = new(
            temporaryPath,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None))
        {
            stream.Write(JsonSerializer.SerializeToUtf8Bytes(journal, JournalOptions));
            stream.Flush(flushToDisk: true);
        }
        _observe?.Invoke(SpecificationStorageBoundary.JournalStaged);
        File.Move(temporaryPath, _journalPath);
        _observe?.Invoke(SpecificationStorageBoundary.JournalPublished);
    }

    /// <summary>
    /// Pending files are deleted before the journal. If the process stops between the two, only a
    /// journal remains, which recovery can settle; the reverse order could leave a pending
    /// directory with no journal, which PlanRecovery refuses to handle.
    /// </summary>
    private void CompleteJournal()
    {
        _observe?.Invoke(SpecificationStorageBoundary.BeforeCleanup);
        DeletePending();
        File.Delete(_journalPath);
    }

    /// <summary>
    /// Reads and hashes a tree for recovery, turning the listed parse and validation exceptions
    /// into InvalidDataException so callers see one error type whose message states that the files
    /// were preserved.
    /// </summary>
    private static string VerifiedTree(string path)
    {
        try
        {
            SpecificationSnapshot snapshot = ReadSnapshot(path);
            snapshot.GetPredecessorHistory();
            return TreeHash(snapshot);
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException or InvalidOperationException)
        {
            throw new InvalidDataException(
                "Stored specification contents could not be validated for recovery. All files were preserved.",
                exception);
        }
    }

    /// <summary>
    /// Hashes the list of relative paths, sorted ordinally and each paired with its file's content
    /// hash, so the value depends only on which files exist and their bytes, not on enumeration
    /// order.
    /// </summary>
    private static string TreeHash(SpecificationSnapshot snapshot)
    {
        return CanonicalDesignJson.ComputeHash(snapshot.ExportFiles()
            .OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .Select(pair => new
            {
                Path = pair.Key,
                Sha256 = ArtifactHash.Compute(pair.Value)
            })
            .ToArray()).ToString();
    }

    /// <summary>
    /// User-facing text after recovery has run; the default arm covers cancelled-create, the only
    /// other outcome PlanRecovery produces.
    /// </summary>
    private static string Describe(string outcome) => outcome switch
    {
        "retained-save" => "Recovered the completed specification save.",
        "retained-draft" => "Retained the previous draft; the interrupted save was not published.",
        "restored-draft" => "Restored the previous draft after an interrupted publication.",
        _ => "The initial draft was not published. Create the specification again to continue."
    };

    /// <summary>
    /// Describes the same outcomes before recovery runs, for InspectRecovery.
    /// </summary>
    private static string DescribePlan(string outcome) => outcome switch
    {
        "retained-save" => "Recovery can retain the completed save and archive its interrupted files.",
        "retained-draft" => "Recovery can retain the previous draft and archive the unpublished save.",
        "restored-draft" => "Recovery can restore the exact previous draft and archive the unpublished save.",
        _ => "Recovery can archive the unpublished initial draft; creation can then be retried."
    };

    /// <summary>
    /// Follows the same flow as ContinueBaseline, but starts the local draft from a tracked draft
    /// in Git, keyed by source and operationId so a retry returns the earlier checkpoint.
    /// </summary>
    public TorlaVo.Git.Specification.SpecificationCheckpoint ContinueTrackedDraft(
        SpecificationTrackedDraftIdentity source,
        Guid operationId)
    {
        TorlaVo.Git.Specification.SpecificationGitRepository gitRepository = new(
            Directory.GetParent(Path.GetDirectoryName(_workflowPath)!)!.Parent!.FullName,
            _workflowId);
        using FileStream writeLease = AcquireLease(createContainer: true);
        RecoverPending();
        TorlaVo.Git.Specification.SpecificationCheckpoint? existing =
            gitRepository.ReadTrackedContinuationReceipt(source, operationId);
        if (Directory.Exists(_workflowPath))
        {
            return existing ?? throw new InvalidOperationException(
                "A local draft already exists. Open it before continuing this design.");
        }

        TorlaVo.Git.Specification.SpecificationCheckpoint checkpoint = existing
            ?? gitRepository.ContinueTrackedDraft(source, operationId);
        _observe?.Invoke(SpecificationStorageBoundary.DraftRefContinued);
        string draftTip = gitRepository.GetDraftTip()
            ?? throw new InvalidOperationException(
                "The continued draft was removed. Refresh its saved versions.");
        CreateRecovered(gitRepository.Read(draftTip));
        return checkpoint;
    }

    /// <summary>
    /// Exposes the same tree hash that the journal records and that ReceiveTransfer compares with
    /// expectedDraftTree.
    /// </summary>
    public static string Fingerprint(SpecificationSnapshot snapshot) => TreeHash(snapshot);

    /// <summary>
    /// Imports a transfer archive into Git and replaces the local draft with the imported commit's
    /// tree. A receipt file per operationId makes the call repeatable: a retry with identical
    /// inputs only repeats the Git import, while the same operationId with different inputs is
    /// rejected.
    /// </summary>
    public SpecificationGitTransferResult ReceiveTransfer(
        SpecificationGitTransferArchive archive,
        ArtifactHash reviewedManifestHash,
        string? expectedTip,
        string? expectedDraftTree,
        Guid operationId,
        CancellationToken cancellationToken = default)
    {
        if (operationId == Guid.Empty ||
            archive.Manifest.WorkflowId != _workflowId)
        {
            throw new ArgumentException("The transfer must identify this workflow and a nonempty operation.");
        }
        // Only the format is checked here; the comparisons below use the original string.
        ArtifactHash parsedDraftTree = default;
        if (expectedDraftTree is not null &&
            !ArtifactHash.TryParse(expectedDraftTree, out parsedDraftTree))
        {
            throw new ArgumentException("The expected local draft fingerprint is invalid.");
        }

        TorlaVo.Git.Specification.SpecificationGitRepository gitRepository = new(
            Directory.GetParent(Path.GetDirectoryName(_workflowPath)!)!.Parent!.FullName,
            _workflowId);
        using FileStream lease = AcquireLease(createContainer: true);
        RecoverPending();
        // The receipt hash binds the operation to the reviewed manifest, the expected tip and the
        // expected draft fingerprint, so a change in any of them gives a different value.
        ArtifactHash receiptHash = CanonicalDesignJson.ComputeHash(new
        {
            Manifest = reviewedManifestHash,
            ExpectedTip = expectedTip,
            ExpectedDraftTree = expectedDraftTree,
            OperationId = operationId
        });
        string receiptDirectory = Path.Combine(
            Path.GetDirectoryName(_workflowPath)!,
            "." + _workflowId + ".received");
        Directory.CreateDirectory(receiptDirectory);
        RejectReparsePoints(receiptDirectory);
        string receiptPath = Path.Combine(
            receiptDirectory,
            operationId.ToString("N") + ".json");
        // The length check short-circuits, so a receipt over 1024 bytes is rejected without being
        // read into memory.
        if (File.Exists(receiptPath))
        {
            var receiptLength = new FileInfo(receiptPath).Length;
            if (receiptLength > 1024 ||
                File.ReadAllText(receiptPath) != receiptHash.ToString())
            {
                throw new InvalidOperationException(
                    "The local receive operation was already used for different contents.");
            }
            // The receipt is written only after local publishing, so the files were already placed
            // in that earlier run and only the Git import is called again.
            return gitRepository.ImportTransfer(
                archive,
                reviewedManifestHash,
                expectedTip,
                operationId,
                cancellationToken: cancellationToken);
        }
        SpecificationSnapshot? current = Directory.Exists(_workflowPath)
            ? ReadSnapshot(_workflowPath)
            : null;
        string? currentTree = current is null ? null : TreeHash(current);
        // alreadyStaged is true when an earlier attempt moved the draft ref to this archive's
        // commit and published its tree locally, but stopped before writing the receipt; the local
        // files are then left alone.
        bool alreadyStaged =
            gitRepository.GetDraftTip() == archive.Manifest.DraftCommit &&
            currentTree is not null &&
            currentTree == TreeHash(gitRepository.Read(archive.Manifest.DraftCommit));
        // Otherwise the local tree must be exactly what the reviewer saw; when no draft exists
        // both sides can be null, so a missing draft passes only when the review also expected
        // none.
        if (!alreadyStaged && currentTree != expectedDraftTree)
            throw new InvalidOperationException(
                "The local draft changed after transfer review. Its files were preserved.");
        // When a local draft was expected, it must already be committed: expectedTip has to name a
        // commit whose tree hashes to the same fingerprint.
        if (expectedDraftTree is not null &&
            (expectedTip is null ||
             TreeHash(gitRepository.Read(expectedTip)) != expectedDraftTree))
        {
            throw new InvalidOperationException("Save the local draft in Git before receiving another version.");
        }
        cancellationToken.ThrowIfCancellationRequested();
        SpecificationGitTransferResult result = gitRepository.ImportTransfer(
            archive,
            reviewedManifestHash,
            expectedTip,
            operationId,
            cancellationToken: cancellationToken);
        // Publishing follows the create or edit journal pattern but without a try block, so any
        // failure here leaves the journal and pending files for the next RecoverPending.
        if (!alreadyStaged)
        {
            SpecificationSnapshot incoming = gitRepository.Read(result.Checkpoint.CommitId);
            BeginJournal(current is null ? "create" : "edit", current, incoming);
            string stage = Path.Combine(_pendingPath, "after");
            Directory.CreateDirectory(stage);
            WriteFiles(stage, incoming.ExportFiles(), cancellationToken);
            RequireExactBase(ReadSnapshot(stage), incoming);
            _observe?.Invoke(SpecificationStorageBoundary.StageWritten);
            if (current is not null)
            {
                // An existing draft is moved to pending/before first, so recovery can restore it
                // if the stage never reaches the live path.
                Directory.Move(_workflowPath, Path.Combine(_pendingPath, "before"));
                _observe?.Invoke(SpecificationStorageBoundary.LiveBackedUp);
            }
            Directory.Move(stage, _workflowPath);
            _observe?.Invoke(SpecificationStorageBoundary.LivePublished);
        }
        // The receipt is written only after publishing, through a flushed temporary file renamed
        // into place, so a receipt file that exists holds the complete hash.
        string temporaryPath = receiptPath + ".tmp";
        using (FileStream stream = new(
            temporaryPath,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None))
        {
            stream.Write(Encoding.UTF8.GetBytes(receiptHash.ToString()));
            stream.Flush(flushToDisk: true);
        }
        File.Move(temporaryPath, receiptPath);
        // When alreadyStaged skipped publishing, RecoverPending above has already cleared any
        // journal, so there is nothing to complete.
        if (File.Exists(_journalPath)) CompleteJournal();
        return result;
    }

    /// <summary>
    /// Creates this workflow's first local draft from a saved version, with the same receipt-based
    /// retry handling as the continue methods; the fork source must name this store's workflow as
    /// its target.
    /// </summary>
    public TorlaVo.Git.Specification.SpecificationCheckpoint ForkVersion(
        SpecificationVersionFork source,
        Guid operationId)
    {
        source.Validate();
        if (source.TargetWorkflow != _workflowId)
            throw new ArgumentException("Open the new workflow before continuing its saved version.");
        TorlaVo.Git.Specification.SpecificationGitRepository existingRepository = new(
            _projectDirectory,
            _workflowId);
        using FileStream lease = AcquireLease(createContainer: true);
        RecoverPending();
        TorlaVo.Git.Specification.SpecificationCheckpoint? existing =
            existingRepository.ReadVersionForkReceipt(source, operationId);
        if (Directory.Exists(_workflowPath))
        {
            return existing ?? throw new InvalidOperationException(
                "A local draft already exists. Choose a new workflow name.");
        }

        TorlaVo.Git.Specification.SpecificationCheckpoint checkpoint = existing
            ?? existingRepository.ForkVersion(source, operationId);
        _observe?.Invoke(SpecificationStorageBoundary.DraftRefContinued);
        string draftTip = existingRepository.GetDraftTip()
            ?? throw new InvalidOperationException("The new workflow was removed. Refresh its saved versions.");
        CreateRecovered(existingRepository.Read(draftTip));
        return checkpoint;
    }

    /// <summary>
    /// Appends review evidence and publishes the full new tree by a directory swap; the after
    /// snapshot is built before the lease, from the caller's expected snapshot.
    /// </summary>
    public SpecificationSnapshot SaveEvidence(
        SpecificationSnapshot expected,
        SpecificationEvidenceInput input,
        string reviewer,
        Guid operationId,
        CancellationToken cancellationToken = default)
    {
        SpecificationSnapshot after = SpecificationEvidence.Append(
            expected,
            expected.RevisionHash,
            input,
            reviewer,
            operationId);
        using FileStream lease = AcquireLease();
        RecoverPending();
        // The base is checked once before journaling and again just before the live tree moves,
        // after staging and the cancellation check.
        RequireExactBase(ReadSnapshot(_workflowPath), expected);
        BeginJournal("evidence", expected, after);
        string stage = Path.Combine(_pendingPath, "after");
        string backupPath = Path.Combine(_pendingPath, "before");
        Directory.CreateDirectory(stage);
        try
        {
            WriteFiles(stage, after.ExportFiles(), cancellationToken);
            RequireExactBase(ReadSnapshot(stage), after);
            _observe?.Invoke(SpecificationStorageBoundary.StageWritten);
            cancellationToken.ThrowIfCancellationRequested();
            RequireExactBase(ReadSnapshot(_workflowPath), expected);
            // Between these two moves there is no live draft; recovery would then find
            // pending/before matching BeforeTree and move it back as restored-draft.
            Directory.Move(_workflowPath, backupPath);
            _observe?.Invoke(SpecificationStorageBoundary.LiveBackedUp);
            Directory.Move(stage, _workflowPath);
            _observe?.Invoke(SpecificationStorageBoundary.LivePublished);
        }
        catch
        {
            // Any failure is settled at once by journal-driven recovery rather than left for the
            // next call, and the original exception is then rethrown; if recovery itself throws,
            // that exception propagates instead.
            RecoverPending();
            throw;
        }
        // Cleanup runs only on success; on failure, recovery has already archived the pending
        // files and the journal.
        CompleteJournal();
        return after;
    }

    /// <summary>
    /// Set only when RecoverPending actually archives something; a call that finds nothing to
    /// recover leaves the previous value unchanged.
    /// </summary>
    public SpecificationRecoveryResult? LastRecovery { get; private set; }

    /// <summary>
    /// Reports what recovery would do without moving anything, while holding the lease. Any of the
    /// listed failures during planning is returned as a non-recoverable inspection carrying the
    /// exception message, instead of being thrown.
    /// </summary>
    public SpecificationRecoveryInspection InspectRecovery()
    {
        using FileStream lease = AcquireLease();
        bool hasJournal = File.Exists(_journalPath);
        bool hasPending = Directory.Exists(_pendingPath);
        try
        {
            RecoveryPlan? plan = PlanRecovery();
            return new SpecificationRecoveryInspection(
                hasJournal,
                hasPending,
                plan is not null,
                plan is null ? "No interrupted specification save was found." : DescribePlan(plan.Outcome));
        }
        catch (Exception exception) when (
            exception is IOException or InvalidDataException or ArgumentException
                or JsonException or UnauthorizedAccessException)
        {
            return new SpecificationRecoveryInspection(
                hasJournal,
                hasPending,
                false,
                exception.Message);
        }
    }

    public SpecificationRecoveryResult Recover()
    {
        using FileStream lease = AcquireLease();
        return RecoverPending();
    }

    /// <summary>
    /// Applies a recovery plan in a fixed order: restore the backup if planned, move the pending
    /// directory into .&lt;id&gt;.recovered/&lt;transaction id&gt;, then move the journal into that
    /// archive as transaction.json. Because the journal moves last, a stop at any earlier point
    /// leaves a journal the next plan can still read.
    /// </summary>
    private SpecificationRecoveryResult RecoverPending()
    {
        RecoveryPlan? plan = PlanRecovery();
        if (plan is null)
            return new SpecificationRecoveryResult("none", "No interrupted specification save was found.");
        string backupPath = Path.Combine(_pendingPath, "before");
        if (plan.RestoreBackup)
        {
            Directory.Move(backupPath, _workflowPath);
            _observe?.Invoke(SpecificationStorageBoundary.RecoveryRestored);
        }
        string archive = Path.Combine(
            Path.GetDirectoryName(_workflowPath)!,
            "." + _workflowId + ".recovered",
            plan.Journal.TransactionId);
        Directory.CreateDirectory(Path.GetDirectoryName(archive)!);
        RejectReparsePoints(Path.GetDirectoryName(archive)!);
        // When the pending directory is gone, for example after a stop between CompleteJournal's
        // two deletions, an empty archive is created just to hold the journal.
        if (Directory.Exists(_pendingPath))
        {
            if (Directory.Exists(archive))
                throw new IOException("Recovery archive and pending files both exist. Preserve both for inspection.");
            Directory.Move(_pendingPath, archive);
        }
        else
        {
            Directory.CreateDirectory(archive);
        }
        _observe?.Invoke(SpecificationStorageBoundary.RecoveryArchived);
        File.Move(_journalPath, Path.Combine(archive, "transaction.json"));
        LastRecovery = new SpecificationRecoveryResult(
            plan.Outcome,
            Describe(plan.Outcome) + " Interrupted files retained at " + archive,
            archive);
        return LastRecovery;
    }

    /// <summary>
    /// Returns null when there is nothing to recover, and throws without changing anything whenever
    /// the journal cannot account for the state on disk.
    /// </summary>
    private RecoveryPlan? PlanRecovery()
    {
        RejectReparsePoints(Path.GetDirectoryName(_workflowPath)!);
        // A directory at the journal path or a file at the pending path is an unexpected type and
        // stops recovery.
        if (Directory.Exists(_journalPath) || File.Exists(_pendingPath))
            throw new IOException(
                "Specification transaction paths have unexpected file types. All files were preserved for inspection.");
        if (!File.Exists(_journalPath))
        {
            // Never infer a committed/aborted decision from an unversioned staging directory.
            if (Directory.Exists(_pendingPath))
                throw new IOException(
                    "Unrecognized or legacy interrupted specification files need inspection; " +
                    "no durable journal identifies their before/after state. All files were preserved.");
            return null;
        }
        // The 8192-byte cap is checked before deserializing.
        byte[] bytes = File.ReadAllBytes(_journalPath);
        if (bytes.Length > 8192)
            throw new InvalidDataException("The specification recovery journal exceeds its size limit.");
        StorageJournal journal;
        try
        {
            journal = JsonSerializer.Deserialize<StorageJournal>(bytes, JournalOptions)
                ?? throw new InvalidDataException("The specification recovery journal is empty.");
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException(
                "The specification recovery journal is invalid. All files were preserved.",
                exception);
        }
        ArtifactHash parsedTree = default;
        // The schema and workflow must match, and the transaction ID must be 32 lowercase hex
        // digits exactly as Guid.ToString("N") writes it, so an upper-case ID fails the round
        // trip. The kind must be one of the four writers' kinds, both hashes must parse, and
        // BeforeTree must be null exactly for create; the parsed hash values are not kept.
        if (journal.Schema != "torlavo.specification.storage-journal/v1" ||
            journal.WorkflowId != _workflowId ||
            !Guid.TryParseExact(journal.TransactionId, "N", out Guid transactionNonce) ||
            transactionNonce.ToString("N") != journal.TransactionId ||
            journal.Kind is not ("create" or "edit" or "arrangement" or "evidence") ||
            !ArtifactHash.TryParse(journal.AfterTree, out parsedTree) ||
            (journal.BeforeTree is not null && !ArtifactHash.TryParse(journal.BeforeTree, out parsedTree)) ||
            (journal.Kind == "create") != (journal.BeforeTree is null))
            throw new InvalidDataException(
                "Unsupported or mismatched specification recovery journal. All files were preserved.");
        string recoveredRoot = Path.Combine(
            Path.GetDirectoryName(_workflowPath)!,
            "." + _workflowId + ".recovered");
        string archive = Path.Combine(recoveredRoot, journal.TransactionId);
        // The archive for this transaction must be free: not a file, not an existing directory
        // while pending files still need moving, and not already holding a transaction.json.
        if (File.Exists(archive) || (Directory.Exists(archive) && Directory.Exists(_pendingPath) ||
            File.Exists(Path.Combine(archive, "transaction.json"))))
            throw new IOException("Recovery archive conflicts with the active journal. Preserve both for inspection.");
        // With a live draft present, its verified tree decides: matching AfterTree means the write
        // finished and is kept, and matching BeforeTree means it never published and the old draft
        // stays. For example, an edit interrupted after staging but before the swap leaves the
        // live tree at BeforeTree, giving retained-draft.
        if (Directory.Exists(_workflowPath))
        {
            string current = VerifiedTree(_workflowPath);
            if (current == journal.AfterTree)
                return new RecoveryPlan(journal, "retained-save", RestoreBackup: false);
            if (current == journal.BeforeTree)
                return new RecoveryPlan(journal, "retained-draft", RestoreBackup: false);
            throw new IOException(
                "The live draft differs from both journaled versions. Recovery will not overwrite another writer's work. All files were preserved.");
        }
        // No live draft and a create journal means the draft was never published, so only the
        // leftovers are archived.
        if (journal.BeforeTree is null)
            return new RecoveryPlan(journal, "cancelled-create", RestoreBackup: false);
        string backupPath = Path.Combine(_pendingPath, "before");
        // No live draft under a non-create journal fits a stop between moving the live tree to the
        // backup and moving the stage in; the backup is restored only if its tree matches
        // BeforeTree exactly.
        if (Directory.Exists(backupPath) &&
            VerifiedTree(backupPath) == journal.BeforeTree)
            return new RecoveryPlan(journal, "restored-draft", RestoreBackup: true);
        throw new IOException(
            "The live draft is missing and its exact previous contents could not be verified. All interrupted files were preserved for inspection.");
    }

    /// <summary>
    /// A transaction precondition that re-reads the live draft from disk and requires it to still
    /// equal the edit's Before snapshot.
    /// </summary>
    private sealed class DraftPreconditions : IDesignTransactionPreconditionEvaluator
    {
        private readonly LocalSpecificationStore _store;
        private readonly SpecificationEdit _edit;

        public DraftPreconditions(LocalSpecificationStore store, SpecificationEdit edit)
        {
            _store = store;
            _edit = edit;
        }

        public ValueTask ValidateAsync(
            DesignTransactionContext context,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            RequireExactBase(ReadSnapshot(_store._workflowPath), _edit);
            return ValueTask.CompletedTask;
        }
    }

    /// <summary>
    /// A mandatory verifier that passes only when the staged tree hashes equal to the edit's After
    /// snapshot; its message limits the check to package integrity.
    /// </summary>
    private sealed class DraftVerifier : IDesignTransactionVerifier
    {
        private readonly string _stagePath;
        private readonly SpecificationEdit _edit;

        public DraftVerifier(string stagePath, SpecificationEdit edit)
        {
            _stagePath = stagePath;
            _edit = edit;
        }

        public string Id => "specification-draft-integrity";
        public bool IsMandatory => true;

        public ValueTask<DesignTransactionVerificationResult> VerifyAsync(
            DesignTransactionContext context,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            bool exact = TreeHash(ReadSnapshot(_stagePath)) == TreeHash(_edit.After);
            return ValueTask.FromResult(new DesignTransactionVerificationResult(
                Id,
                IsMandatory,
                exact
                    ? DesignTransactionVerificationStatus.Passed
                    : DesignTransactionVerificationStatus.Failed,
                "Draft package integrity only; this does not qualify the design for component selection or fabrication."));
        }
    }

    /// <summary>
    /// A transaction participant that hands staging, read-back and the other lifecycle steps to a
    /// FileTreeTransactionParticipant over the stage directory, and adds its own accept and restore
    /// steps that swap the live directory.
    /// </summary>
    private sealed class DraftParticipant : IDesignTransactionParticipant
    {
        private readonly FileTreeTransactionParticipant _inner;
        private readonly string _livePath;
        private readonly string _stagePath;
        private readonly string _backupPath;
        private readonly SpecificationEdit _edit;
        private readonly Action<SpecificationStorageBoundary>? _observe;

        public DraftParticipant(
            string livePath,
            string stagePath,
            string backupPath,
            SpecificationEdit edit,
            Action<SpecificationStorageBoundary>? observe)
        {
            _livePath = livePath;
            _stagePath = stagePath;
            _backupPath = backupPath;
            _edit = edit;
            _observe = observe;
            // The write callback passed here writes the full After file set into the stage, and
            // the validateReadBack callback compares the stage byte for byte with After.
            _inner = new FileTreeTransactionParticipant(
                "specification-draft",
                stagePath,
                edit.After.ExportFiles().Keys,
                edit.ChangeSet.DeclaredImpactSet,
                (_, cancellationToken) =>
                {
                    WriteFiles(stagePath, edit.After.ExportFiles(), cancellationToken);
                    _observe?.Invoke(SpecificationStorageBoundary.StageWritten);
                    return ValueTask.CompletedTask;
                },
                materialize: null,
                validateReadBack: (_, _) =>
                {
                    RequireExactBase(ReadSnapshot(stagePath), edit.After);
                    return ValueTask.CompletedTask;
                });
        }

        public string Id => _inner.Id;
        public DesignImpactSet Impact => _inner.Impact;
        /// <summary>
        /// True because RestoreAsync below can move the backup back into place.
        /// </summary>
        public bool SupportsLocalRollback => true;

        public ValueTask SnapshotAsync(
            DesignTransactionContext context,
            CancellationToken cancellationToken) =>
            _inner.SnapshotAsync(context, cancellationToken);

        public ValueTask ApplyAsync(
            DesignTransactionContext context,
            CancellationToken cancellationToken) =>
            _inner.ApplyAsync(context, cancellationToken);

        public ValueTask MaterializeAsync(
            DesignTransactionContext context,
            CancellationToken cancellationToken) =>
            _inner.MaterializeAsync(context, cancellationToken);

        public ValueTask ValidateReadBackAsync(
            DesignTransactionContext context,
            CancellationToken cancellationToken) =>
            _inner.ValidateReadBackAsync(context, cancellationToken);

        public ValueTask<DesignImpactSet> GetObservedImpactAsync(
            DesignTransactionContext context,
            CancellationToken cancellationToken) =>
            _inner.GetObservedImpactAsync(context, cancellationToken);

        public ValueTask<DesignTransactionParticipantPreview> PreviewAsync(
            DesignTransactionContext context,
            CancellationToken cancellationToken) =>
            _inner.PreviewAsync(context, cancellationToken);

        /// <summary>
        /// The live tree is compared with Before once more just before the swap; the live draft
        /// then moves to the backup path and the stage moves in, the same two-move sequence
        /// recovery understands.
        /// </summary>
        public ValueTask AcceptAsync(
            DesignTransactionContext context,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            RequireExactBase(ReadSnapshot(_livePath), _edit);
            Directory.Move(_livePath, _backupPath);
            _observe?.Invoke(SpecificationStorageBoundary.LiveBackedUp);
            Directory.Move(_stagePath, _livePath);
            _observe?.Invoke(SpecificationStorageBoundary.LivePublished);
            return ValueTask.CompletedTask;
        }

        /// <summary>
        /// Reverses AcceptAsync if it ran: a live tree equal to After is moved back to the stage
        /// and verified there, and the backup returns to the live path. Without a backup nothing
        /// was swapped, and only the inner participant restores.
        /// </summary>
        public async ValueTask RestoreAsync(
            DesignTransactionContext context,
            CancellationToken cancellationToken)
        {
            if (Directory.Exists(_backupPath))
            {
                // If the live directory is missing, the stage never moved in, so only the backup
                // is moved back.
                if (Directory.Exists(_livePath))
                {
                    RequireExactBase(ReadSnapshot(_livePath), _edit.After);
                    Directory.Move(_livePath, _stagePath);
                    RequireExactBase(ReadSnapshot(_stagePath), _edit.After);
                }
                Directory.Move(_backupPath, _livePath);
            }
            // The inner restore runs after the live path again holds the original draft.
            await _inner.RestoreAsync(context, cancellationToken).ConfigureAwait(false);
        }

        public ValueTask CleanupAsync(
            DesignTransactionContext context,
            CancellationToken cancellationToken) =>
            _inner.CleanupAsync(context, cancellationToken);
    }
}
