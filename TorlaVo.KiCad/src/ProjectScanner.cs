using TorlaVo.KiCad.Core;

namespace TorlaVo.KiCad;

/// <summary>One file of a project folder offered for publication; Name is relative with '/' separators.</summary>
public sealed record ProjectReviewFile(string Name, long Size, bool Selected);

/// <summary>
/// What a saved KiCad project folder holds before publication: its files (design files
/// preselected), whether it can be connected in place (InplaceProblem is empty when it can) and
/// whether its branch already has history.
/// </summary>
public sealed record ProjectReview(string ProjectFile, string Directory, IReadOnlyList<ProjectReviewFile> Files, string InplaceProblem, bool HasHistory);

/// <summary>The choices made in the publication dialog.</summary>
public sealed record ImportChoice(List<string> Files, string Mode, string Name, string Description, string Folder,
    CloudProject? Project, bool PublishHistory);

/// <summary>The cloud project a publication went to, and the error that stopped it after the project existed ("" when none).</summary>
public sealed record Publication(CloudProject Project, string Error);

public static class ProjectScanner
{
    private static readonly HashSet<string> DesignExtensions = new(StringComparer.OrdinalIgnoreCase)
    { ".kicad_pro", ".kicad_sch", ".kicad_pcb", ".kicad_sym", ".kicad_mod", ".kicad_dru", ".kicad_wks", ".step", ".stp", ".wrl" };
    private static readonly HashSet<string> DesignNames = new(StringComparer.OrdinalIgnoreCase) { "sym-lib-table", "fp-lib-table" };

    public static async Task<ProjectReview> ScanAsync(string projectFile)
    {
        var file = Path.GetFullPath(projectFile);
        if (!file.EndsWith(".kicad_pro", StringComparison.OrdinalIgnoreCase) || !File.Exists(file))
            throw new PluginException("Choose a saved KiCad project file (.kicad_pro).");
        var directory = Path.GetDirectoryName(file)!;
        var files = new List<ProjectReviewFile>();
        Collect(directory, directory, files);
        var git = new WorkspaceGit(directory);
        var top = await git.RunAsync(directory, false, CancellationToken.None, ["rev-parse", "--show-toplevel"]);
        if (top.ExitCode != 0) return new(file, directory, files, "", false);
        var hasHistory = (await git.RunAsync(directory, false, CancellationToken.None, ["rev-parse", "--verify", "--quiet", "HEAD"])).ExitCode == 0;
        var problem = !Files.SamePath(top.Output.Trim(), directory)
            ? "The project folder is part of a larger Git repository. Choose copy mode or publish the whole repository with Git."
            : (await git.RunAsync(directory, false, CancellationToken.None, ["symbolic-ref", "-q", "HEAD"])).ExitCode != 0
                ? "Check out a branch before connecting this folder in place."
                : (await git.RunAsync(directory, false, CancellationToken.None, ["remote", "get-url", "torlavo"])).ExitCode == 0
                    ? "This folder already has a torlavo remote. Open the connected project instead."
                    : "";
        return new(file, directory, files, problem, hasHistory);
    }

    /// <summary>
    /// Normalizes a repository subfolder to '/'-separated segments without a leading or trailing
    /// slash ("" for the repository root); dot segments and characters invalid in names are refused.
    /// </summary>
    public static string DestinationFolder(string folder)
    {
        var segments = folder.Trim().Replace('\\', '/').Trim('/').Split('/');
        if (segments is [""]) return "";
        if (segments.Any(segment => segment.Trim().Length == 0 || segment is "." or ".." || segment.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || segment.Contains(':')))
            throw new PluginException("Enter a repository subfolder such as boards/controller.");
        return string.Join('/', segments.Select(segment => segment.Trim()));
    }

    /// <summary>Lists files in sorted order, skipping links, .git and KiCad backup folders.</summary>
    private static void Collect(string root, string directory, List<ProjectReviewFile> files)
    {
        foreach (var path in Directory.EnumerateFileSystemEntries(directory).Order(StringComparer.Ordinal))
        {
            var name = Path.GetFileName(path);
            if (Files.IsLink(path)) continue;
            if (Directory.Exists(path))
            {
                if (name != ".git" && !name.EndsWith("-backups", StringComparison.OrdinalIgnoreCase)) Collect(root, path, files);
                continue;
            }
            var relative = Path.GetRelativePath(root, path).Replace('\\', '/');
            var selected = DesignExtensions.Contains(Path.GetExtension(name)) || DesignNames.Contains(name);
            files.Add(new(relative, new FileInfo(path).Length, selected));
        }
    }
}
