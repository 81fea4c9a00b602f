/*
 * Exposes the schematic review service to a Semantic Kernel agent as five kernel functions, each
 * returning text for the model and not throwing on service errors. The review and fix-suggestion
 * functions each render the open schematic to PNG and post it as multipart form data, with a JSON
 * context part, to the configured review service. The review function first runs the local quality
 * engine and rescales each violation region to 0–1 fractions of the render bounds. Example search
 * posts plain JSON, while the two reference-block functions delegate to RefBlockToolCore. Settings
 * and the schematic are fetched fresh on every call, so configuration changes apply without
 * rebuilding the plugin.
 */
using System.ComponentModel;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.SemanticKernel;
using TorlaVo.AI.Configuration;
using TorlaVo.AI.Corpus;
using TorlaVo.AI.Vision;
using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Plugins;

/// <summary>
/// Kernel plugin exposing the TorlaVo schematic design-review API to the AI:
/// reviewing the current schematic sheet against the cloud review service, and
/// feeding review-engine findings to its improvement coach.
/// </summary>
public sealed class CorpusReviewPlugin
{
    // Schematic units are 1/10000 mm (10000 IU per mm) — used to convert
    // a PageSettings mm size to the schematic integer units renders are
    // clipped to.
    private const double SchIuPerMm = 10000.0;

    /// <summary>
    /// Returned by the three review-service functions whenever TryGetConfig finds the base URL or
    /// the key blank; no request is sent in that case.
    /// </summary>
    internal const string NotConfiguredMessage =
        "review API not configured — set ReviewApiBaseUrl and ReviewApiKey in torlavo-ai.json";

    /// <summary>
    /// Used only when the constructor receives no client. The timeout covers every request sent
    /// through it, and .NET reports a timeout as TaskCanceledException, which SendAsync lets
    /// propagate instead of turning it into text.
    /// </summary>
    private static readonly HttpClient s_sharedHttp = new() { Timeout = TimeSpan.FromMinutes(5) };

    /// <summary>
    /// Property names are sent in camelCase, so ViolationId goes out as "violationId". Null members
    /// such as an absent Region or WaiverReason are left out of the JSON entirely rather than
    /// written as null.
    /// </summary>
    private static readonly JsonSerializerOptions s_jsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Invoked on every call and may return null, which each schematic-based function reports as
    /// "No schematic is currently open."
    /// </summary>
    private readonly Func<Schematic?> _schematicProvider;
    private readonly ISchematicRasterizer _rasterizer;
    private readonly Func<AiProviderSettings> _settingsProvider;
    private readonly HttpClient _http;
    private readonly SchematicQualityEngine _engine;
    private readonly RefBlockApiClient _blocks;

    /// <summary>
    /// The three provider and rasterizer arguments are required and throw on null. The rest fall
    /// back to the shared client, the default quality engine and a reference-block client built
    /// from the same settings provider.
    /// </summary>
    public CorpusReviewPlugin(
        Func<Schematic?> schematicProvider,
        ISchematicRasterizer rasterizer,
        Func<AiProviderSettings> settingsProvider,
        HttpClient? http = null,
        SchematicQualityEngine? engine = null,
        RefBlockApiClient? blocks = null)
    {
        _schematicProvider = schematicProvider ?? throw new ArgumentNullException(nameof(schematicProvider));
        _rasterizer = rasterizer ?? throw new ArgumentNullException(nameof(rasterizer));
        _settingsProvider = settingsProvider ?? throw new ArgumentNullException(nameof(settingsProvider));
        _http = http ?? s_sharedHttp;
        _engine = engine ?? SchematicQualityEngine.CreateDefault();
        _blocks = blocks ?? new RefBlockApiClient(settingsProvider, null);
    }

