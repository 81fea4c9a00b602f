using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using TorlaVo.AI.Gateway;
using TorlaVo.AI.Telemetry;

namespace TorlaVo.AI.Services
{
    /// <summary>
    /// Purely mechanical factory for a raw prompt-in/text-out chat function that
    /// consumers share, so no marker interface or adapter type is needed.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Both the budget check before each call and the ledger record after it happen
    /// inside this factory, so every caller gets identical budget behavior with zero
    /// per-caller boilerplate. Prompt wording and where results get persisted stay
    /// with each caller.
    /// </para>
    /// </remarks>
    public static class GatewayChatSender
    {
        /// <summary>
        /// Builds a prompt-in/text-out chat function that routes every call through
        /// <paramref name="route"/> under <paramref name="ledger"/>'s cap.
        /// </summary>
        /// <param name="route">Which gateway pool/model serves this caller's traffic.</param>
        /// <param name="endpoint">Absolute web-gateway URL.</param>
        /// <param name="apiKey">Bearer token for the web gateway; leave <c>null</c>/empty for local development.</param>
        /// <param name="ledger">Shared run-scoped token ledger; budget is checked and each recorded call's actual tokens booked to <paramref name="stage"/>.</param>
        /// <param name="stage">Feature/run-step name the ledger attributes every call from this sender to (e.g. <c>"ai-specification"</c>).</param>
        /// <param name="runId">Stable gateway run key that collapses retries/fanout for this workflow into one operator-run event.</param>
        /// <param name="maxTokens">Per-call <c>max_tokens</c> for the completion; also added to the estimate.</param>
        /// <param name="httpClient">Shared HTTP client; <c>null</c> lets the gateway supply its own.</param>
        public static Func<string, CancellationToken, Task<string>> Create(
            string route,
            string endpoint,
            string apiKey,
            TokenLedger ledger,
            string stage,
            string runId,
            int maxTokens = 4096,
            HttpClient httpClient = null)
        {
            var gateway = new TorlaVoWebGateway(endpoint, apiKey, httpClient);
            return async (prompt, ct) =>
            {
                // The estimate takes about four characters per token plus the full completion cap:
                // a 2,000-character prompt with maxTokens 4096 comes to 500 + 4096 = 4596.
                long estimate = prompt.Length / 4 + maxTokens;
                // The check happens before the request, so an over-budget call throws without any
                // network traffic and is never recorded.
                if (!ledger.CanSpend(stage, estimate))
                {
                    throw new LlmBudgetExhaustedException(
                        stage, estimate, ledger.RemainingTokens, ledger.BudgetTokens);
                }
                var completion = await gateway.CompleteAsync(
                    new LlmRequest(route, prompt, null, maxTokens, null, runId), null, ct)
                    .ConfigureAwait(false);
                // The actual usage reported by the gateway is recorded, not the estimate; the flag
                // marks counts the gateway did not state authoritatively.
                ledger.Record(new LlmCallUsage(
                    route,
                    stage,
                    completion.Usage.InputTokens,
                    completion.Usage.OutputTokens,
                    !completion.Usage.IsAuthoritative,
                    completion.Elapsed));
                // If the gateway call throws, nothing is recorded for that attempt, since
                // recording happens only after a completion comes back.
                return completion.Content;
            };
        }
    }
}
