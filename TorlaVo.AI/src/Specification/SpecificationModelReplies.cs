/*
 * Turns a Semantic Kernel chat reply into a SpecificationModelResponse. It throws
 * SpecificationModelReplyException when the text is blank or longer than 64000 characters, or when
 * the OpenAI completion shows a refusal or an unfinished reply.
 */
using System.Text.Json;
using Microsoft.SemanticKernel;
using OpenAI.Chat;
using TorlaVo.Specification;
namespace TorlaVo.AI.Specification;
public static class SpecificationModelReplies
{
    public static SpecificationModelResponse Read(Microsoft.SemanticKernel.ChatMessageContent result, string provider, string model)
    {
        ArgumentNullException.ThrowIfNull(result);
        var content = result.Content ?? "";
        ChatCompletion? completion = result.InnerContent as ChatCompletion;
        // If the inner content is not an OpenAI ChatCompletion, finish stays null and only the
        // text checks apply; finish reasons not listed here map to "other".
        var finish = completion?.FinishReason switch { null => null, ChatFinishReason.Stop => "stop", ChatFinishReason.Length => "length", ChatFinishReason.ContentFilter => "content_filter", ChatFinishReason.ToolCalls => "tool_calls", _ => "other" };
        var problem = ContentProblem(content);
        // Completion signals replace any text problem and are checked in this order: refusal,
        // output limit, then any finish other than stop. So a blank reply that hit the limit is
        // reported as hitting the limit.
        if (!string.IsNullOrWhiteSpace(completion?.Refusal)) problem = "The model returned a refusal.";
        else if (finish == "length") problem = "The model reached its output limit before completing its reply.";
        else if (finish is not (null or "stop")) problem = "The model did not complete a text reply.";
        if (problem != null) throw new SpecificationModelReplyException(problem, content.Length, finish, completion?.Usage);
        return new(content, provider, model);
    }
    /// <summary>
    /// Used where no completion metadata exists, so the exception carries no finish reason or
    /// usage.
    /// </summary>
    internal static void RequireContent(string? content) { var problem = ContentProblem(content); if (problem != null) throw new SpecificationModelReplyException(problem, content?.Length ?? 0, null, null); }
    private static string? ContentProblem(string? content) => string.IsNullOrWhiteSpace(content) ? "The model returned an empty reply." : content.Length > 64000 ? "The model reply exceeded the 64000-character retention limit." : null;
}
