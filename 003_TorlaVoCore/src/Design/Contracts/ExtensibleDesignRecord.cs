using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorlaVo.Core.Design.Contracts;

/// <summary>
/// Base of design contract records: JSON members the record does not know are kept opaque in
/// <see cref="ExtensionData"/> and written back unchanged, so a newer document survives a round trip.
/// </summary>
public abstract record ExtensibleDesignRecord
{
    private Dictionary<string, JsonElement> _extensionData;

    protected ExtensibleDesignRecord(IReadOnlyDictionary<string, JsonElement>? extensionData)
    {
        // Elements are cloned so they outlive the document they were read from.
        _extensionData = extensionData is null
            ? new Dictionary<string, JsonElement>(StringComparer.Ordinal)
            : extensionData.ToDictionary(pair => pair.Key, pair => pair.Value.Clone(), StringComparer.Ordinal);
    }

    /// <summary>Unknown members preserved for round-trip compatibility.</summary>
    [JsonIgnore]
    public IReadOnlyDictionary<string, JsonElement> ExtensionData => _extensionData;

    [JsonExtensionData]
    [JsonInclude]
    private Dictionary<string, JsonElement> ExtensionMembers
    {
        get => _extensionData;
        set => _extensionData = value ?? new Dictionary<string, JsonElement>(StringComparer.Ordinal);
    }
}
