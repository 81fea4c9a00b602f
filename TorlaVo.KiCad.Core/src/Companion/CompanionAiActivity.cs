using System.Text.Json;

namespace TorlaVo.KiCad.Core.Companion;

/// <summary>
/// One step of an AI turn as saved in the task history: an "ai_activity" event whose message is
/// this record's JSON. The turn-level entry has StepId equal to TurnId and Operation "turn".
/// </summary>
public sealed record CompanionAiActivity(
    Guid TurnId,
    Guid StepId,
    string Operation,
    string Status,
    string Summary,
    string? Details = null)
{
    public const string EventKind = "ai_activity";

    public string ToJson() => JsonSerializer.Serialize(this, CloudTransport.Json);

    /// <summary>
    /// Reads an ai_activity event; any other event, or a message that is not a complete activity,
    /// yields false.
    /// </summary>
    public static bool TryParse(CompanionTaskEvent entry, out CompanionAiActivity? activity)
    {
        activity = null;
        if (entry.Kind != EventKind) return false;
        try { activity = JsonSerializer.Deserialize<CompanionAiActivity>(entry.Message, CloudTransport.Json); }
        catch (JsonException) { return false; }
        if (activity is null || activity.TurnId == Guid.Empty || activity.StepId == Guid.Empty ||
            string.IsNullOrEmpty(activity.Operation) || string.IsNullOrEmpty(activity.Status) || activity.Summary is null)
            activity = null;
        return activity is not null;
    }
}
