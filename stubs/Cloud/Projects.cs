// Stand-in for the TorlaVo cloud API's project routes (api/projects): the projects are kept in
// <data>/projects.json, each with a bare repository under <data>/git/<id:N>.git (GitHosting.cs).
// Releases are read from the repository's tags and drafts from its branches other than the default
// one, their files from the tagged or branch commit: what was pushed is what is answered.
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace TorlaVo.CloudStub;

public sealed record StoredProject(Guid Id, string Name, string Description, DateTime CreatedAt);

public static class Projects
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static void Map(WebApplication app)
    {
        app.MapGet("/api/projects", (HttpContext context, CloudData data) => Account.Guard(context, data)
            ?? Results.Json(Load(data).Select(p => new { id = p.Id.ToString("D"), name = p.Name, description = p.Description })));

        app.MapPost("/api/projects", async (HttpContext context, CloudData data) =>
        {
            if (Account.Guard(context, data) is { } denied) return denied;
            JsonElement body;
            try { body = await JsonSerializer.DeserializeAsync<JsonElement>(context.Request.Body); }
            catch (JsonException) { return Account.Error(400, "invalid_request", "The body is not JSON."); }
            var name = Text(body, "name")?.Trim() ?? "";
            if (name.Length is 0 or > 200) return Account.Error(422, "invalid_name", "A project needs a name of 1 to 200 characters.");
            var project = new StoredProject(Guid.NewGuid(), name, Text(body, "description")?.Trim() ?? "", DateTime.UtcNow);
            Directory.CreateDirectory(data.GitRoot);
            await RunGitAsync(data.GitRoot, "init", "--bare", "--quiet", project.Id.ToString("N") + ".git");
            lock (data.Gate) Save(data, [.. Load(data), project]);
            return Results.Json(new { id = project.Id.ToString("D"), name = project.Name, description = project.Description }, statusCode: 201);
        });

        app.MapGet("/api/projects/{id:guid}/releases", async (Guid id, HttpContext context, CloudData data) =>
            Account.Guard(context, data) ?? (Repository(data, id) is not { } repository ? NotFound()
                : Results.Json((await SourcesAsync(repository, "releases")).Select(s => new { id = s.Id, name = s.Name, version = s.Name.TrimStart('v'), commit = s.Commit }))));

        app.MapGet("/api/projects/{id:guid}/drafts", async (Guid id, HttpContext context, CloudData data) =>
            Account.Guard(context, data) ?? (Repository(data, id) is not { } repository ? NotFound()
                : Results.Json((await SourcesAsync(repository, "drafts")).Select(s => new { id = s.Id, name = s.Name, revision_number = s.Revision }))));

        app.MapGet("/api/projects/{id:guid}/{kind:regex(^(releases|drafts)$)}/{source:int}/files", async (Guid id, string kind, int source, HttpContext context, CloudData data) =>
        {
            if (Account.Guard(context, data) is { } denied) return denied;
            if (Repository(data, id) is not { } repository || (await SourcesAsync(repository, kind)).FirstOrDefault(s => s.Id == source) is not { } found) return NotFound();
            return Results.Json((await FilesAsync(repository, found.Commit)).Select(f => new
            {
                id = f.Id, file_name = f.Path, file_size = f.Size, content_type = ContentType(f.Path), blob_id = f.Blob
            }));
        });

        app.MapGet("/api/projects/{id:guid}/{kind:regex(^(releases|drafts)$)}/{source:int}/files/{file:int}/content",
            async (Guid id, string kind, int source, int file, HttpContext context, CloudData data) =>
        {
            if (Account.Guard(context, data) is { } denied) return denied;
            if (Repository(data, id) is not { } repository || (await SourcesAsync(repository, kind)).FirstOrDefault(s => s.Id == source) is not { } found
                || (await FilesAsync(repository, found.Commit)).FirstOrDefault(f => f.Id == file) is not { } entry) return NotFound();
            var (_, bytes) = await RunGitAsync(repository, "cat-file", "blob", entry.Blob);
            return Results.File(bytes, ContentType(entry.Path), Path.GetFileName(entry.Path));
        });
    }

    public static List<StoredProject> Load(CloudData data)
    {
        var path = Path.Combine(data.Root, "projects.json");
        lock (data.Gate) return File.Exists(path) ? JsonSerializer.Deserialize<List<StoredProject>>(File.ReadAllText(path), Json) ?? [] : [];
    }

    private static void Save(CloudData data, List<StoredProject> projects) =>
        File.WriteAllText(Path.Combine(data.Root, "projects.json"), JsonSerializer.Serialize(projects, Json));

    /// <summary>
    /// The bare repository of a stored project, or null.
    /// </summary>
    public static string? Repository(CloudData data, Guid id)
    {
        var path = Path.Combine(data.GitRoot, id.ToString("N") + ".git");
        return Load(data).Any(p => p.Id == id) && Directory.Exists(path) ? path : null;
    }

    private static IResult NotFound() => Account.Error(404, "not_found", "No such project, release, draft or file.");

    private sealed record Source(int Id, string Name, string Commit, int Revision);

    private sealed record FileEntry(int Id, string Path, long Size, string Blob);

    /// <summary>
    /// Releases: the tags in the order they were made, numbered from 1. Drafts: the branches other
    /// than the default (HEAD's) one by name, numbered from 1, with their commit count as revision.
    /// </summary>
    private static async Task<List<Source>> SourcesAsync(string repository, string kind)
    {
        var releases = kind == "releases";
        var (_, output) = await RunGitAsync(repository, "for-each-ref", releases ? "--sort=creatordate" : "--sort=refname",
            "--format=%(refname:short)", releases ? "refs/tags" : "refs/heads");
        var (_, head) = await RunGitAsync(repository, "symbolic-ref", "--quiet", "--short", "HEAD");
        var sources = new List<Source>();
        foreach (var name in Encoding.UTF8.GetString(output).Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            if (!releases && name == Encoding.UTF8.GetString(head).Trim()) continue;
            var reference = (releases ? "refs/tags/" : "refs/heads/") + name;
            var commit = Encoding.UTF8.GetString((await RunGitAsync(repository, "rev-parse", reference + "^{commit}")).Output).Trim();
            var count = releases ? 0 : int.Parse(Encoding.UTF8.GetString((await RunGitAsync(repository, "rev-list", "--count", reference)).Output).Trim());
            sources.Add(new Source(sources.Count + 1, name, commit, count));
        }
        return sources;
    }

    /// <summary>
    /// The files of a commit in path order, numbered from 1.
    /// </summary>
    private static async Task<List<FileEntry>> FilesAsync(string repository, string commit)
    {
        var (_, output) = await RunGitAsync(repository, "ls-tree", "-r", "-l", "-z", "--full-tree", commit);
        var files = new List<FileEntry>();
        foreach (var line in Encoding.UTF8.GetString(output).Split('\0', StringSplitOptions.RemoveEmptyEntries))
        {
            var (meta, path) = (line[..line.IndexOf('\t')], line[(line.IndexOf('\t') + 1)..]);
            var fields = meta.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (fields[1] != "blob") continue;
            files.Add(new FileEntry(files.Count + 1, path, long.Parse(fields[3]), fields[2]));
        }
        return files;
    }

    private static string ContentType(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".kicad_pro" or ".json" => "application/json",
        ".kicad_pcb" or ".kicad_sch" or ".kicad_sym" or ".kicad_mod" or ".kicad_prl" or ".kicad_dru" or ".txt" or ".md" or ".csv" => "text/plain",
        ".pdf" => "application/pdf",
        ".png" => "image/png",
        ".zip" => "application/zip",
        _ => "application/octet-stream"
    };

    private static string? Text(JsonElement body, string name) =>
        body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// Runs git in directory; the exit code and standard output.
    /// </summary>
    public static async Task<(int ExitCode, byte[] Output)> RunGitAsync(string directory, params string[] arguments)
    {
        var start = new ProcessStartInfo("git") { WorkingDirectory = directory, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        using var output = new MemoryStream();
        var copy = process.StandardOutput.BaseStream.CopyToAsync(output);
        var error = process.StandardError.ReadToEndAsync();
        await Task.WhenAll(copy, error, process.WaitForExitAsync());
        return (process.ExitCode, output.ToArray());
    }
}
