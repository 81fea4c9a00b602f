namespace TorlaVo.AI.Ir.Intent.Routing;

/// <summary>
/// One named hardware-intent routing strategy: which classified nets it
/// applies to, how early its nets are promoted ahead of the router's
/// deterministic net order, and an optional per-net track width — the two
/// ways PCB-IR-SUBSTRATE-DESIGN.md §6.6 / PCB-AI-SYSTEM-DESIGN-v1.7.md §6.10
/// says hardware intent becomes machine-checkable constraints. Bounded to
/// what MVP-§24 structurally supports (order + width only): each profile is
/// a menu item's worth of substrate, not free-form.
/// </summary>
/// <param name="ApplicableKinds">Which member-net classifications this strategy's promotion/width applies to.</param>
/// <param name="PromotionRank">
/// Lower routes earlier ahead of ordinary nets. The default (non-promoting)
/// strategy uses <see cref="int.MaxValue"/> — earlier net order, not a
/// heavier penalty, is the signal the router's §24.2/§24.5
/// event-driven-reweighting model reads (the stable net order decides which
/// conflicting net is ripped and which way pathfinding leans).
/// </param>
/// <param name="TrackWidthNm">
/// Per-net track width in nanometres, or null to leave the inventory's
/// sizing untouched. Only §24's best-effort LETTERED net stage reads a
/// per-net width (selection §24.4 step 4 takes each net's smallest passing
/// rule <c>min_width</c> at default instantiation); §24.5's layer-seeded
/// legs and the foundation stage are not per-net-addressable upstream, so
/// "the foundation must not be declared worse than the baseline it was
/// compared on" is enforced where it can be checked — end to end here,
/// through the live §24 router — rather than pretended per-leg.
/// </param>
public record RoutingStrategyProfile(
    string Name,
    string Description,
    IReadOnlySet<CriticalNetKind> ApplicableKinds,
    int PromotionRank,
    long? TrackWidthNm);
