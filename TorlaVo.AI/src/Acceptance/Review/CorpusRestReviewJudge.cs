using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using TorlaVo.AI.Vision;

namespace TorlaVo.AI.Acceptance.Review;

/// <summary>
/// The designer-REVIEW judge: a REST client over the
/// <c>POST /v1/schematic/review</c> endpoint. It is an implementation of
/// <see cref="ISchematicReviewJudge"/>.
/// </summary>
/// <remarks>
/// <b>Inert when unset</b>: with no API key configured the judge reports
/// <see cref="SchematicReviewJudgment.Available"/> false and makes no call.
/// </remarks>
public sealed class CorpusRestReviewJudge : ISchematicReviewJudge
{
    /// <summary>The single review endpoint this judge calls.</summary>
    private const string ReviewPath = "/v1/schematic/review";

    /// <summary>
    /// Shared by request serialisation and response parsing: camelCase names on the wire,
    /// case-insensitive matching on read, and null members left out of the context JSON.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly HttpClient _httpClient;
    private readonly string _baseUrl;
    private readonly Func<string> _apiKeyProvider;

    /// <summary>
    /// Initialises a new instance of the <see cref="CorpusRestReviewJudge"/> class.
    /// </summary>
    /// <param name="httpClient">HTTP client used for the review call.</param>
    /// <param name="baseUrl">Corpus service base URL.</param>
    /// <param name="apiKeyProvider">Returns the API key sent as a Bearer token; an empty value disables the judge.</param>
    public CorpusRestReviewJudge(HttpClient httpClient, string baseUrl, Func<string> apiKeyProvider)
    {
        ArgumentNullException.ThrowIfNull(httpClient);
        ArgumentException.ThrowIfNullOrWhiteSpace(baseUrl);
        ArgumentNullException.ThrowIfNull(apiKeyProvider);

        _httpClient = httpClient;
        _baseUrl = baseUrl.TrimEnd('/');
        _apiKeyProvider = apiKeyProvider;
    }

    /// <summary>
    /// A convenience constructor that builds the judge from an
    /// <see cref="HttpMessageHandler"/>; a single <see cref="HttpClient"/> is wired to that handler.
    /// </summary>
    public CorpusRestReviewJudge(HttpMessageHandler handler, string baseUrl, Func<string> apiKeyProvider)
        : this(new HttpClient(handler), baseUrl, apiKeyProvider)
    {
    }

    /// <inheritdoc />
    public string JudgeId => "corpus-rest";

    /// <inheritdoc />
    public bool IsAvailable => !string.IsNullOrWhiteSpace(_apiKeyProvider());

    /// <inheritdoc />
    public async Task<SchematicReviewJudgment> ReviewAsync(SchematicReviewRequest request, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);

