using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace TorlaVo.AI.Gateway
{
    /// <summary>
    /// Stamps every outgoing request with the run tag (unless it already carries one), so
    /// gateway telemetry can join a whole desktop operation instead of one call.
    /// </summary>
    internal sealed class RunTagHandler : DelegatingHandler
    {
        public RunTagHandler(HttpMessageHandler inner) : base(inner) { }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // A tag already set by the caller takes priority over the ambient one.
            if (!request.Headers.Contains("X-PCBA-Run"))
                request.Headers.Add("X-PCBA-Run", LlmRunContext.EffectiveTag);
            // The tag is read at send time, so it reflects the flow that issued the request, not
            // the one that built the client.
            return base.SendAsync(request, cancellationToken);
        }
    }
}
