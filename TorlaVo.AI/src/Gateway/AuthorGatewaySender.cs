using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using TorlaVo.AI.Configuration;

namespace TorlaVo.AI.Gateway
{
    /// <summary>
    /// Builds a bare <c>(prompt) → text</c> sender over the TorlaVo Web gateway for a caller
    /// that just wants a single non-streaming completion back, not a whole conversation.
    /// </summary>
    /// <remarks>
    /// Returns <c>null</c> when <paramref name="settings"/> carries no key (and no local
    /// gateway endpoint override) — the "not connected" case.
    /// </remarks>
    public static class AuthorGatewaySender
    {
        // The route used when neither an override nor the settings' model id names one.
        private const string DefaultRoute = "pcb-assist-lite";

        /// <summary>
        /// A bare single-shot <c>(prompt, cancellationToken) → text</c> sender over
        /// <c>settings</c>' endpoint + bearer, or <c>null</c> when no bearer/gateway endpoint is
        /// configured (not connected).
        /// </summary>
        public static System.Func<string, CancellationToken, Task<string>>? TryCreate(
            AiProviderSettings settings,
            HttpClient? http = null,
            string? routeOverride = null)
        {
            // A Local provider with an endpoint counts as connected without a key; every other
            // case needs a non-empty API key.
            System.ArgumentNullException.ThrowIfNull(settings);
            bool sandboxCleanup = settings.Provider == AiProviderType.Local
                                  && !string.IsNullOrEmpty(settings.Endpoint);
            if (!sandboxCleanup && string.IsNullOrEmpty(settings.ResolveApiKey())) return null;

            // Built once here, so every invocation of the returned delegate reuses the same
            // gateway and route.
            var gateway = TorlaVoWebGateway.FromSettings(settings, http);
            // The route is fixed when the sender is created; later changes to the settings do not
            // affect it.
            string route = ResolveRoute(settings, routeOverride);
            return async (prompt, ct) =>
            {
                var response = await gateway.CompleteAsync(
                    new LlmRequest(route, prompt), ct: ct).ConfigureAwait(false);
                // Gateway errors propagate as LlmGatewayException subtypes and are not caught
                // here.
                return response.Content;
            };
        }

        // override → explicit settings model → the gateway's own default route.
        internal static string ResolveRoute(AiProviderSettings settings, string? routeOverride) =>
            !string.IsNullOrEmpty(routeOverride) ? routeOverride!
            : !string.IsNullOrEmpty(settings.ModelId) ? settings.ModelId!
            : DefaultRoute;
    }
}