        // The key is read once per call so the value checked and the value sent as the Bearer
        // token are the same, even if the provider's answer changes between calls.
        var apiKey = _apiKeyProvider();
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            return Disabled("no API key configured");
        }

        try
        {
            // The review endpoint takes a render PNG plus a small context JSON
            // as multipart form data.
            using var content = new MultipartFormDataContent();
            // The part name "render" and file name "render.png" are the form field the endpoint
            // reads the image from.
            var image = new ByteArrayContent(request.RenderPng);
            image.Headers.ContentType = new MediaTypeHeaderValue("image/png");
            content.Add(image, "render", "render.png");
            content.Add(
                new StringContent(BuildContextJson(request), Encoding.UTF8, "application/json"),
                "context");

            using var httpRequest = new HttpRequestMessage(HttpMethod.Post, _baseUrl + ReviewPath);
            httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
            httpRequest.Content = content;

            using var response = await _httpClient.SendAsync(httpRequest, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return Disabled($"review endpoint returned HTTP {(int)response.StatusCode}");
            }

            // A body of the literal "null" yields a null dto; malformed JSON throws and is turned
            // into a Disabled judgment by the catch below, so callers never see a parse exception.
            var dto = JsonSerializer.Deserialize<ReviewResponseDto>(
                await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false),
                _jsonOptions);
            if (dto is null)
            {
                return Disabled("review endpoint returned an empty body");
            }

            return new SchematicReviewJudgment(
                Overall: dto.Overall,
                DimensionScores: ToDimensionMap(dto.Dimensions),
                Issues: MapIssues(dto.Issues),
                RetrievedExemplarIds: ToExemplarIds(dto.RetrievedExemplars),
                Available: true,
                Reason: null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return Disabled("review call failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Serialises the small review context the review endpoint expects: in
    /// <see cref="ReviewMode.Seeded"/>, the seed rule set as findings; otherwise the
    /// findings are omitted entirely.
    /// </summary>
    private static string BuildContextJson(SchematicReviewRequest request)
    {
        // Each seed rule id fills both ViolationId and RuleId, with empty description and
        // severity. A null list is dropped by WhenWritingNull, so outside Review mode, or with no
        // seed rules, the context serialises as "{}".
        var dqaFindings = request.Mode == ReviewMode.Seeded && request.SeedRuleIds.Count > 0
            ? request.SeedRuleIds.Select(id => new DqaFindingDto(id, id, string.Empty, string.Empty))
                .ToList()
            : null;

        return JsonSerializer.Serialize(new ReviewContextDto(dqaFindings), _jsonOptions);
    }

    /// <summary>
    /// Maps the endpoint's issues to the shared, renderer-agnostic issue records. The
    /// rule id is the anti-pattern slug or, failing that, the rule id the issue cites.
    /// </summary>
    private static IReadOnlyList<VisionIssue> MapIssues(IReadOnlyList<ReviewIssueDto>? issues)
    {
        // Null and empty both map to a shared empty array, so callers never receive null.
        if (issues is null || issues.Count == 0)
        {
            return Array.Empty<VisionIssue>();
        }

        var mapped = new List<VisionIssue>(issues.Count);
        foreach (var issue in issues)
        {
            mapped.Add(new VisionIssue(
                PrincipleId: issue.AntiPatternSlug ?? issue.RuleId ?? string.Empty,
                Severity: issue.Severity ?? string.Empty,
                Region: FormatRegion(issue.Region),
                Suggestion: issue.Rationale ?? string.Empty));
        }

        return mapped;
    }

    private static Dictionary<string, double> ToDimensionMap(IReadOnlyList<ReviewDimensionDto>? dimensions)
    {
        var map = new Dictionary<string, double>(StringComparer.Ordinal);
        if (dimensions is null)
        {
            return map;
        }

        // Dimensions without a slug are skipped, and a repeated slug overwrites the earlier one,
        // so the last sub-score for a slug wins.
        foreach (var dimension in dimensions.Where(
                     d => !string.IsNullOrWhiteSpace(d.RubricPrincipleSlug)))
        {
            map[dimension.RubricPrincipleSlug] = dimension.SubScore;
        }

        return map;
    }

    /// <summary>
    /// Exemplars with a blank public id are dropped; a null list becomes an empty array.
    /// </summary>
    private static IReadOnlyList<string> ToExemplarIds(IReadOnlyList<ReviewExemplarDto>? exemplars)
    {
        return exemplars is null
            ? Array.Empty<string>()
            : exemplars.Where(e => !string.IsNullOrWhiteSpace(e.PublicId))
                .Select(e => e.PublicId)
                .ToList();
    }

    /// <summary>
    /// Coordinates keep at most three decimals in invariant culture, e.g. Nx 0.12345 prints as
    /// "nx=0.123" and 0.5 as "nx=0.5", whatever the machine's locale.
    /// </summary>
    private static string FormatRegion(ReviewRegionDto? region)
    {
        return region is null
            ? string.Empty
            : string.Create(
                CultureInfo.InvariantCulture,
                $"nx={region.Nx:0.###},ny={region.Ny:0.###},nw={region.Nw:0.###},nh={region.Nh:0.###}");
    }

    /// <summary>
    /// Unavailable judgments carry zeroed, empty results plus a reason, so callers must check
    /// Available before treating Overall 0.0 as a real score.
    /// </summary>
    private static SchematicReviewJudgment Disabled(string reason) => new(
        Overall: 0.0,
        DimensionScores: new Dictionary<string, double>(),
        Issues: Array.Empty<VisionIssue>(),
        RetrievedExemplarIds: Array.Empty<string>(),
        Available: false,
        Reason: reason);

    /// <summary>The context JSON shape the review endpoint expects (camelCase).</summary>
    private sealed record ReviewContextDto(
        IReadOnlyList<DqaFindingDto>? DqaFindings);

    private sealed record DqaFindingDto(
        string ViolationId,
        string RuleId,
        string Description,
        string Severity);

    /// <summary>The review endpoint's response JSON shape (camelCase).</summary>
    private sealed record ReviewResponseDto(
        double Overall,
        IReadOnlyList<ReviewIssueDto>? Issues,
        IReadOnlyList<ReviewDimensionDto>? Dimensions,
        IReadOnlyList<ReviewExemplarDto>? RetrievedExemplars);

    private sealed record ReviewIssueDto(
        string RuleId,
        string AntiPatternSlug,
        string Severity,
        string Rationale,
        ReviewRegionDto? Region);

    private sealed record ReviewRegionDto(double Nx, double Ny, double Nw, double Nh);

    private sealed record ReviewDimensionDto(string RubricPrincipleSlug, double SubScore);

    private sealed record ReviewExemplarDto(string PublicId);
}
