/*
 * Gives the agent a file-analysis tool. It resolves a project-relative path, confirms the path
 * lies inside the open project and exists, then posts up to 50000 characters of the file, with its
 * name and an optional focus, to the specialist endpoint and returns the plain-text reply. If the
 * client, base URL or key is missing, the status is unsuccessful, or the request throws an HTTP or
 * cancellation exception, it rereads the file at 4000 characters and returns that inside a
 * snake_case JSON envelope marked as fallback. The project directory is asked for on every call,
 * so the tool follows whichever project is open.
 */
using System.ComponentModel;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.SemanticKernel;
using Serilog;
using TorlaVo.AI;

namespace TorlaVo.AI.Plugins;

/// <summary>
/// Semantic Kernel plugin that delegates file analysis to a server-side specialist.
/// The orchestrator agent calls this instead of reading files directly,
/// keeping its context window small. The specialist responds with a
/// concise, context-specific analysis.
/// </summary>
public sealed class FileAnalysisPlugin
{
    private static readonly ILogger s_log = Log.Logger.ForContext<FileAnalysisPlugin>();
    /// <summary>
    /// Snake-case naming applies to the request body and to every JSON result here, so fileName and
    /// analysisType go out as file_name and analysis_type.
    /// </summary>
    private static readonly JsonSerializerOptions s_jsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Budget for the fallback text, much smaller than the 50000 sent to the specialist, because
    /// this raw text is returned to the agent directly.
    /// </summary>
    private const int FallbackMaxChars = 4000;

    private readonly Func<string?> _projectDirProvider;
    private readonly HttpClient? _httpClient;
    private readonly string? _apiBaseUrl;
    private readonly string? _apiKey;

    public FileAnalysisPlugin(
        Func<string?> projectDirProvider,
        HttpClient? httpClient,
        string? apiBaseUrl,
        string? apiKey)
    {
        _projectDirProvider = projectDirProvider;
        _httpClient = httpClient;
        // Trailing slashes are trimmed so that appending "/v1/specialists/file-analysis" yields
        // exactly one slash at the join.
        _apiBaseUrl = apiBaseUrl?.TrimEnd('/');
        _apiKey = apiKey;
    }

    [KernelFunction("analyze_file")]
    [Description("Analyzes a project file using the server-side specialist for a concise summary. Much more context-efficient than read_file for understanding file contents. Use read_file only when you need exact content for editing or finding specific values.")]
    public async Task<string> AnalyzeFile(
        [Description("File path relative to the project root (e.g. 'my_board.kicad_pcb')")] string filePath,
        [Description("Optional focus area for analysis (e.g. 'power nets', 'component summary')")] string? analysisType = null)
    {
        var projectDir = GetProjectDir();
        // Combine returns filePath unchanged when it is absolute, and GetFullPath collapses "..",
        // so both kinds of escape reach the prefix check below as resolved paths.
        var full = Path.GetFullPath(Path.Combine(projectDir, filePath));

        // Prefix check keeps reads inside the project; the prefix ends with a separator, so a
        // sibling directory whose name begins with the project directory's name does not pass.
        var root = Path.GetFullPath(projectDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            return Error("Access denied: path is outside the project directory.");
        if (!File.Exists(full))
            return Error($"File not found: {filePath}");

        // Read a larger budget for the specialist API
        var content = FileContentReader.ReadFileContent(full, maxChars: 50000);
        var fileName = Path.GetFileName(full);

        // Try the server-side specialist first
        if (_httpClient is not null && !string.IsNullOrEmpty(_apiBaseUrl) && !string.IsNullOrEmpty(_apiKey))
        {
            try
            {
                var request = new { content, fileName, analysisType };
                using var httpRequest = new HttpRequestMessage(HttpMethod.Post,
                    $"{_apiBaseUrl}/v1/specialists/file-analysis");
                httpRequest.Content = JsonContent.Create(request, options: s_jsonOptions);
                httpRequest.Headers.Authorization =
                    new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _apiKey);

                // No cancellation token is passed, so the call ends only with a response, an HTTP
                // error, or the HttpClient timeout, which surfaces as TaskCanceledException.
                using var response = await _httpClient.SendAsync(httpRequest);
                if (response.IsSuccessStatusCode)
                {
                    var analysis = await response.Content.ReadAsStringAsync();
                    s_log.Information("File analysis received for '{FileName}' ({Length} chars)", fileName, analysis.Length);
                    return analysis; // Already a text summary — no JSON wrapper needed
                }

                // A non-success status does not throw; its body is logged and control falls
                // through to the fallback.
                var body = await response.Content.ReadAsStringAsync();
                s_log.Warning("File analysis API returned {StatusCode}: {Body}",
                    response.StatusCode, body);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                s_log.Warning(ex, "File analysis API call failed for '{FileName}'", fileName);
            }
        }

        // Fallback: return truncated content
        s_log.Debug("Using fallback file content for '{FileName}'", fileName);
        // The file is read again with the smaller limit instead of cutting the earlier content, so
        // truncation is left to FileContentReader.
        var truncated = FileContentReader.ReadFileContent(full, maxChars: FallbackMaxChars);
        return JsonSerializer.Serialize(new
        {
            status = "ok",
            note = "fallback",
            fileName,
            message = "Server-side analysis unavailable. Returning truncated file content.",
            content = truncated
        }, s_jsonOptions);
    }

    /// <summary>
    /// Throws rather than returning error JSON, so a call with no project open surfaces as an
    /// exception to whatever invoked the function.
    /// </summary>
    private string GetProjectDir()
    {
        var dir = _projectDirProvider();
        if (dir is null)
            throw new InvalidOperationException("No project is currently open. Load a project first.");
        return dir;
    }

    /// <summary>
    /// Error replies share the snake_case options; with these single-word names the keys stay
    /// status and message.
    /// </summary>
    private static string Error(string message) =>
        JsonSerializer.Serialize(new { status = "error", message }, s_jsonOptions);
}
