namespace TorlaVo.Specification;

/// <summary>Checks the CAD source links a reviewer kept for an accepted suggestion.</summary>
public static class SpecificationCadIntakeSources
{
    /// <summary>
    /// A suggestion that cited no CAD observations keeps none (null, not an empty list); one that
    /// did keeps a distinct subset of the observations it cited, possibly empty.
    /// </summary>
    public static void ValidateChoice(SpecificationIntakeSuggestion suggestion, SpecificationReviewedSuggestion choice)
    {
        var cited = suggestion.CadObservationKeys ?? [];
        var kept = choice.CadObservationKeys;
        if (cited.Count == 0 ? kept is not null
            : kept is null || kept.Distinct(StringComparer.Ordinal).Count() != kept.Count || kept.Any(key => !cited.Contains(key, StringComparer.Ordinal)))
            throw new ArgumentException("Keep only CAD source links the proposal cited, each once.", nameof(choice));
    }
}
