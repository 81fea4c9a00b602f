using System.Text.Json;
using TorlaVo.AI.Configuration;
using TorlaVo.AI.Gateway;
using TorlaVo.AI.Ir.Hierarchy;

namespace TorlaVo.AI.Ir.Intent;

/// <summary>
/// Wires a configured <see cref="AiProviderSettings"/> into the layout-intent author the
/// orchestrator calls. Returns null when no gateway is connected: the orchestrator then compiles
/// the floor without spending an author call.
/// </summary>
public static class LayoutIntentAuthorFactory
{
    public static ILayoutIntentAuthor? From(AiProviderSettings settings, HttpClient? http = null)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var sender = AuthorGatewaySender.TryCreate(settings, http, settings.PlannerRoute);
        return sender is null ? null : new GatewayLayoutIntentAuthor(sender);
    }

    /// <summary>The layout-intent author that sends its prompts to a reviewed layout model.</summary>
    public static ILayoutIntentAuthor From(Func<string, CancellationToken, Task<string>> send) => new GatewayLayoutIntentAuthor(send);

    /// <summary>
    /// One gateway call per round: the <see cref="LayoutIntentPromptBuilder"/> prompt with the
    /// previous round's guard findings, the reply read as a <see cref="LayoutIntentPlan"/>. A reply
    /// that is not one, or a failed call, gives a round with no plan (a malformed round).
    /// </summary>
    private sealed class GatewayLayoutIntentAuthor(Func<string, CancellationToken, Task<string>> send) : ILayoutIntentAuthor
    {
        public async Task<LayoutIntentAuthorResult> AuthorAsync(
            BoardDesign design,
            IReadOnlyList<(string, IReadOnlyList<DesignPart>)> blocks,
            SheetPartition baseline,
            IReadOnlyList<string>? guardFindings = null,
            CancellationToken ct = default)
        {
            var prompt = LayoutIntentPromptBuilder.BuildPrompt(design, blocks, baseline, guardFindings ?? []);
            string reply;
            try
            {
                reply = await send(prompt, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is LlmGatewayException or HttpRequestException)
            {
                return new LayoutIntentAuthorResult(null, [$"author call failed: {ex.Message}"]);
            }

            var plan = IntentPlanReply.TryRead<LayoutIntentPlan>(reply, out var problem);
            return new LayoutIntentAuthorResult(plan, [plan is null
                ? $"reply was not a LayoutIntentPlan: {problem}"
                : $"plan with {plan.Sheets.Count} sheet(s) and {plan.Regions.Count} region(s)"]);
        }
    }
}

/// <summary>Reads the plan a model replied with: the JSON object in the reply (a stray fence or line of prose around it is ignored).</summary>
internal static class IntentPlanReply
{
    public static T? TryRead<T>(string reply, out string problem) where T : class
    {
        var start = reply.IndexOf('{');
        var end = reply.LastIndexOf('}');
        if (start < 0 || end < start)
        {
            problem = "no JSON object";
            return null;
        }

        try
        {
            var plan = JsonSerializer.Deserialize<T>(reply.AsSpan(start, end - start + 1));
            problem = plan is null ? "null" : string.Empty;
            return plan;
        }
        catch (JsonException ex)
        {
            problem = ex.Message;
            return null;
        }
    }
}
