using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Specification;

/// <summary>Identities derived from the content of retained intake artifacts.</summary>
public static class SpecificationDerivedArtifacts
{
    /// <summary>
    /// The key of a model proposal: the canonical hash of the whole suggestion, so the same proposal
    /// offered again in a later reply has the same key, while any change of its text, target or
    /// payload gives another.
    /// </summary>
    public static string ProposalKey(SpecificationIntakeSuggestion suggestion) =>
        CanonicalDesignJson.ComputeHash(suggestion).ToString();
}
