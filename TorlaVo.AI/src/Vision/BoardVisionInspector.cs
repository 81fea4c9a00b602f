using TorlaVo.AI.Configuration;
using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.Model;

namespace TorlaVo.AI.Vision;

/// <summary>
/// Orchestrates the board render review: rasterize the board into a PNG
/// (<see cref="IBoardRasterizer"/>), send the rubric prompt to a vision model behind
/// <see cref="IVisionCompletion"/>, and parse the response into a <see cref="BoardVisionReport"/>.
///
/// <para>A missing or empty API key returns <see cref="BoardVisionReport.Disabled"/> without ever
/// invoking the completion, an exception during the model call is caught and likewise disables the
/// review, and a successful review records feedback without image bytes.</para>
/// </summary>
public sealed class BoardVisionInspector
{
    public BoardVisionInspector(IBoardRasterizer rasterizer, IVisionCompletion completion,
        Func<AiProviderSettings> settings, VisionFeedbackLog? feedback = null)
    {
        _rasterizer = rasterizer ?? throw new ArgumentNullException(nameof(rasterizer));
        _completion = completion ?? throw new ArgumentNullException(nameof(completion));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _feedback = feedback;
    }

    private readonly IBoardRasterizer _rasterizer;
    private readonly IVisionCompletion _completion;
    private readonly Func<AiProviderSettings> _settings;
    private readonly VisionFeedbackLog? _feedback;

    /// <summary>
    /// Renders the board and asks the configured vision model to review it against the board-level
    /// rubric. Degrades to a disabled report when no AI key is configured; a completion failure is
    /// caught and also yields a disabled report (never thrown to the caller). A configured model id
    /// wins; otherwise <paramref name="tier"/> selects the model: <see cref="VisionTier.Free"/> uses a
    /// mini model, any other tier a larger one.
    /// </summary>
    public async Task<BoardVisionReport> ReviewAsync(Board board, BoardQualityScore staticScore, VisionTier tier, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(board);
        ArgumentNullException.ThrowIfNull(staticScore);

        var settings = _settings();
        // The key is checked before rendering, so with no key configured the board is never
        // rasterized and the model is never called.
        if (string.IsNullOrWhiteSpace(settings.ResolveApiKey()))
            return BoardVisionReport.Disabled("No AI API key configured; vision review skipped.");

        byte[] imagePng = _rasterizer.RenderPng(board);
        var (systemPrompt, userMessage) = VisionPromptBuilder.BuildForBoard(BoardLayoutRubric.Default);
        var images = new (byte[] Content, string MediaType)[] { (imagePng, "image/png") };
        string modelId = ResolveModelId(tier, settings);

        string response;
        try
        {
            response = await _completion.CompleteAsync(systemPrompt, userMessage, images, modelId, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any other failure, including an HTTP or auth error, becomes a disabled report
            // carrying the exception message.
            return BoardVisionReport.Disabled("Vision model call failed: " + ex.Message);
        }

        var report = VisionPromptBuilder.ParseForBoard(response, BoardLayoutRubric.Default);
        // Log feedback only for an enabled review. Image bytes are never logged.
        if (report.Enabled)
            _feedback?.Record(report, staticScore, BoardLayoutRubric.Default);
        return report;
    }

    private static string ResolveModelId(VisionTier tier, AiProviderSettings settings)
    {
        // A configured model id overrides the tier, so with it set Free and paid tiers use the
        // same model.
        if (!string.IsNullOrWhiteSpace(settings.ModelId))
            return settings.ModelId;
        return tier == VisionTier.Free ? "gpt-4o-mini" : "gpt-4o";
    }
}
