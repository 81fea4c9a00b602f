/*
 * Declares how the rest of the code reaches language models: a direct completion call that can
 * record call accounting, plus Semantic Kernel kernels and chat services chosen by route name.
 */
using Microsoft.SemanticKernel;
using Microsoft.SemanticKernel.ChatCompletion;

namespace TorlaVo.AI.Gateway;
public interface ILlmGateway
{
    Task<LlmCompletion> CompleteAsync(LlmRequest request, LlmCallAccounting? accounting = null, CancellationToken ct = default);

    Kernel CreateKernel(string route, params object[] plugins);

    IChatCompletionService CreateChatService(string route);

    Task<IReadOnlyList<string>> ListRoutesAsync(CancellationToken ct = default);
}
