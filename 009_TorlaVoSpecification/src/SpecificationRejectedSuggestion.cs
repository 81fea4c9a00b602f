namespace TorlaVo.Specification;

/// <summary>One rejected suggestion of a verified intake reply, by index, with the reviewer's reason.</summary>
public sealed record SpecificationRejectedSuggestion(int Index, string Reason);
