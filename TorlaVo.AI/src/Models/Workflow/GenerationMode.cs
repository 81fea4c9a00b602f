using System.Text.Json.Serialization;

namespace TorlaVo.AI.Models.Workflow;

/// <summary>The schematic generation path chosen at intake. LegacyFallback is the legacy path
/// kept for non-standard designs; ConnectorAnchored is the path for a standard board.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum GenerationMode
{
    /// <summary>
    /// Serialized by name, so renaming a member breaks workflows that were already saved.
    /// </summary>
    LegacyFallback,
    ConnectorAnchored
}
