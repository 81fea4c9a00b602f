// Stand-in for the TorlaVo cloud's Git hosting of project repositories: {api_url}/git/{id:N}.git
// over smart HTTP, each request handed to Debian git's own git-http-backend (CGI) on the project's
// bare repository under <data>/git, after the account's key is checked.
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace TorlaVo.CloudStub;

public static partial class GitHosting
{
    public static void Map(WebApplication app) => app.Map("/git/{repository}/{**path}", async (string repository, string? path, HttpContext context, CloudData data) =>
    {
        if (!RepositoryName().IsMatch(repository) || Projects.Repository(data, Guid.ParseExact(repository[..32], "N")) is null)
        {
            await Account.Error(404, "not_found", "No such repository.").ExecuteAsync(context);
            return;
        }
        if (!Account.Authorized(context, data))
        {
            context.Response.Headers.WWWAuthenticate = "Basic realm=\"TorlaVo\"";
            await Account.Error(401, "unauthorized", "The API key is missing or not valid.").ExecuteAsync(context);
            return;
        }
        await BackendAsync(context, data, "/" + repository + "/" + path);
        if (context.Request.Method == "POST" && path == "git-receive-pack") await DefaultBranchAsync(Path.Combine(data.GitRoot, repository));
    });

    /// <summary>
    /// Runs git-http-backend as CGI: request body to its input, its headers and body to the reply.
    /// </summary>
    private static async Task BackendAsync(HttpContext context, CloudData data, string pathInfo)
    {
        var request = context.Request;
        var start = new ProcessStartInfo(Backend)
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false
        };
        start.Environment["GIT_PROJECT_ROOT"] = data.GitRoot;
        start.Environment["GIT_HTTP_EXPORT_ALL"] = "1";
        start.Environment["PATH_INFO"] = pathInfo;
        start.Environment["REQUEST_METHOD"] = request.Method;
        start.Environment["QUERY_STRING"] = request.QueryString.HasValue ? request.QueryString.Value![1..] : "";
        start.Environment["CONTENT_TYPE"] = request.ContentType ?? "";
        start.Environment["REMOTE_USER"] = "x-token";
        start.Environment["REMOTE_ADDR"] = context.Connection.RemoteIpAddress?.ToString() ?? "127.0.0.1";
        if (request.ContentLength is { } length) start.Environment["CONTENT_LENGTH"] = length.ToString();
        if (request.Headers.ContentEncoding.ToString() is { Length: > 0 } encoding) start.Environment["HTTP_CONTENT_ENCODING"] = encoding;
        if (request.Headers["Git-Protocol"].ToString() is { Length: > 0 } protocol) start.Environment["GIT_PROTOCOL"] = protocol;

        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEndAsync();
        var input = Task.Run(async () =>
        {
            try { await request.Body.CopyToAsync(process.StandardInput.BaseStream); }
            finally { process.StandardInput.Close(); }
        });
        var output = process.StandardOutput.BaseStream;

        // CGI headers end at the first empty line.
        var head = new MemoryStream();
        var buffer = new byte[65536];
        int end = -1, separator = 0;
        while (end < 0)
        {
            var read = await output.ReadAsync(buffer);
            if (read == 0) break;
            head.Write(buffer, 0, read);
            (end, separator) = HeaderEnd(head.GetBuffer().AsSpan(0, (int)head.Length));
        }
        var bytes = head.ToArray();
        if (end < 0)
        {
            await input;
            await process.WaitForExitAsync();
            context.Response.StatusCode = 500;
            await context.Response.WriteAsync("git-http-backend: " + await error);
            return;
        }
        foreach (var line in Encoding.ASCII.GetString(bytes, 0, end).Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var (name, value) = (line[..line.IndexOf(':')].Trim(), line[(line.IndexOf(':') + 1)..].Trim());
            if (name.Equals("Status", StringComparison.OrdinalIgnoreCase)) context.Response.StatusCode = int.Parse(value.Split(' ')[0]);
            else context.Response.Headers[name] = value;
        }
        await context.Response.Body.WriteAsync(bytes.AsMemory(end + separator));
        await output.CopyToAsync(context.Response.Body);
        await input;
        await process.WaitForExitAsync();
        await error;
    }

    private static (int End, int Separator) HeaderEnd(ReadOnlySpan<byte> bytes)
    {
        var crlf = bytes.IndexOf("\r\n\r\n"u8);
        var lf = bytes.IndexOf("\n\n"u8);
        return crlf >= 0 && (lf < 0 || crlf < lf) ? (crlf, 4) : lf >= 0 ? (lf, 2) : (-1, 0);
    }

    /// <summary>
    /// A repository whose HEAD names no branch yet takes the first branch pushed as its default.
    /// </summary>
    private static async Task DefaultBranchAsync(string repository)
    {
        if ((await Projects.RunGitAsync(repository, "rev-parse", "--verify", "--quiet", "HEAD")).ExitCode == 0) return;
        var (_, output) = await Projects.RunGitAsync(repository, "for-each-ref", "--count=1", "--format=%(refname)", "refs/heads");
        var branch = Encoding.UTF8.GetString(output).Trim();
        if (branch.Length > 0) await Projects.RunGitAsync(repository, "symbolic-ref", "HEAD", branch);
    }

    private static string Backend => File.Exists("/usr/lib/git-core/git-http-backend") ? "/usr/lib/git-core/git-http-backend" : "git-http-backend";

    [GeneratedRegex("^[0-9a-f]{32}\\.git$")]
    private static partial Regex RepositoryName();
}
