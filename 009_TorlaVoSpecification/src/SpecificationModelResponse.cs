namespace TorlaVo.Specification;

/// <summary>The text reply of one model call, with the provider and model that produced it.</summary>
public sealed record SpecificationModelResponse(string Content, string Provider, string Model);

/// <summary>A named JSON schema the model's reply must follow.</summary>
public sealed record SpecificationStructuredResponseFormat(string Name, string Schema);

/// <summary>One turn of a specification conversation: "user" or "assistant" and its text.</summary>
public sealed record SpecificationConversationMessage(string Role, string Text);
