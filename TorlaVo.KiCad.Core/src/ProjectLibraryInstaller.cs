/*
 * Installs a verified package into a KiCad project in three steps that share one snapshot:
 * CaptureExpectedStateAsync hashes both library tables and the lock file, PrepareAsync builds the
 * new table and lock bytes against that snapshot, and InstallAsync writes them. Each step
 * re-hashes the project and throws a conflict if anything moved since the snapshot. Before any
 * table changes, the files about to change are copied to a per-installation folder under
 * recoveryDirectory, keyed by the installation id; RecoverAsync later reads that same folder.
 * VerifyInstalledAsync rechecks the final state without writing anything.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TorlaVo.KiCad.Core;

/// <summary>
/// Installs verified packages into a saved KiCad project: the assets under torlavo-library/, one
/// "lib" entry per alias in sym-lib-table and fp-lib-table, and the package pinned in
/// torlavo-library.lock.json. The previous tables and lock file are saved under the recovery
/// directory before they are replaced; installed assets are immutable and never overwritten.
/// </summary>
public sealed class ProjectLibraryInstaller(string recoveryDirectory)
{
    private const string SymbolTable = "sym-lib-table";
    private const string FootprintTable = "fp-lib-table";
    /// <summary>
    /// Caps reads of both tables and the lock file at 16 MiB.
    /// </summary>
    private const int MaximumTableBytes = 16 * 1024 * 1024;
    private static readonly JsonSerializerOptions RecoveryJson = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>
    /// A missing file hashes to null, so the snapshot also records whether each file exists.
    /// </summary>
    public static async Task<LibraryProjectExpectedState> CaptureExpectedStateAsync(string projectDirectory, CancellationToken cancellationToken = default)
    {
        var root = LibraryProjectFiles.Root(projectDirectory);
        return new(
            await HashAsync(root, SymbolTable, cancellationToken).ConfigureAwait(false),
            await HashAsync(root, FootprintTable, cancellationToken).ConfigureAwait(false),
            await HashAsync(root, LibraryPinnedProjectLibraries.LockFile, cancellationToken).ConfigureAwait(false));
    }

    /// <summary>
    /// Plans the installation against the expected state: the project must still be in it, the
    /// alias may only name this add-in's own library, and a lock from another endpoint is refused.
    /// </summary>
    public async Task<ProjectLibraryInstallPlan> PrepareAsync(VerifiedLibraryPackage package, string projectDirectory, LibraryProjectExpectedState expectedState, string endpointSha256, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(package);
        ArgumentNullException.ThrowIfNull(expectedState);
        var root = LibraryProjectFiles.Root(projectDirectory);
        // The endpoint hash is stored in the lock; comparing it across installs keeps one project
        // tied to one environment.
        if (!LibraryPackageValidation.Digest(endpointSha256)) throw new ArgumentException("Pass the SHA-256 of the cloud endpoint.", nameof(endpointSha256));
        // Refuses a plan built against files that changed after the snapshot was taken.
        if (await CaptureExpectedStateAsync(root, cancellationToken).ConfigureAwait(false) != expectedState) throw LibraryProjectFiles.Conflict();
        var pinned = package.Package;
        var tables = new List<PreparedProjectLibraryTable>
        {
            await TableAsync(root, SymbolTable, "sym_lib_table", new(pinned.LibraryAlias, pinned.SymbolLibraryPath, "TorlaVo governed symbols"), cancellationToken).ConfigureAwait(false),
            await TableAsync(root, FootprintTable, "fp_lib_table", new(pinned.LibraryAlias, pinned.FootprintLibraryPath, "TorlaVo governed footprints"), cancellationToken).ConfigureAwait(false),
        };
        var current = await LibraryPinnedProjectLibraries.ReadLockAsync(root, cancellationToken).ConfigureAwait(false);
        if (current is not null && current.EndpointSha256 != endpointSha256)
            throw new PluginException("This project's libraries were installed from another TorlaVo environment.", null, "library_installation_conflict");
        // Replaces any earlier entry for this alias, then sorts by ordinal alias so the lock bytes
        // do not depend on install order; for example, a lock holding B and A plus a new A becomes
        // A (new), then B.
        var packages = (current?.Packages ?? []).Where(item => item.LibraryAlias != pinned.LibraryAlias).Append(pinned).OrderBy(static item => item.LibraryAlias, StringComparer.Ordinal).ToArray();
        var lockBytes = LibraryPinnedProjectLibraries.WriteLock(new LibraryProjectLock(1, endpointSha256, packages));
        // A missing lock has no expected hash, so it is stored as ""; the entry counts as changed
        // whenever the new bytes hash differently from the old file, or whenever there was no old
        // file.
        tables.Add(new(LibraryPinnedProjectLibraries.LockFile, expectedState.LockSha256 ?? "", lockBytes, Hash(lockBytes), expectedState.LockSha256 != Hash(lockBytes)));
        var changes = new List<LibraryProjectInstallChange>();
        foreach (var asset in pinned.Assets)
        {
            // Null means the asset path is empty in the project.
            var existing = await LibraryProjectFiles.ReadOptionalAsync(root, asset.ProjectRelativePath, (int)LibraryPackageValidation.MaximumAssetBytes, cancellationToken).ConfigureAwait(false);
            // An asset path already holding other bytes belongs to another package: never replaced.
            if (existing is not null && Hash(existing) != asset.PlainSha256) throw LibraryProjectFiles.Conflict();
            // Assets already present with the same bytes add no change; new ones have no
            // before-hash.
            if (existing is null) changes.Add(new(asset.ProjectRelativePath, null, asset.PlainSha256));
        }
        // An empty expected hash means the file is being created, so the change reports null as
        // its before-hash.
        changes.AddRange(tables.Where(static table => table.Changed).Select(static table => new LibraryProjectInstallChange(table.FileName, table.ExpectedSha256.Length == 0 ? null : table.ExpectedSha256, table.Sha256)));
        return new(root, package, expectedState, changes.AsReadOnly(), tables.AsReadOnly());
    }

    /// <summary>
    /// Writes the plan through the target's lease: new assets first, then beforeCommit, then the
    /// changed tables and lock file, each after a fresh check that it still has its planned hash.
    /// </summary>
    public async Task<LibraryInstallationReceipt> InstallAsync(ProjectLibraryInstallPlan plan, ILibraryInstallationTarget target, CancellationToken cancellationToken = default, Func<CancellationToken, Task>? beforeCommit = null)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(target);
        // The target must control the same project directory the plan was built for.
        if (!Files.SamePath(LibraryProjectFiles.Root(target.ProjectDirectory), plan.ProjectDirectory)) throw LibraryProjectFiles.Unsafe();
        // Checks again at install time, because the plan may have waited while the project was
        // edited.
        if (await CaptureExpectedStateAsync(plan.ProjectDirectory, cancellationToken).ConfigureAwait(false) != plan.ExpectedState) throw LibraryProjectFiles.Conflict();
        var installationId = Guid.NewGuid();
        // Saved before any write, so the tables that are about to change can be put back even if a
        // later step throws.
        var recovery = SaveRecovery(installationId, plan);
        foreach (var asset in plan.Package.Package.Assets)
        {
            // The target returns the path to write at, so all writes go through its lease.
            var path = await target.BeforePublishAsync(asset.ProjectRelativePath, cancellationToken).ConfigureAwait(false);
            if (File.Exists(path))
            {
                // An asset that appeared since planning is accepted only when its bytes are
                // identical; otherwise installation stops before touching the tables.
                if (Hash(await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false)) != asset.PlainSha256) throw LibraryProjectFiles.Conflict();
                continue;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await WriteAsync(path, plan.Package.AssetContent[asset.AssetId], cancellationToken).ConfigureAwait(false);
        }
        // Runs after all assets exist but before any table names them. If it throws, the tables
        // and lock stay unchanged and the new assets stay in place.
        if (beforeCommit is not null) await beforeCommit(cancellationToken).ConfigureAwait(false);
        foreach (var table in plan.Tables.Where(static table => table.Changed))
        {
            var path = await target.BeforePublishAsync(table.FileName, cancellationToken).ConfigureAwait(false);
            // An absent file reads as "", matching the empty expected hash recorded for a table
            // that is being created.
            var current = File.Exists(path) ? Hash(await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false)) : "";
            // Each table is rechecked just before its own write. A conflict on a later table
            // leaves the earlier ones already written, and RecoverAsync can put them back.
            if (current != table.ExpectedSha256) throw LibraryProjectFiles.Conflict();
            await WriteAsync(path, table.Content, cancellationToken).ConfigureAwait(false);
        }
        // The receipt carries the recovery folder and the id that RecoverAsync needs.
        return new(installationId, plan.ProjectDirectory, plan.Changes, recovery);
    }

    /// <summary>
    /// Puts back the tables and lock file saved before an installation (removing those it created);
    /// installed assets are left in place.
    /// </summary>
    public async Task RecoverAsync(Guid installationId, ILibraryInstallationTarget target, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(target);
        // Same folder layout SaveRecovery uses for this id.
        var directory = Path.Combine(Path.GetFullPath(recoveryDirectory), installationId.ToString("N"));
        var record = File.Exists(Path.Combine(directory, "recovery.json"))
            ? JsonSerializer.Deserialize<RecoveryRecord>(await File.ReadAllBytesAsync(Path.Combine(directory, "recovery.json"), cancellationToken).ConfigureAwait(false), RecoveryJson)
            : null;
        // A record made for a different project is refused, so one project's tables are never
        // restored into another.
        if (record is null || !Files.SamePath(record.ProjectDirectory, LibraryProjectFiles.Root(target.ProjectDirectory)))
            throw new PluginException("No saved library installation matches this project.", null, "library_recovery_missing");
        foreach (var file in record.Files)
        {
            var path = await target.BeforePublishAsync(file.FileName, cancellationToken).ConfigureAwait(false);
            // Files that existed are restored from their saved copies; files the installation
            // created are deleted.
            if (file.Existed) await WriteAsync(path, await File.ReadAllBytesAsync(Path.Combine(directory, file.FileName), cancellationToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false);
            else File.Delete(path);
        }
    }

    /// <summary>
    /// Every asset is installed byte for byte, both tables name the alias at the package's paths,
    /// and the lock file pins this exact package.
    /// </summary>
    public static async Task VerifyInstalledAsync(VerifiedLibraryPackage package, string projectDirectory, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(package);
        var root = LibraryProjectFiles.Root(projectDirectory);
        var pinned = package.Package;
        foreach (var asset in pinned.Assets)
        {
            var bytes = await LibraryProjectFiles.ReadOptionalAsync(root, asset.ProjectRelativePath, (int)LibraryPackageValidation.MaximumAssetBytes, cancellationToken).ConfigureAwait(false);
            // Size and hash are both checked, so a truncated or edited asset counts as a mismatch.
            if (bytes is null || bytes.LongLength != asset.SizeBytes || Hash(bytes) != asset.PlainSha256) throw LibraryPinnedProjectLibraries.Mismatch();
        }
        if (!await ListsAsync(root, SymbolTable, "sym_lib_table", pinned.LibraryAlias, pinned.SymbolLibraryPath, cancellationToken).ConfigureAwait(false) ||
            !await ListsAsync(root, FootprintTable, "fp_lib_table", pinned.LibraryAlias, pinned.FootprintLibraryPath, cancellationToken).ConfigureAwait(false) ||
            (await LibraryPinnedProjectLibraries.ReadLockAsync(root, cancellationToken).ConfigureAwait(false))?.Packages.SingleOrDefault(item => item.LibraryAlias == pinned.LibraryAlias) is not { } locked ||
            !LibraryPinnedProjectLibraries.SameIdentity(locked, pinned))
            throw LibraryPinnedProjectLibraries.Mismatch();
    }

    /// <summary>
    /// The table with the alias's entry added. An entry of that name pointing elsewhere is the
    /// user's own library and is never replaced; the rest of the file is kept byte for byte.
    /// </summary>
    private static async Task<PreparedProjectLibraryTable> TableAsync(string root, string fileName, string keyword, ProjectLibraryTableEntry entry, CancellationToken cancellationToken)
    {
        var bytes = await LibraryProjectFiles.ReadOptionalAsync(root, fileName, MaximumTableBytes, cancellationToken).ConfigureAwait(false);
        var uri = Uri(entry.ProjectRelativePath);
        // Path uses ${KIPRJMOD}, so the entry resolves relative to the project folder wherever it
        // is opened.
        var line = $"  (lib (name {LibraryCadSyntax.Quote(entry.Alias)})(type \"KiCad\")(uri {LibraryCadSyntax.Quote(uri)})(options \"\")(descr {LibraryCadSyntax.Quote(entry.Description)}))";
        string text;
        // With no table file yet, a minimal one is written containing only this entry.
        if (bytes is null) text = $"({keyword}\n  (version 7)\n{line}\n)\n";
        else
        {
            var existing = LibraryCadSyntax.Decode(bytes);
            var table = LibraryCadSyntax.Parse(existing, keyword);
            // An alias is matched by its name atom alone; its uri then decides whether the entry
            // is ours.
            var current = table.Named("lib").SingleOrDefault(lib => lib.Child("name")?.Atom(1) == entry.Alias);
            if (current is not null && current.Child("uri")?.Atom(1) != uri)
                throw new PluginException($"The project already has another library named {entry.Alias}.", null, "library_alias_conflict");
            // An existing entry with our uri keeps the file unchanged. Otherwise the text up to
            // table.End is cut, trailing space and its final character are removed, and the entry
            // is added followed by a new closing line. For example, "(sym_lib_table\n  (version
            // 7)\n)\n" becomes "(sym_lib_table\n  (version 7)\n" + line + "\n)\n".
            text = current is not null ? existing : existing[..table.End].TrimEnd()[..^1].TrimEnd() + "\n" + line + "\n)\n" + existing[table.End..].TrimStart();
        }
        var content = LibraryCadSyntax.StrictUtf8.GetBytes(text);
        var before = bytes is null ? "" : Hash(bytes);
        // Changed is false when the entry was already present, so the file is neither saved for
        // recovery nor rewritten.
        return new(fileName, before, content, Hash(content), before != Hash(content));
    }

    private static async Task<bool> ListsAsync(string root, string fileName, string keyword, string alias, string relativePath, CancellationToken cancellationToken)
    {
        var bytes = await LibraryProjectFiles.ReadOptionalAsync(root, fileName, MaximumTableBytes, cancellationToken).ConfigureAwait(false);
        // True only if some entry has both the alias and the package's exact uri.
        return bytes is not null && LibraryCadSyntax.Parse(LibraryCadSyntax.Decode(bytes), keyword).Named("lib")
            .Any(lib => lib.Child("name")?.Atom(1) == alias && lib.Child("uri")?.Atom(1) == Uri(relativePath));
    }

    private string SaveRecovery(Guid installationId, ProjectLibraryInstallPlan plan)
    {
        var directory = Path.Combine(Path.GetFullPath(recoveryDirectory), installationId.ToString("N"));
        Directory.CreateDirectory(directory);
        var files = new List<RecoveryFile>();
        foreach (var table in plan.Tables.Where(static table => table.Changed))
        {
            // Only changed tables and the lock file are saved; assets are never part of recovery.
            var source = LibraryProjectFiles.Within(plan.ProjectDirectory, table.FileName);
            var existed = File.Exists(source);
            // The folder is new for each installation id, so the copy never overwrites an earlier
            // one.
            if (existed) File.Copy(source, Path.Combine(directory, table.FileName));
            files.Add(new(table.FileName, existed));
        }
        // Written after the copies, so a record on disk always lists copies that exist.
        File.WriteAllText(Path.Combine(directory, "recovery.json"), JsonSerializer.Serialize(new RecoveryRecord(plan.ProjectDirectory, files), RecoveryJson));
        return directory;
    }

    /// <summary>Writes through a temporary file in the same folder, so readers never see half a file.</summary>
    private static async Task WriteAsync(string path, byte[] content, CancellationToken cancellationToken)
    {
        // The temporary file sits next to the target, so the move is a rename within one folder.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllBytesAsync(temporary, content, cancellationToken).ConfigureAwait(false);
            File.Move(temporary, path, overwrite: true);
        }
        finally { File.Delete(temporary); }
    }

    private static async Task<string?> HashAsync(string root, string fileName, CancellationToken cancellationToken) =>
        await LibraryProjectFiles.ReadOptionalAsync(root, fileName, MaximumTableBytes, cancellationToken).ConfigureAwait(false) is { } bytes ? Hash(bytes) : null;

    /// <summary>
    /// Lowercase hex, matching the form of the asset hashes and endpoint digests it is compared
    /// with.
    /// </summary>
    private static string Hash(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
    private static string Uri(string relativePath) => "${KIPRJMOD}/" + relativePath;

    private sealed record RecoveryFile(string FileName, bool Existed);
    private sealed record RecoveryRecord(string ProjectDirectory, IReadOnlyList<RecoveryFile> Files);
}
