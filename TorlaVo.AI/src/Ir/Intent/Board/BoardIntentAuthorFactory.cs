using TorlaVo.AI.Configuration;
using TorlaVo.AI.Gateway;

namespace TorlaVo.AI.Ir.Intent.Board;

/// <summary>
/// Wires a configured <see cref="AiProviderSettings"/> into the board-intent author. Returns null
/// when no gateway is connected: the board orchestrator then runs without an author.
/// </summary>
public static class BoardIntentAuthorFactory
{
    public static IBoardIntentAuthor? From(AiProviderSettings settings, HttpClient? http = null)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var sender = AuthorGatewaySender.TryCreate(settings, http, settings.PlannerRoute);
        return sender is null ? null : new GatewayBoardIntentAuthor(sender);
    }

    /// <summary>
    /// One gateway call per round: the <see cref="BoardIntentPromptBuilder"/> prompt with the
    /// previous round's guard findings and the baseline, the reply read as a
    /// <see cref="BoardLayoutIntentPlan"/>; a reply that is not one, or a failed call, gives a round
    /// with no plan.
    /// </summary>
    private sealed class GatewayBoardIntentAuthor(Func<string, CancellationToken, Task<string>> send) : IBoardIntentAuthor
    {
        public async Task<BoardIntentAuthorResult> AuthorAsync(
            BoardDesign design,
            IReadOnlyList<(string, IReadOnlyList<DesignPart>)> blocks,
            BoardIntentBaselineReference? baseline = null,
            IReadOnlyList<string>? guardFindings = null,
            CancellationToken ct = default)
        {
            var prompt = BoardIntentPromptBuilder.BuildPrompt(design, blocks, guardFindings ?? [], baseline: baseline);
            string reply;
            try
            {
                reply = await send(prompt, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is LlmGatewayException or HttpRequestException)
            {
                return new BoardIntentAuthorResult(null, [$"author call failed: {ex.Message}"]);
            }

            var plan = IntentPlanReply.TryRead<BoardLayoutIntentPlan>(reply, out var problem);
            return new BoardIntentAuthorResult(plan, [plan is null
                ? $"reply was not a BoardLayoutIntentPlan: {problem}"
                : "board layout intent plan read"]);
        }
    }
}
