using System.Collections.Frozen;

namespace TorlaVo.AI.Ir.Intent.Routing;

/// <summary>
/// The fixed, versioned space of hardware-intent routing strategies a model
/// may name. Every profile only parameterises knobs the router's §24.2/§24.5
/// event-driven reweighting and §24.4 best-effort net stage already read: a
/// net-promotion order (earliest string ids win rip-up and strongly prefer
/// the cheaper layer) and a per-net track width (a 0.40 mm power floor,
/// matching the skill's own documented minimum). Nothing here is
/// unimplementable: each strategy maps onto a lever the SKILL_ROUTE.md
/// substrate already ships — there is no separate "length matching" or
/// "via layer" knob to invent, because the substrate has none.
/// </summary>
public static class RoutingStrategyCatalog
{
    /// <summary>
    /// These ids are the strings a model must name exactly; renaming one makes earlier intents fall
    /// through as unknown.
    /// </summary>
    public const string CrystalShort = "crystal-short";
    public const string PairTogether = "pair-together";
    public const string RoutePowerFirstWide = "route-power-first-wide";
    public const string DefaultProfile = "default";

    /// <summary>
    /// 400_000 nm is 0.40 mm, the power width given in the route-power-first-wide description.
    /// </summary>
    public const long PowerTrackWidthNm = 400_000;

    /// <summary>
    /// Ordinal comparison means "Crystal-Short" is not found. The frozen dictionary gives read-only
    /// lookup after startup.
    /// </summary>
    public static FrozenDictionary<string, RoutingStrategyProfile> All { get; } =
        new Dictionary<string, RoutingStrategyProfile>(StringComparer.Ordinal)
        {
            [CrystalShort] = new(
                CrystalShort,
                "Route crystal/oscillator nets early, ahead of ordinary nets, so the loop stays short.",
                new HashSet<CriticalNetKind> { CriticalNetKind.Crystal },
                PromotionRank: 0,
                TrackWidthNm: null),
            [PairTogether] = new(
                PairTogether,
                "Route differential-pair members early so both sides are placed before congestion forms.",
                new HashSet<CriticalNetKind> { CriticalNetKind.DifferentialPair },
                PromotionRank: 1,
                TrackWidthNm: null),
            [RoutePowerFirstWide] = new(
                RoutePowerFirstWide,
                "Route power rails and ground early and at 0.40 mm width for low-impedance supply copper.",
                new HashSet<CriticalNetKind> { CriticalNetKind.PowerRail, CriticalNetKind.Ground },
                PromotionRank: 2,
                TrackWidthNm: PowerTrackWidthNm),
            [DefaultProfile] = new(
                DefaultProfile,
                "Deliberately leave the class on the router's default treatment (no promotion, no width change).",
                new HashSet<CriticalNetKind>
                {
                    CriticalNetKind.PowerRail,
                    CriticalNetKind.Ground,
                    CriticalNetKind.DifferentialPair,
                    CriticalNetKind.HighSpeed,
                    CriticalNetKind.Crystal,
                    CriticalNetKind.Signal
                },
                PromotionRank: int.MaxValue,
                TrackWidthNm: null),
        }.ToFrozenDictionary(StringComparer.Ordinal);
}
