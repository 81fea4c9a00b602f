/*
 * Walks an exception and its inner exceptions to find an HTTP status and a provider error code,
 * then turns them into a message for the user. The status comes from Semantic Kernel's
 * HttpOperationException, System.ClientModel's ClientResultException or HttpRequestException.
 * ReadCode parses the code from the JSON response body. Recognized statuses get a fixed message
 * that ends with a note that no draft changes were made; any other status, or no status at all,
 * returns the caller's fallback unchanged.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Microsoft.SemanticKernel;

namespace TorlaVo.AI.Specification;

/// <summary>Converts provider transport failures into explicit user text.</summary>
public static class SpecificationProviderFailure
{
    /// <summary>Returns a representable provider failure message, or <paramref name="fallback"/>.</summary>
    public static string UserMessage(Exception exception, string fallback)
    {
        ArgumentNullException.ThrowIfNull(exception);
        int? status = null;
        string? providerCode = null;
        Exception? current = exception;
        // Checks at most 16 levels: the given exception and up to 15 inner exceptions.
        for (int depth = 0; current != null && depth < 16; depth++, current = current.InnerException)
        {
            if (current is HttpOperationException operation)
            {
                // The ??= means the outermost exception that supplies a value wins. A missing
                // StatusCode leaves status null, so a deeper exception can still fill it.
                status ??= operation.StatusCode.HasValue ? (int)operation.StatusCode.Value : null;
                providerCode ??= ReadCode(operation.ResponseContent);
            }
            else if (current is System.ClientModel.ClientResultException result)
            {
                status ??= result.Status;
                providerCode ??= ReadCode(result.GetRawResponse()?.Content?.ToString());
            }
            else if (current is HttpRequestException transport)
            {
                status ??= transport.StatusCode.HasValue ? (int)transport.StatusCode.Value : null;
            }
        }

        // Example: status 429 with code "slow_down" picks the rate-limiting text. A 429 with no
        // code or an unlisted code gets the generic 429 text. A null status matches only the
        // discard, so the caller's fallback is returned.
        string? message = status switch
        {
            >= 500 and <= 599 => "The AI provider is temporarily unavailable. Wait before trying again.",
            429 when providerCode == "credit_balance_exhausted" => "The AI provider reports an exhausted credit balance. Ask the API administrator to review billing before sending another request.",
            429 when providerCode is "organization_spend_limit_exceeded" or "project_spend_limit_exceeded" => "The AI provider reports a spending limit has been reached. Ask the API administrator to review that limit before sending another request.",
            429 when providerCode is "organization_usage_limit_exceeded" or "insufficient_quota" => "The AI provider reports exhausted quota or usage allowance. Ask the API administrator to review API usage and billing before sending another request.",
            429 when providerCode is "rate_limit_exceeded" or "slow_down" => "The AI provider is rate limiting requests (HTTP 429). Wait before trying again; if this continues, ask the API administrator to review the rate limits.",
            429 => "The AI provider returned HTTP 429. The response did not identify a recognized cause. Ask the API administrator to check rate limits, credits and usage allowance before retrying.",
            401 or 403 => "The AI provider denied access. Ask the API administrator to check the configured account and permissions.",
            400 or 404 => "The AI provider rejected the request or configured model. Ask the API administrator to check the model route and request compatibility.",
            _ => null
        };
        return message is not null ? message + " No draft changes were made." : fallback;
    }

    private static string? ReadCode(string? body)
    {
        // An empty body, or one longer than 16,384 characters, is not parsed. Returning null lets
        // a deeper exception supply the code instead.
        if (string.IsNullOrEmpty(body) || body.Length > 16 * 1024) return null;
        try
        {
            using JsonDocument json = JsonDocument.Parse(body, new JsonDocumentOptions { MaxDepth = 16 });
            if (json.RootElement.ValueKind != JsonValueKind.Object ||
                !json.RootElement.TryGetProperty("error", out JsonElement error) ||
                error.ValueKind != JsonValueKind.Object) return null;
            // Only a nonempty string code of at most 100 characters is accepted. A longer or
            // non-string code falls through to the type check below.
            if (error.TryGetProperty("code", out JsonElement code)
                && code.ValueKind == JsonValueKind.String
                && code.GetString() is { Length: > 0 and <= 100 } value)
                return value;
            // With no usable code, an error type of insufficient_quota is reported as that code,
            // so it still reaches the quota message.
            return error.TryGetProperty("type", out JsonElement type) && type.ValueKind == JsonValueKind.String
                   && type.GetString() == "insufficient_quota"
                ? "insufficient_quota"
                : null;
        }
        catch (JsonException)
        {
            // Malformed JSON yields no code instead of an exception, so the status alone decides
            // the message.
            return null;
        }
    }
}
