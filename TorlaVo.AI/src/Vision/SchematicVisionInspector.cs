using System;
using System.Threading;
using System.Threading.Tasks;
using TorlaVo.AI.Configuration;
using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Vision;

/// <summary>
/// Constructive visual review of a board schematic.
///
/// Pipeline: rasterize the in-memory model → send it with the layout rubric → parse structured
/// issues. The reviewer *reviews and suggests* only; it never edits the schematic.
///
/// Tier sets the default vision model: <see cref="VisionTier.Fast"/> for the routine per-edit
/// pass, other tiers such as <see cref="VisionTier.Skilled"/> for the final design review. An explicit
/// <see cref="AiProviderSettings.ModelId"/> always wins.
/// </summary>
public sealed class SchematicVisionInspector
{
    private readonly ISchematicRasterizer _rasterizer;
    private readonly IVisionCompletion _completion;
    private readonly System.Func<AiProviderSettings> _settings;
    private readonly VisionFeedbackLog? _feedback;

    public SchematicVisionInspector(
        ISchematicRasterizer rasterizer,
        IVisionCompletion completion,
        System.Func<AiProviderSettings> settings,
        VisionFeedbackLog? feedback = null)
    {
        _rasterizer = rasterizer ?? throw new System.ArgumentNullException(nameof(rasterizer));
        _completion = completion ?? throw new System.ArgumentNullException(nameof(completion));
        _settings = settings ?? throw new System.ArgumentNullException(nameof(settings));
        _feedback = feedback;
    }

    public async Task<SchematicVisionReport> ReviewAsync(
        Schematic schematic,
        SchematicQualityScore staticScore,
        VisionTier tier,
        string? instancePath,
        CancellationToken cancellationToken)
    {
        System.ArgumentNullException.ThrowIfNull(schematic);
        System.ArgumentNullException.ThrowIfNull(staticScore);

        var settings = _settings();
        // Without an API key no rendering or model call happens; the report comes back disabled
        // instead.
        if (string.IsNullOrWhiteSpace(settings.ResolveApiKey()))
            return SchematicVisionReport.Disabled("No AI API key configured; vision review skipped.");

        var png = _rasterizer.RenderPng(schematic, instancePath);
        var (systemPrompt, userPrompt) = VisionPromptBuilder.Build(LayoutRubric.Default);
        var modelId = ResolveModelId(tier, settings);

        string raw;
        try
        {
            raw = await _completion.CompleteAsync(
                systemPrompt, userPrompt,
                new[] { (png, "image/png") },
                modelId, cancellationToken).ConfigureAwait(false);
        }
        catch (System.Exception ex) when (ex is not System.OperationCanceledException)
        {
            return SchematicVisionReport.Disabled("Vision model call failed: " + ex.Message);
        }

        var report = VisionPromptBuilder.Parse(raw, LayoutRubric.Default);
        // Only enabled reports are logged, so skipped or failed reviews never reach the feedback
        // log.
        if (report.Enabled)
            _feedback?.Record(report, staticScore, LayoutRubric.Default);
        return report;
    }

    private static string ResolveModelId(VisionTier tier, AiProviderSettings settings)
    {
        // A configured ModelId always overrides the tier, so setting one makes Fast and final
        // reviews use the same model.
        if (!string.IsNullOrWhiteSpace(settings.ModelId))
            return settings.ModelId!;

        // Every tier other than Fast maps to the stronger model, so adding a new tier sends it
        // there by default.
        return tier == VisionTier.Fast
            ? "gpt-4o-mini"     // cheap fast multimodal for the per-edit pass
            : "gpt-4o";         // higher-fidelity multimodal for the final review
    }
}
