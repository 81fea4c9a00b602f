namespace TorlaVo.KiCad.Core;

/// <summary>
/// SHA-256 of the receiving project's sym-lib-table, fp-lib-table and torlavo-library.lock.json as
/// they were when an installation was planned; null for a file that did not exist.
/// </summary>
public sealed record LibraryProjectExpectedState(
    string? SymbolTableSha256,
    string? FootprintTableSha256,
    string? LockSha256);

/// <summary>
/// One project file an installation writes: BeforeSha256 is null for a new file.
/// </summary>
public sealed record LibraryProjectInstallChange(
    string RelativePath,
    string? BeforeSha256,
    string AfterSha256);

/// <summary>
/// What an installation wrote and where the previous library tables were saved for recovery.
/// </summary>
public sealed record LibraryInstallationReceipt(
    Guid InstallationId,
    string ProjectDirectory,
    IReadOnlyList<LibraryProjectInstallChange> Changes,
    string RecoveryDirectory);

/// <summary>
/// A write lease on one receiving project: BeforePublishAsync revalidates the lease and returns the
/// full path for a project-relative file about to be written.
/// </summary>
public interface ILibraryInstallationTarget
{
    string ProjectDirectory { get; }

    Task<string> BeforePublishAsync(string relativePath, CancellationToken cancellationToken);
}

/// <summary>
/// A planned installation of one verified package into one project, valid only while the
/// project's library tables and lock file still have the expected hashes.
/// </summary>
public sealed class ProjectLibraryInstallPlan
{
    public string ProjectDirectory { get; }
    public VerifiedLibraryPackage Package { get; }
    public LibraryProjectExpectedState ExpectedState { get; }
    public IReadOnlyList<LibraryProjectInstallChange> Changes { get; }
    /// <summary>The new sym-lib-table, fp-lib-table and lock file; unchanged ones included.</summary>
    internal IReadOnlyList<PreparedProjectLibraryTable> Tables { get; }

    internal ProjectLibraryInstallPlan(string projectDirectory, VerifiedLibraryPackage package, LibraryProjectExpectedState expectedState, IReadOnlyList<LibraryProjectInstallChange> changes, IReadOnlyList<PreparedProjectLibraryTable> tables)
    {
        ProjectDirectory = projectDirectory;
        Package = package;
        ExpectedState = expectedState;
        Changes = changes;
        Tables = tables;
    }
}
