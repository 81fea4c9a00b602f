namespace TorlaVo.AI.Configuration;

/// <summary>
/// Type of AI provider.
/// </summary>
public enum AiProviderType
{
    OpenAI,
    AzureOpenAI,
    Anthropic,
    Local,
    /// <summary>
    /// Selects the built-in web service rather than a direct third-party provider.
    /// </summary>
    TorlaVoWeb
}
