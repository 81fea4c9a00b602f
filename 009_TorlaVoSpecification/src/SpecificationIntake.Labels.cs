namespace TorlaVo.Specification;

public static partial class SpecificationIntake
{
    // The texts of the first five conversation prompts are not retained in this source tree. Like
    // the later label-only constants they are identified by their guidance label alone, so
    // PromptVersion keeps one distinct entry per version; a request saved with one of the original
    // texts reads as an unknown version.

    /// <summary>Label of the grounded conversation guidance (v1).</summary>
    public const string PreviousGroundedSystemPrompt = "TorlaVo specification conversation guidance v1.";

    /// <summary>Label of the architecture conversation guidance (v2).</summary>
    public const string PreviousArchitectureSystemPrompt = "TorlaVo specification conversation guidance v2.";

    /// <summary>Label of the decision conversation guidance (v3).</summary>
    public const string PreviousDecisionSystemPrompt = "TorlaVo specification conversation guidance v3.";

    /// <summary>Label of the connection conversation guidance (v4).</summary>
    public const string PreviousConnectionSystemPrompt = "TorlaVo specification conversation guidance v4.";

    /// <summary>Label of the revision conversation guidance (v5).</summary>
    public const string PreviousRevisionSystemPrompt = "TorlaVo specification conversation guidance v5.";
}
