/*
 * Keeps local Git checkouts of cloud projects under one root, in a folder per server and project.
 * CheckoutAsync reuses a matching clone or makes a new one. InitializeAsync then fills an empty
 * repository with starter KiCad files, commits them and pushes them. It records each stage in a
 * JSON file inside .git, so an interrupted run resumes where it stopped. DesignFiles lists the
 * design files found in a folder tree.
 */
using System.Text.Json;

namespace TorlaVo.KiCad.Core;

public sealed class Workspace
{
    /// <summary>
    /// Passed to every Git instance this workspace creates.
    /// </summary>
    private string _key;

    /// <summary>
    /// The root is made absolute, so PathFor and the SamePath check in InitializeAsync compare full
    /// paths.
    /// </summary>
    public Workspace(string root, ProjectClient client, string key)
    { _key = key; Root = System.IO.Path.GetFullPath(root); Client = client; }

    public string Root { get; }

    public ProjectClient Client { get; }

    public Git GitFor(CloudProject project) => new(Client.GitUrl(project), _key);

    public Git LocalGit => new(Client.Endpoint, _key);

    /// <summary>
    /// The first twelve characters of the endpoint hash, so each server's checkouts get their own
    /// subfolder.
    /// </summary>
    public string ServerIdentity => Files.Hash(Client.Endpoint)[..12];

    /// <summary>
    /// Gives Root/&lt;server identity&gt;/&lt;public id&gt;.
    /// </summary>
    public string PathFor(CloudProject project) => System.IO.Path.Combine(Root, ServerIdentity, project.PublicId.ToString());

    public async Task<string> CheckoutAsync(CloudProject project)
    {
        string target = PathFor(project);
        Git git = GitFor(project);
        string remote = Client.GitUrl(project);
        // An existing target is reused only if it is a real directory with a real .git directory
        // whose origin URL equals the project remote; otherwise it throws and leaves the folder
        // untouched.
        if (System.IO.Path.Exists(target))
        {
            if (Files.IsLink(target) || !System.IO.Directory.Exists(System.IO.Path.Combine(target, ".git"))
                || Files.IsLink(System.IO.Path.Combine(target, ".git"))) throw new PluginException("The project folder is occupied by another directory.");
            if (await git.TextAsync(target, "config", "--get", "remote.origin.url") != remote)
                throw new PluginException("The checkout belongs to another remote. Choose another workspace.");
            return target;
        }
        string parent = System.IO.Path.GetDirectoryName(target)!;
        System.IO.Directory.CreateDirectory(parent);
        // The clone is made in a uniquely named sibling folder and moved into place, so the target
        // appears only once the clone has finished.
        string temporary = System.IO.Path.Combine(parent, ".torlavo-clone-" + Guid.NewGuid().ToString("N"));
        System.IO.Directory.CreateDirectory(temporary);
        try
        {
            string clone = System.IO.Path.Combine(temporary, "checkout");
            // "--" stops the remote from being read as an option.
            await git.RunAsync(null, true, "clone", "--", remote, clone);
            System.IO.Directory.Move(clone, target);
        }
        finally { System.IO.Directory.Delete(temporary, true); }
        return target;
    }

    /// <summary>
    /// Each call puts a new Guid into the schematic, so two calls give different text. Resumed runs
    /// therefore check the recorded file text against the disk and compare only the file names
    /// against a fresh call.
    /// </summary>
    public static Dictionary<string, string> StarterFiles() => new()
    {
        ["design.kicad_pro"] = "{\"meta\":{\"filename\":\"design.kicad_pro\",\"version\":1}}\n",
        ["design.kicad_sch"] = $"(kicad_sch (version 20250114) (generator \"eeschema\")\n (uuid \"{Guid.NewGuid()}\") (paper \"A4\") (lib_symbols) (sheet_instances (path \"/\" (page \"1\"))))\n",
        ["design.kicad_pcb"] = "(kicad_pcb (version 20241229) (generator \"pcbnew\")\n (general (thickness 1.6)) (paper \"A4\")\n (layers (0 \"F.Cu\" signal) (2 \"B.Cu\" signal) (9 \"F.Adhes\" user \"F.Adhesive\") (11 \"B.Adhes\" user \"B.Adhesive\") (13 \"F.Paste\" user) (15 \"B.Paste\" user) (5 \"F.SilkS\" user \"F.Silkscreen\") (7 \"B.SilkS\" user \"B.Silkscreen\") (1 \"F.Mask\" user) (3 \"B.Mask\" user) (17 \"Dwgs.User\" user \"User.Drawings\") (19 \"Cmts.User\" user \"User.Comments\") (21 \"Eco1.User\" user \"User.Eco1\") (23 \"Eco2.User\" user \"User.Eco2\") (25 \"Edge.Cuts\" user) (27 \"Margin\" user) (31 \"F.CrtYd\" user \"F.Courtyard\") (29 \"B.CrtYd\" user \"B.Courtyard\") (35 \"F.Fab\" user) (33 \"B.Fab\" user)) (setup (pad_to_mask_clearance 0)))\n",
        [".gitignore"] = "*.kicad_prl\n*.lck\n~*.lck\n*-backups/\nfp-info-cache\n.DS_Store\n"
    };

