using System.Collections.Immutable;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorlaVo.AI.Ir.Placement;

/// <summary>
/// What one machine-arrange call is asked: the circuit, the deterministic proposals it may
/// improve on, the parts that stay where they are and the attachments the caller withdrew.
/// </summary>
public sealed record ArrangeRequestContext(CircuitView View, PlacementRelations Deterministic)
{
    public ImmutableArray<string> Fixed { get; init; } = [];
    public ImmutableArray<AttachRelation> Withdrawn { get; init; } = [];
}

/// <summary>
/// Sends an arrange request through an <see cref="IArrangeTransport"/> and reads the relations
/// the service proposes. Null when the service cannot be reached or answers in another form, so
/// the caller places the parts on its own.
/// </summary>
public sealed class SchematicArrangeClient
{
    static readonly JsonSerializerOptions s_json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    readonly IArrangeTransport _transport;

    public SchematicArrangeClient(IArrangeTransport transport)
    {
        ArgumentNullException.ThrowIfNull(transport);
        _transport = transport;
    }

    public async Task<PlacementRelations?> ArrangeAsync(ArrangeRequestContext request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        var withdrawn = request.Withdrawn.Select(e => e.Key).ToHashSet(StringComparer.Ordinal);
        string requestJson = JsonSerializer.Serialize(new
        {
            parts = request.View.Parts,
            @fixed = request.Fixed,
            withdrawn = request.Withdrawn,
            deterministic = request.Deterministic,
        }, s_json);
        string responseJson;
        try
        {
            responseJson = await _transport.ArrangeAsync(requestJson, cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException)
        {
            return null;
        }
        PlacementRelations? arranged;
        try
        {
            arranged = JsonSerializer.Deserialize<PlacementRelations>(responseJson, s_json);
        }
        catch (JsonException)
        {
            return null;
        }
        if (arranged is null) return null;
        // A withdrawn attachment is never proposed again, and only parts of this circuit take part.
        var attach = (arranged.Attach.IsDefault ? [] : arranged.Attach)
            .Where(e => !withdrawn.Contains(e.Key)
                && request.View.ByReference.ContainsKey(e.Member) && request.View.ByReference.ContainsKey(e.Owner))
            .Select(e => e with { OwnerPins = e.OwnerPins.IsDefault ? [] : e.OwnerPins })
            .ToImmutableArray();
        return new PlacementRelations(
            attach,
            arranged.Groups.IsDefault ? [] : arranged.Groups,
            arranged.Flow.IsDefault ? [] : arranged.Flow);
    }
}

/// <summary>
/// The machine-arrange service over HTTP: the request JSON is posted to the endpoint's arrange
/// route with the account key; the reply body is the response JSON. The optional route-health
/// callback is told after each call whether the route answered.
/// </summary>
public sealed class HttpArrangeTransport : IArrangeTransport
{
    static readonly HttpClient s_http = new() { Timeout = TimeSpan.FromMinutes(2) };

    readonly Uri _route;
    readonly string _key;
    readonly Action<bool>? _routeHealth;

    public HttpArrangeTransport(string endpoint, string key, Action<bool>? routeHealth)
    {
        _route = new Uri(endpoint.TrimEnd('/') + "/arrange");
        _key = key;
        _routeHealth = routeHealth;
    }

    public async Task<string> ArrangeAsync(string requestJson, CancellationToken cancellationToken)
    {
        using var message = new HttpRequestMessage(HttpMethod.Post, _route)
        {
            Content = new StringContent(requestJson, Encoding.UTF8, "application/json"),
        };
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _key);
        using var response = await s_http.SendAsync(message, cancellationToken).ConfigureAwait(false);
        _routeHealth?.Invoke(response.IsSuccessStatusCode);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
    }
}