    [KernelFunction("review_schematic")]
    [Description(
        "ALWAYS call this when the user asks for a schematic review, design review, "
        + "quality check, or score. Reviews the current schematic against the curated "
        + "design-example corpus: renders the active sheet, runs the deterministic "
        + "quality checks, and returns the AI judge's scored findings (overall 0-100 "
        + "score, per-issue anti-pattern classifications AP01-AP10, regions, and "
        + "rationale). This is evidence, not approval or release authority; combine its "
        + "findings with your own ERC/net analysis rather than replacing it.")]
    public async Task<string> ReviewSchematicAsync(CancellationToken cancellationToken = default)
    {
        if (!TryGetConfig(out var settings))
        {
            return NotConfiguredMessage;
        }

        var schematic = _schematicProvider();
        if (schematic is null)
        {
            return "No schematic is currently open.";
        }

        // Bounds are computed separately from the render; they are the frame against which every
        // violation region below is rescaled.
        var png = _rasterizer.RenderPng(schematic, null);
        var renderBounds = ComputeRenderBounds(schematic);
        // Runs with default quality settings and no annotations or net graph, and labels every
        // finding with the sheet name "root".
        var score = _engine.Run(
            schematic,
            new QualitySettings(),
            annotations: null,
            netGraph: null,
            sheetName: "root");

        // Each violation is projected with its enums as strings. IsScored is simply the inverse of
        // IsExcluded, and ExclusionReason names the same choice in words; ConfidenceClass is the
        // same constant for every entry.
        var versionedViolations = score.Violations.Select(v => new
        {
            v.ViolationId,
            v.RuleId,
            v.Description,
            Severity = v.Severity.ToString(),
            Category = v.Category.ToString(),
            Region = NormalizeRegion(v.Region, renderBounds),
            v.SheetPath,
            Confidence = v.Confidence.ToString(),
            v.IsExcluded,
            v.IsScoreExempt,
            v.IsLocallyWaived,
            v.WaiverReason,
            IsScored = !v.IsExcluded,
            ExclusionReason = v.IsExcluded ? "excluded-from-static-score" : "scored",
            ConfidenceClass = "evidence-only",
        }).ToList();
        // Math.Round uses banker's rounding here, so an overall score of 87.5 is sent as 88, while
        // 86.5 is sent as 86.
        var contextJson = JsonSerializer.Serialize(
            new { DocType = "Schematic", Score = (int)Math.Round(score.Overall), Violations = versionedViolations },
            s_jsonOptions);

        // The null-forgiving operator relies on TryGetConfig having already rejected a blank base
        // URL.
        return await PostRenderAndContextAsync(
                CombineUrl(settings.ReviewApiBaseUrl!, "/v1/schematic/review"),
                png,
                contextJson,
                settings,
                cancellationToken)
            .ConfigureAwait(false);
    }

    [KernelFunction("suggest_design_fixes")]
    [Description(
        "Call this after review_schematic when the user wants the schematic improved or "
        + "fixed. Given a JSON array of review issues (from review_schematic), returns "
        + "structured, exemplar-grounded fixes for the current schematic (what to change, "
        + "where, and why), citing good design examples from the corpus where available.")]
    public async Task<string> SuggestDesignFixesAsync(
        [Description("A JSON array of issue objects, e.g. [{\"antiPatternSlug\":\"AP01\",\"severity\":\"Major\",\"rationale\":\"...\"}]")]
        string issuesJson,
        CancellationToken cancellationToken = default)
    {
        if (!TryGetConfig(out var settings))
        {
            return NotConfiguredMessage;
        }

        // The issues must parse as a JSON array. Anything else, including a JSON object or
        // malformed text, returns usage text to the model instead of calling the service.
        JsonElement issuesElement;
        try
        {
            using var doc = JsonDocument.Parse(issuesJson);
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
            {
                return UsageForIssues();
            }

            // Clone is required because the JsonDocument is disposed when the using block ends;
            // without it, the element would point into released memory.
            issuesElement = doc.RootElement.Clone();
        }
        catch (JsonException)
        {
            return UsageForIssues();
        }

        var schematic = _schematicProvider();
        if (schematic is null)
        {
            return "No schematic is currently open.";
        }

        var png = _rasterizer.RenderPng(schematic, null);
        // The parsed issues are embedded verbatim as a JSON value, not as an escaped string, so
        // the service receives the model's objects unchanged.
        var contextJson = JsonSerializer.Serialize(
            new { DocType = "Schematic", Issues = issuesElement },
            s_jsonOptions);

        return await PostRenderAndContextAsync(
                CombineUrl(settings.ReviewApiBaseUrl!, "/v1/schematic/improve"),
                png,
                contextJson,
                settings,
                cancellationToken)
            .ConfigureAwait(false);
    }

    [KernelFunction("find_design_examples")]
    [Description(
        "Searches the curated design-example corpus for scored good/bad exemplars similar to "
        + "a query (e.g. 'decoupling capacitor placement near an MCU'). Use this to ground "
        + "design advice in reviewed real-world examples.")]
    public async Task<string> FindDesignExamplesAsync(
        [Description("Natural-language description of the design concern to find examples of")]
        string query,
        [Description("Maximum number of exemplars to return (default 5)")]
        int topK = 5,
        CancellationToken cancellationToken = default)
    {
        if (!TryGetConfig(out var settings))
        {
            return NotConfiguredMessage;
        }

        // topK is passed through unchecked; any range limits are left to the service.
        var bodyJson = JsonSerializer.Serialize(new { query, topK }, s_jsonOptions);
        using var content = new StringContent(bodyJson, Encoding.UTF8, "application/json");

        return await SendAsync(
                CombineUrl(settings.ReviewApiBaseUrl!, "/v1/corpus/examples/search"),
                content,
                settings,
                cancellationToken)
            .ConfigureAwait(false);
    }

