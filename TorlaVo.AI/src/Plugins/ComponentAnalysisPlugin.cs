/*
 * Gives the AI model one kernel function that asks a remote analysis service about an electronic
 * component and passes the service's reply back as a string. The constructor stores the HTTP
 * client, base URL and API key. Each call first checks these three settings; if any is missing it
 * makes no request and returns a small JSON notice instead. Otherwise it posts the component
 * details with a bearer token. A failed status, a failed connection or a timeout is turned into a
 * similar notice, so the model always gets JSON text back for these cases rather than an
 * exception.
 */
using System.ComponentModel;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.SemanticKernel;
using Serilog;

namespace TorlaVo.AI.Plugins;

/// <summary>
/// Semantic-Kernel plugin that exposes a <c>analyze_component</c> function.
/// When the AI needs accurate pin data, electrical types, footprint recommendations,
/// or design hints for a component it is about to create, it calls this function.
/// The call is forwarded to
/// <c>POST {apiBaseUrl}/v1/specialists/component-analysis</c> on the server,
/// and the response body is returned to the caller as-is.
/// </summary>
public sealed class ComponentAnalysisPlugin
{
    private static readonly ILogger s_log = Log.Logger.ForContext<ComponentAnalysisPlugin>();

    /// <summary>
    /// Shared by the request body and every fallback notice; WriteIndented makes the notices
    /// multi-line JSON.
    /// </summary>
    private static readonly JsonSerializerOptions s_jsonOptions = new()
    {
        PropertyNamingPolicy        = JsonNamingPolicy.SnakeCaseLower,
        WriteIndented               = true,
        PropertyNameCaseInsensitive = true,
    };

    private readonly HttpClient _httpClient;
    private readonly string     _apiBaseUrl;
    private readonly string     _apiKey;

    public ComponentAnalysisPlugin(HttpClient httpClient, string apiBaseUrl, string apiKey)
    {
        _httpClient = httpClient;
        // Trailing slashes are removed so the path appended later never doubles them: "base/"
        // becomes "base" and then "base/v1/specialists/component-analysis". A null URL stays null
        // and later triggers the fallback.
        _apiBaseUrl = apiBaseUrl?.TrimEnd('/');
        _apiKey     = apiKey;
    }

    /// <summary>
    /// The function name and the Description texts are what the model reads when deciding whether
    /// and how to call this method.
    /// </summary>
    [KernelFunction("analyze_component")]
    [Description(
        "Calls the server-side component analysis specialist for accurate pin data, " +
        "electrical types, footprint recommendations, and design hints. " +
        "Use BEFORE creating components with create_symbol/add_symbol_pin to get " +
        "datasheet-quality pin assignments and layout guidance.")]
    public async Task<string> AnalyzeComponent(
        [Description("Component name or part number (e.g., 'ATmega328P', 'STM32F103C8T6')")]
        string componentName,
        [Description("Component type: ic, microcontroller, voltage_regulator, opamp, connector, passive, sensor, memory, etc.")]
        string componentType,
        [Description("Total pin count of the component")]
        int pinCount,
        [Description("Package hint (e.g., 'DIP-28', 'TQFP-32', 'SOT-223'). Optional.")]
        string? packageHint = null,
        [Description("Brief description of the component. Optional.")]
        string? description = null)
    {
        // Fallback when specialist endpoint is not configured
        if (_httpClient == null || string.IsNullOrEmpty(_apiBaseUrl) || string.IsNullOrEmpty(_apiKey))
        {
            s_log.Warning("Specialist plugin not configured — returning fallback guidance");
            return JsonSerializer.Serialize(new
            {
                specialist_available = false,
                message = "Component analysis specialist is not available (TorlaVoWeb not configured). " +
                          "Proceeding with general knowledge for component creation.",
                component = componentName,
                component_type = componentType,
                pin_count = pinCount
            }, s_jsonOptions);
        }

        // Only HTTP failures and cancellations are caught below; any other exception reaches the
        // caller.
        try
        {
            // Optional hints left out by the model are still sent, as JSON nulls, because the
            // options do not skip null properties.
            var request = new
            {
                component_name = componentName,
                component_type = componentType,
                pin_count = pinCount,
                package_hint = packageHint,
                description = description
            };

            using var httpRequest = new HttpRequestMessage(
                HttpMethod.Post,
                _apiBaseUrl + "/v1/specialists/component-analysis")
            {
                Content = JsonContent.Create(request, options: s_jsonOptions),
            };
            // The key is set on this single request, so the shared HttpClient's default headers
            // are not changed.
            httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);

            using var response = await _httpClient.SendAsync(httpRequest);
            // The error body is read only for the log; the notice carries just the numeric status,
            // for example "Specialist API returned 503."
            if (!response.IsSuccessStatusCode)
            {
                var errorBody = await response.Content.ReadAsStringAsync();
                s_log.Warning("Specialist API returned {StatusCode}: {Body}",
                    response.StatusCode, errorBody);
                return JsonSerializer.Serialize(new
                {
                    specialist_available = false,
                    message = $"Specialist API returned {(int)response.StatusCode}. " +
                              "Using general knowledge instead.",
                    component = componentName
                }, s_jsonOptions);
            }

            // The body is returned as text without being parsed or checked.
            var result = await response.Content.ReadAsStringAsync();
            s_log.Information("Specialist analysis received for '{Component}' ({Length} chars)",
                componentName, result.Length);
            return result;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            s_log.Warning(ex, "Specialist API call failed for '{Component}'", componentName);
            return JsonSerializer.Serialize(new
            {
                specialist_available = false,
                message = $"Specialist API unavailable ({ex.GetType().Name}). " +
                          "Using general knowledge instead.",
                component = componentName
            }, s_jsonOptions);
        }
    }
}
