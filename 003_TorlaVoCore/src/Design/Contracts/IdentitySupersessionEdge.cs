using TorlaVo.Core.Design.Serialization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorlaVo.Core.Design.Contracts;

/// <summary>
/// Durable edge from superseded identity to the newer identity used by lineage/history queries.
/// </summary>
public sealed record IdentitySupersessionEdge : ExtensibleDesignRecord
{
    /// <summary>
    /// Read-only fields behind get-only properties mean a with expression cannot set either id, so
    /// every instance has passed the checks below.
    /// </summary>
    private readonly StableDesignId _supersededId;
    private readonly StableDesignId _supersedingId;

    /// <summary>
    /// Creates an immutable edge saying the first identity is replaced by the second.
    /// </summary>
    /// <param name="supersededId">Older known identity.</param>
    /// <param name="supersedingId">Newer known identity that replaces the older one.</param>
    /// <param name="extensionData">Optional unknown edge members preserved opaque for round-trip compatibility.</param>
    /// <exception cref="ArgumentException">Thrown for unknown ids or an identity superseding itself.</exception>
    [JsonConstructor]
    public IdentitySupersessionEdge(
        StableDesignId supersededId,
        StableDesignId supersedingId,
        IReadOnlyDictionary<string, JsonElement>? extensionData = null)
        : base(extensionData)
    {
        // Both known checks run before the equality test, so two unknown ids report an
        // unknown-identity error, not self-supersession.
        if (!supersededId.IsKnown)
        {
            throw new ArgumentException("Superseded identity cannot be unknown.", nameof(supersededId));
        }
        if (!supersedingId.IsKnown)
        {
            throw new ArgumentException("Superseding identity cannot be unknown.", nameof(supersedingId));
        }
        // Only a direct self-edge is rejected here; the error is attributed to the newer id.
        if (supersededId == supersedingId)
        {
            throw new ArgumentException("An identity cannot supersede itself.", nameof(supersedingId));
        }

        _supersededId = supersededId;
        _supersedingId = supersedingId;
    }

    /// <summary>Older exact durable identity.</summary>
    public StableDesignId SupersededId => _supersededId;

    /// <summary>Newer exact durable identity used for lineage/history answers.</summary>
    public StableDesignId SupersedingId => _supersedingId;
}