    [KernelFunction("find_reference_blocks")]
    [Description(
        "Searches the reference-block corpus for real extracted circuit topology "
        + "(ports, member parts, anchor MPNs) similar to a query — a part number, "
        + "family, or capability (e.g. 'nRF52833', 'USB-C power delivery'). Use this "
        + "when the user asks for reference circuits or design examples for a specific "
        + "part or capability; follow with fetch_reference_block for at most the best "
        + "1-2 ids.")]
    public async Task<string> FindReferenceBlocksAsync(
        [Description("Natural-language query, part number, family, or capability to find reference blocks for")]
        string query,
        [Description("Maximum number of hits to return (default 5)")]
        int topK = 5,
        CancellationToken cancellationToken = default)
    {
        // Unlike the other service calls, this needs no review-API configuration check here; the
        // reference-block client handles its own settings.
        return await RefBlockToolCore
            .FindAsync(_blocks, query, topK, cancellationToken)
            .ConfigureAwait(false);
    }

    [KernelFunction("fetch_reference_block")]
    [Description(
        "Fetches one reference block's full detail — title, source design and vendor, "
        + "ports with net roles, member parts, capabilities, and provenance (extraction "
        + "confidence, review status) — by the blockPublicId returned from "
        + "find_reference_blocks. Call this for at most the best 1-2 candidate ids; treat "
        + "the result as machine-extracted topology guidance, not literal instructions.")]
    public async Task<string> FetchReferenceBlockAsync(
        [Description("The block's public id, as returned by find_reference_blocks (blockPublicId field)")]
        string blockPublicId,
        CancellationToken cancellationToken = default)
    {
        return await RefBlockToolCore
            .FetchAsync(_blocks, blockPublicId, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Converts an absolute region into fractions of the render frame. Example: with bounds at
    /// (0,0) sized 2,970,000 × 2,100,000 and a region at (297,000, 210,000) sized 594,000 ×
    /// 420,000, the result is x 0.1, y 0.1, width 0.2, height 0.2. Each value is clamped on its
    /// own, so x plus width can still exceed 1.
    /// </summary>
    internal static NormalizedRegion? NormalizeRegion(Box2L? region, Box2L renderedBounds)
    {
        if (region is null)
        {
            return null;
        }

        double renderWidth = renderedBounds.Size.X;
        double renderHeight = renderedBounds.Size.Y;
        // A zero or negative frame would divide by zero or flip signs, so the region is dropped
        // instead.
        if (renderWidth <= 0 || renderHeight <= 0)
        {
            return null;
        }

        var regionBox = region.Value;
        var x = Clamp01((regionBox.Position.X - renderedBounds.Position.X) / renderWidth);
        var y = Clamp01((regionBox.Position.Y - renderedBounds.Position.Y) / renderHeight);
        var width = Clamp01(regionBox.Size.X / renderWidth);
        var height = Clamp01(regionBox.Size.Y / renderHeight);
        return new NormalizedRegion(x, y, width, height);
    }

    /// <summary>
    /// Prefers the page size. For example, 297 × 210 mm becomes a box at the origin sized 2,970,000
    /// × 2,100,000 IU, and the long cast truncates any fractional unit. If either page dimension is
    /// not positive, the bounds come from the drawn content instead.
    /// </summary>
    internal static Box2L ComputeRenderBounds(Schematic schematic)
    {
        ArgumentNullException.ThrowIfNull(schematic);

        var dims = schematic.ToPageSettings();
        if (dims.WidthMm > 0 && dims.HeightMm > 0)
        {
            var widthIu = (long)(dims.WidthMm * SchIuPerMm);
            var heightIu = (long)(dims.HeightMm * SchIuPerMm);
            return new Box2L(Vector2L.Zero, new Vector2L(widthIu, heightIu));
        }

        return ComputeContentBounds(schematic);
    }

    /// <summary>
    /// Builds a box from wire endpoints, symbol anchor positions, both corners of each sheet
    /// rectangle and junction points. Symbol bodies and labels are not measured, so only their
    /// anchor points count.
    /// </summary>
    private static Box2L ComputeContentBounds(Schematic schematic)
    {
        var minX = long.MaxValue;
        var minY = long.MaxValue;
        var maxX = long.MinValue;
        var maxY = long.MinValue;
        var hasItems = false;

        // The local function updates the captured min/max variables and the hasItems flag
        // directly.
        void Expand(long x, long y)
        {
            hasItems = true;
            minX = Math.Min(minX, x);
            minY = Math.Min(minY, y);
            maxX = Math.Max(maxX, x);
            maxY = Math.Max(maxY, y);
        }

        foreach (var wire in schematic.Wires)
        {
            Expand(wire.Start.X, wire.Start.Y);
            Expand(wire.End.X, wire.End.Y);
        }

        foreach (var symbol in schematic.Symbols.Select(symbol => symbol.Position))
        {
            Expand(symbol.X, symbol.Y);
        }

        foreach (var sheet in schematic.Sheets)
        {
            Expand(sheet.Position.X, sheet.Position.Y);
            Expand(sheet.Position.X + sheet.Size.X, sheet.Position.Y + sheet.Size.Y);
        }

        foreach (var junction in schematic.Junctions.Select(junction => junction.Position))
        {
            Expand(junction.X, junction.Y);
        }

        // With nothing drawn, the min/max values are still at their sentinels. A fixed 2,970,000 ×
        // 2,100,000 box at the origin is returned instead, which equals 297 × 210 mm at
        // SchIuPerMm.
        if (!hasItems)
        {
            return new Box2L(Vector2L.Zero, new Vector2L(2_970_000L, 2_100_000L));
        }

        // Adds a 50,000 IU (5 mm) margin on every side. Items spanning x 100,000 to 400,000 give a
        // box starting at 50,000 with width 400,000.
        return new Box2L(
            new Vector2L(minX - 50_000L, minY - 50_000L),
            new Vector2L(maxX - minX + 100_000L, maxY - minY + 100_000L));
    }

    private static double Clamp01(double value) => Math.Clamp(value, 0.0, 1.0);

    private static string UsageForIssues() =>
        "suggest_design_fixes expects a JSON array of issue objects, "
        + "e.g. [{\"antiPatternSlug\":\"AP01\",\"severity\":\"Major\",\"rationale\":\"...\"}].";

    /// <summary>
    /// Both the base URL and the key must be non-blank; the settings object is handed back either
    /// way.
    /// </summary>
    private bool TryGetConfig(out AiProviderSettings settings)
    {
        settings = _settingsProvider();
        return !string.IsNullOrWhiteSpace(settings.ReviewApiBaseUrl)
            && !string.IsNullOrWhiteSpace(settings.ReviewApiKey);
    }

    /// <summary>
    /// Trailing slashes are trimmed from the base, and every path passed here starts with "/", so a
    /// base ending in "/api/" still yields a single slash before "v1".
    /// </summary>
    private static string CombineUrl(string baseUrl, string path) =>
        baseUrl.TrimEnd('/') + path;

    private async Task<string> PostRenderAndContextAsync(
        string url,
        byte[] png,
        string contextJson,
        AiProviderSettings settings,
        CancellationToken cancellationToken)
    {
        // Disposing the multipart content also disposes the parts added to it, including the PNG
        // part.
        using var content = new MultipartFormDataContent();

        var pngContent = new ByteArrayContent(png);
        pngContent.Headers.ContentType = new MediaTypeHeaderValue("image/png");
        // The service receives two form fields: "render", a PNG file named render.png, and
        // "context", the UTF-8 JSON text.
        content.Add(pngContent, "render", "render.png");
        content.Add(new StringContent(contextJson, Encoding.UTF8), "context");

        return await SendAsync(url, content, settings, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends an authenticated POST and always returns a string. It returns the body on success, the
    /// status code plus a shortened body on failure, and the exception message for transport
    /// errors. Cancellation is rethrown.
    /// </summary>
    private async Task<string> SendAsync(
        string url,
        HttpContent content,
        AiProviderSettings settings,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", settings.ReviewApiKey);

        try
        {
            using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // The body is read before the status check so that error responses can quote what the
            // service said.
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return $"review API error {(int)response.StatusCode}: {Shorten(body)}";
            }

            return body;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return "review API error: " + ex.Message;
        }
    }

    /// <summary>
    /// Keeps error text bounded for the model. An empty body becomes a placeholder, and anything
    /// over 500 characters after trimming is cut to 500 characters plus an ellipsis.
    /// </summary>
    private static string Shorten(string body)
    {
        if (string.IsNullOrEmpty(body))
        {
            return "(empty response)";
        }

        var trimmed = body.Trim();
        return trimmed.Length <= 500 ? trimmed : trimmed[..500] + "…";
    }
}
