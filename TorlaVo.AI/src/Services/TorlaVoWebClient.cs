/*
 * Wraps a remote web API in typed async methods. Each method builds an HttpRequestMessage against
 * the trimmed base URL, attaches the API key as a Bearer token, sends it through the shared
 * HttpClient, and turns the reply into a model object, a byte array or nothing. All JSON bodies in
 * both directions go through one snake_case options instance, which is also exposed as
 * JsonOptions. Calls for datasheet tickets, projects, releases, drafts, review comments, members
 * and routing jobs throw on a failed status. The routing predictor calls and the training-sample
 * upload catch network, cancellation and JSON errors and return null or 0 instead. Ids returned by
 * one call (ticket, draft, release, job) are what later calls take, but no call order is enforced
 * here.
 */
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using TorlaVo.AI.Models;
using TorlaVo.Core.Routing.Guidance;
using Serilog;

namespace TorlaVo.AI.Services;

/// <summary>
/// HTTP client for the TorlaVo web API.
/// </summary>
public sealed class TorlaVoWebClient
{
    /// <summary>
    /// Logger tagged with this type as its source context. It is taken from Serilog's global logger
    /// once, when the type initialises, so the global logger must be configured before this class
    /// is first used. Otherwise this field keeps whatever logger was current at that moment.
    /// </summary>
    private static readonly ILogger s_log = Serilog.Log.Logger.ForContext<TorlaVoWebClient>();

