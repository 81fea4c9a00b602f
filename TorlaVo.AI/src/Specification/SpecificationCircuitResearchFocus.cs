using TorlaVo.Specification;

namespace TorlaVo.AI.Specification;

/// <summary>
/// Narrows what one model request shows of the research: the overview keeps every role, need,
/// candidate, condition and queued read but omits the quoted passages.
/// </summary>
internal static class SpecificationCircuitResearchFocus
{
    /// <summary>The research with every evidence quote left out; the passages stay retained in the full map.</summary>
    internal static SpecificationCircuitResearch Overview(SpecificationCircuitResearch research) => new(
        [.. research.Roles.Select(role => role with
        {
            Evidence = role.Evidence is null ? null : [.. role.Evidence.Select(Omit)],
            Functions = role.Functions is null ? null : [.. role.Functions.Select(function => function with
            {
                Evidence = [.. function.Evidence.Select(Omit)]
            })]
        })]);

    static SpecificationResearchEvidence Omit(SpecificationResearchEvidence evidence) => evidence with { Quote = "" };

    /// <summary>The next step of a turn ("answer", or "functions" for a focused update), its guidance and the selected role/function IDs.</summary>
    internal sealed record Decision(string Mode, string Guidance, IReadOnlyList<string> Functions);
}
