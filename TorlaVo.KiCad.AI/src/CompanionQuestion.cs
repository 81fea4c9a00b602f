using System.Text;
using System.Text.Json;
using TorlaVo.KiCad.Core.Companion;

namespace TorlaVo.KiCad.AI;

/// <summary>One answer choice of a clarification question.</summary>
public sealed record CompanionQuestionOption(string Id, string Label, string? Description = null, bool Recommended = false);

/// <summary>
/// One clarification question the AI asks the engineer. No options means a free-text answer.
/// </summary>
public sealed record CompanionQuestion(string Id, string Prompt, IReadOnlyList<CompanionQuestionOption>? Options = null);

/// <summary>The engineer's answer to one question: a chosen option, written text, or both.</summary>
public sealed record CompanionQuestionAnswer(string QuestionId, string? OptionId = null, string? Text = null);

/// <summary>A published set of questions awaiting the engineer.</summary>
public sealed record CompanionQuestionRequest(Guid RequestId, Guid TaskId, IReadOnlyList<CompanionQuestion> Questions, DateTimeOffset AskedAt);

/// <summary>
/// How a question request ended: Status is answered, skipped or timed_out; only answered carries
/// answers.
/// </summary>
public sealed record CompanionQuestionResponse(Guid RequestId, string Status, IReadOnlyList<CompanionQuestionAnswer> Answers);

/// <summary>
/// Reads the question events of a task history: question_requested holds the request,
/// question_answered / question_skipped / question_timed_out the response, both as JSON.
/// </summary>
public static class CompanionQuestionHistory
{
    public const string Requested = "question_requested";

    public static bool IsQuestionEvent(string kind) =>
        kind is Requested or "question_answered" or "question_skipped" or "question_timed_out";

    public static bool TryGetRequestId(CompanionTaskEvent entry, out Guid requestId)
    {
        requestId = Guid.Empty;
        if (!IsQuestionEvent(entry.Kind)) return false;
        try
        {
            using var document = JsonDocument.Parse(entry.Message);
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("requestId", out var id)
                && id.TryGetGuid(out requestId);
        }
        catch (JsonException) { return false; }
    }

    /// <summary>Readable text of a question event; the raw message when it cannot be read.</summary>
    public static string Format(CompanionTaskEvent entry)
    {
        try
        {
            var text = new StringBuilder();
            if (entry.Kind == Requested)
            {
                var request = JsonSerializer.Deserialize<CompanionQuestionRequest>(entry.Message, JsonSerializerOptions.Web)!;
                text.Append("Questions for the engineer:");
                foreach (var question in request.Questions)
                {
                    text.Append("\n- ").Append(question.Prompt);
                    foreach (var option in question.Options ?? [])
                        text.Append("\n  - ").Append(option.Label).Append(option.Recommended ? " (recommended)" : "")
                            .Append(string.IsNullOrEmpty(option.Description) ? "" : ": " + option.Description);
                }
                return text.ToString();
            }
            var response = JsonSerializer.Deserialize<CompanionQuestionResponse>(entry.Message, JsonSerializerOptions.Web)!;
            if (response.Status != "answered")
                return response.Status == "skipped" ? "The engineer skipped the questions." : "The questions timed out without an answer.";
            text.Append("Engineer's answers:");
            foreach (var answer in response.Answers)
            {
                text.Append("\n- ").Append(answer.QuestionId).Append(": ");
                text.Append(string.Join(" — ", new[] { answer.OptionId, answer.Text }.Where(part => !string.IsNullOrWhiteSpace(part))));
            }
            return text.ToString();
        }
        catch (Exception exception) when (exception is JsonException or NullReferenceException)
        {
            return entry.Message;
        }
    }
}
