using TorlaVo.KiCad.Core;
using TorlaVo.KiCad.Core.Companion;

namespace TorlaVo.KiCad;

/// <summary>A project a new task can be started for: its grouping key, title, repository and saved design file.</summary>
public sealed record CompanionProjectChoice(string Key, string Title, string RepositoryPath, string? SourcePath)
{
    /// <summary>Where the project lives; every choice is a local repository folder.</summary>
    public CompanionProjectReference Reference => new(CompanionProjectKind.LocalFolder, RepositoryPath);

    public override string ToString() => Title;
}

public enum CompanionProjectKind
{
    LocalFolder
}

/// <summary>The kind and repository folder of a project choice.</summary>
public sealed record CompanionProjectReference(CompanionProjectKind Kind, string RepositoryPath);

/// <summary>
/// How tasks are grouped by project: by the original design file (without its extension, so the
/// board and schematic of one project share a key), else by the repository.
/// </summary>
public static class CompanionProjectIdentity
{
    public static string? SourcePath(CompanionTaskRecord task) =>
        task.ProjectFile is null ? null : Files.Within(task.RepositoryPath, task.ProjectFile);

    public static string Key(CompanionTaskRecord task)
    {
        var path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(
            SourcePath(task) is { } source ? Path.ChangeExtension(source, null) : task.RepositoryPath));
        return OperatingSystem.IsWindows() ? path.ToUpperInvariant() : path;
    }

    public static string Title(CompanionTaskRecord task) => task.ProjectFile is { } file
        ? Path.GetFileNameWithoutExtension(file)
        : Path.GetFileName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(task.RepositoryPath)));
}
