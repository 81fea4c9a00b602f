using System;

namespace TorlaVo.AI.Gateway
{
    /// <summary>Base type for a non-success response from the TorlaVo web gateway.</summary>
    public abstract class LlmGatewayException : Exception
    {
        /// <summary>
        /// Code is declared nullable while the constructor parameter is not; the subclasses pass
        /// null through it.
        /// </summary>
        protected LlmGatewayException(string message, int statusCode, string code, string rawBody)
            : base(message)
        {
            // StatusCode is 0 when no HTTP response took place, as in NotConnected.
            StatusCode = statusCode;
            Code = code;
            RawBody = rawBody;
        }

        /// <summary>The HTTP status the gateway returned.</summary>
        public int StatusCode { get; }

        /// <summary>The machine code from the gateway's error envelope (e.g. <c>operation_cap_exceeded</c>), or null.</summary>
        public string? Code { get; }

        /// <summary>The raw response body, for diagnostics.</summary>
        public string RawBody { get; }
    }

    /// <summary>429 — an operation cap or rate limit was hit; retry after <see cref="RetryAfter"/>.</summary>
    public sealed class LlmQuotaException : LlmGatewayException
    {
        /// <summary>
        /// The status is always 429 here, whatever the caller passes.
        /// </summary>
        public LlmQuotaException(string message, string? code, string rawBody, TimeSpan? retryAfter)
            : base(message, 429, code, rawBody)
        {
            // Null when the gateway gave no wait hint; callers then choose their own backoff.
            RetryAfter = retryAfter;
        }

        /// <summary>How long the gateway asked to wait before retrying, if it said.</summary>
        public TimeSpan? RetryAfter { get; }
    }

    /// <summary>
    /// The desktop build itself is broken or unconfigured — not something the user can act on, and
    /// not something a retry can fix. Distinct from <see cref="LlmUpstreamException"/> so callers
    /// can tell "the AI service is down" apart from "this install can't talk to it at all".
    /// </summary>
    public sealed class LlmMisconfiguredException : LlmGatewayException
    {
        /// <summary>
        /// Callers should not retry on this type, since the cause is setup and not a transient
        /// fault.
        /// </summary>
        public LlmMisconfiguredException(string message, int statusCode, string? code, string rawBody)
            : base(message, statusCode, code, rawBody) { }

        /// <summary>The AI account is not connected: <paramref name="what"/> is missing.
        /// The fix is to connect the account, not to retry.</summary>
        internal static LlmMisconfiguredException NotConnected(string what) => new(
            $"AI not connected: {what} is missing. Connect your TorlaVo account (AI Settings → Connect).",
            statusCode: 0, code: "not_connected", rawBody: null!);
    }

    /// <summary>5xx, network failure, or a misbehaving upstream — the model call itself failed.</summary>
    public sealed class LlmUpstreamException : LlmGatewayException
    {
        /// <summary>
        /// Carries the real status, or a non-HTTP value on a network failure, so callers can retry
        /// with backoff.
        /// </summary>
        public LlmUpstreamException(string message, int statusCode, string? code, string rawBody)
            : base(message, statusCode, code, rawBody) { }
    }

    /// <summary>
    /// A stage's estimated token need exceeds what remains of the token budget.
    /// A distinct type so callers can tell "this step is too big for the budget"
    /// apart from a gateway quota.
    /// </summary>
    public sealed class LlmBudgetExhaustedException : InvalidOperationException
    {
        /// <summary>
        /// Derives from InvalidOperationException, not LlmGatewayException, so gateway catch blocks
        /// do not swallow it.
        /// </summary>
        public LlmBudgetExhaustedException(string stage, long estimate, long remaining, long budget)
            : base($"Token budget exhausted: stage '{stage}' needs ~{estimate} tokens but only {remaining} of {budget} remain.")
        {
        }

        // A refusal with a caller-supplied message; carries no numbers.
        internal LlmBudgetExhaustedException(string message) : base(message)
        {
        }
    }
}
