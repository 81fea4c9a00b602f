using TorlaVo.Core.Drc.Rules;

namespace TorlaVo.Core.Routing;

/// <summary>The DRC rule ids that laying copper can cause; routers count new findings of these alone.</summary>
public static class RoutingDrcRuleIds
{
    public static IReadOnlySet<string> IntroducedByRouting { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        ClearanceRule.RuleId,
        TrackWidthRule.RuleId,
        DanglingTrackRule.RuleId,
        DanglingViaRule.RuleId,
    };
}
