using System.Text.RegularExpressions;
using TorlaVo.KiCad.Core;

namespace TorlaVo.KiCad;

/// <summary>
/// Publishes a saved KiCad project to a cloud project: as a copy committed into the project's
/// workspace checkout, or in place by adding a torlavo remote to the project's own repository
/// and pushing its current branch.
/// </summary>
public sealed partial class ProjectPublisher(Workspace store)
{
    private const long MaximumBytes = 100L * 1024 * 1024;
    private const string Message = "Add KiCad project with TorlaVoKiCADPlugin";

    public Task<string> CheckoutAsync(CloudProject project) => store.CheckoutAsync(project);

    /// <summary>
    /// The cloud project a source already belongs to: a checkout in this workspace, or a folder
    /// whose torlavo remote points at a project of this server. Null when it has none.
    /// </summary>
    public CloudProject? Existing(string source)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(source))!;
        var name = Path.GetFileNameWithoutExtension(source);
        var server = Path.Combine(store.Root, store.ServerIdentity);
        for (var folder = directory; folder is not null && folder.Length > server.Length; folder = Path.GetDirectoryName(folder))
            if (Files.SamePath(Path.GetDirectoryName(folder), server) && Guid.TryParse(Path.GetFileName(folder), out var checkout))
                return new CloudProject(checkout, name);
        var config = Path.Combine(directory, ".git", "config");
        if (!File.Exists(config)) return null;
        var remote = TorlavoRemote().Match(File.ReadAllText(config));
        return remote.Success && remote.Groups[1].Value.StartsWith(store.Client.Endpoint + "/git/", StringComparison.Ordinal)
            && Guid.TryParseExact(Path.GetFileNameWithoutExtension(remote.Groups[1].Value), "N", out var linked)
            ? new CloudProject(linked, name)
            : null;
    }

    public async Task<Publication> AddAsync(ProjectReview review, IReadOnlyList<string> files, string mode, string name, string description,
        string folder, CloudProject? project, bool publishHistory)
    {
        var chosen = review.Files.Where(file => files.Contains(file.Name)).ToArray();
        if (chosen.Length == 0 || chosen.Length != files.Count) throw new PluginException("Choose the saved files to publish.");
        if (chosen.Sum(file => file.Size) > MaximumBytes) throw new PluginException("The chosen files exceed 100 MiB. Publish large files with Git.");
        if (mode == "inplace" && (review.InplaceProblem.Length > 0 || review.HasHistory && !publishHistory))
            throw new PluginException(review.InplaceProblem.Length > 0 ? review.InplaceProblem : "Confirm publication of the branch history.");
        var target = project ?? await store.Client.CreateAsync(name, description);
        // Once the cloud project exists, a failure is returned with it so the caller can show it.
        try
        {
            if (mode == "inplace") await PublishInPlaceAsync(review, files, target);
            else await PublishCopyAsync(review, files, folder, target);
            return new Publication(target, "");
        }
        catch (PluginException failure) { return new Publication(target, failure.Message); }
    }

    private async Task PublishCopyAsync(ProjectReview review, IReadOnlyList<string> files, string folder, CloudProject project)
    {
        var root = await store.CheckoutAsync(project);
        var relative = files.Select(file => folder.Length == 0 ? file : folder + "/" + file).ToArray();
        var destinations = relative.Select(file => Files.Within(root, file)).ToArray();
        // Existing files are never replaced: every destination is checked before anything is copied.
        if (destinations.FirstOrDefault(File.Exists) is { } existing)
            throw new PluginException($"{Path.GetRelativePath(root, existing)} already exists in the cloud project. Choose another subfolder.");
        for (var index = 0; index < files.Count; index++)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(destinations[index])!);
            File.Copy(Files.Within(review.Directory, files[index]), destinations[index], false);
        }
        var git = store.GitFor(project);
        await git.RunAsync(root, true, ["add", "--", .. relative]);
        await git.RunAsync(root, true, ["commit", "-m", Message, "--", .. relative]);
        await git.RunAsync(root, true, "push", store.Client.GitUrl(project), "HEAD:refs/heads/" + await git.BranchAsync(root));
    }

    private async Task PublishInPlaceAsync(ProjectReview review, IReadOnlyList<string> files, CloudProject project)
    {
        var directory = review.Directory;
        var git = store.GitFor(project);
        if (!Directory.Exists(Path.Combine(directory, ".git"))) await git.RunAsync(directory, true, "init", "--quiet");
        await git.RunAsync(directory, true, "remote", "add", "torlavo", store.Client.GitUrl(project));
        await git.RunAsync(directory, true, ["add", "--", .. files]);
        // Only the chosen paths are committed, so unrelated staged changes stay staged.
        if ((await git.RunAsync(directory, false, ["diff", "--cached", "--quiet", "--", .. files])).ExitCode != 0)
            await git.RunAsync(directory, true, ["commit", "-m", Message, "--", .. files]);
        await git.RunAsync(directory, true, "push", "torlavo", "HEAD:refs/heads/" + await git.BranchAsync(directory));
    }

    [GeneratedRegex(@"\[remote ""torlavo""\][^\[]*?\burl\s*=\s*(\S+)", RegexOptions.Singleline)]
    private static partial Regex TorlavoRemote();
}