    public static bool HasPendingStarter(string target) => System.IO.File.Exists(System.IO.Path.Combine(target, ".git", "torlavo-starter.json"));

    private sealed record StarterState(Dictionary<string, string> Files, string? Commit);

    public async Task InitializeAsync(CloudProject project, string target)
    {
        if (!Files.SamePath(target, PathFor(project))) throw new PluginException("Checkout does not match selected project.");
        Git git = GitFor(project);
        string recovery = System.IO.Path.Combine(target, ".git", "torlavo-starter.json");
        StarterState state;
        if (System.IO.File.Exists(recovery))
        {
            StarterState? recorded = JsonSerializer.Deserialize<StarterState>(System.IO.File.ReadAllText(recovery), CloudTransport.Json);
            if (recorded is null) throw new PluginException("Invalid starter recovery record.");
            state = recorded;
        }
        else
        {
            // A fresh start needs no commit and no entry other than .git.
            if (await git.HeadAsync(target) is not null || System.IO.Directory.EnumerateFileSystemEntries(target).Any(p => System.IO.Path.GetFileName(p) != ".git"))
                throw new PluginException("This repository already contains files or commits. They were preserved.");
            state = new(StarterFiles(), null);
            // The record is written before any file, so a resumed run expects the same text.
            Files.WriteJson(recovery, state);
        }
        if (!state.Files.Keys.ToHashSet().SetEquals(StarterFiles().Keys)) throw new PluginException("Invalid starter recovery record.");
        foreach ((string name, string text) in state.Files)
        {
            string path = Files.Within(target, name);
            // Files are created only while no commit is recorded, and CreateNew fails if the file
            // appeared in the meantime.
            if (!System.IO.File.Exists(path) && state.Commit is null)
                using (var writer = new StreamWriter(new FileStream(path, FileMode.CreateNew))) writer.Write(text);
            // Each file must hold exactly the recorded text, whether it was just written or left
            // by an earlier run.
            if (!System.IO.File.Exists(path) || System.IO.File.ReadAllText(path) != text)
                throw new PluginException("Starter files have local edits. Publish with Git; files were preserved.");
        }
        if (state.Commit is null)
        {
            // If HEAD exists but no commit was recorded, the run stops rather than commit again.
            if (await git.HeadAsync(target) is not null) throw new PluginException("A commit already exists. Inspect and publish with Git.");
            await git.RunAsync(target, true, ["add", "--", .. state.Files.Keys]);
            // With -z the names are NUL-separated, and the staged set must equal the starter names
            // exactly.
            if ((await git.RunAsync(target, true, "diff", "--cached", "--name-only", "-z")).Output.Split('\0', StringSplitOptions.RemoveEmptyEntries).ToHashSet().SetEquals(state.Files.Keys)
                is false) throw new PluginException("Other files are staged. Publish with Git.");
            await git.RunAsync(target, true, "commit", "-m", "Create KiCad project with TorlaVoKiCADPlugin");
            // Recording the commit lets a rerun skip straight to the push.
            state = state with { Commit = await git.HeadAsync(target) };
            Files.WriteJson(recovery, state);
        }
        // HEAD must still be the recorded commit, and the working tree must be clean.
        if (await git.HeadAsync(target) != state.Commit || (await git.TextAsync(target, "status", "--porcelain")).Length is not 0)
            throw new PluginException("The starter checkout changed. Publish your changes with Git.");
        string branch = await git.BranchAsync(target);
        await git.RunAsync(target, true, "push", Client.GitUrl(project), "HEAD:refs/heads/" + branch);
        // The record is deleted only after the push succeeds, so HasPendingStarter stays true
        // until then.
        System.IO.File.Delete(recovery);
    }

    /// <summary>
    /// Returns the .kicad_pro files, then any .kicad_pcb or .kicad_sch file with no project of the
    /// same path stem. For example, a/x.kicad_pro hides a/x.kicad_pcb but keeps a/y.kicad_sch.
    /// Extension checks are case-sensitive.
    /// </summary>
    public static List<string> DesignFiles(string directory)
    {
        var projects = new List<string>();
        var documents = new List<string>();
        Inspect(directory);
        var stems = projects.Select(p => Path.ChangeExtension(p, null)).ToHashSet();
        return [.. projects, .. documents.Where(p => !stems.Contains(Path.ChangeExtension(p, null)))];

        void Inspect(string root)
        {
            // Entries are sorted within each directory, so the result order is stable.
            foreach (string path in Directory.EnumerateFileSystemEntries(root).Order())
            {
                if (Files.IsLink(path)) continue;
                if (Directory.Exists(path))
                {
                    // Skips .git and any folder whose path ends in "-backups", ignoring case.
                    if (Path.GetFileName(path) != ".git" && !path.EndsWith("-backups", StringComparison.OrdinalIgnoreCase)) Inspect(path);
                }
                else if (Path.GetExtension(path) == ".kicad_pro") projects.Add(path);
                else if (Path.GetExtension(path) is ".kicad_pcb" or ".kicad_sch") documents.Add(path);
            }
        }
    }
}
