/*
 * Enums classifying a tool's effect and its automation surface, serialized to JSON as member names
 * instead of numbers.
 */
using System.Text.Json.Serialization;

namespace TorlaVo.AI.Design.Safety;

[JsonConverter(typeof(JsonStringEnumConverter<ToolEffectKind>))]
public enum ToolEffectKind
{
    ReadOnly,
    ProposalOnly,
    Mutating,
    ForbiddenAuthority
}

[JsonConverter(typeof(JsonStringEnumConverter<AutomationSurfaceKind>))]
public enum AutomationSurfaceKind
{
    KernelFunction,
    McpServerTool
}