    /// <summary>
    /// Options shared by every serialize and deserialize call in the class. SnakeCaseLower turns
    /// AdditionalInstructions into additional_instructions on the wire. Case-insensitive reading
    /// also accepts other casings in replies. WriteIndented makes request bodies pretty-printed; on
    /// the gzip paths the extra whitespace is compressed away. Null properties are still written as
    /// JSON nulls, because no ignore condition is set.
    /// </summary>
    private static readonly JsonSerializerOptions s_jsonOptions = new JsonSerializerOptions
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };

    /// <summary>
    /// Supplied by the caller and never disposed here. Timeouts, handlers and decompression
    /// settings therefore come from whoever created it.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Base URL kept without a trailing slash. Every path appended below starts with "/", so the
    /// result has exactly one separator.
    /// </summary>
    private readonly string _apiBaseUrl;
    /// <summary>
    /// Sent as a per-request Authorization header rather than through DefaultRequestHeaders, so the
    /// caller's shared HttpClient is left unchanged.
    /// </summary>
    private readonly string _apiKey;

    public TorlaVoWebClient(HttpClient httpClient, string apiBaseUrl, string apiKey)
    {
        _httpClient = httpClient;
        // TrimEnd strips every trailing slash, so a base of "x//" becomes "x" and "x" +
        // "/api/projects" stays well-formed. A null base URL fails here with a
        // NullReferenceException.
        _apiBaseUrl = apiBaseUrl.TrimEnd('/');
        _apiKey = apiKey;
    }

    /// <summary>
    /// Opens a datasheet ticket. The id in its response is what every ticket method below takes in
    /// its URL path. All three arguments may be null, and are then sent as JSON nulls.
    /// </summary>
    public async Task<CreateTicketResponse> CreateTicketAsync(
        string? componentName = null,
        string? componentType = null,
        string? description = null)
    {
        var request = new CreateTicketRequest
        {
            ComponentName = componentName,
            ComponentType = componentType,
            Description = description,
        };

        var json = JsonSerializer.Serialize(request, s_jsonOptions);

        // The request and its StringContent are disposed when the method returns, so a message
        // can't be resent; each call builds a fresh one.
        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, $"{_apiBaseUrl}/api/datasheet/tickets");
        httpRequest.Content = new StringContent(json, Encoding.UTF8, "application/json");
        httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);

        // Only the component name is logged; the description and type stay out of the log.
        s_log.Information("Creating datasheet ticket (component={Component})", componentName);

        using var response = await _httpClient.SendAsync(httpRequest);
        // Throws HttpRequestException with the server's error body on any non-2xx status. The body
        // is therefore only deserialized after a success.
        await EnsureSuccessAsync(response, "Create ticket");

        var responseJson = await response.Content.ReadAsStringAsync();
        // Deserialize returns null only for a literal JSON null body, which becomes an
        // InvalidOperationException here. An empty or malformed body throws JsonException instead.
        return JsonSerializer.Deserialize<CreateTicketResponse>(responseJson, s_jsonOptions)
            ?? throw new InvalidOperationException("Received null ticket response.");
    }

    /// <summary>
    /// Sends a local PDF as the "datasheet" multipart part of an existing ticket. The whole file is
    /// read into memory first, so a missing path fails with an IO exception before any request is
    /// made.
    /// </summary>
    public async Task UploadDatasheetAsync(string ticketId, string pdfPath)
    {
        var fileBytes = await File.ReadAllBytesAsync(pdfPath);
        var fileName = Path.GetFileName(pdfPath);

        using var content = new MultipartFormDataContent();
        // The part carries the file's own name but no explicit content type.
        content.Add(new ByteArrayContent(fileBytes), "datasheet", fileName);

        using var request = new HttpRequestMessage(HttpMethod.Post, $"{_apiBaseUrl}/api/datasheet/{ticketId}/upload");
        request.Content = content;
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);

        // Size is logged in kilobytes with no decimals: a 1,536,000-byte file is divided by 1024.0
        // and logged as "1,500 KB" under the N0 format.
        s_log.Information(
            "Uploading datasheet '{FileName}' ({SizeKB:N0} KB) for ticket {TicketId}",
            fileName,
            fileBytes.Length / 1024.0,
            ticketId);

        using var response = await _httpClient.SendAsync(request);
        await EnsureSuccessAsync(response, "Upload datasheet");
    }

    /// <summary>
    /// Returns one snapshot of the ticket's state. Nothing here polls or waits, so the caller
    /// decides how often to call it.
    /// </summary>
    public async Task<TicketStatusResponse> GetTicketStatusAsync(string ticketId)
    {
        // ticketId is interpolated into the path exactly as given, with no escaping, so it must
        // already be a valid path segment. The same holds for every ticket method.
        using var request = new HttpRequestMessage(HttpMethod.Get, $"{_apiBaseUrl}/api/datasheet/{ticketId}/status");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);

        using var response = await _httpClient.SendAsync(request);
        await EnsureSuccessAsync(response, "Get ticket status");

        var responseJson = await response.Content.ReadAsStringAsync();
        return JsonSerializer.Deserialize<TicketStatusResponse>(responseJson, s_jsonOptions)
            ?? throw new InvalidOperationException("Received null status response.");
    }

    /// <summary>
    /// Posts the chosen order code for a ticket. A null additionalInstructions is still sent as
    /// "additional_instructions": null, because nulls are not ignored.
    /// </summary>
    public async Task SelectProductAsync(
        string ticketId,
        string orderCode,
        string? additionalInstructions = null)
    {
        var request = new SelectProductRequest
        {
            OrderCode = orderCode,
            AdditionalInstructions = additionalInstructions,
        };

        var json = JsonSerializer.Serialize(request, s_jsonOptions);

        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, $"{_apiBaseUrl}/api/datasheet/{ticketId}/select-product");
        httpRequest.Content = new StringContent(json, Encoding.UTF8, "application/json");
        httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);

        s_log.Information("Selecting product '{OrderCode}' for ticket {TicketId}", orderCode, ticketId);

        using var response = await _httpClient.SendAsync(httpRequest);
        await EnsureSuccessAsync(response, "Select product");
    }

    /// <summary>
    /// Posts the chosen footprint for a ticket as {"footprint": ...}. No reply body is read;
    /// success is signalled only by not throwing.
    /// </summary>
    public async Task SelectFootprintAsync(string ticketId, string footprint)
    {
        var request = new SelectFootprintRequest { Footprint = footprint };
        var json = JsonSerializer.Serialize(request, s_jsonOptions);

        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, $"{_apiBaseUrl}/api/datasheet/{ticketId}/select-footprint");
        httpRequest.Content = new StringContent(json, Encoding.UTF8, "application/json");
        httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);

        s_log.Information("Selecting footprint '{Footprint}' for ticket {TicketId}", footprint, ticketId);

        using var response = await _httpClient.SendAsync(httpRequest);
        await EnsureSuccessAsync(response, "Select footprint");
    }

    /// <summary>
    /// Answers one clarification question on a ticket, sending question_id and answer. The question
    /// id presumably comes from a status reply, but that is decided by the caller.
    /// </summary>
    public async Task AnswerClarificationAsync(string ticketId, string questionId, string answer)
    {
        var request = new AnswerClarificationRequest { QuestionId = questionId, Answer = answer };
        var json = JsonSerializer.Serialize(request, s_jsonOptions);

        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, $"{_apiBaseUrl}/api/datasheet/{ticketId}/answer-clarification");
        httpRequest.Content = new StringContent(json, Encoding.UTF8, "application/json");
        httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);

        s_log.Information("Answering clarification '{QuestionId}' for ticket {TicketId}", questionId, ticketId);

        using var response = await _httpClient.SendAsync(httpRequest);
        await EnsureSuccessAsync(response, "Answer clarification");
    }

    /// <summary>
    /// Fetches the finished analysis for a ticket. Any non-success status, for example when the
    /// result isn't ready, surfaces as an HttpRequestException from EnsureSuccessAsync.
    /// </summary>
    public async Task<ComponentAnalysisResult> GetTicketResultAsync(string ticketId)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"{_apiBaseUrl}/api/datasheet/{ticketId}/result");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);

        s_log.Information("Fetching result for ticket {TicketId}", ticketId);

        using var response = await _httpClient.SendAsync(request);
        await EnsureSuccessAsync(response, "Get ticket result");

        var responseJson = await response.Content.ReadAsStringAsync();
        return JsonSerializer.Deserialize<ComponentAnalysisResult>(responseJson, s_jsonOptions)
            ?? throw new InvalidOperationException("Received null analysis result.");
    }

    public async Task CancelTicketAsync(string ticketId)
    {
        // Cancel is a bodyless POST; only the URL and the Bearer header identify what to cancel.
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{_apiBaseUrl}/api/datasheet/{ticketId}/cancel");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);

        s_log.Information("Cancelling ticket {TicketId}", ticketId);

        using var response = await _httpClient.SendAsync(request);
        await EnsureSuccessAsync(response, "Cancel ticket");
    }

    /// <summary>
    /// Lists tickets from the same path used for creation, but with GET. A literal JSON null reply
    /// becomes an empty list rather than an exception.
    /// </summary>
    public async Task<List<TicketSummary>> ListTicketsAsync()
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"{_apiBaseUrl}/api/datasheet/tickets");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);

        using var response = await _httpClient.SendAsync(request);
        await EnsureSuccessAsync(response, "List tickets");

        var responseJson = await response.Content.ReadAsStringAsync();
        return JsonSerializer.Deserialize<List<TicketSummary>>(responseJson, s_jsonOptions) ?? [];
    }

    /// <summary>
    /// Lists projects. A null reply maps to an empty list, so callers can iterate the result
    /// without a null check.
    /// </summary>
    public async Task<List<ProjectSummary>> ListProjectsAsync()
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"{_apiBaseUrl}/api/projects");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);

        s_log.Information("Listing projects");

        using var response = await _httpClient.SendAsync(request);
        await EnsureSuccessAsync(response, "List projects");

        var responseJson = await response.Content.ReadAsStringAsync();
        return JsonSerializer.Deserialize<List<ProjectSummary>>(responseJson, s_jsonOptions) ?? [];
    }

    /// <summary>
    /// Creates a project from a name and an optional description. The description is sent as null
    /// when omitted.
    /// </summary>
    public async Task<CreateProjectResponse> CreateProjectAsync(
        string name,
        string? description = null)
    {
        var request = new CreateProjectRequest
        {
            Name = name,
            Description = description,
        };

        var json = JsonSerializer.Serialize(request, s_jsonOptions);

        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, $"{_apiBaseUrl}/api/projects");
        httpRequest.Content = new StringContent(json, Encoding.UTF8, "application/json");
        httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);

        s_log.Information("Creating project '{Name}'", name);

        using var response = await _httpClient.SendAsync(httpRequest);
        await EnsureSuccessAsync(response, "Create project");

        var responseJson = await response.Content.ReadAsStringAsync();
        return JsonSerializer.Deserialize<CreateProjectResponse>(responseJson, s_jsonOptions)
            ?? throw new InvalidOperationException("Received null project response.");
    }

    /// <summary>
    /// The Guid is formatted in its default hyphenated form inside the path, for example
    /// "by-project/00000000-0000-0000-0000-000000000000".
    /// </summary>
    public async Task<List<ReleaseSummary>> ListReleasesAsync(Guid projectPublicId)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"{_apiBaseUrl}/api/releases/by-project/{projectPublicId}");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);

        using var response = await _httpClient.SendAsync(request);
        await EnsureSuccessAsync(response, "List releases");

        var responseJson = await response.Content.ReadAsStringAsync();
        return JsonSerializer.Deserialize<List<ReleaseSummary>>(responseJson, s_jsonOptions) ?? [];
    }

    /// <summary>
    /// Releases are addressed by an integer id here, while projects use a Guid public id.
    /// </summary>
    public async Task<ReleaseDetail> GetReleaseDetailAsync(int releaseId)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"{_apiBaseUrl}/api/releases/{releaseId}/detail");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);

        using var response = await _httpClient.SendAsync(request);
        await EnsureSuccessAsync(response, "Get release detail");

        var responseJson = await response.Content.ReadAsStringAsync();
        return JsonSerializer.Deserialize<ReleaseDetail>(responseJson, s_jsonOptions)
            ?? throw new InvalidOperationException("Received null release detail.");
    }

    /// <summary>
    /// Downloads one release file as raw bytes plus a file name taken from the reply headers. The
    /// whole body is buffered in memory.
    /// </summary>
    public async Task<(string FileName, byte[] Content)> DownloadReleaseFileAsync(int fileId)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"{_apiBaseUrl}/api/releases/files/{fileId}/content");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);

        using var response = await _httpClient.SendAsync(request);
        await EnsureSuccessAsync(response, "Download release file");

        var bytes = await response.Content.ReadAsByteArrayAsync();
        // Name lookup order: the decoded filename* value first, then the plain filename with
        // surrounding quotes removed, then a synthetic name. With no Content-Disposition header
        // and fileId 42, the result is "file_42".
        var fileName = response.Content.Headers.ContentDisposition?.FileNameStar
            ?? response.Content.Headers.ContentDisposition?.FileName?.Trim('"')
            ?? $"file_{fileId}";
        return (fileName, bytes);
    }

    /// <summary>
    /// Lists drafts of a project by its Guid public id. A JSON null reply gives an empty list.
    /// </summary>
    public async Task<List<DraftSummary>> ListDraftsAsync(Guid projectPublicId)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"{_apiBaseUrl}/api/projects/{projectPublicId}/drafts");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);

        using var response = await _httpClient.SendAsync(request);
        await EnsureSuccessAsync(response, "List drafts");

        var responseJson = await response.Content.ReadAsStringAsync();
        return JsonSerializer.Deserialize<List<DraftSummary>>(responseJson, s_jsonOptions) ?? [];
    }

    /// <summary>
    /// Creates a draft by uploading the given files as multipart form data. Each entry's relative
    /// path becomes the part's file name after backslashes are turned into forward slashes.
    /// </summary>
    public async Task<CreateDraftResponse> CreateDraftAsync(
        Guid projectPublicId, string name, string kicadProjectName,
        int? forkedFromReleaseId, string? message, List<(string RelativePath, byte[] Content)> files)
    {
        using var content = new MultipartFormDataContent();
        // name and kicadProjectName are always sent, even when empty. Passing null for either
        // would throw from StringContent.
        content.Add(new StringContent(name), "name");
        content.Add(new StringContent(kicadProjectName), "kicadProjectName");
        // The fork id is only added when present. It is formatted with the invariant culture so
        // its text does not depend on the machine's regional settings.
        if (forkedFromReleaseId.HasValue)
            content.Add(new StringContent(forkedFromReleaseId.Value.ToString(CultureInfo.InvariantCulture)), "forkedFromReleaseId");
        // An empty message is treated like null and omitted entirely rather than sent as an empty
        // field.
        if (!string.IsNullOrEmpty(message))
            content.Add(new StringContent(message), "message");
        // Every file goes under the same part name "files"; the server tells them apart by file
        // name. For example, "sub\\a.txt" is sent as "sub/a.txt". An empty list sends no file
        // parts, and duplicate paths are sent twice.
        foreach (var (filePath, fileContent) in files)
        {
            content.Add(new ByteArrayContent(fileContent), "files", NormalizePath(filePath));
        }

        using var request = new HttpRequestMessage(HttpMethod.Post, $"{_apiBaseUrl}/api/projects/{projectPublicId}/drafts");
        request.Content = content;
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);

        // Only the file count is logged, not the file names or sizes.
        s_log.Information("Creating draft '{Name}' for project {ProjectId} with {FileCount} files",
            name, projectPublicId, files.Count);

        using var response = await _httpClient.SendAsync(request);
        await EnsureSuccessAsync(response, "Create draft");

        var responseJson = await response.Content.ReadAsStringAsync();
        return JsonSerializer.Deserialize<CreateDraftResponse>(responseJson, s_jsonOptions)
            ?? throw new InvalidOperationException("Received null draft response.");
    }

    /// <summary>
    /// Lists the revisions of one draft. A null reply becomes an empty list.
    /// </summary>
    public async Task<List<DraftRevisionSummary>> ListDraftRevisionsAsync(int draftId)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"{_apiBaseUrl}/api/drafts/{draftId}/revisions");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);

        using var response = await _httpClient.SendAsync(request);
        await EnsureSuccessAsync(response, "List draft revisions");

        var responseJson = await response.Content.ReadAsStringAsync();
        return JsonSerializer.Deserialize<List<DraftRevisionSummary>>(responseJson, s_jsonOptions) ?? [];
    }

    /// <summary>
    /// Saves a new revision of a draft with the same multipart file layout as CreateDraftAsync,
    /// plus a message and an auto-save flag.
    /// </summary>
    public async Task<SaveDraftRevisionResponse> SaveDraftRevisionAsync(
        int draftId, string? message, bool isAutoSave, List<(string RelativePath, byte[] Content)> files)
    {
        using var content = new MultipartFormDataContent();
        if (!string.IsNullOrEmpty(message))
            content.Add(new StringContent(message), "message");
        // bool.ToString yields "True" or "False", so it is lowercased to send "true" or "false".
        content.Add(new StringContent(isAutoSave.ToString().ToLowerInvariant()), "isAutoSave");
        foreach (var (filePath, fileContent) in files)
        {
            content.Add(new ByteArrayContent(fileContent), "files", NormalizePath(filePath));
        }

        using var request = new HttpRequestMessage(HttpMethod.Post, $"{_apiBaseUrl}/api/drafts/{draftId}/revisions");
        request.Content = content;
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);

        using var response = await _httpClient.SendAsync(request);
        await EnsureSuccessAsync(response, "Save draft revision");

        var responseJson = await response.Content.ReadAsStringAsync();
        return JsonSerializer.Deserialize<SaveDraftRevisionResponse>(responseJson, s_jsonOptions)
            ?? throw new InvalidOperationException("Received null revision response.");
    }

    /// <summary>
    /// Fetches the newest revision of a draft. Unlike GetDraftRevisionAsync, no revision number is
    /// needed.
    /// </summary>
    public async Task<DraftRevisionDetail> GetLatestDraftRevisionAsync(int draftId)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"{_apiBaseUrl}/api/drafts/{draftId}/latest");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);

        using var response = await _httpClient.SendAsync(request);
        await EnsureSuccessAsync(response, "Get latest draft revision");

        var responseJson = await response.Content.ReadAsStringAsync();
        return JsonSerializer.Deserialize<DraftRevisionDetail>(responseJson, s_jsonOptions)
            ?? throw new InvalidOperationException("Received null revision detail.");
    }

    /// <summary>
    /// Fetches one revision of a draft by its number. An unknown number surfaces as an
    /// HttpRequestException carrying the server's error body.
    /// </summary>
    public async Task<DraftRevisionDetail> GetDraftRevisionAsync(int draftId, int revisionNumber)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"{_apiBaseUrl}/api/drafts/{draftId}/revisions/{revisionNumber}");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);

        using var response = await _httpClient.SendAsync(request);
        await EnsureSuccessAsync(response, "Get draft revision");

        var responseJson = await response.Content.ReadAsStringAsync();
        return JsonSerializer.Deserialize<DraftRevisionDetail>(responseJson, s_jsonOptions)
            ?? throw new InvalidOperationException("Received null revision detail.");
    }

    /// <summary>
    /// Draft-file download with the same Content-Disposition name fallback as
    /// DownloadReleaseFileAsync. A draft file with id 7 and no header is returned as "file_7".
    /// </summary>
    public async Task<(string FileName, byte[] Content)> DownloadDraftFileAsync(int fileId)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"{_apiBaseUrl}/api/drafts/files/{fileId}/content");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);

        using var response = await _httpClient.SendAsync(request);
        await EnsureSuccessAsync(response, "Download draft file");

        var bytes = await response.Content.ReadAsByteArrayAsync();
        var fileName = response.Content.Headers.ContentDisposition?.FileNameStar
            ?? response.Content.Headers.ContentDisposition?.FileName?.Trim('"')
            ?? $"file_{fileId}";
        return (fileName, bytes);
    }

    /// <summary>
    /// Archiving uses an HTTP DELETE on the draft's own path; no reply body is read.
    /// </summary>
    public async Task ArchiveDraftAsync(int draftId)
    {
        using var request = new HttpRequestMessage(HttpMethod.Delete, $"{_apiBaseUrl}/api/drafts/{draftId}");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);

        s_log.Information("Archiving draft {DraftId}", draftId);

        using var response = await _httpClient.SendAsync(request);
        await EnsureSuccessAsync(response, "Archive draft");
    }

    // ---- Comments: list / detail ----

    public async Task<CommentListResponse> ListDraftCommentsAsync(
        int draftId,
        string? targetFile = null,
        CommentStatus? status = null,
        string? cursor = null,
        int pageSize = 50)
    {
        // The optional filters become query parameters; see BuildCommentListUrl for their order
        // and escaping.
        var url = BuildCommentListUrl($"{_apiBaseUrl}/api/drafts/{draftId}/comments", targetFile, status, cursor, pageSize);

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);

        s_log.Information("Listing comments for draft {DraftId}", draftId);

        using var response = await _httpClient.SendAsync(request);
        await EnsureSuccessAsync(response, "List draft comments");

        var responseJson = await response.Content.ReadAsStringAsync();
        // The reply is one page of comments. The cursor it contains, if any, is meant to be passed
        // back as the cursor argument to read the next page.
        return JsonSerializer.Deserialize<CommentListResponse>(responseJson, s_jsonOptions)
            ?? throw new InvalidOperationException("Received null comment list response.");
    }

    /// <summary>
    /// Same paging and filters as ListDraftCommentsAsync, but scoped to a release.
    /// </summary>
    public async Task<CommentListResponse> ListReleaseCommentsAsync(
        int releaseId,
        string? targetFile = null,
        CommentStatus? status = null,
        string? cursor = null,
        int pageSize = 50)
    {
        var url = BuildCommentListUrl($"{_apiBaseUrl}/api/releases/{releaseId}/comments", targetFile, status, cursor, pageSize);

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);

        s_log.Information("Listing comments for release {ReleaseId}", releaseId);

        using var response = await _httpClient.SendAsync(request);
        await EnsureSuccessAsync(response, "List release comments");

        var responseJson = await response.Content.ReadAsStringAsync();
        return JsonSerializer.Deserialize<CommentListResponse>(responseJson, s_jsonOptions)
            ?? throw new InvalidOperationException("Received null comment list response.");
    }

    /// <summary>
    /// Fetches one comment by id in its detailed form. Creating, replying and updating instead
    /// return the summary form.
    /// </summary>
    public async Task<ReviewCommentDetail> GetCommentAsync(int commentId)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"{_apiBaseUrl}/api/comments/{commentId}");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);

        using var response = await _httpClient.SendAsync(request);
        await EnsureSuccessAsync(response, "Get comment");

        var responseJson = await response.Content.ReadAsStringAsync();
        return JsonSerializer.Deserialize<ReviewCommentDetail>(responseJson, s_jsonOptions)
            ?? throw new InvalidOperationException("Received null comment response.");
    }

    // ---- Comments: create / reply ----

    public async Task<ReviewCommentSummary> CreateDraftCommentAsync(
        int draftId,
        CreateCommentRequest commentRequest)
    {
        // The caller's request object is serialized as-is with the shared snake_case options, so
        // its property names decide the JSON field names.
        var json = JsonSerializer.Serialize(commentRequest, s_jsonOptions);

        using var request = new HttpRequestMessage(HttpMethod.Post, $"{_apiBaseUrl}/api/drafts/{draftId}/comments");
        request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);

        // TargetFile is read from the request only for the log line.
        s_log.Information("Creating comment on draft {DraftId} for file {TargetFile}", draftId, commentRequest.TargetFile);

        using var response = await _httpClient.SendAsync(request);
        await EnsureSuccessAsync(response, "Create draft comment");

        var responseJson = await response.Content.ReadAsStringAsync();
        return JsonSerializer.Deserialize<ReviewCommentSummary>(responseJson, s_jsonOptions)
            ?? throw new InvalidOperationException("Received null comment response.");
    }

    /// <summary>
    /// Same as CreateDraftCommentAsync, but posted under a release instead of a draft.
    /// </summary>
    public async Task<ReviewCommentSummary> CreateReleaseCommentAsync(
        int releaseId,
        CreateCommentRequest commentRequest)
    {
        var json = JsonSerializer.Serialize(commentRequest, s_jsonOptions);

        using var request = new HttpRequestMessage(HttpMethod.Post, $"{_apiBaseUrl}/api/releases/{releaseId}/comments");
        request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);

        s_log.Information("Creating comment on release {ReleaseId} for file {TargetFile}", releaseId, commentRequest.TargetFile);

        using var response = await _httpClient.SendAsync(request);
        await EnsureSuccessAsync(response, "Create release comment");

        var responseJson = await response.Content.ReadAsStringAsync();
        return JsonSerializer.Deserialize<ReviewCommentSummary>(responseJson, s_jsonOptions)
            ?? throw new InvalidOperationException("Received null comment response.");
    }

    public async Task<ReviewCommentSummary> ReplyToCommentAsync(int commentId, string body)
    {
        // The anonymous object serializes to {"body": "..."}; snake_case leaves the single
        // lowercase name unchanged.
        var json = JsonSerializer.Serialize(new { body }, s_jsonOptions);

        using var request = new HttpRequestMessage(HttpMethod.Post, $"{_apiBaseUrl}/api/comments/{commentId}/replies");
        request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);

        s_log.Information("Replying to comment {CommentId}", commentId);

        using var response = await _httpClient.SendAsync(request);
        await EnsureSuccessAsync(response, "Reply to comment");

        var responseJson = await response.Content.ReadAsStringAsync();
        return JsonSerializer.Deserialize<ReviewCommentSummary>(responseJson, s_jsonOptions)
            ?? throw new InvalidOperationException("Received null reply response.");
    }

    // ---- Comments: update / status / move / delete ----

    public async Task<ReviewCommentSummary> UpdateCommentAsync(
        int commentId,
        UpdateCommentRequest updateRequest)
    {
        // Replaces a comment's editable fields with the caller's UpdateCommentRequest via PUT and
        // returns the server's updated summary.
        var json = JsonSerializer.Serialize(updateRequest, s_jsonOptions);

        using var request = new HttpRequestMessage(HttpMethod.Put, $"{_apiBaseUrl}/api/comments/{commentId}");
        request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);

        s_log.Information("Updating comment {CommentId}", commentId);

        using var response = await _httpClient.SendAsync(request);
        await EnsureSuccessAsync(response, "Update comment");

        var responseJson = await response.Content.ReadAsStringAsync();
        return JsonSerializer.Deserialize<ReviewCommentSummary>(responseJson, s_jsonOptions)
            ?? throw new InvalidOperationException("Received null comment response.");
    }

    /// <summary>
    /// Changes only the status. Nothing is returned, so the caller must refetch the comment to see
    /// the result.
    /// </summary>
    public async Task UpdateCommentStatusAsync(int commentId, CommentStatus status)
    {
        var json = JsonSerializer.Serialize(new UpdateCommentStatusRequest { Status = status }, s_jsonOptions);

        using var request = new HttpRequestMessage(HttpMethod.Put, $"{_apiBaseUrl}/api/comments/{commentId}/status");
        request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);

        s_log.Information("Setting comment {CommentId} status to {Status}", commentId, status);

        using var response = await _httpClient.SendAsync(request);
        await EnsureSuccessAsync(response, "Update comment status");
    }

    /// <summary>
    /// Moves a comment's anchor point. The coordinates are sent as 64-bit integers under anchor_x
    /// and anchor_y.
    /// </summary>
    public async Task UpdateCommentAnchorAsync(int commentId, long anchorX, long anchorY)
    {
        var json = JsonSerializer.Serialize(
            new UpdateCommentAnchorRequest { AnchorX = anchorX, AnchorY = anchorY },
            s_jsonOptions);

        using var request = new HttpRequestMessage(HttpMethod.Put, $"{_apiBaseUrl}/api/comments/{commentId}/anchor");
        request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);

        s_log.Information("Moving comment {CommentId} anchor to ({X}, {Y})", commentId, anchorX, anchorY);

        using var response = await _httpClient.SendAsync(request);
        await EnsureSuccessAsync(response, "Update comment anchor");
    }

    public async Task<ReviewCommentSummary> UpdateCommentMarkupAsync(int commentId, string? markupJson)
    {
        // The markup is sent as a JSON string value, escaped, rather than embedded as a nested
        // object. A null is sent as a JSON null.
        var json = JsonSerializer.Serialize(new UpdateCommentMarkupRequest { MarkupJson = markupJson }, s_jsonOptions);

        using var request = new HttpRequestMessage(HttpMethod.Put, $"{_apiBaseUrl}/api/comments/{commentId}/markup");
        request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);

        // Only the markup length is logged, with 0 for null, to keep the content out of the log.
        s_log.Information("Updating comment {CommentId} markup ({Length} chars)",
            commentId, markupJson?.Length ?? 0);

        using var response = await _httpClient.SendAsync(request);
        await EnsureSuccessAsync(response, "Update comment markup");

        var responseJson = await response.Content.ReadAsStringAsync();
        return JsonSerializer.Deserialize<ReviewCommentSummary>(responseJson, s_jsonOptions)
            ?? throw new InvalidOperationException("Server returned empty update-markup response.");
    }

    /// <summary>
    /// Deletes a comment with an HTTP DELETE. No reply body is read.
    /// </summary>
    public async Task DeleteCommentAsync(int commentId)
    {
        using var request = new HttpRequestMessage(HttpMethod.Delete, $"{_apiBaseUrl}/api/comments/{commentId}");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);

        s_log.Information("Deleting comment {CommentId}", commentId);

        using var response = await _httpClient.SendAsync(request);
        await EnsureSuccessAsync(response, "Delete comment");
    }

    // ---- Project members ----

    public async Task<List<ProjectMember>> ListProjectMembersAsync(Guid projectPublicId)
    {
        // Lists a project's members, addressed by its Guid public id.
        using var request = new HttpRequestMessage(HttpMethod.Get, $"{_apiBaseUrl}/api/projects/{projectPublicId}/members");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);

        s_log.Information("Listing members for project {ProjectId}", projectPublicId);

        using var response = await _httpClient.SendAsync(request);
        await EnsureSuccessAsync(response, "List project members");

        var responseJson = await response.Content.ReadAsStringAsync();
        // The reply is a wrapper object. A null document or a null Members property both yield an
        // empty list.
        return JsonSerializer.Deserialize<ProjectMembersResponse>(responseJson, s_jsonOptions)?.Members ?? [];
    }

    // ---- Helpers ----

    private static string BuildCommentListUrl(
        string baseUrl,
        string? targetFile,
        CommentStatus? status,
        string? cursor,
        int pageSize)
    {
        // Parameters are appended in a fixed order: target_file, status, page_size, cursor. With
        // no filters, pageSize 20 and cursor "abc", the result is base +
        // "?page_size=20&cursor=abc".
        var parts = new List<string>();
        // Empty strings are treated like null and left out. A value such as "a b" is
        // percent-escaped to "a%20b".
        if (!string.IsNullOrEmpty(targetFile))
            parts.Add("target_file=" + Uri.EscapeDataString(targetFile));
        // In the query string, the status is the lowercase enum member name, not its number.
        if (status.HasValue)
            parts.Add("status=" + status.Value.ToString().ToLowerInvariant());
        // page_size is only sent when it differs from 50, the default both list methods pass. A
        // caller who explicitly asks for 50 therefore sends no page_size at all.
        if (pageSize != 50)
            parts.Add($"page_size={pageSize}");
        if (!string.IsNullOrEmpty(cursor))
            parts.Add("cursor=" + Uri.EscapeDataString(cursor));
        // The "?" is only added when at least one parameter exists, so an unfiltered request hits
        // the bare path.
        return parts.Count > 0 ? baseUrl + "?" + string.Join('&', parts) : baseUrl;
    }

    /// <summary>
    /// Uploads a release as multipart form data: project id, version, optional name and notes,
    /// kicadProjectName, and every file under the part name "files" with slash-normalized paths.
    /// </summary>
    public async Task<UploadReleaseResponse> UploadReleaseAsync(
        Guid projectId,
        string version,
        string? name,
        string? notes,
        string kicadProjectName,
        List<(string RelativePath, byte[] Content)> files)
    {
        using var content = new MultipartFormDataContent();
        // The Guid is sent in its default hyphenated text form. name and notes below are omitted
        // when null or empty.
        content.Add(new StringContent(projectId.ToString()), "projectId");
        content.Add(new StringContent(version), "version");
        if (!string.IsNullOrEmpty(name))
            content.Add(new StringContent(name), "name");
        if (!string.IsNullOrEmpty(notes))
            content.Add(new StringContent(notes), "notes");
        content.Add(new StringContent(kicadProjectName), "kicadProjectName");
        foreach (var (relativePath, fileContent) in files)
        {
            content.Add(new ByteArrayContent(fileContent), "files", NormalizePath(relativePath));
        }

        using var request = new HttpRequestMessage(HttpMethod.Post, $"{_apiBaseUrl}/api/releases/upload");
        request.Content = content;
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);

        s_log.Information(
            "Uploading release v{Version} for project {ProjectId} ({FileCount} files)",
            version, projectId, files.Count);

        using var response = await _httpClient.SendAsync(request);
        await EnsureSuccessAsync(response, "Upload release");

        var responseJson = await response.Content.ReadAsStringAsync();
        return JsonSerializer.Deserialize<UploadReleaseResponse>(responseJson, s_jsonOptions)
            ?? throw new InvalidOperationException("Received null release response.");
    }

    /// <summary>
    /// Sends a local PDF and a list of page numbers, and returns the rendered bytes of each page
    /// keyed by page number. The path uses a /v1 prefix instead of /api.
    /// </summary>
    public async Task<Dictionary<int, byte[]>> RenderPdfPagesAsync(string pdfPath, int[] pageNumbers)
    {
        var fileBytes = await File.ReadAllBytesAsync(pdfPath);
        var fileName = Path.GetFileName(pdfPath);

        using var content = new MultipartFormDataContent();
        content.Add(new ByteArrayContent(fileBytes), "datasheet", fileName);
        // Page numbers are sent as one comma-joined field: [1, 3, 5] becomes "1,3,5". An empty
        // array sends an empty string.
        content.Add(new StringContent(string.Join(",", pageNumbers)), "pages");

        using var request = new HttpRequestMessage(HttpMethod.Post, $"{_apiBaseUrl}/v1/pdf/render-pages");
        request.Content = content;
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);

        s_log.Information("Requesting PDF page rendering for pages [{Pages}]", string.Join(",", pageNumbers));

        using var response = await _httpClient.SendAsync(request);
        await EnsureSuccessAsync(response, "Render PDF pages");

        var responseJson = await response.Content.ReadAsStringAsync();
        using var doc = JsonDocument.Parse(responseJson);

        // The reply must have a top-level "pages" object; if it is absent, GetProperty throws
        // KeyNotFoundException.
        var pagesElem = doc.RootElement.GetProperty("pages");
        var result = new Dictionary<int, byte[]>();

        // Each property name is a page number and its value a base64 string. A property "3":
        // "<base64>" becomes result[3] = decoded bytes.
        foreach (var prop in pagesElem.EnumerateObject())
        {
            // Keys that don't parse as integers are skipped silently, so the result may hold fewer
            // pages than were requested.
            if (int.TryParse(prop.Name, out var pageNum))
            {
                // A JSON null value makes FromBase64String throw ArgumentNullException, and
                // invalid base64 throws FormatException. Neither is caught here.
                result[pageNum] = Convert.FromBase64String(prop.Value.GetString()!);
            }
        }

        s_log.Information("Received {Count} rendered pages", result.Count);

        return result;
    }

    /// <summary>
    /// Exposes the shared options so other code serializes with the same naming. Once the
    /// serializer has used them, System.Text.Json makes them read-only, and further changes throw.
    /// </summary>
    public static JsonSerializerOptions JsonOptions => s_jsonOptions;

    // Convert backslashes to forward slashes so the server receives uniform paths.
    private static string NormalizePath(string path) => path.Replace('\\', '/');

    /// <summary>
    /// Calls the routing waypoint predictor.  Returns <c>null</c> on any failure
    /// (network error, timeout, or low-confidence response) so the caller can
    /// silently fall back to unguided routing.
    /// </summary>
    public async Task<WaypointResponse?> PredictWaypointsAsync(
        WaypointRequest request,
        CancellationToken cancellationToken = default)
    {
        // This check sits outside the try block, so a null request throws to the caller instead of
        // being turned into a silent null.
        ArgumentNullException.ThrowIfNull(request);

        try
        {
            // Serialized with the same shared options; the fully qualified name is the same
            // JsonSerializer used elsewhere in the class.
            var json = System.Text.Json.JsonSerializer.Serialize(request, s_jsonOptions);
            using var httpRequest = new HttpRequestMessage(HttpMethod.Post,
                _apiBaseUrl + "/api/routing/predict-waypoints");
            httpRequest.Content = new StringContent(json, Encoding.UTF8, "application/json");
            httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);

            // The token is forwarded to SendAsync. A caller's cancellation and an HttpClient
            // timeout both arrive as OperationCanceledException and are caught below, so
            // cancelling yields null rather than an exception.
            using var response = await _httpClient.SendAsync(httpRequest, cancellationToken);

            // A failed status is not treated as an error here: no body is read and nothing is
            // thrown, unlike EnsureSuccessAsync.
            if (!response.IsSuccessStatusCode)
            {
                s_log.Debug("Waypoint predictor returned {Status} — skipping hints", response.StatusCode);
                return null;
            }

            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            var result = System.Text.Json.JsonSerializer.Deserialize<WaypointResponse>(body, s_jsonOptions);

            // Replies below 0.5 confidence are discarded: 0.49 returns null, 0.50 returns the
            // result. A literal JSON null reply takes the same branch and is logged as confidence
            // 0.00.
            if (result == null || result.Confidence < 0.5f)
            {
                s_log.Debug("Waypoint predictor returned low confidence {C:F2} — skipping hints",
                    result?.Confidence ?? 0f);
                return null;
            }

            // Every outcome in this method is logged at Debug level, so routine predictor misses
            // stay out of normal logs.
            s_log.Debug("Waypoint predictor: {N} waypoints (confidence={C:F2})",
                result.Waypoints.Count, result.Confidence);

            return result;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException
                                   or System.Text.Json.JsonException)
        {
            // Only HTTP, cancellation and JSON exceptions are absorbed; any other exception type
            // still propagates to the caller.
            s_log.Debug(ex, "Waypoint predictor unavailable");
            return null;
        }
    }

    /// <summary>
    /// Batched route-guide predictor — POSTs the full per-airwire snapshot
    /// gzip-compressed in one request and gets back the predicted guides.
    ///
    /// <para>Returns <c>null</c> on any hard failure (network, timeout,
    /// parse) or an empty response.</para>
    /// </summary>
    public async Task<BatchRouteGuideResponse?> PredictRoutesBatchAsync(
        BatchRouteGuideRequest request,
        CancellationToken cancellationToken = default)
    {
        // Null is rejected before the try block, so it is not swallowed like transport errors.
        ArgumentNullException.ThrowIfNull(request);

        try
        {
            var json = System.Text.Json.JsonSerializer.Serialize(request, s_jsonOptions);
            using var httpRequest = new HttpRequestMessage(HttpMethod.Post,
                _apiBaseUrl + "/api/routing/predict-routes-batch");
            // The whole snapshot is gzip-compressed and labelled as gzip-encoded JSON, via
            // CreateGzipContent.
            httpRequest.Content = CreateGzipContent(json);
            httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);

            using var response = await _httpClient.SendAsync(httpRequest, cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                s_log.Debug("Batch route-guide predictor returned {Status} — skipping prefetch",
                    response.StatusCode);
                return null;
            }

            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            var result = System.Text.Json.JsonSerializer.Deserialize<BatchRouteGuideResponse>(body, s_jsonOptions);

            // An empty guide list is mapped to null as well, so a non-null result always holds at
            // least one guide.
            if (result is null || result.Guides.Count == 0)
            {
                s_log.Debug("Batch route-guide predictor returned empty response");
                return null;
            }

            // Logs guides received against airwires sent, for example "37/40", so partial coverage
            // shows up in the log.
            s_log.Debug("Batch route-guide predictor: {N}/{Total} guides received",
                result.Guides.Count, request.Airwires.Count);

            return result;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException
                                   or System.Text.Json.JsonException)
        {
            // Transport, cancellation and parse failures end here as null, matching the
            // non-success path.
            s_log.Debug(ex, "Batch route-guide predictor unavailable");
            return null;
        }
    }

    /// <summary>
    /// Fetch the congestion prediction for the given board.  Returns null on
    /// any failure so the caller can skip congestion-aware mode rather than
    /// failing the routing job.
    /// </summary>
    public async Task<CongestionResponse?> PredictCongestionAsync(
        CongestionRequest request,
        CancellationToken cancellationToken = default)
    {
        // Rejects a null request before the try block, so only runtime failures are turned into
        // null.
        ArgumentNullException.ThrowIfNull(request);
        try
        {
            var json = JsonSerializer.Serialize(request, s_jsonOptions);
            using var httpRequest = new HttpRequestMessage(HttpMethod.Post,
                _apiBaseUrl + "/api/routing/batch-congestion");
            // The board snapshot is sent gzip-compressed like the other batch routing calls.
            httpRequest.Content = CreateGzipContent(json);
            httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);

            using var response = await _httpClient.SendAsync(httpRequest, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                s_log.Debug("Congestion predictor returned {Status} — skipping",
                    response.StatusCode);
                return null;
            }

            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            // Unlike the waypoint and route-guide calls, the result is returned without checking
            // its contents, and a literal JSON null reply also returns null.
            return JsonSerializer.Deserialize<CongestionResponse>(body, s_jsonOptions);
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException
                                   or JsonException)
        {
            // Catches the same three exception kinds as the other predictor calls and logs them at
            // Debug.
            s_log.Debug(ex, "Congestion predictor unavailable");
            return null;
        }
    }

    /// <summary>
    /// Ask the server to rank the per-net routing order.  Returns null on a
    /// non-success status, timeout or parse failure.
    /// </summary>
    public async Task<NetOrderResponse?> RankNetsAsync(
        NetOrderRequest request,
        CancellationToken cancellationToken = default)
    {
        // Rejects a null request before the try block, so only runtime failures become null.
        ArgumentNullException.ThrowIfNull(request);
        try
        {
            var json = JsonSerializer.Serialize(request, s_jsonOptions);
            using var httpRequest = new HttpRequestMessage(HttpMethod.Post,
                _apiBaseUrl + "/api/routing/net-order");
            // The net-order request is gzip-compressed JSON, like the other routing predictor
            // calls.
            httpRequest.Content = CreateGzipContent(json);
            httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);

            using var response = await _httpClient.SendAsync(httpRequest, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                s_log.Debug("Net-order ranker returned {Status} — skipping",
                    response.StatusCode);
                return null;
            }
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            // Returned as deserialized, with no emptiness check, so the caller must handle an
            // empty ranking itself.
            return JsonSerializer.Deserialize<NetOrderResponse>(body, s_jsonOptions);
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException
                                   or JsonException)
        {
            // Failures are logged at Debug and mapped to null, leaving the caller to keep its own
            // net order.
            s_log.Debug(ex, "Net-order ranker unavailable");
            return null;
        }
    }

    /// <summary>
    /// Multi-candidate routing scorer — returns per-candidate score
    /// predictions.  Returns null on any failure.
    /// </summary>
    public async Task<CandidateScoreResponse?> ScoreCandidatesAsync(
        CandidateScoreRequest request,
        CancellationToken cancellationToken = default)
    {
        // Rejects a null request before the try block, so only runtime failures become null.
        ArgumentNullException.ThrowIfNull(request);
        try
        {
            var json = JsonSerializer.Serialize(request, s_jsonOptions);
            using var httpRequest = new HttpRequestMessage(HttpMethod.Post,
                _apiBaseUrl + "/api/routing/candidates/score");
            // Candidate data is sent gzip-compressed with the same headers as the other predictor
            // calls.
            httpRequest.Content = CreateGzipContent(json);
            httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);

            using var response = await _httpClient.SendAsync(httpRequest, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                s_log.Debug("Candidate scorer returned {Status} — skipping",
                    response.StatusCode);
                return null;
            }
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            // The per-candidate scores are returned as deserialized; a literal JSON null reply
            // also gives null.
            return JsonSerializer.Deserialize<CandidateScoreResponse>(body, s_jsonOptions);
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException
                                   or JsonException)
        {
            // The same failure mapping as the other scorer and predictor calls: a Debug log and
            // null.
            s_log.Debug(ex, "Candidate scorer unavailable");
            return null;
        }
    }

    /// <summary>
    /// POST a server-side routing job.  The PCB bytes are gzipped on the way up
    /// and the server's <see cref="CreateRoutingJobResult"/> body is returned.
    /// </summary>
    public async Task<CreateRoutingJobResult> CreateRoutingJobAsync(
        byte[] boardBytes,
        bool contributeToTraining,
        CancellationToken ct)
    {
        // There is no try block here: unlike the predictor calls, creating a job throws on every
        // failure.
        ArgumentNullException.ThrowIfNull(boardBytes);
        // Spelled out as lowercase "true" or "false" for the query string, rather than relying on
        // bool.ToString, which capitalises.
        var contribute = contributeToTraining ? "true" : "false";
        using var request = new HttpRequestMessage(HttpMethod.Post,
            _apiBaseUrl + "/api/routing/jobs?contributeToTraining=" + contribute);
        // The board is sent as an application/gzip body without a Content-Encoding header, so the
        // compressed bytes themselves are the payload.
        request.Content = CreateGzipBoardContent(boardBytes);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);

        s_log.Information("Creating server routing job ({Bytes} board bytes, contribute={Contribute})",
            boardBytes.Length, contributeToTraining);

        using var response = await _httpClient.SendAsync(request, ct);
        // EnsureSuccessStatusCode throws an HttpRequestException without reading or logging the
        // error body, unlike EnsureSuccessAsync.
        response.EnsureSuccessStatusCode();

        var body = await response.Content.ReadAsStringAsync(ct);
        // A literal JSON null reply becomes an InvalidOperationException; a malformed body throws
        // JsonException.
        return JsonSerializer.Deserialize<CreateRoutingJobResult>(body, s_jsonOptions)
            ?? throw new InvalidOperationException("Received null routing-job creation response.");
    }

    /// <summary>
    /// GET the current status of a routing job.  Returns <c>null</c> when the
    /// server has no record of the id (404) so the caller can re-submit.
    /// </summary>
    public async Task<RoutingJobStatusResult?> GetRoutingJobStatusAsync(Guid jobId, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get,
            $"{_apiBaseUrl}/api/routing/jobs/{jobId}/status");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);

        using var response = await _httpClient.SendAsync(request, ct);
        // A 404 is checked before the success check, so an unknown job id returns null instead of
        // throwing. Every other failed status still throws.
        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;

        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadAsStringAsync(ct);
        // The deserialized status is returned without a null check, so a JSON null body also
        // yields null.
        return JsonSerializer.Deserialize<RoutingJobStatusResult>(body, s_jsonOptions);
    }

    /// <summary>
    /// GET the routed board bytes of a routing job.  Throws on a non-success status.
    /// </summary>
    public async Task<byte[]> GetRoutingJobResultAsync(Guid jobId, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get,
            $"{_apiBaseUrl}/api/routing/jobs/{jobId}/result");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);

        using var response = await _httpClient.SendAsync(request, ct);
        // Throws on any non-success status, so no error body is ever returned as board bytes.
        response.EnsureSuccessStatusCode();
        // The reply body is returned byte for byte; this method does no decompression of its own.
        return await response.Content.ReadAsByteArrayAsync(ct);
    }

    /// <summary>
    /// Ask the server to re-enqueue a routing job.  Throws on a non-success status.
    /// </summary>
    public async Task ResumeRoutingJobAsync(Guid jobId, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post,
            $"{_apiBaseUrl}/api/routing/jobs/{jobId}/resume");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);

        s_log.Information("Resuming server routing job {JobId}", jobId);

        using var response = await _httpClient.SendAsync(request, ct);
        // Succeeds silently on a 2xx status and throws HttpRequestException otherwise; no reply
        // body is read.
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Ask the server to cancel a routing job.  Throws on a non-success status.
    /// </summary>
    public async Task CancelRoutingJobAsync(Guid jobId, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post,
            $"{_apiBaseUrl}/api/routing/jobs/{jobId}/cancel");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);

        s_log.Information("Cancelling server routing job {JobId}", jobId);

        using var response = await _httpClient.SendAsync(request, ct);
        // Like ResumeRoutingJobAsync, only the status code matters; the reply body is ignored.
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Query the server for a routing estimate for the given net and layer counts.
    /// </summary>
    public async Task<RoutingEstimateResult> EstimateRoutingJobAsync(int nets, int layers, CancellationToken ct)
    {
        // Invariant formatting keeps the query values in plain digits whatever the machine's
        // culture. For example, nets 120 and layers 4 give "?nets=120&layers=4".
        var netsQuery = nets.ToString(CultureInfo.InvariantCulture);
        var layersQuery = layers.ToString(CultureInfo.InvariantCulture);
        using var request = new HttpRequestMessage(HttpMethod.Get,
            $"{_apiBaseUrl}/api/routing/jobs/estimate?nets={netsQuery}&layers={layersQuery}");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);

        using var response = await _httpClient.SendAsync(request, ct);
        response.EnsureSuccessStatusCode();

        var body = await response.Content.ReadAsStringAsync(ct);
        // A literal JSON null estimate becomes an InvalidOperationException rather than a null
        // return.
        return JsonSerializer.Deserialize<RoutingEstimateResult>(body, s_jsonOptions)
            ?? throw new InvalidOperationException("Received null routing-estimate response.");
    }

    /// <summary>
    /// POST <paramref name="jsonl"/> (a newline-delimited JSONL snapshot of
    /// locally-captured router outcomes) gzip-compressed to the web API's
    /// training-samples endpoint.  Returns the server-reported accepted count,
    /// or 0 on any failure.
    /// </summary>
    public async Task<int> UploadTrainingSamplesAsync(
        string jsonl,
        CancellationToken cancellationToken = default)
    {
        // Null, empty or whitespace-only input returns 0 at once without any network call.
        if (string.IsNullOrWhiteSpace(jsonl)) return 0;

        try
        {
            using var httpRequest = new HttpRequestMessage(
                HttpMethod.Post,
                _apiBaseUrl + "/api/routing/training-samples");
            // The JSONL text is compressed by the same helper as JSON bodies, so it is labelled as
            // gzip-encoded application/json.
            httpRequest.Content = CreateGzipContent(jsonl);
            httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);

            using var response = await _httpClient.SendAsync(httpRequest, cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                // Upload failures are logged at Warning, one level above the predictor calls'
                // Debug.
                s_log.Warning("Training sample upload returned {Status}", response.StatusCode);
                return 0;
            }

            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            using var doc = JsonDocument.Parse(body);
            // The count is read from an "accepted" property on the reply's root. If it is absent,
            // the result is 0, the same value returned on failure.
            return doc.RootElement.TryGetProperty("accepted", out var accepted)
                ? accepted.GetInt32()
                : 0;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException
                                   or JsonException)
        {
            // HTTP, cancellation and JSON-parse failures are logged with the exception and
            // reported as 0 accepted samples.
            s_log.Warning(ex, "Training sample upload failed");
            return 0;
        }
    }

    /// <summary>
    /// Builds a gzip-compressed body from a string, used for every routing predictor request and
    /// the training-sample upload.
    /// </summary>
    private static ByteArrayContent CreateGzipContent(string json)
    {
        var raw = Encoding.UTF8.GetBytes(json);
        // The stream's starting capacity is the uncompressed size, which is usually more than the
        // compressed output needs.
        using var ms = new MemoryStream(raw.Length);
        // The GZipStream is disposed at the end of this inner using, which writes the gzip
        // trailer. leaveOpen keeps the MemoryStream readable for ToArray; reading before disposal
        // would give a truncated gzip stream.
        using (var gz = new GZipStream(ms, CompressionLevel.Fastest, leaveOpen: true))
            gz.Write(raw);

        // The headers mark the body as UTF-8 JSON with a gzip Content-Encoding, so it is declared
        // as encoded JSON rather than as a gzip file.
        return new ByteArrayContent(ms.ToArray())
        {
            Headers =
            {
                ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json")
                {
                    CharSet = "utf-8",
                },
                ContentEncoding = { "gzip" },
            },
        };
    }

    /// <summary>
    /// Compresses raw board bytes for CreateRoutingJobAsync. Unlike CreateGzipContent, it labels
    /// the body as application/gzip and adds no Content-Encoding header.
    /// </summary>
    private static ByteArrayContent CreateGzipBoardContent(byte[] boardBytes)
    {
        // Gzip the board bytes so the upload cost scales with the compressed size.
        using var ms = new MemoryStream(boardBytes.Length);
        // As in CreateGzipContent, the compressor is disposed before ToArray so the gzip trailer
        // is in the returned bytes.
        using (var gz = new GZipStream(ms, CompressionLevel.Fastest, leaveOpen: true))
            gz.Write(boardBytes, 0, boardBytes.Length);

        return new ByteArrayContent(ms.ToArray())
        {
            Headers =
            {
                ContentType = new MediaTypeHeaderValue("application/gzip"),
            },
        };
    }

    /// <summary>
    /// Shared failure check for the ticket, project, release, draft and comment calls; the
    /// routing-job calls use EnsureSuccessStatusCode instead.
    /// </summary>
    private static async Task EnsureSuccessAsync(HttpResponseMessage response, string operation)
    {
        if (!response.IsSuccessStatusCode)
        {
            // The error body is read in full so it can be both logged and put into the exception
            // message; it may be empty.
            var errorBody = await response.Content.ReadAsStringAsync();

            // Logged at Warning with the operation label, so a failure can be traced to the call
            // that made it.
            s_log.Warning(
                "{Operation} returned {StatusCode}: {Body}",
                operation,
                response.StatusCode,
                errorBody);

            // For a 404 with body "not found" from GetCommentAsync, the message is "Get comment
            // failed with status 404: not found". The status is carried only in the message,
            // because this constructor does not set the exception's StatusCode property.
            throw new HttpRequestException(
                $"{operation} failed with status {(int)response.StatusCode}: {errorBody}");
        }
    }
}
