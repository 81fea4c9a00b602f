using System.Text.Json;
using System.Text.Json.Serialization;
using TorlaVo.AI.Models.Workflow;
using TorlaVo.AI.Orchestration;

namespace TorlaVo.AI.Models;

/// <summary>How a quick reply's choices are presented: as buttons or as a select list.</summary>
public enum QuickReplyKind { Buttons, Select }
/// <summary>The author of a chat message.</summary>
public enum ChatRole { User, Assistant, System, Tool }
#if false // repeat: SnakeCaseEnumConverter<T> is built from SnakeCaseEnumConverter.cs
/// <summary>Snake-case JSON enum converter.</summary>
public sealed class SnakeCaseEnumConverter<TEnum>() : JsonStringEnumConverter(namingPolicy: JsonNamingPolicy.SnakeCaseLower)
    where TEnum : struct, Enum;
#endif
