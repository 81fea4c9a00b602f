using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.SemanticKernel;
using Microsoft.SemanticKernel.ChatCompletion;
using Microsoft.SemanticKernel.Connectors.OpenAI;
using TorlaVo.AI.Configuration;
using TorlaVo.AI.Gateway;

namespace TorlaVo.AI.Vision;

/// <summary>
/// Vision completion backed by the existing Semantic Kernel OpenAI surface — the same
/// side-channel pattern as <c>KernelChatCompletion</c>, extended with an image part so the
/// model can actually see the rasterized schematic.
///
/// Uses <see cref="TorlaVoWebGateway.CreateKernel"/> directly rather than the running
/// session's kernel because vision is a constructive-feedback side channel: it builds its own
/// chat history and never mutates the main conversation history.
/// </summary>
public sealed class KernelVisionCompletion : IVisionCompletion
{
    private readonly System.Func<AiProviderSettings> _settings;

    public KernelVisionCompletion(System.Func<AiProviderSettings> settings)
    {
        _settings = settings ?? throw new System.ArgumentNullException(nameof(settings));
    }

    public async Task<string> CompleteAsync(
        string? systemPrompt,
        string userPrompt,
        IReadOnlyList<(byte[] Data, string MimeType)> images,
        string? modelId,
        CancellationToken cancellationToken)
    {
        var settings = _settings();
        // A blank or whitespace modelId falls back to the configured ModelId, so callers can pass
        // null to mean "use settings".
        var model = string.IsNullOrWhiteSpace(modelId) ? settings.ModelId : modelId;

        // A fresh gateway and kernel are built per call with no session, so this request never
        // reads or writes the main conversation history.
        var gateway = TorlaVoWebGateway.FromSettings(settings);
        var kernel = gateway.CreateKernel(model);
        var chat = kernel.GetRequiredService<IChatCompletionService>();

        var history = new ChatHistory();
        if (!string.IsNullOrWhiteSpace(systemPrompt))
            history.AddSystemMessage(systemPrompt);

        // The prompt text goes first and the images follow in list order, all inside one user
        // message; an empty images list sends a text-only request.
        var userItems = new ChatMessageContentItemCollection { new TextContent(userPrompt) };
        foreach (var (data, mimeType) in images)
            userItems.Add(new ImageContent(data, mimeType));

        history.Add(new ChatMessageContent(AuthorRole.User, userItems));

        // Temperature 0 keeps replies as repeatable as the model allows, which the
        // structured-issue parser relies on; MaxTokens caps the reply at 1500 tokens.
        var execution = new OpenAIPromptExecutionSettings
        {
            MaxTokens = 1500,
            Temperature = 0.0,
        };

        var reply = await chat.GetChatMessageContentAsync(history, execution, kernel, cancellationToken)
            .ConfigureAwait(false);
        // A reply with null content becomes an empty string, so callers never receive null.
        return reply.Content ?? string.Empty;
    }
}
