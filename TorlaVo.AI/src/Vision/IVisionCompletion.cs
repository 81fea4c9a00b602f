/*
 * Sends prompts and typed images to an optionally named model and returns its reply text.
 */
namespace TorlaVo.AI.Vision;

public interface IVisionCompletion
{
    Task<string> CompleteAsync(
        string systemPrompt,
        string userPrompt,
        IReadOnlyList<(byte[] Data, string MimeType)> images,
        string? modelId,
        CancellationToken cancellationToken);
}
